/*
 * Carries the data of a participant joining a conference: the conference id and the participant's
 * id, name and role, on top of the user id given to the base constructor. An instance is either
 * built empty and filled through the setters, or built in one go through the five-argument
 * constructor. ToString appends the four fields after the base text.
 */
using System;
using System.Text;
using com.siemens.symphonia.ucc;
using com.siemens.symphonia.ucc.connector;
using com.siemens.symphonia.ucc.enums;

namespace com.siemens.symphonia.ucc.im
{
    public class ParticipantAddedEvent : UccEvent
    {
        private string conferenceId;
        private string participantId;
        private string participantName;
        private ParticipantRole participantRole;

       /// <summary>
       /// Leaves all four fields at their defaults, so they have to be set through the properties
       /// before the event is used.
       /// </summary>
       public ParticipantAddedEvent()
       {}

        public virtual string ConferenceId
        {
           get{return conferenceId;}
            set { this.conferenceId = value; }
        }
        public virtual string ParticipantId
        {
           get{return participantId;}
            set { this.participantId = value; }
        }

        public virtual string ParticipantName
        {
           get{return participantName;}
            set { this.participantName = value; }
        }

        public virtual ParticipantRole ParticipantRole
        {
           get{return participantRole;}
            set { this.participantRole = value; }
        }

        public ParticipantAddedEvent(String userId, string conferenceId, String participantId, String participantName, ParticipantRole participantRole)
            : base(userId)
        {
            this.conferenceId = conferenceId;
            this.participantId = participantId;
            this.participantName = participantName;
            this.participantRole = participantRole;
        }

        public override string ToString()
        {
            StringBuilder b = new StringBuilder();
            // A null id or name adds nothing after its label, because StringBuilder.Append treats
            // a null string as empty.
            b.Append(base.ToString()).Append(", conferenceId=").Append(conferenceId).Append(", participantId=").Append(participantId).Append(", participantName=").Append(participantName).Append(", participantRole=").Append(participantRole.ToString());
            return b.ToString();
        }
    }
}
