/*
 * Holds the presence statuses reported for one user as an event built on the base event, and gives
 * them a text form for logging by appending the statuses after the base text.
 */
using System.Collections.Generic;
using System.Text;
using com.siemens.symphonia.ucc.dto;

namespace com.siemens.symphonia.ucc.presence
{
    public class UserStatusEvent : UccEvent
    {
        private List<UserPresenceStatus> statusList;

        public UserStatusEvent()
            : base()
        {

        }

        public UserStatusEvent(string userId, List<UserPresenceStatus> statusList)
            : base(userId)
        {
            this.statusList = statusList;
        }

        public List<UserPresenceStatus> StatusList
        {
            get { return statusList; }
            set { statusList = value; }
        }


        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Each status is written with its own ToString and the statuses are joined by commas.
            // A null list adds nothing after "statusList=", since appending a null string appends
            // no text, and an empty list likewise prints nothing there.
            sb.Append(base.ToString()).Append(", statusList=").Append(statusList == null ? null : string.Join(",", statusList));
            return sb.ToString();
        }

    }
}
