/*
 * Carries an instant-messaging error as a UccEvent. The user id goes to the base event, while the
 * conference id and ImError code are kept here, settable through properties and shown by ToString.
 */
using System.Text;
using com.siemens.symphonia.ucc.enums;

namespace com.siemens.symphonia.ucc.im {
    public class ImErrorEvent : UccEvent {
        private string conferenceId;
        private ImError errorCode;

        public ImErrorEvent() {
        }

        public virtual ImError ErrorCode {
            set {
                this.errorCode = value;
            }
            get {
                return this.errorCode;
            }
        }

        public virtual string ConferenceId {
            set {
                this.conferenceId = value;
            }
            get {
                return this.conferenceId;
            }
        }

        public ImErrorEvent(string userId, string conferenceId,
            ImError errorCode)
            : base(userId) {
            this.conferenceId = conferenceId;
            this.errorCode = errorCode;
        }

        /// <summary>
        /// Appends the conference id and error code after the base event's own text, with a leading
        /// comma on each pair.
        /// </summary>
        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            sb.Append(base.ToString())
                .Append(", conferenceId=").Append(this.conferenceId)
                .Append(", errorCode=").Append(this.errorCode.ToString());
            return sb.ToString();
        }
    }
}
