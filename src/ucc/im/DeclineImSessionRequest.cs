/*
 * Request to decline an incoming instant-messaging session identified by a conference id. execute
 * takes the IM event handler from the pending request's user agent and asks it to decline that
 * conference; an exception from that call is logged and turned into a failed response through the
 * same handler instead of leaving execute.
 */
using System;
using System.Text;

using Microsoft.Rtc.Signaling;
using log4net;

using com.siemens.symphonia.ucma;
using com.siemens.symphonia.ucma.im;

namespace com.siemens.symphonia.ucc.im
{
    public class DeclineImSessionRequest : UccRequest
    {
        private string conferenceId;

        public DeclineImSessionRequest()
        {
        }

        virtual public string ConferenceId { get => conferenceId; set => conferenceId = value; }

        public DeclineImSessionRequest(String userId, String conferenceId)
            : base(userId)
        {
            this.conferenceId = conferenceId;
        }

        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(base.ToString()).Append(", conferenceId=").Append(conferenceId);

            return sb.ToString();
        }

        /// <summary>
        /// The pending request is handed to the handler together with this request's conference id.
        /// </summary>
        public override void execute(PendingRequest request)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("execute: DeclineImSessionRequest received: userId=" + UserId +
                    " conferenceId=" + conferenceId);
            }

            // Read before the try because the catch below needs this same handler to send the
            // failed response.
            UcmaInstantMessagingEventHandler ucmaIMEventHandler = request.UserAgent.InstantMessageEventHandler;
            try
            {
                ucmaIMEventHandler.DeclineIncomingCall(conferenceId, request);

                if (m_logger.IsDebugEnabled)
                    m_logger.Debug("execute: DeclineImSessionRequest succeeded");
            }
            catch (Exception exception)
            {
                m_logger.Error("execute: Exception in DeclineIncomingCall");
                ucmaIMEventHandler.SendFailedResponse(request, exception);
            }
        }
        /// <summary>
        /// One logger shared by all instances, named after the full class name.
        /// </summary>
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(DeclineImSessionRequest).FullName);
    }
}
