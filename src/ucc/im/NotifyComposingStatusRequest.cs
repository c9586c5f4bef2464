/*
 * Represents a request that says whether a user is composing an instant message in a conference,
 * and carries it out against that user's agent. The request holds the user id, conference id and
 * composing status. execute takes the instant messaging event handler from the pending request's
 * user agent and asks it to notify the status. Any exception from that call is turned into a
 * failed response through the same handler rather than being rethrown.
 */
using System;
using System.Text;
using com.siemens.symphonia.ucc.enums;
using com.siemens.symphonia.ucma.im;
using com.siemens.symphonia.ucma;
using log4net;
using UccProxyWS;

namespace com.siemens.symphonia.ucc.im {
    /// <summary>
    /// This request is sent to indicate that a user is composing or not composing
    /// an instant message.
    /// </summary>
    public class NotifyComposingStatusRequest : UccRequest {
        private string userId;
        private string conferenceId;
        private ComposingStatus composingStatus;

        public NotifyComposingStatusRequest() {
        }

        public virtual string ConferenceId {
            set {
                this.conferenceId = value;
            }
            get {
                return this.conferenceId;
            }
        }

        public virtual ComposingStatus UccComposingStatus {
            set {
                this.composingStatus = value;
            }
            get {
                return this.composingStatus;
            }
        }

        /// <summary>
        /// Overrides the base UserId with a field kept in this class. The constructor fills both
        /// this field and the base through base(userId).
        /// </summary>
        public override string UserId {
            set {
                this.userId = value;
            }
            get {
                return this.userId;
            }
        }

        public NotifyComposingStatusRequest(string userId, string conferenceId,
            ComposingStatus composingStatus)
            : base(userId) {
            this.userId = userId;
            this.conferenceId = conferenceId;
            this.composingStatus = composingStatus;
        }

        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            sb.Append(base.ToString())
                .Append("userid=").Append(this.userId)
                .Append(", conferenceId=").Append(this.conferenceId)
                .Append(", composingStatus=").Append(this.composingStatus);
            return sb.ToString();
        }

        /// <summary>
        /// Fetching the handler happens before the try block, so only failures inside
        /// NotifyComposingStatus are reported back with SendFailedResponse. The same pending
        /// request is passed to both calls.
        /// </summary>
        override public void execute(PendingRequest request) {
            if (m_logger.IsDebugEnabled) m_logger.Debug("execute: NotifyComposingStatusRequest received: userId=" + UserId + " conferenceId=" + this.conferenceId
                                       + " role=" + this.composingStatus);

            UcmaInstantMessagingEventHandler handler = request.UserAgent.InstantMessageEventHandler;
            try {
                handler.NotifyComposingStatus(conferenceId, composingStatus, request);
                if (m_logger.IsDebugEnabled) m_logger.Debug("execute: NotifyComposingStatusRequest succeeded");
            } catch(Exception e) {
                m_logger.Error("execute: Exception in NotifyComposingStatus");
                handler.SendFailedResponse(request, e);
            }
        }

        private static readonly ILog m_logger = LogManager.GetLogger(typeof (NotifyComposingStatusRequest).FullName);
    }
}
