/*
 * Response to a login request that adds a user account and a logon success flag to the request id
 * and user id kept by UccResponse.
 */
using System;
using System.Text;

namespace com.siemens.symphonia.ucc.connector
{
    public class LoginUserResponse : UccResponse
    {
        private string userAccount;
        private bool logonSucceeded;

        /// <summary>
        /// Leaves logonSucceeded false and userAccount null, so a response built this way and never
        /// filled reads as a failed logon.
        /// </summary>
        public LoginUserResponse()
        { }

        virtual public bool LogonSucceeded { get => logonSucceeded; set => logonSucceeded = value; }
        virtual public string UserAccount { get => userAccount; set => userAccount = value; }

        public LoginUserResponse(string requestId, string userId, string userAccount, bool logonSucceeded)
            : base(requestId, userId)
        {
            this.userAccount = userAccount;
            this.logonSucceeded = logonSucceeded;
        }

        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();
            // The bool is appended as "True" or "False".
            sb.Append(base.ToString())
                .Append(", userAccount=").Append(userAccount)
                .Append(", logonSucceeded=").Append(logonSucceeded);
            return sb.ToString();
        }
    }
}
