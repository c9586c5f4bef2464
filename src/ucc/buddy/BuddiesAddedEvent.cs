using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using com.siemens.symphonia.ucc.dto;

namespace com.siemens.symphonia.ucc.buddy
{
    /// <summary>
    /// An event sent as a response to a GetSubscriptionListRequest or as a response to updates in the server.
    /// </summary>
    public class BuddiesAddedEvent : UccEvent
    {
        /// <summary>
        /// Carries buddies for the user; the event may come from a request or from a server-side
        /// update.
        /// </summary>
        private List<Buddy> buddyList;



        public BuddiesAddedEvent() : base()
        { }


        public BuddiesAddedEvent(String userId, List<Buddy> buddyList): base(userId)
        {
            this.buddyList = buddyList;
        }

        /// <summary>
        /// The list of buddies which were added or updated, as specified by the BuddyUpdateType.
        /// </summary>
        public List<Buddy> BuddyList
        {
            get { return buddyList; }
            set { buddyList = value; }
        }



        public override String ToString()
        {
            StringBuilder ret = new StringBuilder();

            ret.Append(base.ToString()).Append(", buddyList=").Append(buddyList == null ? null : String.Join(",", buddyList));

            return ret.ToString();
        }
    }
}
