/*
 * Answers a logout request with one flag telling whether the logout worked, alongside the request
 * and user ids that the base response carries.
 */
using System;
using System.Linq;
using System.Text;

using com.siemens.symphonia.ucc;

namespace com.siemens.symphonia.ucc.connector
{
    /// <summary>
    /// The response which is sent as a result of processing a logout request.
    /// </summary>
    public class LogoutUserResponse : UccResponse
    {
        #region instance attributes

        /// <summary>
        /// Stays false until it is set, as it does after the parameterless constructor.
        /// </summary>
        private bool logoutSucceeded;
        #endregion



        public LogoutUserResponse() : base()
        { }

        public virtual bool LogoutSucceeded
        {
            get { return logoutSucceeded; }
            set { logoutSucceeded = value; }
        }
        #region instance methods

        public LogoutUserResponse(String requestId, String userId, bool succeeded) : base(requestId, userId)
        {
            this.logoutSucceeded = succeeded;
        }



        public override String ToString()
        {
            StringBuilder ret = new StringBuilder();

            // Appends the flag as True or False after the base fields.
            ret.Append(base.ToString()).Append(", logoutSucceeded=").Append(logoutSucceeded);

            return ret.ToString();
        }

        #endregion
    }
}
