/*
 * Connects one client session to a UCMA CollaborationPlatform and runs its requests against
 * per-user endpoints. Open checks the session parameters, finds a local certificate and the
 * trusted application GRUU and port, either from parameters or through a TSEEntry lookup, and
 * starts the platform asynchronously. Execute numbers each request, creates a user agent on a
 * user's first request, and either queues the request or parks it on m_startupCompletedMutex until
 * PlatformStartupCompleted releases it. processRequest runs a queued request once its user
 * endpoint is established, and results flow back through OnPendingRequestResponse to the event
 * callback. Failures go to handleException, which sends a connection-lost event and starts a
 * 30-second retry timer that runs until a reconnected event is sent.
 */
using System;
using log4net;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using com.siemens.symphonia.ucc;
using com.siemens.symphonia.ucc.connector;
using UccProxyWS;
using System.Threading;
using System.Text;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace com.siemens.symphonia.ucma
{
    /// <summary>
    /// Holds the state of one session at a time: Open overwrites the callback, session id and log
    /// prefix, and every user agent, pending request and reconnect timer depends on that state.
    /// </summary>
    public class UcmaConnector : OcsInterface
    {
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(UcmaConnector).FullName);

        /// <summary>
        /// Categories passed to handleException. GRUU and PLATFORM start a reconnect by themselves;
        /// USERENDPOINT and REQUEST start one only when the exception is a
        /// ConnectionFailureException or OperationTimeoutException.
        /// </summary>
        private const string EXCEPTION_TYPE_PLATFORM = "COLABORATIONPLATFORM_EXCEPTION";
        private const string EXCEPTION_TYPE_USERENDPOINT = "USERENDPOINT_EXCEPTION";
        private const string EXCEPTION_TYPE_REQUEST = "REQUEST_EXCEPTION";
        private const string EXCEPTION_TYPE_GRUU = "GRUU_EXCEPTION";

        /// <summary>
        /// Name passed to TSEEntry.GetTSE when the GRUU or port parameter is empty, and again by
        /// the GRUU reconnect timer.
        /// </summary>
        private const string TRUSTED_APPLICATION = "OpenScape";

        /// <summary>
        /// Prefix "sessionId=&lt;id&gt;:" for log lines; it is null until Open sets it, and string
        /// concatenation then logs nothing in its place.
        /// </summary>
        private string m_logId;
        /// <summary>
        /// Receives both request responses and the platform status events (connection lost,
        /// reconnected).
        /// </summary>
        private FireEventCallback m_eventCallback;
        private string m_sessionId;
        /// <summary>
        /// Server host and port read by Open; passed to UcmaUserAgent.Initialize after a successful
        /// startup and logged when startup fails with a connection failure.
        /// </summary>
        private string m_ocsServer;
        private int m_ocsServerPort;

        /// <summary>
        /// Set to null after a failed startup or once shutdown has completed.
        /// </summary>
        private CollaborationPlatform m_collabPlatform;
        /// <summary>
        /// Set by TerminateCollaborationPlatform and cleared by PlatformShutdownCompleted; while it
        /// is true, Open returns false and Execute marks its responses as not accepted.
        /// </summary>
        private bool m_shuttingDown;
        /// <summary>
        /// Changed only through Interlocked.Increment in Execute, so concurrent callers get
        /// distinct ids.
        /// </summary>
        private volatile int m_requestId;

        /// <summary>
        /// Requests are run one at a time through processRequest. The queue is disposed and set to
        /// null on termination; a new Open creates it again.
        /// </summary>
        private InputQueue<PendingRequest> m_inputQueue;
        /// <summary>
        /// Agents whose user endpoints must be established; results arrive at
        /// OnEstablishUserEndpointCompleted, and the queue is told PlatformConnected only after
        /// platform startup succeeds.
        /// </summary>
        private EstablishUserEndpointQueue<UcmaUserAgent> m_establishUserEndpointQueue;
        /// <summary>
        /// User agents by user id: created by Execute, removed by RemoveUser or when an endpoint
        /// termination completes.
        /// </summary>
        private SynchronizedDictionary<String, UcmaUserAgent> m_userAgents = new SynchronizedDictionary<String,UcmaUserAgent>();
        /// <summary>
        /// Requests that are executing, keyed "userId#requestId"; added by processRequest just
        /// before execution and removed when the response arrives.
        /// </summary>
        private SynchronizedDictionary<String, PendingRequest> m_pendingRequests = new SynchronizedDictionary<String,PendingRequest>();

        /// <summary>
        /// Serves as both the monitor lock and the holder of the Connected/Connecting flags and of
        /// the requests parked before startup. Every reader and writer of those flags takes this
        /// lock.
        /// </summary>
        internal EstablishConnectionMutex m_startupCompletedMutex = new EstablishConnectionMutex();

        //EstablisgConnecionTimer Variable
        private bool m_NeedReconnect = false;
        /// <summary>
        /// Holds whichever of the three retry timers handleException started; it is disposed and
        /// set to null when a reconnect succeeds.
        /// </summary>
        private Timer reconnectTimer;
        /// <summary>
        /// 30000 ms, used as both the first delay and the repeat interval, so the first retry comes
        /// 30 s after the failure and then every 30 s.
        /// </summary>
        private int reconnectPeriod = 30000;
        /// <summary>
        /// Agent whose endpoint failure started the current reconnect; OnReconnectTimer
        /// re-establishes this agent's endpoint.
        /// </summary>
        private UcmaUserAgent m_userAgentFailed;
        /// <summary>
        /// Parameters of the last InitializeCollaborationPlatform call, reused by
        /// OnReconnectTimerPlatform for each new startup attempt.
        /// </summary>
        private Dictionary<String, String> parameterSave;


        /// <summary>
        /// Both queues are created here, and Open recreates them when a Close has disposed and
        /// nulled them.
        /// </summary>
        public UcmaConnector()
        {
            m_logger.Info("UcmaConnector Ctor()");
            m_inputQueue = new InputQueue<PendingRequest>(new InputQueueProcessElement(processRequest));
            m_establishUserEndpointQueue = new EstablishUserEndpointQueue<UcmaUserAgent>(new EstablishUserEndpointCompleted(OnEstablishUserEndpointCompleted));
        }

        /// <summary>
        /// Returns false when shutdown is still in progress, or when OcsServer or OcsServer.Port is
        /// missing or the port does not parse. Otherwise it returns the result of
        /// InitializeCollaborationPlatform, so true only means that startup has begun.
        /// </summary>
        public bool Open(SessionParameter[] parameters, FireEventCallback eventCallback, string sessionId)
        {
            bool isInfoEnabled = m_logger.IsInfoEnabled;
            m_logger.Info("UcmaConnector Open() new Session");
            
            if (m_shuttingDown)
            {
                if (isInfoEnabled)
                {
                    m_logger.Info(m_logId + "Open:still shutting down:sessionId=" + sessionId);
                }
                return false;
            }
            // A previous Close leaves both queues null; they must exist again before any request
            // is queued.
            if (m_inputQueue == null)
            {
                m_inputQueue = new InputQueue<PendingRequest>(new InputQueueProcessElement(processRequest));
            }
            if (m_establishUserEndpointQueue == null)
            {
                m_establishUserEndpointQueue = new EstablishUserEndpointQueue<UcmaUserAgent>(new EstablishUserEndpointCompleted(OnEstablishUserEndpointCompleted));
            }
            m_eventCallback = eventCallback;
            m_sessionId = sessionId;
            m_logId = "sessionId=" + sessionId + ":";

            Dictionary<String, String> paramDict = new Dictionary<String, String>();
            // Dictionary.Add throws ArgumentException if two parameters share a name, so duplicate
            // names make Open fail with an exception rather than return false.
            foreach (SessionParameter sessionParameter in parameters)
            {
                paramDict.Add(sessionParameter.Name, sessionParameter.Value);
                if (isInfoEnabled)
                {
                    m_logger.Info(m_logId + "SessionParaemeter:" + sessionParameter.Name + "=" + sessionParameter.Value);
                }
            }

            // TryGetValue leaves m_ocsServer null when the key is missing.
            if (!paramDict.TryGetValue("OcsServer", out m_ocsServer))
            {
                m_logger.Error(m_logId + "Open:missing parameter=OcsServer");
                return false;
            }

            string ocsServerPort;
            if (!paramDict.TryGetValue("OcsServer.Port", out ocsServerPort))
            {
                m_logger.Error(m_logId + "Open:missing parameter=OcsServer.Port");
                return false;
            }
            // For example, "1234" sets m_ocsServerPort to 1234, while "abc" or an empty string
            // makes Open return false.
            if (!int.TryParse(ocsServerPort, out m_ocsServerPort))
            {
                m_logger.Error(m_logId + "Open:wrong data:OcsServer.Port=" + ocsServerPort);
                return false;
            }

            return InitializeCollaborationPlatform(paramDict);
        }

        /// <summary>
        /// Returns as soon as shutdown has begun; the platform finishes shutting down later in
        /// PlatformShutdownCompleted.
        /// </summary>
        public void Close()
        {
            TerminateCollaborationPlatform();
        }

        public UccResponse Execute(UccRequest request)
        {
            m_logger.Info("UcmaConnector Execute()");
            // Request ids are the connector-wide counter as a decimal string, starting at "1".
            String requestId = Convert.ToString(Interlocked.Increment(ref m_requestId));
            request.RequestId = requestId;

            // The response is accepted by default; only the shutdown check below can turn
            // acceptance off.
            RequestResponse requestResponse = new RequestResponse(requestId, request.UserId, request);
            requestResponse.RequestAccepted = true;
            // Only marks the response as rejected with ERROR_SHUTTING_DOWN. The request is still
            // created, queued or parked below.
            if (m_shuttingDown)
            {
                String stillShuttingDown = "execute:still shutting down:" + m_sessionId;
                m_logger.Info(stillShuttingDown);
                requestResponse.RequestAccepted = false;
                requestResponse.ErrorCode = UccException.ERROR_SHUTTING_DOWN;
                requestResponse.ErrorMsg = stillShuttingDown;
            }

            String userId = request.UserId;
            UcmaUserAgent userAgent;
            // Locking the dictionary makes the lookup-and-add a single step, so two concurrent
            // first requests for one user create and enqueue only one agent.
            lock (m_userAgents)
            {
                m_userAgents.TryGetValue(userId, out userAgent);

                if (userAgent == null)
                {
                    m_logger.Info("No UserAgent for " + userId + ", creating new agent and calling establishEndpoint");
                    userAgent = new UcmaUserAgent(userId);
                    m_userAgents.Add(userId, userAgent);
                    m_establishUserEndpointQueue.Enqueue(userAgent);
                    m_logger.Info("establishEndpoint Called for "+ userId); 
                }
            }

            // OnPendingRequestResponse is the completion callback that reports this request's
            // result.
            PendingRequest pendingRequest = new PendingRequest(userAgent, request, new PendingRequestResponse(OnPendingRequestResponse));
            bool taken = false;
            try
            {
                // PlatformStartupCompleted sets Connected and drains the parked list under this
                // same lock. A request therefore either sees Connected and is queued, or is parked
                // before the drain; it is never parked after the drain has run.
                Monitor.Enter(m_startupCompletedMutex, ref taken);

                if (m_startupCompletedMutex.Connected)
                {
                    m_inputQueue.Enqueue(pendingRequest);
                }
                else
                {
                    // The wait-begin mark is matched by setWaitPlatformEstablishedEnd when
                    // PlatformStartupCompleted releases the request.
                    pendingRequest.setWaitPlatformEstablishedBegin();
                    m_startupCompletedMutex.addWaitingRequest(pendingRequest);
                }
            }
            finally
            {
                if (taken) Monitor.Exit(m_startupCompletedMutex);
            }
            // Returns before the request has run; its actual result reaches the client later
            // through m_eventCallback.
            return requestResponse;
        }

        /// <summary>
        /// Drops the agent without terminating its endpoint; the user's next Execute creates a
        /// fresh agent and enqueues it for establishment.
        /// </summary>
        public void RemoveUser(String user)
        {
            m_userAgents.Remove(user);
        }

        /// <summary>
        /// All four keys AppServer.FQDN, AppServer.CertIssuer, TrustedApplication.Contact.Gruu and
        /// TrustedApplication.Port must be present. The GRUU and port values may be empty, in which
        /// case they are looked up through TSEEntry. Returns true once BeginStartup has been
        /// called; the outcome arrives in PlatformStartupCompleted.
        /// </summary>
        private bool InitializeCollaborationPlatform(Dictionary<String, String> parameters)
        {
            // Saved before any check, so the platform retry timer reuses exactly the same set.
            parameterSave = parameters;

            string applicationServerFQDN;
            if (!parameters.TryGetValue("AppServer.FQDN", out applicationServerFQDN))
            {
                m_logger.Error(m_logId + "InitializeCollaborationPlatform:missing parameter=AppServer.FQDN");
                return false;
            }

            string applicationServerCertIssuer;
            if (!parameters.TryGetValue("AppServer.CertIssuer", out applicationServerCertIssuer))
            {
                m_logger.Error(m_logId + "InitializeCollaborationPlatform:missing parameter=AppServer.CertIssuer");
                return false;
            }

            // Returns null when either value is null or empty, or when no store certificate
            // matches.
            X509Certificate2 applicationServerCert = GetLocalCertificate(applicationServerFQDN, applicationServerCertIssuer);
            if (applicationServerCert == null)
            {
                m_logger.Error(m_logId + "InitializeCollaborationPlatform:could not find certificate:applicationServerFQDN=" + applicationServerFQDN + ", applicationServerCertIssuer=" + applicationServerCertIssuer);
                return false;
            }

            TSEEntry tseEntry = null;
            string trustedApplicationContactGruu;
            if (!parameters.TryGetValue("TrustedApplication.Contact.Gruu", out trustedApplicationContactGruu))
            {
                m_logger.Error(m_logId + "InitializeCollaborationPlatform:missing parameter=TrustedApplication.Contact.Gruu");
                return false;
            }
            // An empty GRUU value means the GRUU is read from the TSEEntry lookup instead.
            if (trustedApplicationContactGruu == null || trustedApplicationContactGruu.Length == 0)
            {
                m_logger.Debug("InitializeCollaborationPlatform: Try to get Gruu from Active Directory...");
                tseEntry = new TSEEntry();
                if (tseEntry.GetTSE(TRUSTED_APPLICATION))
                {
                    trustedApplicationContactGruu = tseEntry.ContactGruu;
                }
                else
                {
                    m_logger.Error(m_logId + "InitializeCollaborationPlatform:missing parameter=TrustedApplication.Contact.Gruu");
                    // Only an RPC-server-unavailable failure starts the GRUU reconnect timer; any
                    // other lookup failure just makes this call return false.
                    if (tseEntry.ReasonFailure.Equals(TSEEntry.RPC_SERVER_UNAVAILABLE))
                    {
                        this.handleException(null, EXCEPTION_TYPE_GRUU, null);
                    }
                    return false;
                }
            }
            m_logger.Debug("InitializeCollaborationPlatform: Gruu=" + trustedApplicationContactGruu);

            string trustedApplicationContactPort;
            if (!parameters.TryGetValue("TrustedApplication.Port", out trustedApplicationContactPort))
            {
                m_logger.Error(m_logId + "InitializeCollaborationPlatform:missing parameter=TrustedApplication.Port");
                return false;
            }
            if (trustedApplicationContactPort == null || trustedApplicationContactPort.Length == 0)
            {
                m_logger.Debug("InitializeCollaborationPlatform: Try to get Port from Active Directory...");
                // tseEntry is still null when the GRUU came from the parameters, so a new entry is
                // created for the port lookup.
                if (tseEntry == null)
                {
                    tseEntry = new TSEEntry();
                    if (tseEntry.GetTSE(TRUSTED_APPLICATION))
                    {
                        trustedApplicationContactPort = tseEntry.ApplicationPort.ToString();
                        m_logger.Debug("InitializeCollaborationPlatform: Port=" + trustedApplicationContactPort);
                    }
                    else
                    {
                        m_logger.Error(m_logId + "InitializeCollaborationPlatform:missing parameter=TrustedApplication.Port");
                        if (tseEntry.ReasonFailure.Equals(TSEEntry.RPC_SERVER_UNAVAILABLE))
                        {
                            this.handleException(null, EXCEPTION_TYPE_GRUU, null);
                        }
                        return false;
                    }
                }
                else
                {
                    // The GRUU lookup already used this entry; GetTSE runs again, and a failure in
                    // this branch returns false without starting a reconnect.
                    if (tseEntry.GetTSE(TRUSTED_APPLICATION))
                    {
                        trustedApplicationContactPort = tseEntry.ApplicationPort.ToString();
                        m_logger.Debug("InitializeCollaborationPlatform: Port=" + trustedApplicationContactPort);
                    }
                    else
                    {
                        m_logger.Error(m_logId + "InitializeCollaborationPlatform:missing parameter=TrustedApplication.Port");
                        return false;
                    }
                }
            }
            int trustedApplicationPort;
            // For example, a port value of "5070" gives 5070, while a non-numeric value returns
            // false before any platform is created.
            if (!int.TryParse(trustedApplicationContactPort, out trustedApplicationPort))
            {
                m_logger.Error(m_logId + "InitializeCollaborationPlatform:wrong data:trustedApplicationContactPort=" + trustedApplicationContactPort);
                return false;
            }

            // The platform uses the local host name resolved from "localhost", together with the
            // trusted application port, the GRUU and the certificate found above.
            ServerPlatformSettings settings = new ServerPlatformSettings("AppPlatform", Dns.GetHostEntry("localhost").HostName,
                        trustedApplicationPort,
                        trustedApplicationContactGruu,
                        applicationServerCert);


            try
            {
                m_collabPlatform = new CollaborationPlatform(settings);
                // Instant messaging on this platform is limited to plain text.
                m_collabPlatform.InstantMessagingSettings.SupportedFormats = InstantMessagingFormat.Text;
                if (m_logger.IsInfoEnabled)
                {
                    m_logger.Info(m_logId + "collaborationPlatform.BeginStartup");
                }
                bool taken = false;
                try
                {
                    // Connecting is set under the shared lock before BeginStartup; it is cleared
                    // by PlatformStartupCompleted or by the catch block below.
                    Monitor.Enter(m_startupCompletedMutex, ref taken);
                    m_startupCompletedMutex.Connecting = true;
                }
                finally
                {
                    if (taken) Monitor.Exit(m_startupCompletedMutex);
                }
                // The callback may run on another thread, so this method returns true before
                // startup has finished.
                m_collabPlatform.BeginStartup(new AsyncCallback(PlatformStartupCompleted), null);
                return true;
            }
            catch (Exception ex)
            {
                // A failure in the constructor or in BeginStartup only resets Connecting; no
                // reconnect timer is started.
                m_logger.Error(m_logId + "collaborationPlatform.BeginStartup failed", ex);
                bool taken = false;
                try
                {
                    Monitor.Enter(m_startupCompletedMutex, ref taken);
                    m_startupCompletedMutex.Connecting = false;
                }
                finally
                {
                    if (taken) Monitor.Exit(m_startupCompletedMutex);
                }
                return false;
            }
        }

        /// <summary>
        /// On success this marks the platform Connected, initializes UcmaUserAgent, releases the
        /// parked requests into the input queue and lets the endpoint queue run. A
        /// ConnectionFailureException starts the platform retry timer, while any other exception is
        /// only logged. Both failure paths fall through to the flag reset at the end.
        /// </summary>
        private void PlatformStartupCompleted(IAsyncResult asyncResult)
        {
            try
            {
                m_collabPlatform.EndStartup(asyncResult);
                bool taken = false;
                try
                {
                    Monitor.Enter(m_startupCompletedMutex, ref taken);
                    m_startupCompletedMutex.Connected = true;
                    m_startupCompletedMutex.Connecting = false;
                    // Runs under the lock and before the parked requests are released, so each
                    // released request is processed with the new platform, server and callback.
                    UcmaUserAgent.Initialize(m_collabPlatform, m_ocsServer, m_ocsServerPort, m_eventCallback, this);
                    List<PendingRequest> waitingRequest = m_startupCompletedMutex.getWaitingRequestsAndClear();
                    foreach (PendingRequest pendingRequest in waitingRequest)
                    {
                        pendingRequest.setWaitPlatformEstablishedEnd();
                        m_inputQueue.Enqueue(pendingRequest);
                    }
                }
                finally
                {
                    if (taken) Monitor.Exit(m_startupCompletedMutex);
                }

                if (m_logger.IsInfoEnabled)
                {
                    m_logger.Info(m_logId + "PlatformStartupCompleted:EndStartup succeded");
                }

                m_establishUserEndpointQueue.PlatformConnected = true;

                //EstablisgConnecionTimer
                if (m_NeedReconnect)
                {
                    // m_NeedReconnect is true when this startup is a retry from
                    // OnReconnectTimerPlatform. Disposing the timer stops further retries, and the
                    // client gets the reconnected event that matches the earlier connection-lost
                    // event.
                    m_NeedReconnect = false;
                    if (reconnectTimer != null)
                    {
                        reconnectTimer.Dispose();
                        reconnectTimer = null;
                    }
                    m_logger.Info(m_logId + "PlatformStartupCompleted: Send PLATFORM_RECONNECTED_EVENT to client");
                    UcmaProxyStatusEvent statusevent = new UcmaProxyStatusEvent();
                    statusevent.Status = statusevent.PLATFORM_RECONNECTED_EVENT;
                    m_eventCallback(statusevent);
                }
                // The return skips the flag reset below, which runs only after a failure.
                return;
            }
            catch (ConnectionFailureException cfEx)
            {
                StringBuilder logString = new StringBuilder("ConnectionFailureException:");
                logString.Append(", ocsServer=").Append(m_ocsServer).Append(", ocsServerPort=").Append(m_ocsServerPort);

                m_logger.Error(m_logId + logString.ToString(), cfEx);

                // The failed platform is dropped; the PLATFORM category makes handleException call
                // InitializeCollaborationPlatform again every 30 s.
                m_collabPlatform = null;
                this.handleException(null, EXCEPTION_TYPE_PLATFORM, null);
            }
            catch (Exception ex)
            {
                m_logger.Error(m_logId + "PlatformStartupCompleted:EndStartup failed", ex);
                // Other startup errors leave no platform and start no retry.
                m_collabPlatform = null;
            }

            bool t = false;
            try
            {
                Monitor.Enter(m_startupCompletedMutex, ref t);
                m_startupCompletedMutex.Connected = false;
                m_startupCompletedMutex.Connecting = false;
            }
            finally
            {
                if (t) Monitor.Exit(m_startupCompletedMutex);
            }
        }
        
        /// <summary>
        /// Returns at once if a shutdown is already running. Otherwise it clears the connection
        /// flags, disposes the endpoint queue, terminates every agent's endpoint, starts platform
        /// shutdown and disposes the input queue, in that order.
        /// </summary>
        private void TerminateCollaborationPlatform()
        {
            m_logger.Info(m_logId + "TerminateCollaborationPlatform()");

            if (m_shuttingDown)
            {
                if (m_logger.IsInfoEnabled)
                {
                    m_logger.Info(m_logId + "TerminateCollaborationPlatform:still shutting down.");
                }
                return;
            }
            m_shuttingDown = true;

            bool taken = false;
            try
            {
                Monitor.Enter(m_startupCompletedMutex, ref taken);
                // With Connected false, any Execute that follows parks its request rather than
                // queueing it into the input queue that is disposed below.
                m_startupCompletedMutex.Connected = false;
                m_startupCompletedMutex.Connecting = false;
            }
            finally
            {
                if (taken) Monitor.Exit(m_startupCompletedMutex);
            }

            if (m_logger.IsInfoEnabled)
            {
                m_logger.Info(m_logId + "collaborationPlatform.BeginShutdown");
            }

            if (m_establishUserEndpointQueue != null)
            {
                m_establishUserEndpointQueue.Dispose();
                m_establishUserEndpointQueue = null;
            }

            // The keys are copied because OnTerminateUserEndpointCompleted removes agents from
            // m_userAgents, possibly while this loop is still running; TryGetValue skips agents
            // that are already gone.
            List<String> userIdKeys = new List<String>(m_userAgents.Keys);
            if (m_logger.IsInfoEnabled)
            {
                m_logger.Info(m_logId + "collaborationPlatform.BeginShutdown, about to terminate " + m_userAgents.Count + "/" + userIdKeys.Count + " user endpooints");
            }
            foreach (String userId in userIdKeys)
            {
                UcmaUserAgent userAgent = null;
                if (m_userAgents.TryGetValue(userId, out userAgent))
                {
                    userAgent.TerminateUserEndpoint(new TerminateUserEndpointCompleted(OnTerminateUserEndpointCompleted));
                }
            }
            // m_collabPlatform is null after a failed startup; in that case BeginShutdown is not
            // called and PlatformShutdownCompleted does not run.
            if (m_collabPlatform != null)
            {
                m_collabPlatform.BeginShutdown(new AsyncCallback(PlatformShutdownCompleted), null);
            }
            if (m_inputQueue != null)
            {
                m_inputQueue.Dispose();
                m_inputQueue = null;
            }
        }

        /// <summary>
        /// m_shuttingDown is cleared after EndShutdown, so a new Open is allowed even if the
        /// shutdown failed, and only once the old platform is gone.
        /// </summary>
        private void PlatformShutdownCompleted(IAsyncResult asyncResult)
        {
            // Errors from EndShutdown are only logged; the cleanup below runs either way.
            try
            {
                m_collabPlatform.EndShutdown(asyncResult);
                if (m_logger.IsInfoEnabled)
                {
                    m_logger.Info(m_logId + "PlatformStartupCompleted:EndShutdown succeeded");
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(m_logId + "PlatformStartupCompleted:EndShutdown failed", ex);
            }
            m_collabPlatform = null;
            m_shuttingDown = false;
        }

        /// <summary>
        /// Scans the LocalMachine personal store and returns the first certificate whose DNS name
        /// or a Subject Alternative Name matches issuedTo (ignoring case), that is valid at this
        /// moment, whose issuer name contains issuerName, and that has a private key.
        /// </summary>
        private static X509Certificate2 GetLocalCertificate(String issuedTo, String issuerName)
        {
            m_logger.Info("GetLocalCertificate for "+issuedTo+" issued by "+issuerName);
            if (!String.IsNullOrEmpty(issuedTo) && !String.IsNullOrEmpty(issuerName))
            {
                X509Store store = new X509Store(StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection certCollection = store.Certificates;
                foreach (X509Certificate2 cert in certCollection)
                {
                    if(cert != null && m_logger.IsInfoEnabled)
                    {
                        m_logger.Info("GetLocalCertificate: certificate from store: "+cert.GetName());
                    }
                    String certIssuedTo = cert.GetNameInfo(X509NameType.DnsName, false);
                    if (m_logger.IsInfoEnabled)
                    {
                        m_logger.Info("GetLocalCertificate: certIssuedTo (X509NameType.DnsName) = " + certIssuedTo);
                    }
                    // A certificate with no DNS name is skipped entirely, and its Subject
                    // Alternative Names are never checked.
                    if (String.IsNullOrEmpty(certIssuedTo))
                    {
                        if (m_logger.IsInfoEnabled)
                        {
                            m_logger.Info("GetLocalCertificate: certIssuedTo (X509NameType.DnsName) is null or empty");
                        }
                    }
                    else
                    {
                        // Try Subject Alternative Name extension
                        if (!certIssuedTo.Equals(issuedTo, StringComparison.OrdinalIgnoreCase))
                        {
                            m_logger.Info("GetLocalCertificate: Trying Subject Alternative names");
                            var sanRex = new Regex(@"^DNS Name=(.*)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

                            // Finds the extensions named "Subject Alternative Name", formats each
                            // one as multi-line text and keeps group 1 of every line matching the
                            // regex above. For example, the line "DNS Name=host1" yields "host1".
                            var sansExtTexts =
                                from ext in cert.Extensions.Cast<X509Extension>().Where(ext => ext.Oid.FriendlyName.Equals("Subject Alternative Name", StringComparison.Ordinal))
                                let data = new AsnEncodedData(ext.Oid, ext.RawData)
                                let text = data.Format(multiLine: true)
                                from line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                let match = sanRex.Match(line)
                                where match.Success && match.Groups.Count > 0 && !string.IsNullOrEmpty(match.Groups[1].Value)
                                select match.Groups[1].Value;

                            foreach (String san in sansExtTexts)
                            {
                                m_logger.Info("GetLocalCertificate: Found  Subject Alternative name = "+san);
                                if (san.Equals(issuedTo, StringComparison.OrdinalIgnoreCase))
                                {
                                    // Replacing certIssuedTo with the matching name lets the name
                                    // comparison below succeed.
                                    certIssuedTo = san;
                                    break;
                                }
                            }
                        }

                        // NotBefore and NotAfter are compared with local time; a certificate that
                        // is not yet valid is logged as "expired" as well.
                        if (cert.NotBefore > DateTime.Now || cert.NotAfter < DateTime.Now)
                        {
                            if (m_logger.IsInfoEnabled)
                            {
                                m_logger.Info("GetLocalCertificate: certificate has expired");
                            }
                        }
                        else
                        {
                            // The issuer check is a case-sensitive substring test on the issuer's
                            // distinguished name; for example, "CA1" matches "CN=CA1, DC=corp".
                            if (certIssuedTo.Equals(issuedTo, StringComparison.OrdinalIgnoreCase)
                                    && cert.IssuerName.Name.Contains(issuerName)
                                    && cert.HasPrivateKey)
                            {
                                return cert;
                            }
                            else
                            {
                                // The checks that follow only log which of the three conditions
                                // failed; the loop then moves on to the next certificate.
                                if (!certIssuedTo.Equals(issuedTo, StringComparison.OrdinalIgnoreCase))
                                {
                                    if (m_logger.IsInfoEnabled)
                                    {
                                        m_logger.Info("GetLocalCertificate: certIssuedTo: " + certIssuedTo + " is not equal issuedTo: " + issuedTo);
                                    }
                                }
                                if (!cert.IssuerName.Name.Contains(issuerName))
                                {
                                    if (m_logger.IsInfoEnabled)
                                    {
                                        m_logger.Info("GetLocalCertificate: IssuerName: " + cert.IssuerName.Name + " is not equal issuerName: "+issuerName);
                                    }
                                }
                                if (!cert.HasPrivateKey)
                                {
                                    if (m_logger.IsInfoEnabled)
                                    {
                                        m_logger.Info("GetLocalCertificate: certificate has no private key");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Runs for each element taken from the input queue. An established endpoint means the
        /// request is registered and executed, with the result coming back through
        /// OnPendingRequestResponse. Otherwise the request is parked on its agent and the agent is
        /// enqueued for establishment, and OnEstablishUserEndpointCompleted puts the request back
        /// into this queue.
        /// </summary>
        internal void processRequest(PendingRequest pendingRequest)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug(m_logId + "processRequest:" + pendingRequest);
            }
            UcmaUserAgent userAgent = pendingRequest.UserAgent;
            if (userAgent.UserEndpointEstablished)
            {
                pendingRequest.setRequestStarted();
                // The request is registered before it executes, because the response handler
                // removes it by the same key.
                addPendingRequest(pendingRequest);
                pendingRequest.Request.execute(pendingRequest);
            }
            else
            {
                pendingRequest.setWaitUserEndpointEstablishedBegin();
                userAgent.AddPendingRequest(pendingRequest);
                m_establishUserEndpointQueue.Enqueue(userAgent);
            }
        }

        private void addPendingRequest(PendingRequest request)
        {
            // For example, user "user1" with request id "7" gives the key "user1#7"; request ids
            // are unique per connector, so keys do not collide.
            String requestKey = request.UserAgent.UserId + "#" + request.Request.RequestId;
            m_pendingRequests.Add(requestKey, request);
        }

        private void removePendingRequest(PendingRequest request)
        {
            String requestKey = request.UserAgent.UserId + "#" + request.Request.RequestId;
            m_pendingRequests.Remove(requestKey);
        }


        /// <summary>
        /// Unregisters the request and reports any error to handleException, which may start a
        /// reconnect. The response is sent to the client in every case, error or not.
        /// </summary>
        public void OnPendingRequestResponse(PendingRequest pendingRequest, Exception ex)
        {
            pendingRequest.setRequestFinished();
            this.removePendingRequest(pendingRequest);
            if (ex != null)
            {
                handleException(ex, EXCEPTION_TYPE_REQUEST, pendingRequest.UserAgent);
            }
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug(m_logId + "sending response to response queue:" + pendingRequest);
            }
            m_eventCallback(pendingRequest.Response);
        }


        /// <summary>
        /// On success, the requests parked on the agent go back into the input queue, where
        /// processRequest now executes them. If a reconnect was in progress, its timer is stopped
        /// and the client is told the connection is back. On failure the requests stay parked on
        /// the agent and handleException decides whether to reconnect.
        /// </summary>
        internal void OnEstablishUserEndpointCompleted(UcmaUserAgent userAgent, Exception ex)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug(m_logId + "OnEstablishUserEndpointCompleted:userAgent=" + userAgent, ex);
            }
            if (ex == null)
            {
                List<PendingRequest> waitingRequest = userAgent.GetWaitingRequests();

                foreach (PendingRequest pendingRequest in waitingRequest)
                {
                    pendingRequest.setWaitUserEndpointEstablishedEnd();
                    m_inputQueue.Enqueue(pendingRequest);
                }

                //EstablisgConnecionTimer
                if (m_NeedReconnect)
                {
                    m_NeedReconnect = false;
                    if (reconnectTimer != null)
                    {
                        reconnectTimer.Dispose();
                        reconnectTimer = null;
                    }
                    if (m_establishUserEndpointQueue != null)
                    {
                        // The replacement queue is marked connected at once, because the platform
                        // itself is still running in this case.
                        m_establishUserEndpointQueue = new EstablishUserEndpointQueue<UcmaUserAgent>(new EstablishUserEndpointCompleted(OnEstablishUserEndpointCompleted));
                        m_establishUserEndpointQueue.PlatformConnected = true;
                    }
                    m_logger.Info(m_logId + "OnEstablishUserEndpointCompleted: Send PLATFORM_RECONNECTED_EVENT to client");
                    UcmaProxyStatusEvent statusevent = new UcmaProxyStatusEvent();
                    statusevent.Status = statusevent.PLATFORM_RECONNECTED_EVENT;
                    m_eventCallback(statusevent);
                }

            }
            else
            {
                handleException(ex, EXCEPTION_TYPE_USERENDPOINT, userAgent);
            }
        }

        /// <summary>
        /// The agent is removed whether or not termination succeeded; only a failure is passed on
        /// to handleException.
        /// </summary>
        internal void OnTerminateUserEndpointCompleted(UcmaUserAgent userAgent, Exception ex)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug(m_logId + "OnTerminateUserEndpointCompleted:userAgent=" + userAgent, ex);
            }
            this.m_userAgents.Remove(userAgent.UserId);
            if (ex != null)
            {
                handleException(ex, EXCEPTION_TYPE_USERENDPOINT, userAgent);
            }
        }

        //EstablisgConnecionTimer
        internal void handleException(Exception ex, String exceptionType, UcmaUserAgent userAgent)
        {
            // Three independent checks follow, one for each retry timer. m_NeedReconnect allows
            // one reconnect at a time: while it is set, later failures are only logged. An
            // exception that fits none of the checks is only logged.
            m_logger.Info(m_logId + "handleException: "+ exceptionType, ex);
            if (exceptionType.Equals(EXCEPTION_TYPE_GRUU))
            {
                if (!m_NeedReconnect)
                {
                    m_NeedReconnect = true;
  
                    m_logger.Info(m_logId + "handleException: No connection to RPC server detected");
                    m_logger.Info(m_logId + "handleException: Send PLATFORM_CONNECTION_LOST_EVENT to client");
                    UcmaProxyStatusEvent statusevent = new UcmaProxyStatusEvent();
                    statusevent.Status = statusevent.PLATFORM_CONNECTION_LOST_EVENT;
                    m_eventCallback(statusevent);

                    // Fires first after reconnectPeriod and then again every reconnectPeriod,
                    // until a successful lookup disposes it.
                    reconnectTimer = new Timer(this.OnReconnectTimerGruu, null, reconnectPeriod, reconnectPeriod);
                }
                else
                {
                    m_logger.Info(m_logId + "handleException: Reconnect already in action");
                }
            }
            if (exceptionType.Equals(EXCEPTION_TYPE_PLATFORM))
            {
                if (!m_NeedReconnect)
                {
                    m_NeedReconnect = true;
  
                    m_logger.Info(m_logId + "handleException: Collaboration platform cannot be created");
                    m_logger.Info(m_logId + "handleException: Send PLATFORM_CONNECTION_LOST_EVENT to client");
                    UcmaProxyStatusEvent statusevent = new UcmaProxyStatusEvent();
                    statusevent.Status = statusevent.PLATFORM_CONNECTION_LOST_EVENT;
                    m_eventCallback(statusevent);
                    
                    reconnectTimer = new Timer(this.OnReconnectTimerPlatform, null, reconnectPeriod, reconnectPeriod);
                }
                else
                {
                    m_logger.Info(m_logId + "handleException: Reconnect already in action");
                }
            }

            // ex is null for the GRUU and PLATFORM calls, so both of these type tests are false
            // there.
            if (ex is ConnectionFailureException || ex is OperationTimeoutException)
            {
                if (exceptionType.Equals(EXCEPTION_TYPE_USERENDPOINT) || exceptionType.Equals(EXCEPTION_TYPE_REQUEST))
                {
                    if (!m_NeedReconnect)
                    {
                        m_NeedReconnect = true;
                        m_userAgentFailed = userAgent;
 
                        m_logger.Info(m_logId + "handleException: No connection to OCS server detected");
                        m_logger.Info(m_logId + "handleException: Send PLATFORM_CONNECTION_LOST_EVENT to client");
                        UcmaProxyStatusEvent statusevent = new UcmaProxyStatusEvent();
                        statusevent.Status = statusevent.PLATFORM_CONNECTION_LOST_EVENT;
                        m_eventCallback(statusevent);

                        // The queue is disposed: agents enqueued into it until the reconnect
                        // succeeds are not established. OnEstablishUserEndpointCompleted then puts a
                        // new queue in its place.
                        if (m_establishUserEndpointQueue != null)
                        {
                            m_establishUserEndpointQueue.Dispose();
                        }
                        userAgent.DestroyUserEndpoint();

                        reconnectTimer = new Timer(this.OnReconnectTimer, null, reconnectPeriod, reconnectPeriod);
                    }
                    else
                    {
                        m_logger.Info(m_logId + "handleException: Reconnect already in action");
                    }
                }
            }
        }

        /// <summary>
        /// Each tick re-establishes the failed agent's endpoint. A success reaches
        /// OnEstablishUserEndpointCompleted, which stops the timer. A failure calls handleException
        /// again, which only logs because m_NeedReconnect is still set, so the next tick tries once
        /// more.
        /// </summary>
        internal void OnReconnectTimer(object stateInfo)
        {
            m_logger.Info("OnReconnectTimer: call EstablishUserEndpoint");
            m_userAgentFailed.EstablishUserEndpoint(new EstablishUserEndpointCompleted(OnEstablishUserEndpointCompleted));
        }

        /// <summary>
        /// Only checks that the lookup works again; it does not start a platform. On success it
        /// stops the timer and sends the reconnected event.
        /// </summary>
        internal void OnReconnectTimerGruu(object stateInfo)
        {
            m_logger.Info("OnReconnectTimerGruu: Try to get GRUU...");
            TSEEntry tseEntry = new TSEEntry();
            if (tseEntry.GetTSE(TRUSTED_APPLICATION))
            {
                if (m_NeedReconnect)
                {
                    m_NeedReconnect = false;
                    if (reconnectTimer != null)
                    {
                        reconnectTimer.Dispose();
                        reconnectTimer = null;
                    }
                    m_logger.Info(m_logId + "OnReconnectTimerGruu: Send PLATFORM_RECONNECTED_EVENT to client");
                    UcmaProxyStatusEvent statusevent = new UcmaProxyStatusEvent();
                    statusevent.Status = statusevent.PLATFORM_RECONNECTED_EVENT;
                    m_eventCallback(statusevent);
                }
            }
            else
            {
                m_logger.Info("OnReconnectTimerGruu: Getting GRUU failed - try next time");
            }
        }

        /// <summary>
        /// Each tick attempts a full new startup with the saved parameters. Only a successful
        /// PlatformStartupCompleted clears m_NeedReconnect and disposes this timer.
        /// </summary>
        internal void OnReconnectTimerPlatform(object stateInfo)
        {
            m_logger.Info("OnReconnectTimerPlatform: Try to create Platform...");
            InitializeCollaborationPlatform(parameterSave);
        }
    }
}
