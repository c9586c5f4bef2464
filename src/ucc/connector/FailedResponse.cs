/*
 * Response for a failed request that adds an error message to the request id and user id held by
 * UccResponse.
 */
using System;
using System.Text;

namespace com.siemens.symphonia.ucc.connector
{
    public class FailedResponse : UccResponse
    {
        private String errorMsg;

        /// <summary>
        /// Leaves errorMsg null; StringBuilder.Append of a null string appends nothing, so ToString
        /// then ends in an empty "errorMsg=".
        /// </summary>
        public FailedResponse()
        { }

        virtual public string ErrorMsg { get => errorMsg; set => errorMsg = value; }

        public FailedResponse(String requestId, String userId, String errorMsg)
            : base(requestId, userId)
        {
            this.errorMsg = errorMsg;
        }

        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(base.ToString())
                .Append(", errorMsg=").Append(errorMsg);
            return sb.ToString();
        }
    }
}
