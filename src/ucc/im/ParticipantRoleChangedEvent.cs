/*
 * Event that adds a conference id and a participant role to the base user id. It has the
 * parameterless constructor and read-write properties that XML serialization needs, and it extends
 * the base ToString.
 */
using System;
using System.Text;
using com.siemens.symphonia.ucc.enums;

namespace com.siemens.symphonia.ucc.im
{
    /// <summary>
    /// Tells the client the new role of a participant in a conference; userId names the
    /// participant.
    /// </summary>
    public class ParticipantRoleChangedEvent : UccEvent
    {
        private string conferenceId;
        private ParticipantRole participantRole;

        public ParticipantRoleChangedEvent()
        { }

        /// <summary>
        /// Virtual like UserId, but ToString and the constructor use the fields directly, so
        /// overriding these accessors does not change the printed text.
        /// </summary>
        virtual public string ConferenceId { get => conferenceId; set => conferenceId = value; }
        virtual public ParticipantRole ParticipantRole { get => participantRole; set => participantRole = value; }

        public ParticipantRoleChangedEvent(String userId, String conferenceId, ParticipantRole participantRole)
            : base(userId)
        {
            this.conferenceId = conferenceId;
            this.participantRole = participantRole;
        }

        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(base.ToString())
                .Append(", conferenceId=").Append(conferenceId)
                .Append(", participantRole=").Append(participantRole.ToString());
            return sb.ToString();
        }
    }
}
