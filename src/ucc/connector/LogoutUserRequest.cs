/*
 * Asks the user's UCMA agent to terminate its user endpoint and reports logout success to the
 * caller at once. The success response is built and handed to the request's finish callback right
 * after the terminate call returns, whatever the termination outcome. That outcome reaches only
 * OnTerminateUserEndpointCompleted, which just logs it.
 */
using System.Web;

using log4net;

using com.siemens.symphonia.ucc;
using com.siemens.symphonia.ucma;

namespace com.siemens.symphonia.ucc.connector
{
    /// <summary>
    /// Logout Request
    /// </summary>
    public class LogoutUserRequest : UccRequest
    {
        private string m_logId = null;

        public LogoutUserRequest()
        {}

        public LogoutUserRequest(string userId)
            : base(userId)
        {
            // The log prefix is set only here. After the default constructor it stays null, which
            // string concatenation in the completion log treats as empty.
            m_logId = base.ToString();
        }

        public override string ToString()
        {
            return base.ToString();
        }

        /// <param name="request"> the related PendingRequest object </param> 
        public override void execute(PendingRequest request)
        {
            // tell UCMA UserEndpoint to terminate
            UcmaUserAgent ua = request.UserAgent;
            ua.TerminateUserEndpoint(OnTerminateUserEndpointCompleted);

            // The third argument marks success and is always true, independent of the endpoint
            // termination result.
            request.Response = new LogoutUserResponse(request.Request.RequestId, UserId, true);
            request.RequestFinishedCallback(request, null);
        }

        public delegate void TerminateUserEndpointCompleted(UcmaUserAgent userAgent, System.Exception ex);
        internal void OnTerminateUserEndpointCompleted(UcmaUserAgent userAgent, System.Exception ex)
        {
            if (m_logger.IsDebugEnabled)
            {
                if (ex != null)
                {
                    m_logger.Debug(m_logId + "LogoutUserRequestOnTerminateUserEndpointCompleted: FAILED. userAgent=" + userAgent, ex);
                }
                else
                {
                    m_logger.Debug(m_logId + "LogoutUserRequestOnTerminateUserEndpointCompleted: succeded. userAgent=" + userAgent);
                }
            }
        }
        private readonly static ILog m_logger = LogManager.GetLogger(typeof(LogoutUserRequest).FullName);
    }
}
