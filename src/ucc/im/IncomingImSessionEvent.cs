using System.Text;
using com.siemens.symphonia.ucc;

namespace com.siemens.symphonia.ucc.im
{
    /// <summary>
    /// Event telling a user that another party invites them into an IM conference session.
    /// </summary>
    public class IncomingImSessionEvent: UccEvent
    {
        private string conferenceId;
        private string invitingParticipant;
        private string subject;
        private string msg;

        /// <summary>
        /// Parameterless constructor leaves all fields null; ToString then appends nothing for each
        /// of them.
        /// </summary>
        public IncomingImSessionEvent() { } // default constructor

        public virtual string ConferenceId
        {
            get { return conferenceId; }
            set { conferenceId = value; }
        }
        public virtual string InvitingParticipant
        {
            get { return invitingParticipant; }
            set { invitingParticipant = value; }
        }
        public virtual string Msg
        {
            get { return msg; }
            set { msg = value; }
        }
        public virtual string Subject
        {
            get { return subject; }
            set { subject = value; }
        }
        /// <param name="userId">the userId of the stimulus originator</param>
        /// <param name="conferenceId">the UUID of the IM conference session</param>
        /// <param name="invitingParticipant">the party that invites the current user</param>
        /// <param name="subject">the subject keyword for the incoming IM session</param>
        /// <param name="msg">the initial IM message, indicating the window focus</param>
        public IncomingImSessionEvent(string userId, string conferenceId, string invitingParticipant, string subject, string msg)
            : base(userId)
        {
            this.conferenceId = conferenceId;
            this.invitingParticipant = invitingParticipant;
            this.subject = subject;
            this.msg = msg;
        }
        /// <summary>
        /// Fields are appended unmodified, so msg text reaches any log that prints this event.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(base.ToString()).Append(", conferenceId=").Append(conferenceId).
                Append(", invitingParticipant=").Append(invitingParticipant).
                Append(", subject=").Append(subject).Append(", msg=").Append(msg);
            return sb.ToString();
        }
    }
}
