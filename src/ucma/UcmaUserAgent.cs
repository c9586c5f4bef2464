/*
 * Manages one user's UCMA UserEndpoint: creating and establishing it, wiring presence,
 * instant-messaging and contact handlers to it, and tearing it down. Initialize must run first,
 * since it fills the static platform, server, port, event callback and connector shared by every
 * agent. One EstablishConnectionMutex instance is both the lock and the holder of the Connected
 * and Connecting flags and the queue of waiting requests. EstablishUserEndpoint and
 * TerminateUserEndpoint start asynchronous UCMA operations whose completion handlers update those
 * flags and then call the caller's delegate. A server-side Terminated state or DestroyUserEndpoint
 * drops the endpoint and removes the user from the connector.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;
using log4net;
using UccProxyWS;

namespace com.siemens.symphonia.ucma
{
    public class UcmaUserAgent
    {

        private static readonly ILog m_logger = LogManager.GetLogger(typeof(UcmaUserAgent).FullName);

        /// <summary>
        /// Log prefix built once in the constructor; the UserId setter does not refresh it.
        /// </summary>
        private String m_logId;
        private String m_userId;

        /// <summary>
        /// These static fields are set by Initialize and shared by every instance.
        /// </summary>
        private static CollaborationPlatform m_collabPlatform = null;
        private static String m_ocsServer;
        private static int m_tlsPort;
        /// <summary>
        /// Handed to each new event handler, so every agent's handlers pass their events to the
        /// same delegate.
        /// </summary>
        private static FireEventCallback m_eventCallback = null;
        /// <summary>
        /// Used to drop this user from the connector when the endpoint is terminated by the server
        /// or destroyed.
        /// </summary>
        private static UcmaConnector m_UcmaConnector = null;

        /// <summary>
        /// Null until EstablishUserEndpoint creates it, and set back to null on a server-side
        /// Terminated state or by DestroyUserEndpoint; TerminateUserEndpoint keeps the reference.
        /// </summary>
        private UserEndpoint m_userEndpoint = null;
        /// <summary>
        /// Each InitializeEventHandler call replaces these handler instances; they are null before
        /// the first call.
        /// </summary>
        private com.siemens.symphonia.ucma.presence.UcmaPresenceEventHandler m_presenceEventHandler;
        private com.siemens.symphonia.ucma.im.UcmaInstantMessagingEventHandler m_instantMessagingEventHandler;
        private com.siemens.symphonia.ucma.contacts.UcmaContactEventHandler m_contactEventHandler;
        /// <summary>
        /// Lock object and connection-state holder in one; every read or write of its flags and
        /// queue below happens inside Monitor on this instance.
        /// </summary>
        private EstablishConnectionMutex m_establishUserEndpointMutex = new EstablishConnectionMutex();

        /// <summary>
        /// Initializes a new instance of the <see cref="UcmaUserAgent"/> class.
        /// </summary>
        /// <param name="userId">The user id.</param>
        public UcmaUserAgent(String userId)
        {
            m_userId = userId;
            m_logId = "userId=" + m_userId;
        }

        //-----------------------------------------------------------------------------
        public CollaborationPlatform CollaborationPlatform
        {
            get
            {
                return m_collabPlatform;
            }
        }

        //------------------------------------------------------------------------------
        public com.siemens.symphonia.ucma.presence.UcmaPresenceEventHandler PresenceEventHandler
        {
            get
            {
                return m_presenceEventHandler;
            }
        }

        //------------------------------------------------------------------------------
        public com.siemens.symphonia.ucma.im.UcmaInstantMessagingEventHandler InstantMessageEventHandler
        {
            get
            {
                return m_instantMessagingEventHandler;
            }
        }

        //------------------------------------------------------------------------------
        public com.siemens.symphonia.ucma.contacts.UcmaContactEventHandler ContactEventHandler
        {
            get
            {
                return m_contactEventHandler;
            }
        }

        //-----------------------------------------------------------------------------
        public String OcsServer
        {
            get
            {
                return m_ocsServer;
            }
        }

        //-----------------------------------------------------------------------------
        public int TlsPort
        {
            get
            {
                return m_tlsPort;
            }
        }

        //-----------------------------------------------------------------------------
        public String UserId
        {
            get
            {
                return m_userId;
            }
            set
            {
                m_userId = value;
            }
        }

        //-----------------------------------------------------------------------------
        public bool UserEndpointEstablished
        {
            get
            {
                bool gotLock = false;
                bool isConnected;
                try
                {
                    // Monitor.Enter with ref gotLock tells the finally block whether the lock was
                    // really taken, so Exit runs only when it was; the same pattern guards every
                    // flag access in this class.
                    Monitor.Enter(m_establishUserEndpointMutex, ref gotLock);
                    isConnected = m_establishUserEndpointMutex.Connected;
                }
                finally
                {
                    if (gotLock)
                    {
                        Monitor.Exit(m_establishUserEndpointMutex);
                    }
                }
                return isConnected;
            }
        }

        //-----------------------------------------------------------------------------
        public UserEndpoint UserEndpoint
        {
            get
            {
                return m_userEndpoint;
            }
        }

        //---------------------------------------------------------------------------------------
        /// <summary>
        /// Adds the pending request.
        /// </summary>
        /// <param name="pendingRequest">The pending request.</param>
        public void AddPendingRequest(PendingRequest pendingRequest)
        {
            bool gotLock = false;
            try
            {
                Monitor.Enter(m_establishUserEndpointMutex, ref gotLock);
                m_establishUserEndpointMutex.addWaitingRequest(pendingRequest);

            }
            finally
            {
                if (gotLock)
                {
                    Monitor.Exit(m_establishUserEndpointMutex);
                }
            }
        }

        //-----------------------------------------------------------------------------
        public List<PendingRequest> GetWaitingRequests()
        {
            bool gotLock = false;
            List<PendingRequest> waitingRequests;
            try
            {
                Monitor.Enter(m_establishUserEndpointMutex, ref gotLock);
                // Runs under the same lock as AddPendingRequest, so the two calls never
                // interleave.
                waitingRequests = m_establishUserEndpointMutex.getWaitingRequestsAndClear();

            }
            finally
            {
                if (gotLock)
                {
                    Monitor.Exit(m_establishUserEndpointMutex);
                }
            }
            return waitingRequests;
        }

        #region Initialize/Destroy UserEndpoint

        //---------------------------------------------------------------------------------------
        /// <summary>
        /// Initializes the specified collaboration platform.
        /// </summary>
        /// <param name="collabPlatform">The collaboration platform.</param>
        /// <param name="ocsServer">The server.</param>
        /// <param name="tlsPort">The TLS port.</param>
        /// <param name="eventCallback">The event callback.</param>
        /// <param name="ucmaConnector">The connector.</param>
        public static void Initialize(CollaborationPlatform collabPlatform, String ocsServer, int tlsPort, FireEventCallback eventCallback, UcmaConnector ucmaConnector)
        {
            m_collabPlatform = collabPlatform;
            m_ocsServer = ocsServer;
            m_tlsPort = tlsPort;
            m_eventCallback = eventCallback;
            m_UcmaConnector = ucmaConnector;

            StringBuilder sb = new StringBuilder("UcmaUserAgent.Initialize:");
            sb.Append("ocsServer=").Append(ocsServer)
                .Append(", tlsPort=").Append(tlsPort)
                .Append(", collabPlatform.ActiveGruu=").Append(collabPlatform.ActiveGruu);
            m_logger.Info(sb.ToString());
        }

        //-----------------------------------------------------------------------------
        /// <summary>
        /// Initializes the event handler.
        /// </summary>
        public void InitializeEventHandler()
        {
            // Needs m_userEndpoint to exist; without it nothing is registered and the handler
            // fields keep their earlier values.
            if (null == m_userEndpoint)
            {
                m_logger.Error("InitializeEventHandler:userEndpoint not initialited:" + m_logId);
                return;
            }

            m_userEndpoint.RepublishingRequired += new EventHandler<RePublishingRequiredEventArgs>(UserAgent_RepublishingRequired);
            m_userEndpoint.StateChanged += new EventHandler<LocalEndpointStateChangedEventArgs>(UserAgent_StateChanged);

            // presence
            m_presenceEventHandler = new com.siemens.symphonia.ucma.presence.UcmaPresenceEventHandler(m_eventCallback, m_userId);
            m_presenceEventHandler.registerEvents(m_userEndpoint);

            // instant messaging
            m_instantMessagingEventHandler = new com.siemens.symphonia.ucma.im.UcmaInstantMessagingEventHandler(m_eventCallback, m_userId);
            m_instantMessagingEventHandler.registerEvents(m_userEndpoint);

            // contacts
            m_contactEventHandler = new com.siemens.symphonia.ucma.contacts.UcmaContactEventHandler(m_eventCallback, m_userId);
            m_contactEventHandler.registerEvents(m_userEndpoint);
        }

        //---------------------------------------------------------------------------------------
        /// <summary>
        /// Shutdowns the event handler.
        /// </summary>
        public void ShutdownEventHandler()
        {
            // The handler fields are unregistered but not cleared, so the properties still return
            // them after shutdown.
            if (null == m_userEndpoint)
            {
                m_logger.Error("ShutdownEventHandler:userEndpoint not initialited:" + m_logId);
                return;
            }

            // The -= removal works because a new delegate for the same method and target compares
            // equal to the one added in InitializeEventHandler.
            m_userEndpoint.RepublishingRequired -= new EventHandler<RePublishingRequiredEventArgs>(UserAgent_RepublishingRequired);
            m_userEndpoint.StateChanged -= new EventHandler<LocalEndpointStateChangedEventArgs>(UserAgent_StateChanged);

            // presence
            if (m_presenceEventHandler != null)
            {
                m_presenceEventHandler.unregisterEvents(m_userEndpoint);
            }

            // instant messaging
            if (m_instantMessagingEventHandler != null)
            {
                m_instantMessagingEventHandler.unregisterEvents(m_userEndpoint);
            }

            // contacts
            if (m_contactEventHandler != null)
            {
                m_contactEventHandler.unregisterEvents(m_userEndpoint);
            }
        }

        /// <summary>
        /// Handles the StateChanged event of the user endpoint.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Microsoft.Rtc.Collaboration.LocalEndpointStateChangedEventArgs"/> instance containing the event data.</param>
        private void UserAgent_StateChanged(object sender, LocalEndpointStateChangedEventArgs e)
        {
            if (m_logger.IsDebugEnabled)
            {
                StringBuilder sb = new StringBuilder("LocalEndpointStateChanged:");
                sb.Append("PreviousState=").Append(e.PreviousState).Append(", State=").Append(e.State);
                m_logger.Debug(m_logId + ":" + sb.ToString());
            }

            try
            {
                // Only Terminated is acted on; every other state change is just logged.
                if (e.State == LocalEndpointState.Terminated)
                {
                    m_logger.Debug(m_logId + ":LocalEndpointStateChanged: user endpoint must be destroyed");
                    // unsubscribe all events from user endpoint
                    ShutdownEventHandler();

                    // terminate asynchron in background
                    m_userEndpoint.BeginTerminate(null, null);
                    // Cleared so a later ShutdownEventHandler or DestroyUserEndpoint finds no
                    // endpoint to act on again.
                    m_userEndpoint = null;

                    // mark as disconnected
                    bool gotLock = false;
                    try
                    {
                        Monitor.Enter(m_establishUserEndpointMutex, ref gotLock);
                        m_establishUserEndpointMutex.Connected = false;
                    }
                    finally
                    {
                        if (gotLock)
                        {
                            Monitor.Exit(m_establishUserEndpointMutex);
                        }
                    }
                    // Runs after Connected is cleared, taking this user out of the shared
                    // connector.
                    m_UcmaConnector.RemoveUser(m_userId);
                    m_logger.Debug(m_logId + ":LocalEndpointStateChanged: user endpoint has been destroyed");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged at debug level and do not reach the code raising the
                // event.
                m_logger.Debug(m_logId + ":LocalEndpointStateChanged: Exception occured: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles the RepublishingRequired event of the user endpoint.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Microsoft.Rtc.Collaboration.RePublishingRequiredEventArgs"/> instance containing the event data.</param>
        private void UserAgent_RepublishingRequired(object sender, RePublishingRequiredEventArgs e)
        {
            if (m_logger.IsDebugEnabled)
            {
                StringBuilder sb = new StringBuilder("RePublishingRequired:");
                // Only logs the PartialRepublish flag; nothing is republished here.
                sb.Append("PreviousState=").Append(e.PartialRepublish);
                m_logger.Debug(m_logId + ":" + sb.ToString());
            }
        }
        //---------------------------------------------------------------------------------------
        /// <summary>
        /// Establishes the user endpoint.
        /// </summary>
        /// <param name="establishCompletedCallback">Called when establishing has completed or failed.</param>
        public void EstablishUserEndpoint(EstablishUserEndpointCompleted establishCompletedCallback)
        {
            // is UserEndpoint already connected (established) or in establishing status
            bool isConnected = false;
            bool isConnecting = false;

            // Reading both flags and claiming Connecting happen in one locked step, so only the
            // caller that sees neither flag set goes on to create the endpoint. Example: two
            // threads call at once; the first sets Connecting and builds the endpoint, the second
            // sees Connecting and returns.
            bool gotLock = false;
            try
            {
                Monitor.Enter(m_establishUserEndpointMutex, ref gotLock);
                isConnected = m_establishUserEndpointMutex.Connected;
                isConnecting = m_establishUserEndpointMutex.Connecting;
                if (!isConnecting && !isConnected)
                {
                    m_establishUserEndpointMutex.Connecting = true;
                }
            }
            finally
            {
                if (gotLock)
                {
                    Monitor.Exit(m_establishUserEndpointMutex);
                }
            }

            if (isConnected)
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("EstablishUserEndpoint:UserEndpoint is in connected (established) status:" + m_logId);
                }
                // Already connected: the callback runs synchronously on this thread with a null
                // error.
                establishCompletedCallback(this, null);
                return;
            }

            if (isConnecting)
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("EstablishUserEndpoint:UserEndpoint is in connecting status:" + m_logId);
                }
                // A caller arriving while another establish is in flight returns without its
                // callback being called.
                return;
            }

            try
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("EstablishUserEndpoint: Try to establish UserEndpoint..." + m_logId);
                }
                // Settings come from the static server and port set by Initialize.
                UserEndpointSettings userEndpointSettings = new UserEndpointSettings(m_userId, m_ocsServer, m_tlsPort);
                // The endpoint does not publish presence on its own.
                userEndpointSettings.AutomaticPresencePublicationEnabled = false;
                // Handlers are registered right after creation and before BeginEstablish, so
                // events raised during establishment already reach them.
                m_userEndpoint = new UserEndpoint(m_collabPlatform, userEndpointSettings);

                // initialize user endpoint event handler
                InitializeEventHandler();

                // Initialize asynchronous operation to be completed when this endpoint becomes established on the network or has failed to establish.
                m_userEndpoint.BeginEstablish(new AsyncCallback(EstablishUserEndpointCompleted), establishCompletedCallback);
            }
            catch (Exception exception)
            {
                // Setup failed before the asynchronous operation started: Connecting is cleared so
                // a later call can try again, and the error is reported synchronously.
                bool gotLock2 = false;
                try
                {
                    Monitor.Enter(m_establishUserEndpointMutex, ref gotLock2);
                    m_establishUserEndpointMutex.Connecting = false;
                }
                finally
                {
                    if (gotLock2)
                    {
                        Monitor.Exit(m_establishUserEndpointMutex);
                    }
                }
                establishCompletedCallback(this, exception);
            }
        }

        //---------------------------------------------------------------------------------------
        private void EstablishUserEndpointCompleted(IAsyncResult result)
        {
            // The caller's delegate arrives as AsyncState; it is read before EndEstablish so the
            // catch can still report a failure.
            EstablishUserEndpointCompleted establishCompletedCallback = null;
            try
            {
                establishCompletedCallback = result.AsyncState as EstablishUserEndpointCompleted;
                // EndEstablish rethrows any establishment error, sending control to the catch with
                // Connected still false.
                m_userEndpoint.EndEstablish(result);

                bool gotLock = false;
                try
                {
                    Monitor.Enter(m_establishUserEndpointMutex, ref gotLock);
                    m_establishUserEndpointMutex.Connecting = false;
                    // Both flags change inside one lock, so a reader never sees the half-updated
                    // pair.
                    m_establishUserEndpointMutex.Connected = true;
                }
                finally
                {
                    if (gotLock)
                    {
                        Monitor.Exit(m_establishUserEndpointMutex);
                    }
                }

                // Subscribes to the user's own presence without waiting for or checking the
                // result.
                m_userEndpoint.LocalOwnerPresence.BeginSubscribe(null, null);

                establishCompletedCallback(this, null);
            }
            catch (Exception exception)
            {
                // A failure clears only Connecting; m_userEndpoint and its registered handlers
                // stay in place.
                bool gotLock2 = false;
                try
                {
                    Monitor.Enter(m_establishUserEndpointMutex, ref gotLock2);
                    m_establishUserEndpointMutex.Connecting = false;
                }
                finally
                {
                    if (gotLock2)
                    {
                        Monitor.Exit(m_establishUserEndpointMutex);
                    }
                }

                // Null when AsyncState was not an EstablishUserEndpointCompleted delegate, in
                // which case the failure is only swallowed.
                if (establishCompletedCallback != null)
                {
                    establishCompletedCallback(this, exception);
                }
            }
        }

        //---------------------------------------------------------------------------------------
        public void TerminateUserEndpoint(TerminateUserEndpointCompleted terminatedUserEndpointCallback)
        {
            // is UserEndpoint already terminated
            bool gotLock = false;
            // An agent that is not connected, including one still in Connecting, returns here
            // without calling the callback.
            try
            {
                Monitor.Enter(m_establishUserEndpointMutex, ref gotLock);
                if (!m_establishUserEndpointMutex.Connected)
                {
                    // already disconnected
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("TerminateUserEndpoint:UserEndpoint still terminated:" + m_logId);
                    }
                    // Returning inside the try still runs the finally, so the lock is released.
                    return;
                }
            }
            finally
            {
                if (gotLock)
                {
                    Monitor.Exit(m_establishUserEndpointMutex);
                }
            }

            try
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("BeginTerminateUserEndpoint:" + m_logId);
                }
                // unsubscribe all events from user endpoint
                ShutdownEventHandler();

                // Unlike DestroyUserEndpoint, the endpoint reference is kept so TerminateCompleted
                // can call EndTerminate on it.
                m_userEndpoint.BeginTerminate(new AsyncCallback(TerminateCompleted), terminatedUserEndpointCallback);
            }
            catch (Exception exception)
            {
                // Errors thrown while starting termination reach the callback synchronously, with
                // Connected still true.
                terminatedUserEndpointCallback(this, exception);
            }
        }

        //---------------------------------------------------------------------------------------
        private void TerminateCompleted(IAsyncResult result)
        {
            TerminateUserEndpointCompleted terminated = null;
            try
            {
                // The delegate travels through AsyncState, as in EstablishUserEndpointCompleted.
                terminated = result.AsyncState as TerminateUserEndpointCompleted;
                m_userEndpoint.EndTerminate(result);

                bool gotLock = false;
                try
                {
                    Monitor.Enter(m_establishUserEndpointMutex, ref gotLock);
                    // Connected is cleared only after EndTerminate succeeds; on failure it stays
                    // true and the error goes to the callback.
                    m_establishUserEndpointMutex.Connected = false;
                }
                finally
                {
                    if (gotLock)
                    {
                        Monitor.Exit(m_establishUserEndpointMutex);
                    }
                }

                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("TerminateCompletedUserEndpoint:" + m_logId);
                }
                terminated(this, null);

            }
            catch (Exception exception)
            {
                terminated(this, exception);
            }
        }

        //-----------------------------------------------------------------------------
        /// <summary>
        /// Destroys this instance.
        /// </summary>
        public void DestroyUserEndpoint()
        {
            // Tears down without waiting or calling back: unlike TerminateUserEndpoint it ignores
            // the Connected flag, and it removes the user from the connector even when no endpoint
            // exists.
            m_logger.Info(m_logId + ":DestroyUserEndpoint: user endpoint must be destroyed");
            // an endpoint already terminated by the server, or never created, is gone already
            if (m_userEndpoint != null)
            {
                // unsubscribe all events from user endpoint
                ShutdownEventHandler();

                // terminate asynchron in background
                m_userEndpoint.BeginTerminate(null, null);
                // With the reference nulled, ShutdownEventHandler and this method skip the
                // endpoint on any repeat call.
                m_userEndpoint = null;
            }

            // mark as disconnected
            bool gotLock = false;
            try
            {
                Monitor.Enter(m_establishUserEndpointMutex, ref gotLock);
                m_establishUserEndpointMutex.Connected = false;
            }
            finally
            {
                if (gotLock)
                {
                    Monitor.Exit(m_establishUserEndpointMutex);
                }
            }
            m_UcmaConnector.RemoveUser(m_userId);
            m_logger.Info(m_logId + ":DestroyUserEndpoint: user endpoint has been destroyed");
        }

        #endregion

        /// <summary>
        /// Reads the flag through UserEndpointEstablished, so building the string takes the mutex
        /// lock.
        /// </summary>
        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("userId=").Append(m_userId)
                .Append(", UserEndpointEstablished=").Append(UserEndpointEstablished);
            return sb.ToString();
        }
    }

}
