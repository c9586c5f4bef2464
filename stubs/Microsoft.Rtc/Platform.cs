// Stand-in for the communications server's managed API (platform and user endpoints): only the
// types and members that the project calls, working against the in-memory server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Rtc.Collaboration.ContactsGroups;
using Microsoft.Rtc.Collaboration.Presence;

namespace Microsoft.Rtc.Collaboration
{
    public enum InstantMessagingFormat { Text }

    public class InstantMessagingSettings
    {
        public InstantMessagingFormat SupportedFormats { get; set; }
    }

    public class ServerPlatformSettings
    {
        /// <summary>
        /// The user agent argument is ignored in this stub, unlike UCMA, which keeps it on the
        /// settings for the platform's signaling.
        /// </summary>
        public ServerPlatformSettings(string userAgent, string localhost, int port, string gruu, X509Certificate2 certificate)
        {
            Localhost = localhost;
            Port = port;
            Gruu = gruu;
            Certificate = certificate;
        }

        internal string Localhost { get; private set; }
        internal int Port { get; private set; }
        internal string Gruu { get; private set; }
        internal X509Certificate2 Certificate { get; private set; }
    }

    public class CollaborationPlatform
    {
        private readonly ServerPlatformSettings settings;
        private volatile bool started;

        public CollaborationPlatform(ServerPlatformSettings settings)
        {
            this.settings = settings;
            InstantMessagingSettings = new InstantMessagingSettings();
        }

        public InstantMessagingSettings InstantMessagingSettings { get; private set; }

        public string ActiveGruu { get { return started ? settings.Gruu : null; } }

        internal bool Started { get { return started; } }

        /// <summary>Starts only with a GRUU, a port and a certificate that has its private key.</summary>
        public IAsyncResult BeginStartup(AsyncCallback callback, object state)
        {
            // Startup here only checks the settings and sets a flag; unlike UCMA, no listener is
            // opened on the port and the certificate is never used for a connection.
            return AsyncOperation.Run(() =>
            {
                if (String.IsNullOrEmpty(settings.Gruu) || settings.Port <= 0)
                    throw new ArgumentException("the platform needs a GRUU and a port");
                if (settings.Certificate == null || !settings.Certificate.HasPrivateKey)
                    throw new ArgumentException("the platform needs a certificate with its private key");
                started = true;
            }, callback, state);
        }

        public void EndStartup(IAsyncResult result) { AsyncOperation.End(result); }

        public IAsyncResult BeginShutdown(AsyncCallback callback, object state)
        {
            return AsyncOperation.Run(() => { started = false; }, callback, state);
        }

        public void EndShutdown(IAsyncResult result) { AsyncOperation.End(result); }
    }

    public class UserEndpointSettings
    {
        /// <summary>
        /// The server port argument is ignored in this stub, unlike UCMA, which keeps it with the
        /// server name as the place the endpoint registers.
        /// </summary>
        public UserEndpointSettings(string ownerUri, string serverName, int serverPort)
        {
            OwnerUri = ownerUri;
            ServerName = serverName;
        }

        internal string OwnerUri { get; private set; }
        internal string ServerName { get; private set; }
        public bool AutomaticPresencePublicationEnabled { get; set; }
    }

    public enum LocalEndpointState { Idle, Establishing, Established, Reestablishing, Terminating, Terminated }

    public class LocalEndpointStateChangedEventArgs : EventArgs
    {
        internal LocalEndpointStateChangedEventArgs(LocalEndpointState previousState, LocalEndpointState state)
        {
            PreviousState = previousState;
            State = state;
        }

        public LocalEndpointState PreviousState { get; private set; }
        public LocalEndpointState State { get; private set; }
    }

    public class RePublishingRequiredEventArgs : EventArgs
    {
        public bool PartialRepublish { get; private set; }
    }

    public class CallReceivedEventArgs<TCall> : EventArgs
    {
        internal CallReceivedEventArgs(TCall call, ConversationParticipant remoteParticipant, ToastMessage toastMessage)
        {
            Call = call;
            RemoteParticipant = remoteParticipant;
            ToastMessage = toastMessage;
        }

        public TCall Call { get; private set; }
        public ConversationParticipant RemoteParticipant { get; private set; }
        public ToastMessage ToastMessage { get; private set; }
    }

    public class ConferenceInvitationReceivedEventArgs : EventArgs
    {
        internal ConferenceInvitationReceivedEventArgs(ConferenceInvitation invitation, ConversationParticipant remoteParticipant, ToastMessage toastMessage)
        {
            Invitation = invitation;
            RemoteParticipant = remoteParticipant;
            ToastMessage = toastMessage;
        }

        public ConferenceInvitation Invitation { get; private set; }
        public ConversationParticipant RemoteParticipant { get; private set; }
        public ToastMessage ToastMessage { get; private set; }
    }

    /// <summary>One user's registration with the in-memory server.</summary>
    public class UserEndpoint
    {
        private readonly CollaborationPlatform platform;
        private readonly string serverName;
        private readonly Dictionary<Type, Delegate> incomingCallHandlers = new Dictionary<Type, Delegate>();
        internal readonly List<Conversation> Conversations = new List<Conversation>();

        public UserEndpoint(CollaborationPlatform platform, UserEndpointSettings settings)
        {
            this.platform = platform;
            OwnerUri = settings.OwnerUri;
            serverName = settings.ServerName;
            LocalOwnerPresence = new LocalOwnerPresence(this);
            ContactGroupServices = new ContactGroupServices(this);
            PresenceServices = new UserEndpointPresenceServices();
            RemotePresence = new RemotePresence();
        }

        public string OwnerUri { get; private set; }
        public LocalEndpointState State { get; private set; }
        public LocalOwnerPresence LocalOwnerPresence { get; private set; }
        public ContactGroupServices ContactGroupServices { get; private set; }
        public UserEndpointPresenceServices PresenceServices { get; private set; }
        public RemotePresence RemotePresence { get; private set; }

        public event EventHandler<LocalEndpointStateChangedEventArgs> StateChanged;
        /// <summary>
        /// This stub never raises RepublishingRequired; UCMA raises it when the server asks the
        /// endpoint to publish its presence again.
        /// </summary>
        public event EventHandler<RePublishingRequiredEventArgs> RepublishingRequired;
        public event EventHandler<ConferenceInvitationReceivedEventArgs> ConferenceInvitationReceived;

        public void RegisterForIncomingCall<TCall>(EventHandler<CallReceivedEventArgs<TCall>> handler)
        {
            lock (incomingCallHandlers) incomingCallHandlers[typeof(TCall)] = handler;
        }

        public void UnregisterForIncomingCall<TCall>(EventHandler<CallReceivedEventArgs<TCall>> handler)
        {
            lock (incomingCallHandlers) incomingCallHandlers.Remove(typeof(TCall));
        }

        /// <summary>Offers a call to the handler registered for its type; without one the call fails.</summary>
        internal void Offer<TCall>(CallReceivedEventArgs<TCall> args)
        {
            Delegate handler;
            lock (incomingCallHandlers) incomingCallHandlers.TryGetValue(typeof(TCall), out handler);
            if (handler == null) throw new Signaling.FailureResponseException("480 Temporarily Unavailable: " + OwnerUri);
            ((EventHandler<CallReceivedEventArgs<TCall>>)handler)(this, args);
        }

        /// <summary>Raises ConferenceInvitationReceived; false when nothing listens.</summary>
        internal bool Invite(ConferenceInvitationReceivedEventArgs args)
        {
            EventHandler<ConferenceInvitationReceivedEventArgs> handler = ConferenceInvitationReceived;
            if (handler == null) return false;
            handler(this, args);
            return true;
        }

        public IAsyncResult BeginEstablish(AsyncCallback callback, object state)
        {
            // Unlike UCMA, establishing here sends no registration to the named server: it only
            // resolves the name and then registers with the in-memory server.
            return AsyncOperation.Run(() =>
            {
                if (!platform.Started) throw new InvalidOperationException("the collaboration platform is not started");
                // A server name that does not resolve is a server that can't be reached.
                try { Dns.GetHostAddresses(serverName); }
                catch (SocketException e) { throw new Signaling.ConnectionFailureException(serverName + ": " + e.Message); }
                SetState(LocalEndpointState.Establishing);
                InMemoryServer.Register(this);
                SetState(LocalEndpointState.Established);
            }, callback, state);
        }

        public void EndEstablish(IAsyncResult result) { AsyncOperation.End(result); }

        /// <summary>Leaves the server: the user's conversations end and it is no longer reachable.</summary>
        public IAsyncResult BeginTerminate(AsyncCallback callback, object state)
        {
            return AsyncOperation.Run(() =>
            {
                lock (this)
                {
                    if (State == LocalEndpointState.Terminated || State == LocalEndpointState.Terminating) return;
                    SetState(LocalEndpointState.Terminating);
                }
                InMemoryServer.Unregister(this);
                List<Conversation> conversations;
                lock (Conversations) conversations = Conversations.ToList();
                foreach (Conversation conversation in conversations) conversation.TerminateLocal();
                SetState(LocalEndpointState.Terminated);
            }, callback, state);
        }

        public void EndTerminate(IAsyncResult result) { AsyncOperation.End(result); }

        private void SetState(LocalEndpointState state)
        {
            LocalEndpointState previous = State;
            State = state;
            EventHandler<LocalEndpointStateChangedEventArgs> handler = StateChanged;
            if (handler != null) handler(this, new LocalEndpointStateChangedEventArgs(previous, state));
        }
    }
}
