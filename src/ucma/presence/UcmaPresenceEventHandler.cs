/*
 * Connects one user's UCMA endpoint to the proxy's event callback for presence. registerEvents
 * attaches handlers to the endpoint's LocalOwnerPresence, and unregisterEvents detaches the same
 * ones. Own presence notifications become UserStatusChangedEvents, and the membership of container
 * 32000 becomes PrivacyListChangedEvents, built against the blocked list remembered from an
 * earlier notification. SubscribePresentities lazily creates a RemotePresenceView whose
 * notifications are forwarded as UserStatus events, and SubscribeSelfPresence starts an
 * asynchronous subscription to the user's own presence that PresenceSubscribeCompleted finishes.
 * The handlers that build events catch and log their exceptions, so those do not propagate back
 * into UCMA.
 */
using System;
using System.Collections.Generic;
using com.siemens.symphonia.ucc.presence;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;
using log4net;
using PresenceUtils = com.siemens.symphonia.ucc.presence.PresenceUtils;
using UserEndpoint = Microsoft.Rtc.Collaboration.UserEndpoint;
using UccProxyWS;

namespace com.siemens.symphonia.ucma.presence {
     /// <summary>
     /// This class handles all incoming presence events and forwards them via the event callback.
     /// </summary>
    public class UcmaPresenceEventHandler {
        /// <summary>
        /// The prefix "userId=" plus the id, added to log lines so that entries from several users
        /// can be told apart.
        /// </summary>
        private string m_logId;
        private string m_userId;
        /// <summary>
        /// Receives every event built here; it is called directly from within the notification
        /// handlers.
        /// </summary>
        private UccProxyWS.FireEventCallback m_eventCallback;

		/// <summary>
		/// Blocked URIs from the last notification that produced a PrivacyListChangedEvent. It
		/// starts empty, so the first notification is paired with an empty list, and it is replaced
		/// only when an event is actually created.
		/// </summary>
		private List<string> oldMembersBlocked = new List<string>(0); 

        /// <summary>
        /// Watches the presentities of SubscribeRequests; created by the first one.
        /// </summary>
        private RemotePresenceView m_remotePresenceView;

        /// <summary>
        /// Only stores the callback and user id; no UCMA events reach this object until
        /// registerEvents is called.
        /// </summary>
        public UcmaPresenceEventHandler(UccProxyWS.FireEventCallback eventCallback, string userId) {
            this.m_eventCallback = eventCallback;
            this.m_userId = userId;
            this.m_logId = "userId=" + userId;
        }

        /// <summary>
        /// Calling this twice for the same endpoint attaches each handler twice, so every
        /// notification would then be processed twice.
        /// </summary>
        public void registerEvents(UserEndpoint userEndpoint) {
            if (m_logger.IsDebugEnabled) m_logger.Debug("registerEvents entered: " + m_logId);
            //
            // Register for events related to the local presence entity.
            //
            LocalOwnerPresence presence = userEndpoint.LocalOwnerPresence;
            presence.PresenceNotificationReceived += new EventHandler<LocalPresentityNotificationEventArgs>(this.LocalOwnerPresence_PresenceNotificationReceived);
            presence.ContainerNotificationReceived += new EventHandler<ContainerNotificationEventArgs>(this.LocalOwnerPresence_ContainerNotificationReceived);
            presence.DelegateNotificationReceived += new EventHandler<DelegatesNotificationEventArgs>(this.LocalOwnerPresence_DelegateNotificationReceived);
            presence.SubscriberNotificationReceived += new EventHandler<SubscriberNotificationEventArgs>(this.LocalOwnerPresence_SubscriberNotificationReceived);
						presence.SubscriptionStateChange += new EventHandler<PresenceSubscriptionStateChangedEventArgs>(this.LocalOwnerPresence_SubscriptionStateChange);
        }

        public void unregisterEvents(UserEndpoint userEndpoint) {
            if (m_logger.IsDebugEnabled) m_logger.Debug("unregisterEvents entered: " + m_logId);
            //
            // Unregister for events related to the local presence entity.
            //
            LocalOwnerPresence presence = userEndpoint.LocalOwnerPresence;
            // Removing with freshly created delegates works because delegate equality compares the
            // target object and method, so these match the ones added in registerEvents.
            presence.PresenceNotificationReceived -= new EventHandler<LocalPresentityNotificationEventArgs>(this.LocalOwnerPresence_PresenceNotificationReceived);
            presence.ContainerNotificationReceived -= new EventHandler<ContainerNotificationEventArgs>(this.LocalOwnerPresence_ContainerNotificationReceived);
            presence.DelegateNotificationReceived -= new EventHandler<DelegatesNotificationEventArgs>(this.LocalOwnerPresence_DelegateNotificationReceived);
            presence.SubscriberNotificationReceived -= new EventHandler<SubscriberNotificationEventArgs>(this.LocalOwnerPresence_SubscriberNotificationReceived);
						presence.SubscriptionStateChange -= new EventHandler<PresenceSubscriptionStateChangedEventArgs>(this.LocalOwnerPresence_SubscriptionStateChange);
        }

				/// <summary>
				/// This and the next two handlers only write the event arguments to the debug log
				/// and forward nothing.
				/// </summary>
				void LocalOwnerPresence_SubscriptionStateChange(object sender, PresenceSubscriptionStateChangedEventArgs e)
				{
            m_logger.Debug(m_logId + ":" + e.GetType().Name + ":" + e.ToString());
				}

        void LocalOwnerPresence_SubscriberNotificationReceived(object sender, SubscriberNotificationEventArgs e) {
            m_logger.Debug(m_logId + ":" + e.GetType().Name + ":" + e.ToString());
        }

        void LocalOwnerPresence_DelegateNotificationReceived(object sender, DelegatesNotificationEventArgs e) {
            m_logger.Debug(m_logId + ":" + e.GetType().Name + ":" + e.ToString());
        }

        void LocalOwnerPresence_PresenceNotificationReceived(object sender, LocalPresentityNotificationEventArgs e) {
            try {
                m_logger.Info("LocalOwnerPresence_PresenceNotificationReceived: *** new event received for " + this.m_userId + " ***");

                // The factory may return null, in which case the callback is not invoked and only
                // a debug line is written.
                UserStatusChangedEvent userStatusChangedEvent = PresenceUtils.CreateUserStatusChangedEvent(m_userId, e);
                if(userStatusChangedEvent != null) {
                    m_logger.Info("LocalOwnerPresence_PresenceNotificationReceived: try to fire UserStatusChangedEvent");
                    m_eventCallback.Invoke(userStatusChangedEvent);
                } else {
                    if (m_logger.IsDebugEnabled) m_logger.Debug("LocalOwnerPresence_PresenceNotificationReceived: no UserStatusChangedEvent created");
                }
            } catch(Exception e1) {
                m_logger.Error("LocalOwnerPresence_PresenceNotificationReceived: failed: " + m_logId, e1);
            }
        }

        void LocalOwnerPresence_ContainerNotificationReceived(object sender, ContainerNotificationEventArgs e) {
          try {
            m_logger.Info("LocalOwnerPresence_ContainerNotificationReceived: *** new event received for " + this.m_logId + " ***");
            // look for data for the ALL Blocked Container
            foreach(ContainerMembership container in e.ContainerList) {
                if (m_logger.IsDebugEnabled) {
                  m_logger.Debug("Notification from " + container.ContainerId + " that contains " + container.AllowedSubscribers.Count + " subscribers, " + container.AllowedSipDomains.Count + " domains");
									
									if(container.AllowedSourceNetworks == SourceNetwork.SameEnterprise)
									{
										m_logger.Debug("SameEnterprise flag been set");
									}
								}	
							
							
                // Only container 32000 is processed; the URIs of its AllowedSubscribers are
                // collected as the new blocked list.
                if (container.ContainerId == 32000) {

                    List<string> blockedInNotification = new List<string>(0);
                    foreach (RealTimeAddress address in container.AllowedSubscribers) {
                        blockedInNotification.Add(address.Uri);
                    }

                    // The new list and the remembered one are both passed. A null result leaves
                    // oldMembersBlocked unchanged, so the next notification is still paired with
                    // the last list that produced an event.
                    PrivacyListChangedEvent privacyListChangedEvent = PresenceUtils.CreatePrivacyListChangedEvent(m_userId, blockedInNotification, oldMembersBlocked);
                    if (privacyListChangedEvent != null) {
                        m_logger.Info("LocalOwnerPresence_ContainerNotificationReceived: try to fire PrivacyListChangedEvent");
                        if (m_logger.IsDebugEnabled) {
                            m_logger.Debug("Content of PrivacyListChangedEvent: " + privacyListChangedEvent.ToString());
                        }
                        // keep old list
                        oldMembersBlocked.Clear();
                        foreach (string tmp in blockedInNotification) {
                            oldMembersBlocked.Add(tmp);
                        }

                        m_eventCallback.Invoke(privacyListChangedEvent);
                    } else {
                        if (m_logger.IsDebugEnabled) m_logger.Debug("LocalOwnerPresence_ContainerNotificationReceived: no PrivacyListChangedEvent created");
                    }
                }
            }
          } catch(Exception e1) {
            m_logger.Error("LocalOwnerPresence_ContainerNotificationReceived: failed: " + m_logId, e1);
          }
        }

        /// <summary>
        /// Presence acceptance preference and reciprocate flag kept from the last SetPreferenceRequest.
        /// </summary>
        public com.siemens.symphonia.ucc.enums.Permission Preference { get; set; }
        public bool Reciprocate { get; set; }

        /// <summary>
        /// Starts watching the given presentities; their presence comes as a UserStatusEvent at once
        /// and again on each change.
        /// </summary>
        public void SubscribePresentities(UserEndpoint userEndpoint, List<string> presentities) {
            if (m_logger.IsDebugEnabled) m_logger.Debug("SubscribePresentities entered: " + m_logId);
            // The view and its notification handler are created once, on the first call, using
            // that call's endpoint. Later calls add targets to the same view and do not use their
            // userEndpoint argument.
            if (m_remotePresenceView == null) {
                m_remotePresenceView = new RemotePresenceView(userEndpoint);
                m_remotePresenceView.PresenceNotificationReceived += new EventHandler<RemotePresentitiesNotificationEventArgs>(this.RemotePresenceView_PresenceNotificationReceived);
            }
            List<RemotePresentitySubscriptionTarget> targets = new List<RemotePresentitySubscriptionTarget>();
            // A null list throws from the foreach. Each string becomes one subscription target,
            // with no check against duplicates or presentities already watched.
            foreach (string presentity in presentities) {
                targets.Add(new RemotePresentitySubscriptionTarget(presentity));
            }
            m_remotePresenceView.StartSubscribingToPresentities(targets);
        }

        /// <summary>
        /// The presentities this user watches.
        /// </summary>
        public List<string> SubscribedPresentities {
            // Returns a new copy on each read, and an empty list before the first
            // SubscribePresentities call, so callers can change the result without touching the
            // view.
            get { return m_remotePresenceView == null ? new List<string>(0) : new List<string>(m_remotePresenceView.GetPresentities()); }
        }

        void RemotePresenceView_PresenceNotificationReceived(object sender, RemotePresentitiesNotificationEventArgs e) {
            try {
                m_logger.Info("RemotePresenceView_PresenceNotificationReceived: *** new event received for " + this.m_userId + " ***");
                // Each batch of remote notifications is forwarded as one event built from
                // e.Notifications. Unlike the local handler, the factory result is passed to the
                // callback as it is.
                m_eventCallback.Invoke(PresenceUtils.CreateUserStatusEvent(m_userId, e.Notifications));
            } catch(Exception e1) {
                m_logger.Error("RemotePresenceView_PresenceNotificationReceived: failed: " + m_logId, e1);
            }
        }

        public void SubscribeSelfPresence(UcmaUserAgent userAgent) {
            if (m_logger.IsDebugEnabled) m_logger.Debug("SubscribeSelfPresence entered: " + m_logId);
            try {
                // The agent is passed as the async state so that PresenceSubscribeCompleted can
                // reach the same endpoint to call EndSubscribe. A failure to begin is only logged,
                // and the caller is not told.
                userAgent.UserEndpoint.LocalOwnerPresence.BeginSubscribe(new AsyncCallback(PresenceSubscribeCompleted), userAgent);
                if (m_logger.IsDebugEnabled) m_logger.Debug("SubscribeSelfPresence: BeginSubscribe succeeded" + m_logId);
            } catch (Exception e) {
                m_logger.Error("SubscribeSelfPresence: BeginSubscribe failed:" + m_logId, e);
            }
        }

        private void PresenceSubscribeCompleted(IAsyncResult result) {
            if (m_logger.IsDebugEnabled) m_logger.Debug("PresenceSubscribeCompleted entered" + m_logId);

            try {
                // If the state is not a UcmaUserAgent, the as cast yields null and the next line
                // throws a NullReferenceException, which the catch logs like any EndSubscribe
                // failure.
                UcmaUserAgent userAgent = result.AsyncState as UcmaUserAgent;
                // In the Begin/End pattern, EndSubscribe is where an asynchronous failure is
                // rethrown, so the outcome of the subscription is only seen here.
                userAgent.UserEndpoint.LocalOwnerPresence.EndSubscribe(result);
                if (m_logger.IsDebugEnabled) m_logger.Debug("PresenceSubscribeCompleted: EndSubscribe succeeded:" + m_logId);
            } catch (Exception e) {
                m_logger.Error("PresenceSubscribeCompleted: EndSubscribe failed:" + m_logId, e);
            }
        }

        private static readonly ILog m_logger = LogManager.GetLogger(typeof(UcmaPresenceEventHandler).FullName);
    }
}
