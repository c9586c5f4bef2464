/*
 * Reuses AddBuddiesRequest's constructor and data to describe removing buddies, so the subclass
 * only gives the request its own type; ToString copies the base text through a StringBuilder
 * without adding anything.
 */
using System;
using System.Collections.Generic;
using System.Text;

using com.siemens.symphonia.ucc.dto;

namespace com.siemens.symphonia.ucc.buddy
{
    public class RemoveBuddiesRequest : AddBuddiesRequest
    {
        public RemoveBuddiesRequest()
        {
        }

        public RemoveBuddiesRequest(String userId, List<Buddy> buddies)
            : base(userId, buddies)
        { }

        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(base.ToString());
            return sb.ToString();
        }
    }
}
