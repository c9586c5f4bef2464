/*
 * Serves one user's buddy requests through the UCMA contact group and presence services; each
 * request is answered by setting request.Response and calling request.RequestFinishedCallback. A
 * buddy list is built in stages. GetBuddyList subscribes to the contact groups, the notification
 * handler gathers the URIs of added contacts, and the subscription callback waits for them and
 * starts a contactCard presence query. The card handler then turns each card's XML into a Buddy,
 * and the query callback waits for the cards, answers, and tears down the presence targets and
 * then the contact group subscription. GetBuddyInfo reuses the same card handler for one buddy,
 * and UpdateBuddies adds or deletes contacts one at a time through a chain of callbacks. The
 * stages pass data through instance fields and two flags polled with 100 ms sleeps; these fields
 * hold one request's state, and each new request resets them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

using log4net;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.ContactsGroups;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;

using com.siemens.symphonia.ucc.buddy;
using com.siemens.symphonia.ucc.connector;
using com.siemens.symphonia.ucc.dto;
using com.siemens.symphonia.ucc.enums;

using com.siemens.symphonia.ucc.presence;

namespace com.siemens.symphonia.ucma.contacts
{
    public class UcmaContactEventHandler
    {
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(UcmaContactEventHandler).FullName);

        /// <summary>
        /// Message carried by every failed response this class sends, whichever step failed.
        /// </summary>
        private const string ERROR_MSG_OCS_EXCEPTION = "OCS Exception occured";

        /// <summary>
        /// Prefix of the form "userId=&lt;id&gt;" put into log lines so the lines of different
        /// users can be told apart.
        /// </summary>
        private String m_logId;
        /// <summary>
        /// Saved by GetBuddyList and GetBuddyInfo. GetContactCards and the teardown chain read it
        /// later instead of the request's endpoint, so it must be set before those steps run.
        /// </summary>
        private UserEndpoint m_userEndpoint;
        /// <summary>
        /// Filled only by ContactGroupServices_NotificationReceived_Buddy with contacts whose
        /// operation is Add; GetBuddyList clears it before each subscription.
        /// </summary>
        private List<String> m_contactUris = new List<String>(0);
        private string m_UserId;
        /// <summary>
        /// Set by the notification handler and polled by ContactGroupSubscriptionBuddyCompleted;
        /// GetBuddyList resets it before each subscription.
        /// </summary>
        private Boolean m_contactsFilled;
        /// <summary>
        /// Reset only by GetBuddyList. It is set by the card handler after each batch, also when
        /// that batch fails, and SubscribeToRemoteUsersCompleted polls it before answering.
        /// </summary>
        private Boolean m_contactCardsFilled;

        /// <summary>
        /// Built by the card handler, or holds the single placeholder buddy when there are no
        /// contacts. SendResponse sends it as the buddy list, and BuddyInfoQueryCompleted takes its
        /// first entry.
        /// </summary>
        private List<Buddy> m_buddies;
        /// <summary>
        /// True from the start of a buddy-list subscription until ContactGroupUnsubscribeCompleted
        /// ends that subscription without error.
        /// </summary>
        private Boolean isSubscription = false;
        private UccProxyWS.FireEventCallback m_eventCallback;

        public UcmaContactEventHandler(UccProxyWS.FireEventCallback eventCallback, string userId)
        {
            m_eventCallback = eventCallback;
            m_logId = "userId=" + userId;
            m_UserId = userId;
        }

        /// <summary>
        /// Attaches a handler that only logs the contact group subscription state; it plays no part
        /// in answering requests.
        /// </summary>
        public void registerEvents(UserEndpoint userEndpoint)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug(m_logId + ", registerEvents");
            }
            ContactGroupServices cgs = userEndpoint.ContactGroupServices;
            cgs.SubscriptionStateChange += new EventHandler<PresenceSubscriptionStateChangedEventArgs>(ContactGroupServices_SubscriptionStateChange);
        }

        public void unregisterEvents(UserEndpoint userEndpoint)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug(m_logId + ", unregisterEvents");
            }

            ContactGroupServices cgs = userEndpoint.ContactGroupServices;
            // A new delegate removes the handler added by registerEvents, because delegates for
            // the same method on the same instance compare equal.
            cgs.SubscriptionStateChange -= new EventHandler<PresenceSubscriptionStateChangedEventArgs>(ContactGroupServices_SubscriptionStateChange);
        }

        /// <summary>
        /// Answers with a FailedResponse and passes the exception on to the finish callback. The
        /// buddy-info and contact-update paths use it, while the buddy-list stages use
        /// PresenceUtils.sendFailedResponse instead.
        /// </summary>
        internal void SendFailedResponse(PendingRequest request, Exception ex)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("SendFailedResponse entered: *** FailedResponse *** for " + m_UserId + " requestId=" + request.Request.RequestId);
            }
            request.Response = new FailedResponse(request.Request.RequestId, request.UserAgent.UserId, ERROR_MSG_OCS_EXCEPTION);
            request.RequestFinishedCallback(request, ex);
        }


        private void ContactGroupServices_SubscriptionStateChange(object sender, PresenceSubscriptionStateChangedEventArgs e)
        {
            m_logger.Info("ContactGroupServices_SubscriptionStateChange: *** new event received for " + m_logId + " ***");
            m_logger.Info("ContactGroupServices_SubscriptionStateChange: State: " + e.State);
        }

        private void ContactGroupServices_SignalingSubscriptionStateChange(object sender, SubscriptionStateChangedEventArgs e)
        {
            m_logger.Info("ContactGroupServices_SignalingSubscriptionStateChange: *** new event received for " + m_logId + " ***");
            m_logger.Info("ContactGroupServices_SignalingSubscriptionStateChange: State: " + e.NewState);
        }



        /// <summary>
        /// Subscribes to the user's contact groups; the contacts of the notification get their
        /// cards queried, and the buddies built from them answer the request.
        /// </summary>
        public void GetBuddyList(PendingRequest request)
        {
            // Flags and lists left by an earlier request are cleared before the handlers are
            // attached, so stale values cannot release the waits in the callbacks early or mix
            // earlier contacts and buddies into this answer.
            String userId = request.UserAgent.UserId;
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("execute: %%% GetBuddyListRequest %%% received for " + userId);
            }
            m_userEndpoint = request.UserAgent.UserEndpoint;
            m_contactUris.Clear();
            m_contactsFilled = false;
            m_contactCardsFilled = false;
            m_buddies = null;
            ContactGroupServices cgs = m_userEndpoint.ContactGroupServices;
            // The handlers are attached before BeginSubscribe so the notification that comes with
            // the subscription reaches m_contactUris. ContactGroupSubscriptionBuddyCompleted
            // removes them again once that notification has been handled.
            cgs.NotificationReceived += new EventHandler<ContactGroupNotificationEventArgs>(ContactGroupServices_NotificationReceived_Buddy);
            cgs.SubscriptionStateChanged += new EventHandler<SubscriptionStateChangedEventArgs>(ContactGroupServices_SubscriptionStateChanged_Buddy);
            isSubscription = true;
            cgs.BeginSubscribe(ContactGroupSubscriptionBuddyCompleted, request);
        }

        /// <summary>
        /// Queries the buddy's contact card; the buddy that the buddy list's card parsing builds
        /// from it answers the request.
        /// </summary>
        public void GetBuddyInfo(PendingRequest request, String buddyId)
        {
            // Clearing m_buddies makes the card handler start a new list, so the answer's buddy
            // comes from this query. m_contactCardsFilled is not reset here, and the completion
            // callback does not wait on it.
            m_userEndpoint = request.UserAgent.UserEndpoint;
            m_buddies = null;
            // The query covers only the contactCard category of this one URI.
            // RemotePresence_PresenceNotificationReceived builds the Buddy from the card, and
            // BuddyInfoQueryCompleted answers.
            m_userEndpoint.PresenceServices.BeginPresenceQuery(new List<String> { buddyId }, new string[] { "contactCard" }, RemotePresence_PresenceNotificationReceived,
                                                                new AsyncCallback(BuddyInfoQueryCompleted), request);
        }

        private void BuddyInfoQueryCompleted(IAsyncResult result)
        {
            PendingRequest request = result.AsyncState as PendingRequest;
            try
            {
                request.UserAgent.UserEndpoint.PresenceServices.EndPresenceQuery(result);
                // Takes the first buddy built by the card handler. If no card notification has
                // been handled by the time EndPresenceQuery returns, m_buddies is still null and
                // the answer carries a null buddy.
                Buddy buddy = (m_buddies != null && m_buddies.Count > 0) ? m_buddies[0] : null;
                request.Response = new GetBuddyInfoResponse(request.Request.RequestId, request.UserAgent.UserId, buddy);
                request.RequestFinishedCallback(request, null);
            }
            catch (Exception e)
            {
                m_logger.Error("Exception in EndPresenceQuery for: " + m_logId + e);
                SendFailedResponse(request, e);
            }
        }

        /// <summary>
        /// Adds the buddies to the user's contact list, or deletes them from it, one after the
        /// other; a success answers once all are done, the first failure answers at once.
        /// </summary>
        internal void UpdateBuddies(PendingRequest request, List<Buddy> buddies, bool remove)
        {
            // The ids are copied into a new list that UpdateNextBuddy uses up, so the caller's
            // buddies list is left unchanged. An exception from the first Begin call reaches the
            // caller, because only UpdateBuddyCompleted catches exceptions.
            List<String> buddyIds = new List<String>();
            foreach (Buddy buddy in buddies)
            {
                buddyIds.Add(buddy.BuddyId);
            }
            UpdateNextBuddy(request, buddyIds, remove);
        }

        /// <summary>
        /// Works through the ids one per round trip. For ids a and b, it begins a with [b]
        /// remaining, the callback begins b with [] remaining, and the next call finds the list
        /// empty and answers with success. An empty input list is answered with success at once.
        /// </summary>
        private void UpdateNextBuddy(PendingRequest request, List<String> buddyIds, bool remove)
        {
            if (buddyIds.Count == 0)
            {
                request.Response = new SuccessResponse(request.Request.RequestId, request.UserAgent.UserId);
                request.RequestFinishedCallback(request, null);
                return;
            }
            String buddyId = buddyIds[0];
            buddyIds.RemoveAt(0);
            // The callback reads these back by index: 0 is the request, 1 the remaining ids and 2
            // the remove flag, so this order must match UpdateBuddyCompleted.
            object[] state = new object[] { request, buddyIds, remove };
            ContactGroupServices cgs = request.UserAgent.UserEndpoint.ContactGroupServices;
            if (remove)
                cgs.BeginDeleteContact(buddyId, UpdateBuddyCompleted, state);
            else
                cgs.BeginAddContact(buddyId, UpdateBuddyCompleted, state);
        }

        private void UpdateBuddyCompleted(IAsyncResult result)
        {
            object[] state = result.AsyncState as object[];
            PendingRequest request = (PendingRequest)state[0];
            bool remove = (bool)state[2];
            try
            {
                ContactGroupServices cgs = request.UserAgent.UserEndpoint.ContactGroupServices;
                if (remove)
                    cgs.EndDeleteContact(result);
                else
                    cgs.EndAddContact(result);
                // The next contact starts only after this one ended without error, so the first
                // failure answers at once and leaves the remaining ids untried. A Begin call that
                // throws inside this chained call is caught below and answered as a failure too.
                UpdateNextBuddy(request, (List<String>)state[1], remove);
            }
            catch (Exception e)
            {
                m_logger.Error("UpdateBuddyCompleted: contact list change failed for: " + m_logId + e);
                SendFailedResponse(request, e);
            }
        }

        /// <summary>
        /// Only logs the new state; the buddy list flow does not depend on this event.
        /// </summary>
        private void ContactGroupServices_SubscriptionStateChanged_Buddy(object sender, SubscriptionStateChangedEventArgs e)
        {
            m_logger.Info("ContactGroupServices_SubscriptionStateChanged_Buddy: *** new event received for " + m_logId + " ***");
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("ContactGroupServices_SubscriptionStateChanged_Buddy: State = " + e.NewState);
            }
        }

        /// <summary>
        /// Collects the URIs of contacts whose operation is Add. Contacts with any other operation
        /// are ignored, and URIs from further notifications are appended while the handler stays
        /// attached.
        /// </summary>
        private void ContactGroupServices_NotificationReceived_Buddy(object sender, ContactGroupNotificationEventArgs e)
        {
            m_logger.Info("ContactGroupServices_NotificationReceived_Buddy: *** new event received for " + m_logId + " ***");
            if (e.IsFullNotification)
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("Got full notification of CG.");
                }
            }
            foreach (NotificationItem<Contact> c in e.Contacts)
            {
                if (c.Operation == PublishOperation.Add)
                {
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("ContactGroupServices_NotificationReceived_Buddy: Contact Added. uri = " + c.Item.Uri +
                                        "name = " + c.Item.Name);
                    }
                    m_contactUris.Add(c.Item.Uri);
                }
            }
            // Set after every notification, even one with no added contacts, so an empty contact
            // list still releases the wait in ContactGroupSubscriptionBuddyCompleted.
            m_contactsFilled = true;
        }

        private void ContactGroupSubscriptionBuddyCompleted(IAsyncResult result)
        {
            PendingRequest request = result.AsyncState as PendingRequest;

            ContactGroupServices cgs = request.UserAgent.UserEndpoint.ContactGroupServices;

            try
            {
                cgs.EndSubscribe(result);
                // Blocks this callback thread, checking every 100 ms, until the notification
                // handler has run. EndSubscribe comes first, so a failed subscription goes to the
                // catch instead of waiting.
                while (!m_contactsFilled)
                {
                    Thread.Sleep(100);
                }
                // Detaching here stops later contact group notifications from changing
                // m_contactUris while that list is the target list of the card query.
                cgs.NotificationReceived -= new EventHandler<ContactGroupNotificationEventArgs>(ContactGroupServices_NotificationReceived_Buddy);
                cgs.SubscriptionStateChanged -= new EventHandler<SubscriptionStateChangedEventArgs>(ContactGroupServices_SubscriptionStateChanged_Buddy);
                GetContactCards(request);
            }
            catch (Exception e)
            {
                m_logger.Error("Exception in EndSubscribe" + e);
                PresenceUtils.sendFailedResponse(request, ERROR_MSG_OCS_EXCEPTION, e);
            }
        }



        /// <summary>
        /// Either answers at once with a placeholder when there are no contacts, or starts a
        /// contactCard query over all gathered URIs and leaves the answer to
        /// SubscribeToRemoteUsersCompleted.
        /// </summary>
        private void GetContactCards(PendingRequest request)
        {
            m_logger.Info("GetContactCards");

            if (m_contactUris.Count == 0)
            {
                m_logger.Info("GetContactCards: no contacts available for " + m_logId);

                m_buddies = new List<Buddy>();

                // With no contacts, the answer still holds one buddy, with id "dummyOCS" and a
                // display name of a single space, so the buddy list is never empty.
                Buddy dummyBuddy = new Buddy();
                dummyBuddy.BuddyId = "dummyOCS";
                Dictionary<BuddyAttr, string> prop = new Dictionary<BuddyAttr, string>();
                prop.Add(BuddyAttr.DisplayName, " ");
                dummyBuddy.Properties = prop;
                m_buddies.Add(dummyBuddy);

                // The answer goes out before the teardown, so the request does not wait on
                // Unsubscribe. The teardown runs even though no presence query was started.
                SendResponse(request);
                Unsubscribe(request);

                return;
            }

            m_logger.Info("GetContactCards: contacts available for " + m_logId);

            UserEndpointPresenceServices presenceServices = m_userEndpoint.PresenceServices;
            try
            {
                // RemotePresence_PresenceNotificationReceived receives the cards as they arrive,
                // and SubscribeToRemoteUsersCompleted runs when the query ends.
                presenceServices.BeginPresenceQuery(m_contactUris, new string[] { "contactCard" }, RemotePresence_PresenceNotificationReceived,
                                                           new AsyncCallback(SubscribeToRemoteUsersCompleted),
                                                           request);
            }
            catch (Exception e)
            {
                m_logger.Error("Exception in BeginPresenceQuery for: " + m_logId + e);
                // Only a Begin call that throws is answered here. The teardown is not started on
                // this path.
                PresenceUtils.sendFailedResponse(request, ERROR_MSG_OCS_EXCEPTION, e);
            }
        }

        /// <summary>
        /// Turns each notification of a contactCard query into one Buddy with the URI as id and IM
        /// address, plus the display name, email, phone numbers, company, title and office found in
        /// the card XML. The GetBuddyList and GetBuddyInfo paths both use this handler.
        /// </summary>
        private void RemotePresence_PresenceNotificationReceived(object sender, RemotePresentitiesNotificationEventArgs e)
        {
            m_logger.Info("RemotePresence_PresenceNotificationReceived: *** new event received ***");
            // The list is made by the first notification of a query; later ones add to it.
            if (m_buddies == null)
                m_buddies = new List<Buddy>();
            try
            {
                foreach (RemotePresentityNotification notification in e.Notifications)
                {
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("RemotePresence_PresenceNotificationReceived: notification for: " + notification.PresentityUri);
                    }
                    Buddy buddy = new Buddy();
                    buddy.BuddyId = notification.PresentityUri;
                    Dictionary<BuddyAttr, string> buddyProperties = new Dictionary<BuddyAttr, string>();
                    buddyProperties.Add(BuddyAttr.ImAddress, notification.PresentityUri);
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("RemotePresence_PresenceNotificationReceived: notification.Uri added: " + notification.PresentityUri);
                    }

                    foreach (PresenceCategoryWithMetaData category in notification.Categories)
                    {
                        if (m_logger.IsDebugEnabled)
                        {
                            m_logger.Debug("RemotePresence_PresenceNotificationReceived: category=" + category.Name);
                            m_logger.Debug("RemotePresence_PresenceNotificationReceived: container=" + category.ContainerId);
                        }

                        // Only the contactCard category is read; any other category of the
                        // notification is passed over.
                        if (!category.Name.Equals("contactCard"))
                            continue;

                        if (m_logger.IsDebugEnabled)
                        {
                            m_logger.Debug("RemotePresence_PresenceNotificationReceived: contactCard found");
                        }
                        String rawXml = category.CreateInnerDataXml();
                        m_logger.Debug("RemotePresence_PresenceNotificationReceived: contactCard=" + rawXml);
                        if (rawXml == null || rawXml.Trim().Length == 0)
                        {
                            if (m_logger.IsDebugEnabled)
                            {
                                m_logger.Debug("RemotePresence_PresenceNotificationReceived: no rawXml data");
                            }
                            continue;
                        }

                        // XmlDocument.Load throws on malformed XML. That is caught at the end of
                        // the handler, which then skips the rest of this batch, including the
                        // buddy being built.
                        StringReader reader = new StringReader(rawXml);

                        XmlDocument metadataDocument = new XmlDocument();
                        metadataDocument.Load(reader);

                        if (m_logger.IsDebugEnabled)
                        {
                            m_logger.Debug("RemotePresence_PresenceNotificationReceived: metadataDocument loaded");
                        }

                        XmlNodeList nodeList = metadataDocument.ChildNodes;
                        if (nodeList == null || nodeList.Count == 0)
                        {
                            if (m_logger.IsDebugEnabled)
                            {
                                m_logger.Debug("RemotePresence_PresenceNotificationReceived: no nodeList");
                            }
                            continue;
                        }
                        // Only a document whose first node is the contactCard element itself is
                        // read. A card that starts with any other node, such as a declaration or a
                        // comment, is skipped.
                        XmlNode node = nodeList[0];
                        if (!node.Name.Equals("contactCard"))
                        {
                            if (m_logger.IsDebugEnabled)
                            {
                                m_logger.Debug("RemotePresence_PresenceNotificationReceived: no contactCard in nodeList[0]");
                            }
                            continue;
                        }

                        XmlNodeList childNodeList = node.ChildNodes;
                        if (childNodeList == null || childNodeList.Count == 0)
                        {
                            if (m_logger.IsDebugEnabled)
                            {
                                m_logger.Debug("RemotePresence_PresenceNotificationReceived: no childNodeList");
                            }
                            continue;
                        }

                        // The children are matched by element name. An element with any name other
                        // than identity, phone, company, title or office adds nothing.
                        for (int i = 0; i < childNodeList.Count; i++)
                        {
                            XmlNode node2 = childNodeList[i];
                            if (node2.Name.Equals("identity"))
                            {
                                if (m_logger.IsDebugEnabled)
                                {
                                    m_logger.Debug("RemotePresence_PresenceNotificationReceived: identity found");
                                }
                                // Within identity, name gives the display name and email gives the
                                // email; all other children of identity are passed over.
                                XmlNodeList childNodeList2 = node2.ChildNodes;
                                for (int j = 0; j < childNodeList2.Count; j++)
                                {
                                    XmlNode node3 = childNodeList2[j];
                                    if (node3 == null)
                                        continue;

                                    if (node3.Name.Equals("name"))
                                    {
                                        if (m_logger.IsDebugEnabled)
                                        {
                                            m_logger.Debug("RemotePresence_PresenceNotificationReceived: name found");
                                        }

                                        XmlNodeList nodes = node3.ChildNodes;
                                        // Only the first child of name is checked for displayName;
                                        // the text taken is that element's with newlines removed.
                                        XmlNode rnode = nodes[0];
                                        if (rnode != null && rnode.Name.Equals("displayName"))
                                        {
                                            if (m_logger.IsDebugEnabled)
                                            {
                                                m_logger.Debug("RemotePresence_PresenceNotificationReceived: displayName found");
                                            }
                                            String text = rnode.InnerText.Replace("\n", "");
                                            // An empty result is still stored, and AddProperty
                                            // lets a later non-empty value replace it.
                                            if (text != null)
                                            {
                                                AddProperty(BuddyAttr.DisplayName, text, ref buddyProperties);
                                            }
                                        }
                                    }
                                    else if (node3.Name.Equals("email"))
                                    {
                                        if (m_logger.IsDebugEnabled)
                                        {
                                            m_logger.Debug("RemotePresence_PresenceNotificationReceived: email found");
                                        }
                                        String text = node3.InnerText.Replace("\n", "");
                                        if (text != null)
                                        {
                                            AddProperty(BuddyAttr.Email, text, ref buddyProperties);
                                        }
                                    }
                                }
                            }
                            else if (node2.Name.Equals("phone"))
                            {
                                if (m_logger.IsDebugEnabled)
                                {
                                    m_logger.Debug("RemotePresence_PresenceNotificationReceived: phone found");
                                }

                                // Once any phone element is seen, this scans every child of
                                // contactCard, not only the phone element, and reads each child
                                // that has a type attribute. Scanning again for a later phone
                                // element adds nothing new, because AddProperty keeps the first
                                // non-empty value. The outer loop reads childNodeList[i] afresh,
                                // so reusing node2 here does not move it.
                                for (int j = 0; j < childNodeList.Count; j++)
                                {
                                    node2 = childNodeList[j];
                                    if (node2 == null)
                                    {
                                        if (m_logger.IsDebugEnabled)
                                        {
                                            m_logger.Debug("RemotePresence_PresenceNotificationReceived: node = null");
                                        }
                                        break;
                                    }
                                    // Attributes is null for nodes other than elements, so a
                                    // comment among the card's children throws here and ends the
                                    // batch through the outer catch.
                                    XmlAttributeCollection attributes = node2.Attributes;

                                    XmlNode typeNode = attributes.GetNamedItem("type");
                                    if (typeNode == null)
                                        continue;

                                    String type = typeNode.Value;
                                    if (type == null)
                                        continue;

                                    String number = "";

                                    // Types map as work to Business, mobile to Mobile, home to
                                    // Home and other to Other. A child with any other type value
                                    // is passed over.
                                    if (type.Equals("work"))
                                    {
                                        if (m_logger.IsDebugEnabled)
                                        {
                                            m_logger.Debug("RemotePresence_PresenceNotificationReceived: work number found");
                                        }
                                        number = GetPhoneNumber(node2);
                                        if (number != null && number.Length > 0)
                                        {
                                            AddProperty(BuddyAttr.Business, number, ref buddyProperties);
                                        }
                                    }
                                    else if (type.Equals("mobile"))
                                    {
                                        if (m_logger.IsDebugEnabled)
                                        {
                                            m_logger.Debug("RemotePresence_PresenceNotificationReceived: mobile number found");
                                        }
                                        number = GetPhoneNumber(node2);
                                        if (number != null && number.Length > 0)
                                        {
                                            AddProperty(BuddyAttr.Mobile, number, ref buddyProperties);
                                        }
                                    }
                                    else if (type.Equals("home"))
                                    {
                                        if (m_logger.IsDebugEnabled)
                                        {
                                            m_logger.Debug("RemotePresence_PresenceNotificationReceived: home number found");
                                        }
                                        number = GetPhoneNumber(node2);
                                        if (number != null && number.Length > 0)
                                        {
                                            AddProperty(BuddyAttr.Home, number, ref buddyProperties);
                                        }
                                    }
                                    else if (type.Equals("other"))
                                    {
                                        if (m_logger.IsDebugEnabled)
                                        {
                                            m_logger.Debug("RemotePresence_PresenceNotificationReceived: other number found");
                                        }
                                        number = GetPhoneNumber(node2);
                                        if (number != null && number.Length > 0)
                                        {
                                            AddProperty(BuddyAttr.Other, number, ref buddyProperties);
                                        }
                                    }
                                }

                            }
                            else if (node2.Name.Equals("company"))
                            {
                                if (m_logger.IsDebugEnabled)
                                {
                                    m_logger.Debug("RemotePresence_PresenceNotificationReceived: comapany found");
                                }
                                // Unlike the identity values, company, title and office keep their
                                // newlines, and only non-empty text is stored.
                                String text = node2.InnerText;
                                if (text != null && text.Length > 0)
                                {
                                    AddProperty(BuddyAttr.Company, text, ref buddyProperties);
                                }
                            }
                            else if (node2.Name.Equals("title"))
                            {
                                if (m_logger.IsDebugEnabled)
                                {
                                    m_logger.Debug("RemotePresence_PresenceNotificationReceived: title found");
                                }
                                String text = node2.InnerText;
                                if (text != null && text.Length > 0)
                                {
                                    AddProperty(BuddyAttr.Title, text, ref buddyProperties);
                                }
                            }
                            else if (node2.Name.Equals("office"))
                            {
                                if (m_logger.IsDebugEnabled)
                                {
                                    m_logger.Debug("RemotePresence_PresenceNotificationReceived: office found");
                                }
                                String text = node2.InnerText;
                                if (text != null && text.Length > 0)
                                {
                                    AddProperty(BuddyAttr.Office, text, ref buddyProperties);
                                }
                            }
                        }
                    }

                    // The buddy is added only after all of its categories were read. An exception
                    // partway through therefore drops this buddy but keeps the ones added before
                    // it.
                    buddy.Properties = buddyProperties;
                    m_buddies.Add(buddy);
                }
                // Set once per handled batch, not per buddy. The first batch handled releases the
                // wait in SubscribeToRemoteUsersCompleted.
                m_contactCardsFilled = true;
            }
            catch (Exception e2)
            {
                // Failures are logged only at debug level and no failed response is sent from
                // here; the buddies built so far are answered.
                m_contactCardsFilled = true;
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("RemotePresence_PresenceNotificationReceived: Exception occured: " + e2.Message);
                }
            }
        }

        /// <summary>
        /// Returns the text of the first uri child that has non-empty text. For example, a work
        /// phone holding one uri with "tel:100" yields "tel:100". It returns null when there are no
        /// children, no such uri, or any exception.
        /// </summary>
        private String GetPhoneNumber(XmlNode node)
        {
            try
            {
                XmlNodeList phoneList = node.ChildNodes;

                if (phoneList == null || phoneList.Count == 0)
                {
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("GetPhoneNumber: no phoneList");
                    }
                    return null;
                }

                for (int i = 0; i < phoneList.Count; i++)
                {
                    XmlNode newNode = phoneList[i];
                    if (newNode.Name.Equals("uri"))
                    {
                        if (m_logger.IsDebugEnabled)
                        {
                            m_logger.Debug("GetPhoneNumber: uri found");
                        }
                        String text = newNode.InnerText;
                        if (text != null && text.Length > 0)
                        {
                            if (m_logger.IsDebugEnabled)
                            {
                                m_logger.Debug("GetPhoneNumber: number = " + text);
                            }
                            return text;
                        }
                    }
                }
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("GetPhoneNumber: no number found");
                }
                return null;
            }
            catch (Exception e)
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("GetPhoneNumber: Exception occured: " + e.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// Keeps the first non-empty value for an attribute; a later value is dropped. An empty
        /// value stored earlier is replaced.
        /// </summary>
        private void AddProperty(BuddyAttr attr, string value, ref Dictionary<BuddyAttr, string> properties)
        {
            // For example, storing Business "100" when the key is absent keeps "100", and a later
            // "200" is dropped. A stored "" would be replaced by "200".
            string existingValue = null;
            try
            {
                properties.TryGetValue(attr, out existingValue);
            }
            catch (Exception)
            {
                return;
            }

            if ((existingValue != null) && (existingValue.Length > 0)) // We have an overwritten value
            {
                return;
            }

            properties[attr] = value;
        }

        /// <summary>
        /// Ends the card query, waits for the card handler, answers with the gathered buddies and
        /// then starts the teardown. A failure is answered through
        /// PresenceUtils.sendFailedResponse, and no teardown follows it.
        /// </summary>
        private void SubscribeToRemoteUsersCompleted(IAsyncResult result)
        {
            m_logger.Error("SubscribeToRemoteUsersCompleted called..");

            PendingRequest request = result.AsyncState as PendingRequest;
            try
            {
                UserEndpointPresenceServices presenceServices = request.UserAgent.UserEndpoint.PresenceServices;
                // EndPresenceQuery runs before the wait, so a failed query, which brings no
                // notification, is answered at once.
                presenceServices.EndPresenceQuery(result);
                // Waits until a card notification has been handled.
                while (!m_contactCardsFilled)
                {
                    Thread.Sleep(100);
                }
                // The answer goes out first, so a teardown failure cannot delay it.
                SendResponse(request);
                Unsubscribe(request);
            }
            catch (Exception e)
            {
                m_logger.Error("Exception in EndPresenceQuery for: " + m_logId + e);
                PresenceUtils.sendFailedResponse(request, ERROR_MSG_OCS_EXCEPTION, e);
            }


        }

        private void SendResponse(PendingRequest request)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("SendResponse: try to send GetBuddyListResponse...");
            }
            request.Response = new GetBuddyListResponse(request.Request.RequestId, request.UserAgent.UserId, m_buddies);
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("SendResponse: GetBuddyListResponse=" + request.Response.ToString());
            }
            request.RequestFinishedCallback(request, null);
        }

        /// <summary>
        /// Starts a two-step teardown: the presence targets are removed first, and the contact
        /// group subscription is ended in RemoveAllTargetsCompleted. Each step reports failure with
        /// a failed response on the same request.
        /// </summary>
        private void Unsubscribe(PendingRequest request)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("Unsubscribe entered");
            }

            ContactGroupServices cgs = request.UserAgent.UserEndpoint.ContactGroupServices;
            try
            {
                // Uses the endpoint saved by the most recent GetBuddyList or GetBuddyInfo call,
                // not the request's own endpoint.
                m_userEndpoint.RemotePresence.BeginRemoveAllTargets(RemoveAllTargetsCompleted, request);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("Unsubscribe: BeginRemoveAllTargets succeeded");
                }
            }
            catch (Exception e)
            {
                m_logger.Error("Unsubscribe: Exception in BeginUnsubscribe" + e);
                PresenceUtils.sendFailedResponse(request, ERROR_MSG_OCS_EXCEPTION, e);
            }
        }

        private void RemoveAllTargetsCompleted(IAsyncResult result)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("RemoveAllTargetsCompleted entered");
            }

            PendingRequest request = result.AsyncState as PendingRequest;

            ContactGroupServices cgs = request.UserAgent.UserEndpoint.ContactGroupServices;

            try
            {
                m_userEndpoint.RemotePresence.EndRemoveAllTargets(result);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("Unsubscribe: EndRemoveAllTargets succeeded");
                }
                // The contact group unsubscribe starts only after the targets were removed without
                // error; a failure in that step skips it.
                cgs.BeginUnsubscribe(ContactGroupUnsubscribeCompleted, request);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("Unsubscribe: BeginUnsubscribe succeeded");
                }
            }
            catch (Exception e)
            {
                m_logger.Error("Unsubscribe: Exception in BeginUnsubscribe" + e);
                PresenceUtils.sendFailedResponse(request, ERROR_MSG_OCS_EXCEPTION, e);
            }
        }

        private void ContactGroupUnsubscribeCompleted(IAsyncResult result)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("ContactGroupUnsubscribeCompleted entered");
            }

            PendingRequest request = result.AsyncState as PendingRequest;

            ContactGroupServices cgs = request.UserAgent.UserEndpoint.ContactGroupServices;

            try
            {
                cgs.EndUnsubscribe(result);
                // Cleared only when EndUnsubscribe succeeds, so isSubscription stays true if the
                // teardown fails at any step.
                isSubscription = false;
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("ContactGroupUnsubscribeCompleted: EndUnsubscribe succeeded");
                }
            }
            catch (Exception e)
            {
                m_logger.Error("ContactGroupUnsubscribeCompleted: Exception in EndUnsubscribe" + e);
                // Failure of the last teardown step is reported on the request just like the
                // earlier steps.
                PresenceUtils.sendFailedResponse(request, ERROR_MSG_OCS_EXCEPTION, e);
            }
        }

    }
}
