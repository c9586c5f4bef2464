/*
 * Represents one client session. It owns the connection to the backend, a queue of events waiting
 * for the client and a refresh timer, and it registers itself in a static table keyed by a
 * generated id. The connection pushes events through FireEvent, which enqueues them and pulses the
 * queue that the web service's reader blocks on. On each refresh tick the session either queues a
 * refresh status event or, if the client has not called Refresh within the maximum age, closes
 * itself. Close releases the timer and the connection, queues a closed event to free the reader
 * and removes the id from the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.siemens.symphonia.ucc;
using com.siemens.symphonia.ucc.im;
using System.Threading;
using System.Security.Cryptography;
using log4net;
using com.siemens.symphonia.ucma;
using com.siemens.symphonia.ucma.im;

namespace UccProxyWS
{
   //-------------------------------------------------------------------------
   internal class UccSession
   //-------------------------------------------------------------------------
   {
      //----------------------------------------------------------------------
      private static readonly ILog m_logger = LogManager.GetLogger(typeof(UcmaConnector).FullName);
      /// <summary>
      /// Default and minimum refresh period, in milliseconds.
      /// </summary>
      private const int SESSION_REFRESH_PERIOD = 10000; // [ms]
      /// <summary>
      /// Running number shared by all sessions and placed at the start of each id.
      /// </summary>
      private static int cnt = 0;
      private String m_logId;

      private String sessionId;
      private SessionParameter[] parameters;
      private int clientVersion;

      /// <summary>
      /// Keeps the period the client asked for, even when it is below the minimum that the timer
      /// uses.
      /// </summary>
      private int sessionRefreshPeriod = SESSION_REFRESH_PERIOD;
      /// <summary>
      /// The constructor replaces this value; 2 × 10000 ms gives 20 seconds without a refresh
      /// before the session closes.
      /// </summary>
      private  TimeSpan maxSessionAge = new TimeSpan(0, 0, 0, 0, SESSION_REFRESH_PERIOD*2); // The session is closed after 2 unsuccessfully refreshs.
      /// <summary>
      /// Starts twenty minutes in the future, so the measured age stays negative until the first
      /// Refresh. Without a refresh, the session cannot expire for about twenty minutes plus the
      /// maximum age.
      /// </summary>
      private DateTime lastRefresh = DateTime.Now + new TimeSpan(0, 20, 0);

      /// <summary>
      /// Table of all live sessions, shared across threads; access is locked on the dictionary
      /// itself.
      /// </summary>
      private static Dictionary<String, UccSession> list = new Dictionary<String, UccSession>();

      /// <summary>
      /// Filled by FireEvent and drained by the web service; both sides also use it as their lock
      /// and monitor.
      /// </summary>
      private Queue <UccEvent> eventQueue = new Queue<UccEvent>();
      private OcsInterface ocsObject;
      private System.Threading.Timer refreshTimer = null;
      //----------------------------------------------------------------------



      //----------------------------------------------------------------------
      internal UccSession(SessionParameter[] parameters, int clientVersion, int sessionRefreshPeriod)
      //----------------------------------------------------------------------
      {
         m_logger.Info("UccSession ctor()");
         // Produces e.g. "Session#0_" followed by 64 hex digits. The counter keeps ids distinct
         // within a process run, and the random token adds a part that cannot be derived from the
         // counter.
         sessionId = "Session#" + (cnt++) + "_" + createRandomToken();
         this.parameters = parameters;
         this.clientVersion = clientVersion;
         this.m_logId = sessionId + ":";

         // The "executionMode" application setting chooses the backend: exactly "mock" selects
         // OcsMock, and any other value selects UcmaConnector.
         if (System.Configuration.ConfigurationSettings.AppSettings["executionMode"].Equals("mock")) {
            this.ocsObject = new OcsMock();
         } else {
            this.ocsObject = new UcmaConnector();
         }

         // The callback is handed over before the session is registered, so the connection may
         // start filling the queue before the id is in the table.
         if (!ocsObject.Open(parameters, new FireEventCallback(this.FireEvent), this.sessionId)) {
            ocsObject.Close();
            // Nothing has been registered and no timer started at this point, so throwing leaves
            // no entry in the table.
            throw new Exception("opening the connection failed");
         }
         // Example: a request of 3000 ms stores 3000 in the field, but the local value is raised
         // to 10000, so the timer ticks every 10 s and the maximum age is 20 s. A request of -1 or
         // 0 becomes 10000 and gives the same result.
         if (sessionRefreshPeriod <= 0)
            sessionRefreshPeriod = SESSION_REFRESH_PERIOD;
         if (sessionRefreshPeriod > 0) {
            this.sessionRefreshPeriod = sessionRefreshPeriod;
            if (sessionRefreshPeriod < SESSION_REFRESH_PERIOD)
               sessionRefreshPeriod = SESSION_REFRESH_PERIOD;
            this.maxSessionAge = new TimeSpan(0, 0, 0, 0, sessionRefreshPeriod*2); // The session is closed after 2 unsuccessfully refreshes.
         }
         lock (list) {
            // Add throws on a duplicate key; the counter in the id keeps ids distinct.
            list.Add(sessionId, this);
         }

         // The first delay and the period both use the clamped value, which is at least 10000 ms.
         refreshTimer = new Timer(OnRefreshTimer, null, sessionRefreshPeriod, sessionRefreshPeriod);
      }

      //----------------------------------------------------------------------
      private static String createRandomToken()
      //----------------------------------------------------------------------
      {
         // 32 random bytes become 64 uppercase hex characters once the dashes from BitConverter
         // are removed.
         byte[] bytes = new byte[32];
         using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
            rng.GetBytes(bytes);
         }
         return BitConverter.ToString(bytes).Replace("-", "");
      }

      //----------------------------------------------------------------------
      internal bool Close()
      //----------------------------------------------------------------------
      {
         // stop the refresh timer
         if (refreshTimer != null) {
            // Disposing the timer first stops further ticks from queuing refresh events or calling
            // Close again.
            refreshTimer.Dispose();
            refreshTimer = null;
         }

         // close the connection to the OCS
         if (ocsObject != null) {
            ocsObject.Close();
            ocsObject = null;
         }

         // put a session closed event into the event queue that will be read by the waiting polling thread
         //  in order to free that thread
         UcmaProxyStatusEvent uccEvent = new UcmaProxyStatusEvent();
         // The closed event wakes a reader blocked in WaitForMultipleEvents, which would otherwise
         // wait on a queue that nothing fills anymore.
         uccEvent.Status = uccEvent.SESSION_CLOSED_EVENT;
         this.FireEvent(uccEvent);

         // remove the session from the session list
         lock (list) {
            // Returns false when the id was already removed, e.g. on a second Close; that second
            // call still queues another closed event.
            return list.Remove(sessionId);
         }
      }

      //----------------------------------------------------------------------
      internal UccResponse Execute(UccRequest request)
      //----------------------------------------------------------------------
      {
         // Close sets this field to null, so any request on a closed session fails with this
         // exception.
         if (ocsObject == null) {
            throw new Exception("ocsObject == null");
         }

         return ocsObject.Execute(request);
      }

      //----------------------------------------------------------------------
      internal void Refresh()
      //----------------------------------------------------------------------
      {
         lastRefresh = DateTime.Now;
      }


      //----------------------------------------------------------------------
      internal String SessionId
      //----------------------------------------------------------------------
      {
         get { return this.sessionId; }
      }



      //----------------------------------------------------------------------
      internal static UccSession Get(String sessionId)
      //----------------------------------------------------------------------
      {
         UccSession session;

         // When the table is empty, the method logs and returns null without taking the lock.
         if (list.Count > 0) {
            try
            {
               lock (list) {
                  // The indexer throws for an id that is not present, or for a null id, and the
                  // catch turns that into a null result.
                  session = list[sessionId];
               }
            }
            catch (Exception e)
            {
               if (m_logger.IsErrorEnabled)
               {
                  m_logger.Error("failed to get session:sessionId=" + sessionId, e);
               }
               session = null;
            }
         } else {
            m_logger.Error("No session ids available (list is empty), sessionId invalid: " + sessionId);
            return null;
         }

         return session;
      }

      //----------------------------------------------------------------------
      internal static bool IsValidSessionId(String sessionId)
      //----------------------------------------------------------------------
      {
         lock (list) {
            return list.ContainsKey(sessionId);
         }
      }

      //----------------------------------------------------------------------
      internal Queue<UccEvent> EventQueue
      //----------------------------------------------------------------------
      {
         get
         {
            return eventQueue;
         }
      }


      //----------------------------------------------------------------------
      internal void OnRefreshTimer(Object stateInfo)
      //----------------------------------------------------------------------
      {
         UcmaProxyStatusEvent uccEvent = new UcmaProxyStatusEvent();
         uccEvent.Status = uccEvent.SESSION_REFRESH_EVENT;
         uccEvent.StatusText = "UcmaProxyStatusEvent timestamp: " + DateTime.Now;
         if (m_logger.IsDebugEnabled == true) {
            m_logger.Debug(m_logId + "OnRefreshTimer: maxSessionAge: " + maxSessionAge + " lastRefresh: " + lastRefresh + " condition: " + (DateTime.Now - lastRefresh));
         }
         // Example with defaults: after a Refresh at time T, a tick at T+25 s sees an age of 25 s,
         // which exceeds 20 s, so the session closes. A tick at T+15 s queues another refresh
         // event instead.
         if ((DateTime.Now - lastRefresh) > maxSessionAge) {
            if (m_logger.IsDebugEnabled == true) {
               m_logger.Debug(m_logId + "OnRefreshTimer:maxSessionAge exceeded:going to close session.");
            }
            // Close removes the session and queues the closed event, so the reader learns of the
            // timeout through its queue.
            this.Close();
         } else {
            FireEvent(uccEvent);
         }
      }

      //----------------------------------------------------------------------
      internal void FireEvent(UccEvent uccEvent)
      //----------------------------------------------------------------------
      {
         m_logger.Debug(m_logId + "_# FireEvent(" + uccEvent.GetType().Name + ") entered");
         lock ( eventQueue )
         {
            m_logger.Debug(m_logId + "_# FireEvent(" + uccEvent.GetType().Name + ") enqueing");
            eventQueue.Enqueue(uccEvent);
            // Pulse wakes at most one reader waiting on this queue, and that reader drains every
            // queued event.
            Monitor.Pulse(eventQueue);
            m_logger.Debug(m_logId + "_# FireEvent(" + uccEvent.GetType().Name + ") sent pulse");
         }
         m_logger.Debug(m_logId + "_# FireEvent(" + uccEvent.GetType().Name + ") exiting");

      }
   }
}
