/*
 * Reuses BuddiesAddedEvent's user id and buddy list for the removal case; the subclass only gives
 * the event its own type, and ToString adds nothing to the base text.
 */
using System;
using System.Collections.Generic;

using com.siemens.symphonia.ucc.dto;

namespace com.siemens.symphonia.ucc.buddy
{
    public class BuddiesRemovedEvent : BuddiesAddedEvent
    {
        public BuddiesRemovedEvent()
        {
        }

        public BuddiesRemovedEvent(String userId, List<Buddy> buddyList)
            : base(userId, buddyList)
        { }

        public override String ToString()
        {
            return base.ToString();
        }
    }
}
