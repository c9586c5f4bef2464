/*
 * Closes all instant-message sessions of the requesting user when executed. execute takes the
 * instant-messaging event handler from the pending request's user agent and passes it the pending
 * request. If the close throws, the same handler is asked to send a failed response carrying that
 * exception. Success is only logged at debug level, and execute itself sets no response.
 */
using System;
using System.Linq;
using System.Text;

using com.siemens.symphonia.ucma;
using com.siemens.symphonia.ucma.im;
using com.siemens.symphonia.ucc.presence;

using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;

using log4net;

namespace com.siemens.symphonia.ucc.im
{
    /// <summary>
    /// Request that initiates closing all open instant message session (Conversation).
    /// </summary>
    public class CloseAllOpenImSessionsRequest : UccRequest
    {
        /// <summary>
        /// default constructor
        /// </summary>
        public CloseAllOpenImSessionsRequest()
            : base()
        {
        }

        public CloseAllOpenImSessionsRequest(String userId)
            : base(userId)
        {
       
        }

        /// <summary>
        /// Adds nothing to the base text, so the output equals base.ToString().
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(base.ToString());

            return sb.ToString();
        }

        /// <summary>
        /// Execute request
        /// </summary>
        /// <param name="request"></param>
        public override void execute(PendingRequest request)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("execute: CloseAllOpenImSessionsRequest received: userId=" + this.UserId);
            }
        
            // The handler is read before the try so the catch block can reuse it. An exception
            // while reading it is therefore not turned into a failed response.
            UcmaInstantMessagingEventHandler messagingEvtHdl = request.UserAgent.InstantMessageEventHandler;
           
            try
            {
                messagingEvtHdl.CloseAllImSessions(request); 
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("execute: CloseAllImSessions succeeded");
                }
            }
            catch (Exception exc)
            {
                m_logger.Error("execute: Exception in CloseAllImSessions");
                messagingEvtHdl.SendFailedResponse(request, exc);
            }
        }

        /// <summary>
        /// The logger is named after the full type name, so its output can be filtered per request
        /// type.
        /// </summary>
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(CloseAllOpenImSessionsRequest).FullName);
    }
}
