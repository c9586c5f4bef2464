using System;
using System.Collections.Generic;

using com.siemens.symphonia.ucc.dto;

namespace com.siemens.symphonia.ucc.buddy
{
    /// <summary>
    /// An event sent as a response to a GetSubscriptionListRequest or as a response to updates in the server.
    /// </summary>
    public class BuddiesUpdatedEvent : BuddiesAddedEvent
    {


        /// <summary>
        /// Same payload as BuddiesAddedEvent; only the type tells receivers the buddies changed
        /// rather than were added.
        /// </summary>
        public BuddiesUpdatedEvent() : base()
        { }


        public BuddiesUpdatedEvent(String userId, List<Buddy> buddyList)
            : base(userId, buddyList)
        {
        }





        public override String ToString()
        {
            return base.ToString();
        }
    }
}
