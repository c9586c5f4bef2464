/*
 * Event telling a user that adding a participant to a conference failed; it carries the conference
 * id and participant id alongside the user id kept by UccEvent.
 */
using System;
using System.Text;

namespace com.siemens.symphonia.ucc.im
{
    public class AddParticipantFailedEvent : UccEvent
    {
        private string conferenceId;
        private string participantId;

        /// <summary>
        /// Private, so code outside this class has to supply all three ids through the public
        /// constructor.
        /// </summary>
        private AddParticipantFailedEvent()
        {
        }

        virtual public string ConferenceId { get => conferenceId; set => conferenceId = value; }
        virtual public string ParticipantId { get => participantId; set => participantId = value; }

        public AddParticipantFailedEvent(String userId, String conferenceId, String participantId)
            : base(userId)
        {
            this.conferenceId = conferenceId;
            this.participantId = participantId;
        }

        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(base.ToString())
                .Append(", conferenceId=").Append(conferenceId)
                .Append(", participantId=").Append(participantId);
            return sb.ToString();
        }
    }
}
