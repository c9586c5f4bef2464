/*
 * Wraps a UserPresenceStatus for one user as a UccEvent. The user id is passed to the base event,
 * and the status is kept here and appended to the base text in ToString.
 */
using System.Text;
using com.siemens.symphonia.ucc.dto;

namespace com.siemens.symphonia.ucc.presence {
    public class UserStatusChangedEvent : UccEvent {
        private UserPresenceStatus status;

        public virtual UserPresenceStatus Status {
            set {
                this.status = value;
            }
            get {
                return status;
            }
        }

        public UserStatusChangedEvent() {
        }

        public UserStatusChangedEvent(string userId,
            UserPresenceStatus status)
            : base(userId) {
            this.status = status;
        }

        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            sb.Append(base.ToString())
                .Append(", status=").Append(status);
            return sb.ToString();
        }
    }
}
