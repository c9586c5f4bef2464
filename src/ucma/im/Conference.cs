/*
 * Holds what the conference manager keeps for one instant-messaging conference as seen by one
 * owner. That is the externally supplied id, the OCS-side id, the owning user, the other
 * participants, and the UCMA call and invitation objects. The constructor does not set the
 * conference URI; its setter fills it in later. ToString formats the ids and participants for
 * logs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Rtc.Collaboration;

namespace com.siemens.symphonia.ucma.im
{
    public class Conference
    {
        private String foreignConferenceId;
        private String ocsConferenceId;
        private String ownerUserId;
        private String conferenceUri;
        private InstantMessagingCall instantMessageCall;
        private ConferenceInvitation invitation;
        /// <summary>
        /// The constructor replaces this initializer with its argument, so a null argument leaves
        /// the field null. The list passed in is kept by reference, so later changes by the caller
        /// show up here.
        /// </summary>
        private List<String> participantUserIds = new List<string>();

        public Conference(String foreignConferenceId, String ocsConferenceId, String ownerUserId, List<String> participantUserIds, InstantMessagingCall iCall, ConferenceInvitation invitation)
        {
            this.foreignConferenceId = foreignConferenceId;
            this.ocsConferenceId = ocsConferenceId;
            this.ownerUserId = ownerUserId;
            this.participantUserIds = participantUserIds;
            this.instantMessageCall = iCall;
            this.invitation = invitation;
        }

        #region Properties
        public String ForeignConferenceId
        {
            get { return foreignConferenceId; }
            set { this.foreignConferenceId = value; }
        }

        public String OcsConferenceId
        {
            get { return ocsConferenceId; }
            set { this.ocsConferenceId = value; }
        }

        public String OwnerUserId
        {
            get { return ownerUserId; }
            set { this.ownerUserId = value; }
        }

        public String ConferenceUri
        {
            get { return conferenceUri; }
            set { this.conferenceUri = value; }
        }

        public List<String> ParticipantUserIds
        {
            get { return participantUserIds; }
            set { participantUserIds = value; }
        }

        public InstantMessagingCall InstantMessageCall
        {
            get { return instantMessageCall; }
            set { instantMessageCall = value; }
        }

        public ConferenceInvitation Invitation
        {
            get { return invitation; }
            set { invitation = value; }
        }

        #endregion

        #region Public methods

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Participants are joined with commas; a null list appends nothing after its label
            // instead of throwing.
            sb.Append("foreignConferenceId=").Append(foreignConferenceId).Append(", ocsConferenceId=").Append(ocsConferenceId).Append(", ownerUserId=").Append(ownerUserId).Append(", conferenceUri=").Append(conferenceUri).Append(", participantUserIds=").Append(participantUserIds == null ? null : String.Join(",", participantUserIds));
            return sb.ToString();
        }

        #endregion
    }
}
