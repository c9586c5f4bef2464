/*
 * Holds the answer to a request: the request itself, whether it was accepted, and an error code
 * and message. The four values are plain fields behind get/set properties. The constructor with
 * ids passes requestId and userId to the base response and stores only the request. That leaves
 * requestAccepted false, errorCode 0 and errorMsg null until they are set. ToString adds these
 * values after the base text.
 */
using System;
using System.Linq;
using System.Text;

namespace com.siemens.symphonia.ucc.connector
{
    /// <summary>
    /// see java side com.siemens.symphonia.connector.UccRequestResponse
    /// </summary>
    public class RequestResponse : UccResponse
    {
        private UccRequest request;
        private bool requestAccepted;
        private int errorCode;
        private String errorMsg;

        public RequestResponse()
            : base()
        {
            // default
        }

        public RequestResponse(String requestId, String userId, UccRequest request)
            : base(requestId, userId)
        {
            this.request = request;
        }

        public UccRequest Request
        {
            get
            {
                return request;
            }

            set
            {
                request = value;
            }
        }

        public bool RequestAccepted
        {
            get
            {
                return requestAccepted;
            }

            set
            {
                requestAccepted = value;
            }
        }

        public int ErrorCode
        {
            get
            {
                return errorCode;
            }

            set
            {
                errorCode = value;
            }
        }

        public String ErrorMsg
        {
            get
            {
                return errorMsg;
            }

            set
            {
                errorMsg = value;
            }
        }

        public override string ToString()
        {
            // Starting from the base text keeps the inherited fields first, before the values of
            // this class.
            StringBuilder builder = new StringBuilder(base.ToString());
            builder.Append(" ,requestAccepted=").Append(requestAccepted)
                   .Append(" ,errorCode=").Append(errorCode)
                   .Append(" ,errorMsg=").Append(errorMsg);

            // The null check keeps ToString from throwing when no request is attached. A null
            // errorMsg appends nothing after "errorMsg=".
            if (request == null)
            {
                return builder.Append(", request=null").ToString();
            }
            else
            {
                return builder.Append(", request=").Append(request.ToString()).ToString();
            }
        }
    }
}
