/*
 * Exposes the session-based proxy as a SOAP web service. A client calls SessionOpen to create a
 * UccSession and receive its id, then passes that id to Exceute for synchronous requests. In a
 * separate thread it calls WaitForMultipleEvents, which blocks on the session's event queue until
 * UccSession.FireEvent enqueues something and pulses it. The session's timer periodically queues a
 * refresh status event that must be answered with SessionRefresh, or the session closes itself.
 * SessionClose ends a session explicitly and queues a closed event that releases a blocked waiter.
 * The service object holds no per-session state; every call looks the session up by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Services;
using System.Threading;
using log4net;
using System.Collections;
using System.Web.Configuration;
using com.siemens.symphonia.ucc;
using com.siemens.symphonia.ucc.enums;
using com.siemens.symphonia.ucc.dto;
using com.siemens.symphonia.ucc.im;
using com.siemens.symphonia.ucc.buddy;
using com.siemens.symphonia.ucc.presence;
using System.Xml.Serialization;
using com.siemens.symphonia.ucc.connector;
using com.siemens.symphonia.ucma;

namespace UccProxyWS
{
   //-------------------------------------------------------------------------
   [WebService(
      Namespace="http://siemens.com/symphonia/uccproxy/soap",
      Description="WebService for sending synchronous UCC requests and receiving asynchronous UCC events. " +
      "<br>The interface is session oriented. Before a request is sent, a session should be opened using method SessionOpen(). " +
      "<br>A session should be closed using SessionClose(). " +
      "<br>Events are received using method WaitForMultipleEvents. " +
      "<br>There is one \"special\" event \"UcmaProxyStatusEvent, status=SESSION_REFRESH_EVENT\" sent periodically. It has to be answered by calling the \"SessionRefresh\" method. " +
      "<br>If there is no SessionRefresh for two periods, the session is automatically closed and all associated resources are released."
   )]
   [System.Xml.Serialization.XmlInclude(typeof(com.siemens.symphonia.ucc.UccException))]
	[WebServiceBinding(ConformsTo=WsiProfiles.BasicProfile1_1)]
	[System.ComponentModel.ToolboxItem(false)]
   //-------------------------------------------------------------------------
   public class UccProxy : System.Web.Services.WebService
   //-------------------------------------------------------------------------
   {
      //----------------------------------------------------------------------
      private static readonly ILog m_Logger = initializeLogger();
      /// <summary>
      /// Prefix placed in front of the error messages this class writes.
      /// </summary>
      private static readonly String m_logId = "UccProxy:";
      //----------------------------------------------------------------------


      //----------------------------------------------------------------------
      public UccProxy()
      //----------------------------------------------------------------------
      {
      }

      /// <summary>
      /// Returns current version of this web service.
      /// </summary>
      [WebMethod(Description="Returns current version of this web service.")]
      //----------------------------------------------------------------------
      public int GetVersion()
      //----------------------------------------------------------------------
      {
         // The guard skips building the message string when debug logging is off; the same pattern
         // recurs throughout the class.
         if (m_Logger.IsDebugEnabled == true) {
            m_Logger.Debug("UccProxy:WebMethod:GetVersion, returning 1");
         }

         // A constant that does not depend on any session.
         return 1;
      }


      [WebMethod(Description="Returns true if sessionId is a valid UccSession.")]
      //----------------------------------------------------------------------
      public Boolean IsValidSessionId(String sessionId)
      //----------------------------------------------------------------------
      {
         // A plain lookup in the session table; it neither refreshes the session nor changes it in
         // any other way.
         Boolean retVal = UccSession.IsValidSessionId(sessionId);
         if (m_Logger.IsDebugEnabled == true) {
            m_Logger.Debug("UccProxy:WebMethod:IsValidSessionId, returning " + retVal);
         }

         return retVal;
      }

      /**
       * Opens a new session.
       */
      [WebMethod(Description = "Opens a new session. " +
      "<br>Parameter \"parameters\": list of parameters for opening the session: " +
      "<br>user: user id " +
      "<br>password: password " +
      "<br>clientversion: version of the client " +
      "<br>sessionRefreshPeriod: (optional) session refresh period in milliseconds. Default value is 5000 ms." +
      "<br>Parameter \"SessionId\": Unique SessionId that has to be used in subsequent calls to this' web services methods" +
      "<br>Parameter \"ErrorCode\": Error message in case of failues" +
      "<br>This method returns true if session could be opened."
      )]
      //----------------------------------------------------------------------
      public Boolean SessionOpen(
         SessionParameter[] parameters, out String SessionId, out String ErrorCode)
      //----------------------------------------------------------------------
      {
         ErrorCode = null;
         // Defaults used when a parameter is absent or is not an integer. The value -1 makes
         // UccSession fall back to its own default period, because it replaces any value of zero
         // or less.
         int clientVersion = 1;
         int sessionRefreshPeriod = -1;
         int value;

         // Logs every parameter at debug level before parsing, so names this method ignores still
         // appear in the log.
         logSessionParameter(parameters);

         if (m_Logger.IsDebugEnabled == true) {
            m_Logger.Debug("UccProxy:WebMethod:SessionOpen");
         }

         // Only the two numeric parameters are read here, matched by exact, case-sensitive name.
         // Everything else stays in the array, which is passed unchanged to the session.
         foreach (SessionParameter parameter in parameters) {
            switch (parameter.Name) {
               case "clientversion":
                  // TryParse leaves the default in place for text such as "abc" or an empty value,
                  // so a bad entry is ignored rather than rejected.
                  if (int.TryParse(parameter.Value, out value)) clientVersion = value;
                  break;
               case "sessionRefreshPeriod":
                  if (int.TryParse(parameter.Value, out value)) sessionRefreshPeriod = value;
                  break;
            }
         }

         UccSession session = null;
         try {
            m_Logger.Debug("UccProxy:WebMethod:SessionOpen, opening new Session");
            // The constructor opens the backend connection, registers the session under its id and
            // starts the refresh timer. Any failure there, including a refused open, is handled by
            // the catch below.
            session = new UccSession(parameters, clientVersion, sessionRefreshPeriod);
            SessionId = session.SessionId;
            return true;
         } catch (Exception ex) {
            // The exception message becomes the error text the client sees, e.g. "opening the
            // connection failed" when the connection's Open returns false.
            ErrorCode = ex.Message;
            // Both out parameters must be assigned on every path, so the session id is set to null
            // on failure.
            SessionId = null;
            m_Logger.Error(m_logId + "OpenSession failed", ex);
            return false;
         }
      }


      /**
       * Close the session and free resources.
       */
      [WebMethod(Description = "Closes the desired session and releases all associated resources.")]
      //----------------------------------------------------------------------
      public void SessionClose(String SessionId)
      //----------------------------------------------------------------------
      {
         if (m_Logger.IsDebugEnabled == true)
         {
            m_Logger.Debug("UccProxy:WebMethod:SessionClose: " + SessionId);
         }

         try
         {
            // Get returns null for an unknown or already closed id instead of throwing.
            UccSession session = UccSession.Get(SessionId);
            if (session == null) {
               m_Logger.Error(m_logId + "SessionClose failed because UccSession has become invalid");
               return;
            }

            // Close stops the refresh timer, closes the connection, queues a closed event for any
            // blocked WaitForMultipleEvents call and removes the id. A later call with the same id
            // therefore finds nothing.
            session.Close();
         }
         catch (Exception e)
         {
            // Failures are only logged; because the method returns void, the caller gets no
            // indication.
            m_Logger.Error(m_logId + "SessionClose failed", e);
         }
         // Reached after a successful close or after a logged exception, but not when the session
         // was not found.
         if (m_Logger.IsDebugEnabled == true)
         {
            m_Logger.Debug("UccProxy:WebMethod:SessionClose: closed " + SessionId + ", exit");
         }
      }

      /**
       * Method to be called for refreshing the session.
       */
      [WebMethod(Description = "Refreshes the current session. Should be called periodically in a period less than the session refresh period (see SessionOpen parameters) or in response to a SessionRefreshEvent.")]
      //----------------------------------------------------------------------
      public void SessionRefresh(String SessionId)
      //----------------------------------------------------------------------
      {
         if (m_Logger.IsDebugEnabled == true)
         {
            m_Logger.Debug(m_logId + "WebMethod:SessionRefresh: sessionId: " + SessionId);
         }

         try {
            UccSession session = UccSession.Get(SessionId);
            if (session == null) {
               m_Logger.Error(m_logId + "SessionRefresh failed because UccSession has become invalid");
               return;
            }
            // Sets the session's last-refresh time to now. The session's timer measures against
            // this time when deciding whether to close the session.
            session.Refresh();
         }
         catch (Exception e)
         {
            m_Logger.Error(m_logId + "SessionRefresh failed", e);
         }
      }


      /**
       * Sends a request to the OCS
       */
      [WebMethod(Description = "Executes arbitrary UCC requests and returns it\'s response. Exceptions are wrapped into a FailedResonse.")]
      //----------------------------------------------------------------------
      public UccResponse Exceute(String SessionId, UccRequest request)
      //----------------------------------------------------------------------
      {
         if (m_Logger.IsDebugEnabled == true)
         {
            m_Logger.Debug("UccProxy:WebMethod:Exceute");
         }

         try {
            // For an unknown id, Get returns null and this call throws. That exception, like any
            // thrown by the backend, is caught below and returned as a response rather than a
            // fault.
            return UccSession.Get(SessionId).Execute(request);
         }
         catch (Exception e) {
            // The failed response carries the request's own id and user id, so the client can
            // match it to the request it sent.
            return new FailedResponse(request.RequestId, request.UserId, e.Message);
         }
      }


      /**
       * Method for receiving events. Returns immediately if there are already events in the event queue. 
       * If queue is empty this method waits until there is at least one event in the queue.
       */
      [WebMethod(Description = "Method for receiving one or more events from the sessions event queue. " +
      "<br>This method returns immediately if there are alreay some events in the event queue. " +
      "<br>If the event queue is empty this method blocks. Therefor it should be called in a \"event receiving thread\". " +
      "<br>Returns a list of UCC events or null in case of unexpected exception.")]
      //----------------------------------------------------------------------
      public com.siemens.symphonia.ucc.UccEvent[] WaitForMultipleEvents(String SessionId)
      //----------------------------------------------------------------------
      {
         UccEvent[] events = null;
         try
         {
            m_Logger.Debug("_# UccProxy:WebMethod:WaitForMultipleEvents() entered");
            UccSession session = UccSession.Get(SessionId);
            if (session == null) {
               m_Logger.Error(m_logId + "_# UccProxy:WebMethod:WaitForMultipleEvents() failed because UccSession has become invalid");
               // A null result tells the client that the session is gone; null is also returned
               // when the catch below handles an exception.
               return null;
            }
            // The queue object is also the monitor shared with UccSession.FireEvent, which
            // enqueues and pulses under the same lock.
            Queue<UccEvent> eventQueue = session.EventQueue;
            lock (eventQueue)
            {
               // This is a loop rather than a single check. Monitor.Wait releases the lock while
               // waiting, and when it returns the queue may be empty again because another waiter
               // on the same session took the events first.
               while (eventQueue.Count == 0)
               {
                  m_Logger.Debug("_# UccProxy:WebMethod:WaitForMultipleEvents() blocking now");
                  // Releases the lock and sleeps until FireEvent pulses. While the session lives,
                  // the periodic refresh event eventually supplies such a pulse, and Close
                  // supplies one with its closed event.
                  Monitor.Wait(eventQueue);
                  m_Logger.Debug("_# UccProxy:WebMethod:WaitForMultipleEvents() woke up");
               }
               // Copying and clearing under one lock hands over every queued event at once, in
               // arrival order: three queued events come back as one array of three, with none
               // lost or delivered twice.
               events  = eventQueue.ToArray();
               eventQueue.Clear();
            }

            if (m_Logger.IsDebugEnabled == true) {
               for (int i=0; i<events.Length; i++) {
                  m_Logger.Debug("_# UccProxy:WebMethod:WaitForMultipleEvents() event(" + i + "): " + events[i].GetType().Name);
               }

               m_Logger.Debug("_# UccProxy:WebMethod:WaitForMultipleEvents() sending " + events.Length + " event(s)");
            }
         }
         catch (Exception e) {
            m_Logger.Error(m_logId + "_# WaitForMultipleEvents failed", e);
         }

         return events;
      }

      /**
       * Just for test purposes
       */
      [WebMethod(Description = "Just for test purposes. Waits for the desired time and then returns the delay value.")]
      //----------------------------------------------------------------------
      public int Sleep(String SessionId, int delay)
      //----------------------------------------------------------------------
      {
         m_Logger.Debug("UccProxy:WebMethod:Sleep");
         // The delay is in milliseconds and blocks the request thread. Thread.Sleep treats -1 as
         // an infinite wait and rejects other negative values.
         Thread.Sleep(delay);
         return delay;
      }

      /**
       * Just for test purposes
       */
      [WebMethod(Description = "Just for test purposes. Fills each UCC event type once into the event queue.")]
      //----------------------------------------------------------------------
      public void CreateTestEvents(String SessionId)
      //----------------------------------------------------------------------
      {
         m_Logger.Debug("UccProxy:WebMethod:CreateTestEvents");
         // Unlike the other methods, this one does not catch an unknown id, so the resulting
         // exception reaches the client as a SOAP fault.
         Queue<UccEvent> eventQueue = UccSession.Get(SessionId).EventQueue;
         // All sixteen events are queued under one lock, so a waiting reader receives them
         // together rather than in parts.
         lock (eventQueue) {
            eventQueue.Enqueue(new AddParticipantFailedEvent("user#1", "conference#1", "participant#1"));
            List<Buddy> buddyList = new List<Buddy>();
            Buddy buddy = new Buddy();
            buddy.BuddyId = "buddy#1";
            buddy.Properties = new Dictionary<BuddyAttr, string>();
            buddy.Properties.Add(BuddyAttr.Car, "BMW");
            buddyList.Add(buddy);
            eventQueue.Enqueue(new BuddiesAddedEvent("user#1", buddyList));
            eventQueue.Enqueue(new BuddiesRemovedEvent("user#1", buddyList));
            eventQueue.Enqueue(new BuddiesUpdatedEvent("user#1", buddyList));
            eventQueue.Enqueue(new ComposingStatusEvent("user#1", "conf#1", "partner#1", ComposingStatus.Idle));
            eventQueue.Enqueue(new ImErrorEvent("user#1", "conf#1", ImError.SessionMsgError));
            eventQueue.Enqueue(new ImStatusEvent("user#1", "conf#1", ImStatus.SessionAlreadyExists));
            eventQueue.Enqueue(new IncomingImSessionEvent("user#1", "conf#1", "participant#1", "subject", "message"));
            eventQueue.Enqueue(new ParticipantAddedEvent("user#1", "conf#1", "participant#1", "participant name", ParticipantRole.attendee));
            eventQueue.Enqueue(new ParticipantRemovedEvent("user#1", "conf#1", "participant#1"));
            eventQueue.Enqueue(new ParticipantRoleChangedEvent("user#1", "conf#1", ParticipantRole.presenter));
            List<PresenceSubscription> listPrivacyRelation = new List<PresenceSubscription>();
            PresenceSubscription presenceSubscription = new PresenceSubscription();
            presenceSubscription.Modification = Modification.unchanged;
            presenceSubscription.Permission = Permission.prompt;
            presenceSubscription.Preference = Permission.block;
            presenceSubscription.Presentity = "dontKnow";
            listPrivacyRelation.Add(presenceSubscription);
            eventQueue.Enqueue(new PrivacyListChangedEvent("user#1", listPrivacyRelation));
            eventQueue.Enqueue(new ReceivedMsgEvent("user#1", "conf#1", "partner#1", "message"));
            eventQueue.Enqueue(new SubscriptionChangedEvent("user#1", listPrivacyRelation));
            eventQueue.Enqueue(new UserStatusChangedEvent("user#1", new UserPresenceStatus()));
            List<UserPresenceStatus> statusList = new List<UserPresenceStatus>();
            UserPresenceStatus status = new UserPresenceStatus();
            status.UserId = "user#1";
            status.Location = "location#1";
            status.Note = "note#1";
            status.Timezone = "timezone#1";
            status.Status = PresenceStatus.busyIdle;
            statusList.Add(status);
            eventQueue.Enqueue(new UserStatusEvent("user#1", statusList));
            // One pulse is enough, because the waiter it wakes drains the whole queue.
            Monitor.Pulse(eventQueue);
         }
      }


      //----------------------------------------------------------------------
      private static ILog initializeLogger()
      //----------------------------------------------------------------------
      {
         // Reads the log4net settings from the application's configuration file. This runs once,
         // when the static logger field is first initialized.
         log4net.Config.XmlConfigurator.Configure();
         ILog logger = log4net.LogManager.GetLogger("com.siemens.symphonia");
         if (logger.IsInfoEnabled) {
            StringBuilder sb = new StringBuilder();
            // Frames the build revision between two lines of 80 dashes, so each service start
            // stands out in the log.
            sb.Append("\r\n").Append(new String('-', 80))
                  .Append("\r\n").Append("UccProxyWS started: buildVersion=" + UcmaConnectorBuildInfo.buildRevision)
                  .Append("\r\n").Append(new String('-', 80));
            logger.Info(sb.ToString());
         }
         return logger;
      }


      //----------------------------------------------------------------------
      private void logSessionParameter(SessionParameter[] parameters)
      //----------------------------------------------------------------------
      {
         // Returns before looping when debug logging is off, so no parameter is formatted then.
         if (m_Logger.IsDebugEnabled == false) {
            return;
         }

         foreach (SessionParameter parameter in parameters) {
            // Each entry is logged through its ToString, so the log holds whatever that method
            // renders.
            m_Logger.Debug(m_logId + "SessionParameter:" + parameter.ToString());
         }
      }

   }
}
