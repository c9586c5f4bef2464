/*
 * Carries the data of a participant leaving a conference: the conference id and participant id, on
 * top of the user id given to the base constructor. It can be built empty and filled through the
 * setters, or built in one go. ToString appends both ids after the base text.
 */
using System;
using System.Text;
using com.siemens.symphonia.ucc;
using com.siemens.symphonia.ucc.connector;

namespace com.siemens.symphonia.ucc.im
{
    public class ParticipantRemovedEvent : UccEvent
    {
        private string conferenceId;
        private string participantId;

       public ParticipantRemovedEvent()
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

        public ParticipantRemovedEvent(String userId,    string conferenceId, String participantId)
            : base(userId)
        {
            this.conferenceId = conferenceId;
            this.participantId = participantId;
        }

        public override string ToString()
        {
            StringBuilder b = new StringBuilder();
            // A null id leaves only its label, because StringBuilder.Append adds nothing for a
            // null string.
            b.Append(base.ToString()).Append(", conferenceId=").Append(conferenceId).Append(", participantId=").Append(participantId);
            return b.ToString();
        }
    }
}
