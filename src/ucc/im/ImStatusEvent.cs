using System.Text;
using com.siemens.symphonia.ucc.enums;

namespace com.siemens.symphonia.ucc.im
{
    /// <summary>
    /// Event reporting the current IM connection status of a conference session.
    /// </summary>
    public class ImStatusEvent : UccEvent
    {
        private string conferenceId;
        private ImStatus status;

        /// <summary>
        /// Parameterless constructor leaves conferenceId null and status at the enum default.
        /// </summary>
        public ImStatusEvent() { } // default constructor

        public virtual string ConferenceId
        {
            get { return conferenceId; }
            set { conferenceId = value; }
        }
        public virtual ImStatus Status
        {
            get { return status; }
            set { status = value; }
        }
        /// <param name="userId">the userId the last IM event originator</param> 
        /// <param name="conferenceId">the conferenceId of the IM session</param>
        /// <param name="status">the current IM connection status (IDLE, CONNECTED, RCVD, SENT)</param> 
        public ImStatusEvent(string userId, string conferenceId, ImStatus status)
            : base(userId)
        {
            this.conferenceId = conferenceId;
            this.status = status;
        }
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // status is an enum, so its ToString never throws; a null conferenceId prints as
            // empty.
            sb.Append(base.ToString()).Append(", conferenceId=").Append(conferenceId).Append(", status=").Append(status.ToString());
            return sb.ToString();
        }
    }
}
