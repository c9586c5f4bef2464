/*
 * Mutable holder grouping what one instant-messaging transfer works with: a foreign conference id,
 * the InstantMessagingCall, the ConferenceInvitation and the pending request, plus a message text,
 * a success flag and a chat partner list. The constructor sets the first four, leaves the rest at
 * their defaults, and every field can be replaced through its property.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Microsoft.Rtc.Collaboration;
using com.siemens.symphonia.ucma.im;

namespace com.siemens.symphonia.ucma.im
{
    public class Transfer
    {
        private String foreignConferenceId;
        private InstantMessagingCall instantMessageCall;
        private ConferenceInvitation invitation;
        private PendingRequest request;
        /// <summary>
        /// Starts false until set through SendSuccess.
        /// </summary>
        private bool sendSuccess;
        private string msg;
        /// <summary>
        /// Null until assigned through ChatPartners; the constructor creates no list.
        /// </summary>
        private List<string> chatPartners;

        public Transfer(String foreignConferenceId, InstantMessagingCall iCall, ConferenceInvitation invitation, PendingRequest request)
        {
            this.foreignConferenceId = foreignConferenceId;
            this.instantMessageCall = iCall;
            this.invitation = invitation;
            this.request = request;
        }

        public String ForeignConferenceId { get => foreignConferenceId; set => foreignConferenceId = value; }

        public InstantMessagingCall InstantMessageCall { get => instantMessageCall; set => instantMessageCall = value; }

        public ConferenceInvitation Invitation { get => invitation; set => invitation = value; }

        public PendingRequest Request { get => request; set => request = value; }

        public bool SendSuccess { get => sendSuccess; set => sendSuccess = value; }

        public string Msg { get => msg; set => msg = value; }

        public List<string> ChatPartners { get => chatPartners; set => chatPartners = value; }
    }
}
