/*
 * Event reporting a chat partner's composing status within a conference for one user, holding the
 * conference id, partner id and a ComposingStatus value on top of UccEvent's user id, all settable
 * after construction.
 */
using System;
using System.Text;
using com.siemens.symphonia.ucc.enums;

namespace com.siemens.symphonia.ucc.im
{
    public class ComposingStatusEvent : UccEvent
    {
        private string conferenceId;
        private string chatPartnerId;
        private ComposingStatus composingStatus;

        /// <summary>
        /// Leaves both ids null and composingStatus at the enum's default, the member whose value
        /// is 0.
        /// </summary>
        public ComposingStatusEvent()
        { }

        virtual public string ConferenceId { get => conferenceId; set => conferenceId = value; }
        virtual public string ChatPartnerId { get => chatPartnerId; set => chatPartnerId = value; }
        virtual public ComposingStatus ComposingStatus { get => composingStatus; set => composingStatus = value; }

        public ComposingStatusEvent(String userId, String conferenceId, String chatPartnerId, ComposingStatus composingStatus)
            : base(userId)
        {
            this.conferenceId = conferenceId;
            this.chatPartnerId = chatPartnerId;
            this.composingStatus = composingStatus;
        }

        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Enum ToString prints the member name, or the plain number if the value matches no
            // named member.
            sb.Append(base.ToString())
                .Append(", conferenceId=").Append(conferenceId)
                .Append(", chatPartnerId=").Append(chatPartnerId)
                .Append(", composingStatus=").Append(composingStatus.ToString());
            return sb.ToString();
        }
    }
}
