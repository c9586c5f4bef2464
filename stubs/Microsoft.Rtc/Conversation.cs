// Stand-in for the communications server's managed API (chats and conferences): only the types and
// members that the project calls. Conversations that hear each other share a Room of the in-memory
// server: two-party chats, and conferences once a conference session was joined.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Rtc.Signaling;

namespace Microsoft.Rtc.Collaboration
{
    public class ToastMessage
    {
        public ToastMessage(string message) { Message = message; }
        public string Message { get; private set; }
    }

    public class CallEstablishOptions { }

    public class ConversationSettings
    {
        public string Priority { get; set; }
        public string Subject { get; set; }
    }

    public enum ConferencingRole { None, Attendee, Leader }

    public class ConversationParticipant
    {
        /// <summary>
        /// DisplayName is always the URI in this stub, whereas UCMA gives the participant's display
        /// name.
        /// </summary>
        internal ConversationParticipant(string uri, ConferencingRole role) { Uri = uri; DisplayName = uri; Role = role; }
        public string Uri { get; private set; }
        public string DisplayName { get; private set; }
        public ConferencingRole Role { get; private set; }
    }

    public enum ConversationState { Idle, Established, Terminating, Terminated }

    public class ConversationProperties
    {
        /// <summary>
        /// Nothing in this stub sets these properties or raises PropertiesChanged, so each stays
        /// null; UCMA fills them from the conversation.
        /// </summary>
        public string Id { get; private set; }
        public string Priority { get; private set; }
        public string Subject { get; private set; }
    }

    public class PropertiesChangedEventArgs<TProperties> : EventArgs
    {
        public ICollection<string> ChangedPropertyNames { get; private set; }
        public TProperties Properties { get; private set; }
    }

    public class EscalateToConferenceRequestedEventArgs : EventArgs { }

    public enum ConferenceInvitationStatus { Accepted, Declined, Failed }

    public class ConferenceInvitationResponse
    {
        internal ConferenceInvitationResponse(ConferenceInvitationStatus status) { Status = status; }
        public ConferenceInvitationStatus Status { get; private set; }
    }

    public class InviteParticipantUpdateEventArgs : EventArgs
    {
        internal InviteParticipantUpdateEventArgs(RealTimeAddress address, ConferenceInvitationStatus status)
        {
            Address = address;
            Response = new ConferenceInvitationResponse(status);
        }

        public RealTimeAddress Address { get; private set; }
        public ConferenceInvitationResponse Response { get; private set; }
    }

    public class ParticipantPropertiesChangedEventArgs : EventArgs
    {
        internal ParticipantPropertiesChangedEventArgs(ConversationParticipant participant) { Participant = participant; }
        public ConversationParticipant Participant { get; private set; }
    }

    public class ParticipantAttendanceChangedEventArgs : EventArgs
    {
        internal ParticipantAttendanceChangedEventArgs(ICollection<ConversationParticipant> added, ICollection<ConversationParticipant> removed)
        {
            Added = added;
            Removed = removed;
        }

        public ICollection<ConversationParticipant> Added { get; private set; }
        public ICollection<ConversationParticipant> Removed { get; private set; }
    }

    public enum CallState { Idle, Incoming, Establishing, Established, Terminating, Terminated }

    public class CallStateChangedEventArgs : EventArgs
    {
        internal CallStateChangedEventArgs(CallState previousState, CallState state) { PreviousState = previousState; State = state; }
        public CallState PreviousState { get; private set; }
        public CallState State { get; private set; }
    }

    public enum MediaFlowState { Idle, Active, Terminated }

    public class MediaFlowStateChangedEventArgs : EventArgs
    {
        internal MediaFlowStateChangedEventArgs(MediaFlowState previousState, MediaFlowState state) { PreviousState = previousState; State = state; }
        public MediaFlowState PreviousState { get; private set; }
        public MediaFlowState State { get; private set; }
    }

    public enum ComposingState { Idle, Composing }

    public class ComposingStateChangedEventArgs : EventArgs
    {
        internal ComposingStateChangedEventArgs(ConversationParticipant participant, ComposingState composingState)
        {
            Participant = participant;
            ComposingState = composingState;
        }

        public ConversationParticipant Participant { get; private set; }
        public ComposingState ComposingState { get; private set; }
    }

    public class InstantMessageReceivedEventArgs : EventArgs
    {
        internal InstantMessageReceivedEventArgs(ConversationParticipant sender, string textBody) { Sender = sender; TextBody = textBody; }
        public ConversationParticipant Sender { get; private set; }
        public string TextBody { get; private set; }
    }

    public class InstantMessagingFlowConfigurationRequestedEventArgs : EventArgs
    {
        internal InstantMessagingFlowConfigurationRequestedEventArgs(InstantMessagingFlow flow) { Flow = flow; }
        public InstantMessagingFlow Flow { get; private set; }
    }

    /// <summary>One user's side of a chat.</summary>
    public class Conversation
    {
        internal readonly List<InstantMessagingCall> Calls = new List<InstantMessagingCall>();
        internal Room Room;
        internal ConferencingRole Role;
        internal bool Escalated;

        /// <summary>
        /// Only the subject of the settings is kept; the priority is dropped in this stub, while
        /// UCMA applies it to the conversation.
        /// </summary>
        public Conversation(UserEndpoint endpoint, ConversationSettings settings)
            : this(endpoint, Guid.NewGuid().ToString("N"), settings == null ? null : settings.Subject)
        {
        }

        internal Conversation(UserEndpoint endpoint, string id, string subject)
        {
            Endpoint = endpoint;
            Id = id;
            Subject = subject;
            ConferenceSession = new ConferenceSession(this);
            lock (endpoint.Conversations) endpoint.Conversations.Add(this);
        }

        internal UserEndpoint Endpoint { get; private set; }
        public string Id { get; private set; }
        public string Subject { get; private set; }
        public ConferenceSession ConferenceSession { get; private set; }
        public ConversationState State { get; private set; }

        internal ConversationParticipant Self { get { return new ConversationParticipant(Endpoint.OwnerUri, Role); } }

        public ICollection<ConversationParticipant> RemoteParticipants
        {
            get { return Others().Select(other => other.Self).ToList(); }
        }

        public event EventHandler<PropertiesChangedEventArgs<ConversationProperties>> PropertiesChanged;
        public event EventHandler<EscalateToConferenceRequestedEventArgs> EscalateToConferenceRequested;
        public event EventHandler<InviteParticipantUpdateEventArgs> InviteRemoteParticipantUpdate;
        public event EventHandler<ParticipantPropertiesChangedEventArgs> ParticipantPropertiesChanged;
        public event EventHandler<ParticipantAttendanceChangedEventArgs> RemoteParticipantAttendanceChanged;
        public event EventHandler<StateChangedEventArgs<ConversationState>> StateChanged;

        public IAsyncResult BeginTerminate(AsyncCallback callback, object state)
        {
            return AsyncOperation.Run(TerminateLocal, callback, state);
        }

        public void EndTerminate(IAsyncResult result) { AsyncOperation.End(result); }

        /// <summary>After joining the conference, asks the members not yet escalated to follow.</summary>
        public IAsyncResult BeginEscalateToConference(AsyncCallback callback, object state)
        {
            return AsyncOperation.Run(() =>
            {
                List<Conversation> asked;
                lock (InMemoryServer.Sync)
                {
                    if (Room == null || Room.Uri == null) throw new InvalidOperationException("the conference session is not joined");
                    Escalated = true;
                    asked = Room.Members.Where(member => !member.Escalated).ToList();
                }
                foreach (Conversation member in asked)
                {
                    Raise(member.EscalateToConferenceRequested, member, new EscalateToConferenceRequestedEventArgs());
                }
            }, callback, state);
        }

        public void EndEscalateToConference(IAsyncResult result) { AsyncOperation.End(result); }

        /// <summary>Invites each user to the conference; one that is not reachable is reported Failed.</summary>
        public IAsyncResult BeginInviteRemoteParticipants(IEnumerable<string> participantUris, ToastMessage toastMessage, AsyncCallback callback, object state)
        {
            return AsyncOperation.Run(() =>
            {
                string conferenceUri;
                lock (InMemoryServer.Sync) conferenceUri = Room == null ? null : Room.Uri;
                if (conferenceUri == null) throw new InvalidOperationException("the conversation is not a conference");
                foreach (string uri in participantUris.ToList())
                {
                    UserEndpoint invitee = InMemoryServer.Find(uri);
                    if (invitee != null)
                    {
                        Conversation invited = new Conversation(invitee, Id, Subject);
                        invited.ConferenceSession.ConferenceUri = conferenceUri;
                        if (invitee.Invite(new ConferenceInvitationReceivedEventArgs(new ConferenceInvitation(invited), Self, toastMessage))) continue;
                        lock (invitee.Conversations) invitee.Conversations.Remove(invited);
                    }
                    Raise(InviteRemoteParticipantUpdate, this, new InviteParticipantUpdateEventArgs(new RealTimeAddress(uri), ConferenceInvitationStatus.Failed));
                }
            }, callback, state);
        }

        public void EndInviteRemoteParticipants(IAsyncResult result) { AsyncOperation.End(result); }

        /// <summary>The other conversations of this one's room.</summary>
        internal List<Conversation> Others()
        {
            lock (InMemoryServer.Sync) return Room == null ? new List<Conversation>() : Room.Members.Where(member => member != this).ToList();
        }

        /// <summary>
        /// Joins the conference: the one named by the conference session, else this chat's room,
        /// which gets a conference URI and this user as its leader.
        /// </summary>
        internal void JoinConference()
        {
            bool wasMember;
            List<Conversation> others;
            lock (InMemoryServer.Sync)
            {
                if (State == ConversationState.Terminated) throw new InvalidOperationException("the conversation is terminated");
                Room room = Room ?? InMemoryServer.Conference(ConferenceSession.ConferenceUri);
                if (room == null && ConferenceSession.ConferenceUri != null) throw new FailureResponseException("404 the conference has ended");
                room = room ?? new Room();
                if (room.Uri == null)
                {
                    room.Uri = "sip:" + Endpoint.OwnerUri.Replace("sip:", "") + ";gruu;opaque=app:conf:focus:id:" + Guid.NewGuid().ToString("N");
                    InMemoryServer.AddConference(room);
                    Role = ConferencingRole.Leader;
                }
                else if (Role == ConferencingRole.None)
                {
                    Role = ConferencingRole.Attendee;
                }
                wasMember = room.Members.Contains(this);
                if (!wasMember) room.Members.Add(this);
                Room = room;
                ConferenceSession.ConferenceUri = room.Uri;
                others = room.Members.Where(member => member != this).ToList();
            }
            foreach (Conversation other in others)
            {
                if (wasMember)
                    Raise(other.ParticipantPropertiesChanged, other, new ParticipantPropertiesChangedEventArgs(Self));
                else
                    other.RaiseAttendance(new List<ConversationParticipant> { Self }, new List<ConversationParticipant>());
            }
        }

        /// <summary>
        /// Ends this side: its calls end, it leaves its room; in a two-party chat the other side ends
        /// too, in a conference the others see it leave.
        /// </summary>
        internal void TerminateLocal()
        {
            Room room;
            List<Conversation> others;
            lock (InMemoryServer.Sync)
            {
                if (State == ConversationState.Terminating || State == ConversationState.Terminated) return;
                State = ConversationState.Terminating;
                others = Others();
                room = Room;
                Room = null;
                if (room != null) room.Members.Remove(this);
            }
            List<InstantMessagingCall> calls;
            lock (Calls) calls = Calls.ToList();
            foreach (InstantMessagingCall call in calls) call.Terminate();
            foreach (Conversation other in others)
            {
                if (room.Uri == null) other.TerminateLocal();
                else other.RaiseAttendance(new List<ConversationParticipant>(), new List<ConversationParticipant> { Self });
            }
            lock (Endpoint.Conversations) Endpoint.Conversations.Remove(this);
            State = ConversationState.Terminated;
            Raise(StateChanged, this, new StateChangedEventArgs<ConversationState>(ConversationState.Terminating, ConversationState.Terminated));
        }

        private void RaiseAttendance(ICollection<ConversationParticipant> added, ICollection<ConversationParticipant> removed)
        {
            Raise(RemoteParticipantAttendanceChanged, this, new ParticipantAttendanceChangedEventArgs(added, removed));
        }

        internal static void Raise<TArgs>(EventHandler<TArgs> handler, object sender, TArgs args)
        {
            if (handler != null) handler(sender, args);
        }
    }

    public class ConferenceSession
    {
        private readonly Conversation conversation;

        internal ConferenceSession(Conversation conversation) { this.conversation = conversation; }

        public string ConferenceUri { get; internal set; }

        public IAsyncResult BeginJoin(AsyncCallback callback, object state)
        {
            return AsyncOperation.Run(conversation.JoinConference, callback, state);
        }

        public void EndJoin(IAsyncResult result) { AsyncOperation.End(result); }

        /// <summary>Removes another participant from the conference; its side of the chat ends.</summary>
        public IAsyncResult BeginEject(ConversationParticipant participant, AsyncCallback callback, object state)
        {
            return AsyncOperation.Run(() =>
            {
                Conversation ejected;
                lock (InMemoryServer.Sync)
                {
                    if (conversation.Room == null || conversation.Room.Uri == null) throw new InvalidOperationException("the conversation is not a conference");
                    ejected = conversation.Others().FirstOrDefault(other => String.Equals(other.Endpoint.OwnerUri, participant.Uri, StringComparison.OrdinalIgnoreCase));
                }
                if (ejected == null) throw new FailureResponseException("404 not in the conference: " + participant.Uri);
                ejected.TerminateLocal();
            }, callback, state);
        }

        public void EndEject(IAsyncResult result) { AsyncOperation.End(result); }
    }

    /// <summary>An invitation to a conference; accepting it lets the conversation join.</summary>
    public class ConferenceInvitation
    {
        private bool answered;

        internal ConferenceInvitation(Conversation conversation) { Conversation = conversation; }

        public Conversation Conversation { get; private set; }

        /// <summary>
        /// Always lists only "message" in this stub; UCMA lists the media types offered in the
        /// invitation.
        /// </summary>
        public ICollection<string> GetAvailableMediaTypes() { return new List<string> { "message" }; }

        public IAsyncResult BeginAccept(AsyncCallback callback, object state)
        {
            return AsyncOperation.Run(Answer, callback, state);
        }

        public void EndAccept(IAsyncResult result) { AsyncOperation.End(result); }

        public void Decline()
        {
            Answer();
            Conversation.TerminateLocal();
        }

        private void Answer()
        {
            lock (this)
            {
                if (answered) throw new InvalidOperationException("the invitation is already answered");
                answered = true;
            }
        }
    }

    /// <summary>An instant-messaging call: two-party, or into a joined conference.</summary>
    public class InstantMessagingCall
    {
        private AsyncOperation establishing;
        private InstantMessagingCall offeringCall;

        public InstantMessagingCall(Conversation conversation)
        {
            Conversation = conversation;
            CallId = Guid.NewGuid().ToString("N");
            lock (conversation.Calls) conversation.Calls.Add(this);
        }

        public string CallId { get; private set; }
        public Conversation Conversation { get; private set; }
        public InstantMessagingFlow Flow { get; private set; }
        public CallState State { get; private set; }

        public event EventHandler<CallStateChangedEventArgs> StateChanged;
        public event EventHandler<InstantMessagingFlowConfigurationRequestedEventArgs> InstantMessagingFlowConfigurationRequested;

        /// <summary>Offers the call to the user's registered handler; it completes when answered.</summary>
        public IAsyncResult BeginEstablish(string destinationUri, CallEstablishOptions options, AsyncCallback callback, object state)
        {
            establishing = new AsyncOperation(callback, state);
            SetState(CallState.Establishing);
            AsyncOperation.Run(() =>
            {
                UserEndpoint callee = InMemoryServer.Find(destinationUri);
                if (callee == null) throw new FailureResponseException("480 Temporarily Unavailable: " + destinationUri);
                InstantMessagingCall incoming = new InstantMessagingCall(new Conversation(callee, Conversation.Id, Conversation.Subject));
                incoming.offeringCall = this;
                incoming.SetState(CallState.Incoming);
                callee.Offer(new CallReceivedEventArgs<InstantMessagingCall>(incoming, Conversation.Self, new ToastMessage(null)));
            }, result =>
            {
                try { AsyncOperation.End(result); }
                catch (Exception e) { Fail(e); }
            }, null);
            return establishing;
        }

        /// <summary>
        /// Establishes the call into the conference that the conversation joined; its flow becomes
        /// active once the call is established.
        /// </summary>
        public IAsyncResult BeginEstablish(AsyncCallback callback, object state)
        {
            AsyncOperation operation = new AsyncOperation(callback, state);
            AsyncOperation.Run(() =>
            {
                lock (InMemoryServer.Sync)
                {
                    if (Conversation.Room == null || Conversation.Room.Uri == null) throw new InvalidOperationException("the conference session is not joined");
                }
                Configure();
            }, result =>
            {
                try { AsyncOperation.End(result); }
                catch (Exception e) { operation.Complete(null, e); return; }
                operation.Complete(null, null);
                Flow.SetState(MediaFlowState.Active);
            }, null);
            return operation;
        }

        public void EndEstablish(IAsyncResult result) { AsyncOperation.End(result); }

        public IAsyncResult BeginAccept(AsyncCallback callback, object state)
        {
            return AsyncOperation.Run(() =>
            {
                lock (InMemoryServer.Sync)
                {
                    if (State != CallState.Incoming || offeringCall.State != CallState.Establishing) throw new InvalidOperationException("no offered call to accept");
                    Room room = new Room();
                    room.Members.Add(offeringCall.Conversation);
                    room.Members.Add(Conversation);
                    offeringCall.Conversation.Room = room;
                    Conversation.Room = room;
                }
                offeringCall.Connect();
                Connect();
                offeringCall.establishing.Complete(null, null);
            }, callback, state);
        }

        public void EndAccept(IAsyncResult result) { AsyncOperation.End(result); }

        public void Decline()
        {
            if (State != CallState.Incoming) throw new InvalidOperationException("no offered call to decline");
            Conversation.TerminateLocal();
            offeringCall.Fail(new FailureResponseException("603 Decline"));
        }

        private void Fail(Exception failure)
        {
            establishing.Complete(null, failure);
            Conversation.TerminateLocal();
        }

        private void Connect()
        {
            Configure();
            Flow.SetState(MediaFlowState.Active);
        }

        private void Configure()
        {
            InstantMessagingFlow flow = new InstantMessagingFlow(this);
            Conversation.Raise(InstantMessagingFlowConfigurationRequested, this, new InstantMessagingFlowConfigurationRequestedEventArgs(flow));
            Flow = flow;
            SetState(CallState.Established);
        }

        internal void Terminate()
        {
            if (Flow != null) Flow.SetState(MediaFlowState.Terminated);
            if (establishing != null) establishing.Complete(null, new OperationTimeoutException("the call ended before it was answered"));
            if (State != CallState.Terminated) SetState(CallState.Terminated);
        }

        private void SetState(CallState state)
        {
            CallState previous = State;
            State = state;
            Conversation.Raise(StateChanged, this, new CallStateChangedEventArgs(previous, state));
        }
    }

    /// <summary>The message path of a call: what is sent reaches the active flows of the others.</summary>
    public class InstantMessagingFlow
    {
        private readonly InstantMessagingCall call;
        private ComposingState localComposingState;

        internal InstantMessagingFlow(InstantMessagingCall call)
        {
            this.call = call;
            SignalingContext = new SignalingSession(call.CallId);
        }

        public SignalingSession SignalingContext { get; private set; }
        public MediaFlowState State { get; private set; }

        public event EventHandler<MediaFlowStateChangedEventArgs> StateChanged;
        public event EventHandler<ComposingStateChangedEventArgs> RemoteComposingStateChanged;
        public event EventHandler<InstantMessageReceivedEventArgs> MessageReceived;

        public ComposingState LocalComposingState
        {
            get { return localComposingState; }
            set
            {
                localComposingState = value;
                ConversationParticipant self = call.Conversation.Self;
                Deliver(flow => Conversation.Raise(flow.RemoteComposingStateChanged, flow, new ComposingStateChangedEventArgs(self, value)));
            }
        }

        public IAsyncResult BeginSendInstantMessage(string textBody, AsyncCallback callback, object state)
        {
            return AsyncOperation.Run(() =>
            {
                if (State != MediaFlowState.Active) throw new InvalidOperationException("the flow is not active");
                ConversationParticipant self = call.Conversation.Self;
                Deliver(flow => Conversation.Raise(flow.MessageReceived, flow, new InstantMessageReceivedEventArgs(self, textBody)));
            }, callback, state);
        }

        /// <summary>
        /// Returns nothing in this stub, while UCMA's EndSendInstantMessage returns a
        /// SendInstantMessageResult.
        /// </summary>
        public void EndSendInstantMessage(IAsyncResult result) { AsyncOperation.End(result); }

        internal void SetState(MediaFlowState state)
        {
            MediaFlowState previous = State;
            if (previous == state) return;
            State = state;
            Conversation.Raise(StateChanged, this, new MediaFlowStateChangedEventArgs(previous, state));
        }

        private void Deliver(Action<InstantMessagingFlow> raise)
        {
            foreach (Conversation other in call.Conversation.Others())
            {
                List<InstantMessagingCall> calls;
                lock (other.Calls) calls = other.Calls.ToList();
                foreach (InstantMessagingCall otherCall in calls)
                {
                    if (otherCall.Flow != null && otherCall.Flow.State == MediaFlowState.Active) raise(otherCall.Flow);
                }
            }
        }
    }
}
