using System;
using System.Text;

using log4net;

using com.siemens.symphonia.ucma;
using com.siemens.symphonia.ucma.im;

namespace com.siemens.symphonia.ucc.im
{
    /// <summary>
    /// Accepts a chat offered to the user, named by the conference id of its IncomingImSessionEvent.
    /// </summary>
    public class AcceptImSessionRequest : UccRequest
    {
        private string conferenceId;

        public AcceptImSessionRequest()
        {
        }

        virtual public string ConferenceId { get => conferenceId; set => conferenceId = value; }

        public AcceptImSessionRequest(String userId, String conferenceId)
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
        /// The accept runs on the user's instant messaging handler; any exception goes back to the
        /// client as a failed response instead of being thrown.
        /// </summary>
        public override void execute(PendingRequest request)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("execute: AcceptImSessionRequest received: userId=" + UserId +
                    " conferenceId=" + conferenceId);
            }

            UcmaInstantMessagingEventHandler ucmaIMEventHandler = request.UserAgent.InstantMessageEventHandler;
            try
            {
                ucmaIMEventHandler.AcceptIncomingCall(conferenceId, request);

                if (m_logger.IsDebugEnabled)
                    m_logger.Debug("execute: AcceptImSessionRequest succeeded");
            }
            catch (Exception exception)
            {
                m_logger.Error("execute: Exception in AcceptIncomingCall");
                ucmaIMEventHandler.SendFailedResponse(request, exception);
            }
        }
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(AcceptImSessionRequest).FullName);
    }
}
