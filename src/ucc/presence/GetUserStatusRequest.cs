/*
 * Queries the presence of a list of presentities and answers with their status and note. execute
 * starts an asynchronous presence query for the "state" and "note" categories and passes the
 * pending request as async state. PresenceQueryCompleted ends the query and converts the
 * notifications with PresenceUtils.CreateUserStatusEvent. It stores the result as the pending
 * request's Response, then invokes the finished callback with no exception. A failure when
 * starting or ending the query goes through PresenceUtils.sendFailedResponse instead. That sets a
 * FailedResponse and invokes the same callback with the exception, so each path ends in one
 * callback call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using log4net;
using Microsoft.Rtc.Collaboration.Presence;

namespace com.siemens.symphonia.ucc.presence
{
    public class GetUserStatusRequest : UccRequest
    {
        private List<String> presentities;

        /// <summary>
        /// default constructor
        /// </summary>
        public GetUserStatusRequest()
            : base()
        {
            // default
        }

        public GetUserStatusRequest(String userId, List<String> presentities)
            : base(userId)
        {
            this.presentities = presentities;
        }

        public List<string> Presentities
        {
            get
            {
                return presentities;
            }

            set
            {
                presentities = value;
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // A null list prints nothing after "presentities=", and so does an empty one.
            // Otherwise the URIs are joined by commas.
            sb.Append(base.ToString())
             .Append(", presentities=").Append(presentities == null ? null : String.Join(",", presentities));

            return sb.ToString();
        }

        /// <summary>
        /// Queries the presence of the presentities; the answer is a UserStatusEvent with their
        /// status and note.
        /// </summary>
        /// <param name="request"></param>
        public override void execute(ucma.PendingRequest request)
        {
            try
            {
                request.UserAgent.UserEndpoint.PresenceServices.BeginPresenceQuery(presentities, new string[] { "state", "note" }, null,
                    new AsyncCallback(PresenceQueryCompleted), request);
            }
            catch (Exception ex)
            {
                m_logger.Error("execute: BeginPresenceQuery failed", ex);
                PresenceUtils.sendFailedResponse(request, PresenceUtils.ERROR_MSG_OCS_EXCEPTION, ex);
            }
        }

        private void PresenceQueryCompleted(IAsyncResult result)
        {
            ucma.PendingRequest request = result.AsyncState as ucma.PendingRequest;
            try
            {
                IEnumerable<RemotePresentityNotification> notifications = request.UserAgent.UserEndpoint.PresenceServices.EndPresenceQuery(result);
                // One UserPresenceStatus is built per notification, keyed by its PresentityUri.
                // Status or Note stays unset where the notification lacks that data.
                request.Response = PresenceUtils.CreateUserStatusEvent(request.UserAgent.UserId, notifications);
            }
            catch (Exception ex)
            {
                m_logger.Error("PresenceQueryCompleted: EndPresenceQuery failed", ex);
                PresenceUtils.sendFailedResponse(request, PresenceUtils.ERROR_MSG_OCS_EXCEPTION, ex);
                // sendFailedResponse has already invoked the finished callback, so returning here
                // keeps it from running a second time below.
                return;
            }
            // This call is outside the try, so an exception thrown by the callback is not reported
            // as a failed response.
            request.RequestFinishedCallback(request, null);
        }

        private static readonly ILog m_logger = LogManager.GetLogger(typeof(GetUserStatusRequest).FullName);
    }
}
