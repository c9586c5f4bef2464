/*
 * Login request that, when run, may apply an initial presence before it reports completion. If the
 * initial status is anything but unknown, execute chains a SetUserStatusRequest through its own
 * PendingRequest. That request's completion callback finds the original login request in
 * ClientData. Otherwise the login answers at once. Either way, the caller learns of completion
 * only through the original request's RequestFinishedCallback, which carries a LoginUserResponse.
 */
using System;
using System.Text;
using log4net;
using com.siemens.symphonia.ucc.connector;
using com.siemens.symphonia.ucc.dto;
using com.siemens.symphonia.ucc;
using com.siemens.symphonia.ucc.presence;
using com.siemens.symphonia.ucc.enums;

namespace com.siemens.symphonia.ucma
{
    public class LoginUserRequest : UccRequest
    {
        /// <summary>
        /// Logger 
        /// </summary>
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(LoginUserRequest).FullName);

        private string m_logId;

        internal PresenceStatus initialPresenceStatus;
        internal string userAccount;
        internal string userPassword;

        /// <summary>
        /// Leaves every field at its default: InitialPresenceStatus is unknown and m_logId stays
        /// null.
        /// </summary>
        public LoginUserRequest()
        {
        }

        public virtual PresenceStatus InitialPresenceStatus
        {
            get
            {
                return this.initialPresenceStatus;
            }
            set
            {
                this.initialPresenceStatus = value;
            }
        }

        public virtual string UserAccount
        {
            get
            {
                return this.userAccount;
            }
            set
            {
                this.userAccount = value;
            }
        }

        public virtual string UserPassword
        {
            get
            {
                return this.userPassword;
            }
            set
            {
                this.userPassword = value;
            }
        }

        /*
         * Create Login user object. Does not start the actual login handling at SIP/SIMPLE.
         */
        public LoginUserRequest(string userId, string userAccount, string userPassword, PresenceStatus initialPresenceStatus) : base(userId)
        {
            this.userAccount = userAccount;
            this.userPassword = userPassword;
            this.initialPresenceStatus = initialPresenceStatus;
            // base.ToString() calls the base implementation directly, not the override below, so
            // the stored id leaves out the account and password details.
            m_logId = base.ToString();
        }

        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Reports only whether a password is present, which keeps the password itself out of
            // any text built from this request.
            sb.Append(base.ToString()).Append(", userAccount=").Append(userAccount).Append(", userPassword is set=").Append(userPassword != null);
            sb.Append(", initialPresenceStatus=").Append(initialPresenceStatus.ToString());
            return sb.ToString();
        }

        /*
         * This method is called to start the processing of the Login request.
         * It has to call the PendingRequestResponse callback to inform the pending request framework that this pending request is completed.
         */
        public override void execute(PendingRequest request)
        {
            if (InitialPresenceStatus != PresenceStatus.unknown)
            {

                // Location and Note are left null. Only Status comes from this request.
                UserPresenceStatus userPresenceStatus = new UserPresenceStatus();
                userPresenceStatus.Status = InitialPresenceStatus;
                userPresenceStatus.Location = null;
                userPresenceStatus.Note = null;

                SetUserStatusRequest setUserStatusRequest = new SetUserStatusRequest(UserId, userPresenceStatus);
                // Reusing the login's request id ties the status change to the same client
                // request.
                setUserStatusRequest.RequestId = request.Request.RequestId;
                PendingRequest pendingRequest = new PendingRequest(request.UserAgent, setUserStatusRequest, new PendingRequestResponse(OnSetInitialPresenceStatusRequestResponse));
                // Stores the outer login request so the callback, which receives only the inner
                // PendingRequest, can find and complete it.
                pendingRequest.ClientData = request;
                setUserStatusRequest.execute(pendingRequest);
            }
            else
            {
                // With no status to apply, the response is set and completion is reported
                // immediately with a null exception.
                LoginUserResponse loginUserResponse = new LoginUserResponse(request.Request.RequestId, UserId, UserAccount, true);
                request.Response = loginUserResponse;
                request.RequestFinishedCallback(request, null);
            }
        }

        /// <summary>
        /// Completes the login once the status change returns. The response is built with the same
        /// true flag as the direct path. Any exception from the status change is passed to the
        /// login's callback along with it.
        /// </summary>
        public void OnSetInitialPresenceStatusRequestResponse(PendingRequest pendingRequest, Exception ex)
        {
            try
            {
                PendingRequest loginRequest = pendingRequest.ClientData as PendingRequest;
                LoginUserResponse loginUserResponse = new LoginUserResponse(loginRequest.Request.RequestId, UserId, UserAccount, true);
                loginRequest.Response = loginUserResponse;

                // Informing pending request framework that the LoginUserRequest is completed.
                loginRequest.RequestFinishedCallback(loginRequest, ex);
            }
            catch (Exception e) {
                // Errors here are only printed. An example is ClientData not holding a
                // PendingRequest, which makes loginRequest null. If such an error occurs before
                // the callback call, the login is never reported complete.
                Console.WriteLine(e.StackTrace);
            }
        }
    }
}
