using System;
using System.Linq;
using System.Text;

using com.siemens.symphonia.ucc.dto;

namespace com.siemens.symphonia.ucc.buddy
{
    /// <summary>
    /// The response to a GetBuddyInfoRequest, containing the information of the requested buddy.
    /// </summary>
    public class GetBuddyInfoResponse : UccResponse
    {
        private Buddy buddy;



        public GetBuddyInfoResponse() : base()
        { }


        public GetBuddyInfoResponse(String requestId, String userId, Buddy buddy)
            : base(requestId, userId)
        {
            this.buddy = buddy;
        }

        /// <summary>
        /// The buddy whose information was requested.
        /// </summary>
        public virtual Buddy Buddy
        {
            set
            {
                this.buddy = value;
            }
            get
            {
                return this.buddy;
            }
        }

        /// <summary>
        /// Appending the buddy calls Buddy.ToString; a null buddy appends nothing.
        /// </summary>
        public override String ToString()
        {
            StringBuilder ret = new StringBuilder();

            ret.Append(base.ToString()).Append(", buddy=").Append(this.buddy);

            return ret.ToString();
        }
    }
}
