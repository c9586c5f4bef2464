// Stand-in for the communications server's managed API (Microsoft.Rtc.Signaling part), which no
// package registry serves: only the types and members that the project calls.
using System;

namespace Microsoft.Rtc.Signaling
{
    public class RealTimeAddress
    {
        public RealTimeAddress(string uri) { Uri = uri; }
        public string Uri { get; private set; }
    }

    public class RealTimeException : Exception
    {
        public RealTimeException(string message) : base(message) { }
    }

    /// <summary>The server could not be reached.</summary>
    public class ConnectionFailureException : RealTimeException
    {
        public ConnectionFailureException(string message) : base(message) { }
    }

    public class OperationTimeoutException : RealTimeException
    {
        public OperationTimeoutException(string message) : base(message) { }
    }

    /// <summary>The other side refused or could not take the request.</summary>
    public class FailureResponseException : RealTimeException
    {
        public FailureResponseException(string message) : base(message) { }
    }

    public enum SubscriptionState { Idle, Subscribing, Subscribed, Terminating, Terminated }

    public class SubscriptionStateChangedEventArgs : EventArgs
    {
        internal SubscriptionStateChangedEventArgs(SubscriptionState newState) { NewState = newState; }
        public SubscriptionState NewState { get; private set; }
    }

    public class StateChangedEventArgs<TState> : EventArgs
    {
        internal StateChangedEventArgs(TState previousState, TState state) { PreviousState = previousState; State = state; }
        public TState PreviousState { get; private set; }
        public TState State { get; private set; }
    }

    public class DialogContext
    {
        internal DialogContext(string callId) { CallID = callId; }
        public string CallID { get; private set; }
    }

    public class SignalingSession
    {
        internal SignalingSession(string callId) { DialogContext = new DialogContext(callId); }
        public DialogContext DialogContext { get; private set; }
    }
}
