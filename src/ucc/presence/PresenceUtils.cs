using System;
using System.Collections.Generic;
using System.Linq;

using log4net;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;

using com.siemens.symphonia.ucc.connector;
using com.siemens.symphonia.ucc.dto;
using com.siemens.symphonia.ucc.enums;
using com.siemens.symphonia.ucma;


namespace com.siemens.symphonia.ucc.presence
{
    /// <summary>
    /// Class encapsulating services around presence.
    /// </summary>
    internal static class PresenceUtils
    {
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(PresenceUtils).FullName);
       
        public const string ERROR_MSG_NO_VALID_VALUE = "No valid status value";
        public const string ERROR_MSG_OCS_EXCEPTION = "OCS Exception occured";

        #region conversions

        /// <summary>
        /// converts the ucc presence status to a ocs status
        /// </summary>
        /// <param name="uccUserPresenceStatus"></param>
        /// <returns>negative if the input convertion is not possible</returns>
        internal static int UccStatusToOCSStatus(PresenceStatus uccUserPresenceStatus)
        {
            // Stays -1 for unknown, offline and any unlisted value; callers treat a negative
            // result as 'cannot convert'.
            int result = -1; // dummy value

            switch (uccUserPresenceStatus)
            {
                case PresenceStatus.active:
                case PresenceStatus.activeIdle:
                    // Both active states map to a single OCS value, so this mapping loses detail
                    // and does not round-trip: 3500 comes back as active, never activeIdle.
                    result = OcsUserPresenceStatus.AVAILABLE;
                    break;
  
                case PresenceStatus.away:
                case PresenceStatus.mobile:
                case PresenceStatus.mobileAway:
                case PresenceStatus.autoAway:
                case PresenceStatus.meeting:
                    // Five UCC states collapse to one value, which OcsStatusToUccStatus returns as
                    // away.
                    result = OcsUserPresenceStatus.AWAY;
                    break;

                case PresenceStatus.beRightBack:

                    result = OcsUserPresenceStatus.BE_RIGHTBACK;
                    break;

                case PresenceStatus.busy:
                case PresenceStatus.busyIdle:

                    result = OcsUserPresenceStatus.BUSY;
                    break;

                case PresenceStatus.dnd:
                    result = OcsUserPresenceStatus.DND;
                    break;

                case PresenceStatus.unknown:
                case PresenceStatus.offline:
                    break;
            }

            return result;
        }

        /// <summary>
        /// converts the ucc media status to a ocs status
        /// </summary>
        /// <param name="uccMediaStatus"></param>
        /// <returns>negative if the input convertion is not possible</returns>
        internal static int UccMediaStatusToOCSMediaStatus(MediaStatus uccMediaStatus)
        {
            // Only busy and available can be converted; every other media status yields -1.
            int result = -1;

            switch (uccMediaStatus)
            {
                case MediaStatus.busy:
                    result = OcsUserPresenceStatus.BUSY;
                    break;

                case MediaStatus.available:
                    result = OcsUserPresenceStatus.AVAILABLE;
                    break;
            }

            return result;
        }

        /// <summary>
        /// converts the ocs presence status to an ucc status
        /// the status values must be explitly checked because there is no exact mapping between the stati
        /// </summary>
        /// <param name="userStatus"></param>
        /// <returns></returns>
        internal static PresenceStatus OcsStatusToUccStatus(long userStatus)
        {
            PresenceStatus result = PresenceStatus.unknown; // mapping not found

            // Exact known values are matched first; any other value falls back to the range
            // mapping.
            switch (userStatus)
            {
                case OcsUserPresenceStatus.UNKNOWN:
                    result = PresenceStatus.unknown;
                    break;
                case OcsUserPresenceStatus.AVAILABLE:
                    result = PresenceStatus.active;
                    break;
                case OcsUserPresenceStatus.IDLE_ONLINE:
                    result = PresenceStatus.activeIdle;
                    break;
                case OcsUserPresenceStatus.BUSY:
                    result = PresenceStatus.busy;
                    break;
                case OcsUserPresenceStatus.IDLE_BUSY:
                    result = PresenceStatus.busyIdle;
                    break;
                case OcsUserPresenceStatus.DND:
                    result = PresenceStatus.dnd;
                    break;
                case OcsUserPresenceStatus.BE_RIGHTBACK:
                    result = PresenceStatus.beRightBack;
                    break;
                case OcsUserPresenceStatus.AWAY:
                    result = PresenceStatus.away;
                    break;
                // Both offline and invisible are reported as offline, so the two cannot be told
                // apart on the UCC side.
                case OcsUserPresenceStatus.OFFLINE_2:
                case OcsUserPresenceStatus.OFFLINE:
                    result = PresenceStatus.offline;
                    break;
                default:
                    result = OcsStatusRangeToUccStatus(userStatus);
                    break;

            }

            return result;
        }


        /// <summary>
        /// User Status is calculated from a Userrole and user activity. 
        /// Therefore the status is coded as ranges, not single values.
        /// </summary>
        /// <param name="userStatus"></param>
        /// <returns></returns>
        internal static PresenceStatus OcsStatusRangeToUccStatus(long userStatus)
        {
            PresenceStatus result = PresenceStatus.unknown;

            // A value outside every range yields unknown, e.g. all negatives other than -1.
            // Example: 4600 gives activeIdle, 13000 gives beRightBack, 16000 gives away.
            if (userStatus >= 0 && userStatus <= 4499)       //0 to 4499 : Available*, -1 is Unknown, even it is covered
                result = PresenceStatus.active;
            else if (userStatus >= 4500 && userStatus <= 5999) // Idles 4500 up to 5999
                result = PresenceStatus.activeIdle;
            else if (userStatus >= 6000 && userStatus <= 7499) // Busy
                result = PresenceStatus.busy;
            else if (userStatus >= 7500 && userStatus <= 8999) // Busys
                result = PresenceStatus.busyIdle;
            else if (userStatus >= 9000 && userStatus <= 11999)       //10 to 11 are OnThePhone states which are among Busies
                result = PresenceStatus.dnd;
            else if (userStatus >= 12000 && userStatus <= 14999) // Be right back
                result = PresenceStatus.beRightBack;
            else if (userStatus >= 15000 && userStatus <= 17999)       //15 to 17 are Away states, 13999 is non existent OOF state, so no check for it
                result = PresenceStatus.away;
            else if (userStatus >= 18000) // Inactive states, 18000 is Offline, no check for its existence as final else will take care of everything else other than available values
                result = PresenceStatus.offline;
            else
                result = PresenceStatus.unknown;

            return result;
        }

        /// <summary>
        /// converts the ocs mediastatus to an ucc status
        /// this is needed because the ocs gives single values and not ranges as in user presence
        /// </summary>
        /// <param name="ocsMediaStatus"></param>
        /// <returns></returns>
        internal static MediaStatus OcsMediaStatusToUccMediaStatus(int ocsMediaStatus)
        {
            MediaStatus result = MediaStatus.unknown; // mapping not found

            switch (ocsMediaStatus)
            {
                case OcsUserPresenceStatus.AVAILABLE:
                    result = MediaStatus.available;
                    break;
                case OcsUserPresenceStatus.BUSY:
                    result = MediaStatus.busy;
                    break;
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Creates a UserStatusChangedEvent out of the UCMA origin data type. 
        /// Used in all cases where UCC information has to be retrieved, also notifications.
        /// </summary>
        /// <param name="userId">User/Endpoint information, which was queried</param>
        /// <param name="info">LocalPresentityNotificationEventArgs retrieved from UCMA </param>
        /// <returns></returns>
        internal static UserStatusChangedEvent CreateUserStatusChangedEvent(string userId, LocalPresentityNotificationEventArgs info)
        {
            PresenceStatus userCurrentStatus = PresenceStatus.unknown;
            // Media is never filled from the notification, so it stays unset on the event.
            MediaStatus userCurrentMedia = MediaStatus.unknown;
            string userCurrentNote = null;
            bool ucmaStatusValueExists = false;
            bool ucmaMediaValueExists = false;
            bool ucmaNoteValueExists = false;

            // Each part is copied only when UCMA supplied it, so fields the notification omits
            // stay at their defaults.
            if (info.PersonalNote != null)
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("CreateUserStatusChangedEvent: for userId: '" + userId + "' note with value: " + info.PersonalNote.Message);
                }

                userCurrentNote = info.PersonalNote.Message;
                ucmaNoteValueExists = true;
            }
            if (info.AggregatedPresenceState != null)
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("CreateUserStatusChangedEvent: for userId: '" + userId + "' AggregatedPresenceState with value: " + info.AggregatedPresenceState.AvailabilityValue);
                }

                userCurrentStatus = OcsStatusToUccStatus(info.AggregatedPresenceState.AvailabilityValue);
                ucmaStatusValueExists = true;
            }

            // if any data exist, create an UserStatusChanged object
            if (ucmaStatusValueExists == true || ucmaNoteValueExists == true || ucmaMediaValueExists == true)
            {
                 if (m_logger.IsDebugEnabled)
                 {
                    m_logger.Debug("CreateUserStatusChangedEvent: creating UserStatusChangedEvent...");
                 }

                // set status values to UserStatusChangedEvent
                UserStatusChangedEvent statusChangedEvent = new UserStatusChangedEvent();
                statusChangedEvent.UserId = userId;

                UserPresenceStatus presenceStatus = new UserPresenceStatus();

                // set user Id
                presenceStatus.UserId = userId;

                // set user status
                if (ucmaStatusValueExists == true)
                {
                    presenceStatus.Status = userCurrentStatus;
                }

                // set user note
                if (ucmaNoteValueExists == true)
                {
                    presenceStatus.Note = userCurrentNote;
                }

                // set user media
                if (ucmaMediaValueExists == true)
                {
                    presenceStatus.Media = userCurrentMedia;
                }

                statusChangedEvent.Status = presenceStatus;
                
                m_logger.Info("CreateUserStatusChangedEvent: UserStatusChangedEvent created: " + statusChangedEvent);

                return statusChangedEvent;
            }

            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("CreateUserStatusChangedEvent: no status decided, returning null...");
            }
            return null;
        }

        /// <summary>
        /// Creates a UserStatusEvent for userId with the status and note of each watched presentity.
        /// </summary>
        internal static UserStatusEvent CreateUserStatusEvent(string userId, IEnumerable<RemotePresentityNotification> notifications)
        {
            List<UserPresenceStatus> statusList = new List<UserPresenceStatus>();
            foreach (RemotePresentityNotification notification in notifications)
            {
                UserPresenceStatus status = new UserPresenceStatus();
                status.UserId = notification.PresentityUri;
                if (notification.AggregatedPresenceState != null)
                {
                    status.Status = OcsStatusToUccStatus(notification.AggregatedPresenceState.AvailabilityValue);
                }
                if (notification.PersonalNote != null)
                {
                    status.Note = notification.PersonalNote.Message;
                }
                statusList.Add(status);
            }
            return new UserStatusEvent(userId, statusList);
        }

        /// <summary>
        /// Creates an UccMessage out of a list of the presence subscriptions to sent it back for notify from Subscriber queue. 
        /// List of permitted does not need to be reported back for accepted,
        /// since a new subscription put into the member list is considered accepted by initial state.
        /// 
        /// Usage:
        /// this method is only used when subscriber got subscriptions from another client via different server
        /// in this case previously blocked contacts should be individually unblocked
        /// previously accepted contacts do not need to be reported 
        /// because an active unblock ("PresenceAuthorizationState.Allowed") is equal to an initial subscription.
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="currentMembersBlocked">List of currently blocked contacts</param>
        /// <param name="oldMembersBlocked">List of previously blocked contacts</param>
        /// <returns></returns>
        internal static PrivacyListChangedEvent CreatePrivacyListChangedEvent(string userId, List<string> currentMembersBlocked, List<string> oldMembersBlocked)
        {
            List<PresenceSubscription> presentitiesList = new List<PresenceSubscription>(0);

            // don't do anything if old and current member list are empty
            if (oldMembersBlocked.Count == 0 && currentMembersBlocked.Count == 0)
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("old and current member list are empty - nothing to do");
                }

                return null;
            }

            // old member list is empty and current member list is filled - all blocks will be reported
            if (oldMembersBlocked.Count == 0 && currentMembersBlocked.Count > 0)
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("old member list is empty / current member list is filled -> new blocked users");

                    String blockedToStr = "";
                    foreach (string contact in currentMembersBlocked)
                    {
                        blockedToStr += contact;
                        blockedToStr += ";";
                    }
                    m_logger.Debug("Content of currentMembersBlocked: " + blockedToStr);
                }
                 
                foreach (String contact in currentMembersBlocked)
                {
                    PresenceSubscription subscribe = new PresenceSubscription();
                    subscribe.Presentity = contact;
                    subscribe.Permission = Permission.block;
                    presentitiesList.Add(subscribe);
                }
            }
            // old member list is filled and current member list is empty - all accepts will be reported
            else if (oldMembersBlocked.Count > 0 && currentMembersBlocked.Count == 0)
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("old member list is filled / current member list is empty - > new accepted users");

                    String oldBlockedToStr = "";
                    foreach (string contact in oldMembersBlocked)
                    {
                        oldBlockedToStr += contact;
                        oldBlockedToStr += ";";
                    }
                    m_logger.Debug("Content of oldMembersBlocked: " + oldBlockedToStr);
                }

                foreach (String contact in oldMembersBlocked)
                {
                    PresenceSubscription subscribe = new PresenceSubscription();
                    subscribe.Presentity = contact;
                    subscribe.Permission = Permission.accept;
                    presentitiesList.Add(subscribe);
                }
            }

            // both lists are filled
            else if (oldMembersBlocked.Count > 0 && currentMembersBlocked.Count > 0)
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("old member list is filled / current member list is filled");

                    String oldBlockedToStr = "";
                    foreach (string contact in oldMembersBlocked)
                    {
                        oldBlockedToStr += contact;
                        oldBlockedToStr += ";";
                    }
                    m_logger.Debug("Content of oldMembersBlocked: " + oldBlockedToStr);
                    
                    oldBlockedToStr = "";
                    foreach (string contact in currentMembersBlocked)
                    {
                        oldBlockedToStr += contact;
                        oldBlockedToStr += ";";
                    }
                    m_logger.Debug("Content of currentMembersBlocked: " + oldBlockedToStr);
                }
                
                // new added blocks and new deleted blocks (unblocked contacts) are both reported
                {
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("members only in current member list -> new blocked users");
                    }
                    foreach (string contact in currentMembersBlocked)
                    {
                        // Contains is a linear search, so this loop is quadratic in list size.
                        if (oldMembersBlocked.Contains(contact) == false)
                        {
                            PresenceSubscription subscribe = new PresenceSubscription();
                            subscribe.Presentity = contact;
                            subscribe.Permission = Permission.block;
                            presentitiesList.Add(subscribe);
                        }
                    }

                }
                {
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("members only in old member list -> new accepted users");
                    }
                    foreach (string contact in oldMembersBlocked)
                    {
                        if (currentMembersBlocked.Contains(contact) == false)
                        {
                            PresenceSubscription subscribe = new PresenceSubscription();
                            subscribe.Presentity = contact;
                            subscribe.Permission = Permission.accept;
                            presentitiesList.Add(subscribe);
                        }
                    }
                }
            }

            // return null if presentitiesList is not filled
            if (presentitiesList.Count > 0)
            {
                PrivacyListChangedEvent ret = new PrivacyListChangedEvent();
                ret.UserId = userId;
                ret.PrivacyList = presentitiesList;
                return ret;
            }
            else
            {
                return null;
            }
        }


        #region error handling

        internal static void sendFailedResponse(PendingRequest request, String message, Exception ex)
        {
            // The failure is recorded on the pending request before the callback runs, so the
            // callback sees it in Response.
            request.Response = new FailedResponse(request.Request.RequestId, request.UserAgent.UserId, message);
            request.RequestFinishedCallback.Invoke(request, ex);
        }

        #endregion
    }
}
