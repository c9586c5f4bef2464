/*
 * Sends one text message into an existing conversation. The request carries the user id, a
 * conference id and the message text. execute hands these, with the pending request, to the user
 * agent's instant messaging handler. On success this method sets no response and leaves the answer
 * to the handler; if SendMsg throws, the handler sends a failure response.
 */
using System;
using System.Linq;
using System.Text;

using log4net;

using com.siemens.symphonia.ucma;
using com.siemens.symphonia.ucma.im;

namespace com.siemens.symphonia.ucc.im
{
    /// <summary>
    /// A request to send an instant message within a conversation.
    /// </summary>
    public class SendMsgRequest : UccRequest
    {
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(SendMsgRequest).FullName);
        #region instance attributes

        /// <summary>
        /// Identifies the conversation that the message goes to; it is not validated here.
        /// </summary>
        private String conferenceId;
        private String msg;
        #endregion


        public SendMsgRequest() : base()
        {
        }

        public virtual String ConferenceId
        {
            get { return conferenceId; }
            set { conferenceId = value; }
        }




        public virtual String Msg
        {
            get { return msg; }
            set { msg = value; }
        }



        #region instance methods
        // Creates an instance of SendMsgRequest
        public SendMsgRequest(String userId, String conferenceId, String msg) : base(userId)
        {
            this.conferenceId = conferenceId;
            this.msg = msg;
        }



        public override String ToString()
        {
            StringBuilder ret = new StringBuilder();

            ret.Append(base.ToString()).Append(", conferenceId=").Append(conferenceId).Append(", msg=").Append(msg);

            return ret.ToString();
        }

        #endregion



        #region UccRequest members

        public override void execute(PendingRequest request)
        {
            // The check avoids building the log string when debug logging is off.
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("execute: " +
                    "SendMsgRequest received: userId=" + UserId + " conferenceId=" + conferenceId + "message=" + msg);
            }

            UcmaInstantMessagingEventHandler imEventHandler = request.UserAgent.InstantMessageEventHandler;

            try
            {
                // The pending request is passed on together with the conference and the text. The
                // last two arguments are the same for every call from here.
                imEventHandler.SendMsg(conferenceId, msg, request, true, null);

                if (m_logger.IsDebugEnabled)
                    m_logger.Debug("execute: SendMsg succeeded");
            }
            catch (Exception ex)
            {
                m_logger.Error("execute: Exception in SendMsg");
                // The failure is reported through the same handler that was asked to send the
                // message.
                imEventHandler.SendFailedResponse(request, ex);
            }
        }

        #endregion
    }
}
