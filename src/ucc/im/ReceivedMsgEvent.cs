/*
 * Event that adds a conference id, the sending partner's id and the message text to the base user
 * id. It has a parameterless constructor and read-write properties for XML serialization.
 */
using System;
using System.Text;

namespace com.siemens.symphonia.ucc.im
{
    /// <summary>
    /// Tells the client that a chat partner sent a message in a conference.
    /// </summary>
    public class ReceivedMsgEvent : UccEvent
    {
        private string conferenceId;
        private string chatPartnerId;
        private string msg;

        public ReceivedMsgEvent()
        { }

        virtual public string ConferenceId { get => conferenceId; set => conferenceId = value; }
        virtual public string ChatPartnerId { get => chatPartnerId; set => chatPartnerId = value; }
        virtual public string Msg { get => msg; set => msg = value; }

        /// <summary>
        /// Order is userId, conferenceId, chatPartnerId, msg; all are strings, so swapped arguments
        /// still compile.
        /// </summary>
        public ReceivedMsgEvent(String userId, String conferenceId, String chatPartnerId, String msg)
            : base(userId)
        {
            this.conferenceId = conferenceId;
            this.chatPartnerId = chatPartnerId;
            this.msg = msg;
        }

        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();
            // The message text goes into the log line whole, e.g. "ReceivedMsgEvent: userId=u1,
            // conferenceId=c1, chatPartnerId=p1, msg=hi".
            sb.Append(base.ToString())
                .Append(", conferenceId=").Append(conferenceId)
                .Append(", chatPartnerId=").Append(chatPartnerId)
                .Append(", msg=").Append(msg);
            return sb.ToString();
        }
    }
}
