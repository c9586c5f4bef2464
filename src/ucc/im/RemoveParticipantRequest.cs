/*
 * Request naming a conference and a chat partner; execute passes both, with the PendingRequest, to
 * RemoveParticipant on the user's instant messaging handler. Debug lines are written before and
 * after the call when debug logging is on.
 */
using System;
using System.Text;

using log4net;

using com.siemens.symphonia.ucma;
using com.siemens.symphonia.ucma.im;

namespace com.siemens.symphonia.ucc.im
{
    /// <summary>
    /// Removes a chat partner from a conference of the user.
    /// </summary>
    public class RemoveParticipantRequest : UccRequest
    {
        private string conferenceId;
        private string chatPartnerId;

        public RemoveParticipantRequest()
        {
        }

        virtual public string ConferenceId { get => conferenceId; set => conferenceId = value; }
        virtual public string ChatPartnerId { get => chatPartnerId; set => chatPartnerId = value; }

        /// <summary>
        /// Order is userId, conferenceId, chatPartnerId; both ids are stored as given, with no
        /// check for null or empty.
        /// </summary>
        public RemoveParticipantRequest(String userId, String conferenceId, String chatPartnerId)
            : base(userId)
        {
            this.conferenceId = conferenceId;
            this.chatPartnerId = chatPartnerId;
        }

        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(base.ToString()).Append(", conferenceId=").Append(conferenceId).Append(", chatPartnerId=").Append(chatPartnerId);

            return sb.ToString();
        }

        /// <summary>
        /// The removal runs on the user's instant messaging handler; any exception goes back to the
        /// client as a failed response instead of being thrown.
        /// </summary>
        public override void execute(PendingRequest request)
        {
            if (m_logger.IsDebugEnabled)
            {
                // Logs this request's own UserId, whereas AddBuddiesRequest logs the user id of
                // the request's user agent.
                m_logger.Debug("execute: RemoveParticipantRequest received: userId=" + UserId +
                    " conferenceId=" + conferenceId + " chatPartnerId=" + chatPartnerId);
            }

            // Taken before the try, so an exception while getting the handler leaves execute
            // instead of becoming a failed response.
            UcmaInstantMessagingEventHandler ucmaIMEventHandler = request.UserAgent.InstantMessageEventHandler;
            try
            {
                ucmaIMEventHandler.RemoveParticipant(conferenceId, chatPartnerId, request);

                // Shows only that RemoveParticipant returned without throwing.
                if (m_logger.IsDebugEnabled)
                    m_logger.Debug("execute: RemoveParticipantRequest succeeded");
            }
            catch (Exception exception)
            {
                m_logger.Error("execute: Exception in RemoveParticipant");
                ucmaIMEventHandler.SendFailedResponse(request, exception);
            }
        }
        /// <summary>
        /// Declared after the methods, yet as a static field it is initialized before any instance
        /// of the class can run execute.
        /// </summary>
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(RemoveParticipantRequest).FullName);
    }
}
