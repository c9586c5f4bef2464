/*
 * Stands in for the OcsInterface connection when the session runs in mock execution mode. The
 * constructor builds a fixed cycle of sample events, one of each kind. Open starts a one-second
 * timer that hands these events to the session's callback one at a time, in round-robin order.
 * Close stops the timer, and Execute answers only a preference query and throws for every other
 * request type. The callback passed to Open is the only link back to the owning session, so no
 * events flow before Open and none after Close.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using com.siemens.symphonia.ucc;
using com.siemens.symphonia.ucc.buddy;
using com.siemens.symphonia.ucc.im;
using com.siemens.symphonia.ucc.presence;
using com.siemens.symphonia.ucc.dto;
using com.siemens.symphonia.ucc.enums;
using com.siemens.symphonia.ucc.connector;

namespace UccProxyWS
{
   //-------------------------------------------------------------------------
   public class OcsMock : OcsInterface
   //-------------------------------------------------------------------------
   {
      //----------------------------------------------------------------------
      private Timer eventTimer;
      /// <summary>
      /// Set by Open. OnEventTimer calls it without a null check, which is why Open assigns it
      /// before the timer is created.
      /// </summary>
      private FireEventCallback FireEvent;
      /// <summary>
      /// Holds the sixteen sample events built once in the constructor. It is also the lock that
      /// stops overlapping timer callbacks from advancing cnt at the same time.
      /// </summary>
      private List<UccEvent> allEvents = new List<UccEvent>();
      /// <summary>
      /// Index of the next event to fire; it is wrapped back to 0 before use once it reaches
      /// allEvents.Count.
      /// </summary>
      private int cnt = 0;
      //----------------------------------------------------------------------

      //----------------------------------------------------------------------
      public OcsMock()
      //----------------------------------------------------------------------
      {
         allEvents.Add(new AddParticipantFailedEvent("user#1", "conference#1", "participant#1"));
         // One buddy list instance is shared by the added, removed and updated events below, so a
         // change to it shows in all three.
         List<Buddy> buddyList = new List<Buddy>();
         Buddy buddy = new Buddy();
         buddy.BuddyId = "buddy#1";
         buddy.Properties = new Dictionary<BuddyAttr, string>();
         buddy.Properties.Add(BuddyAttr.Car, "BMW");
         buddyList.Add(buddy);
         allEvents.Add(new BuddiesAddedEvent("user#1", buddyList));
         allEvents.Add(new BuddiesRemovedEvent("user#1", buddyList));
         allEvents.Add(new BuddiesUpdatedEvent("user#1", buddyList));
         allEvents.Add(new ComposingStatusEvent("user#1", "conf#1", "partner#1", ComposingStatus.Idle));
         allEvents.Add(new ImErrorEvent("user#1", "conf#1", ImError.SessionMsgError));
         allEvents.Add(new ImStatusEvent("user#1", "conf#1", ImStatus.SessionAlreadyExists));
         allEvents.Add(new IncomingImSessionEvent("user#1", "conf#1", "participant#1", "subject", "message"));
         allEvents.Add(new ParticipantAddedEvent("user#1", "conf#1", "participant#1", "participant name", ParticipantRole.attendee));
         allEvents.Add(new ParticipantRemovedEvent("user#1", "conf#1", "participant#1"));
         allEvents.Add(new ParticipantRoleChangedEvent("user#1", "conf#1", ParticipantRole.presenter));
         // This single-entry list is likewise shared by the privacy-list event and the
         // subscription event.
         List<PresenceSubscription> listPrivacyRelation = new List<PresenceSubscription>();
         PresenceSubscription presenceSubscription = new PresenceSubscription();
         presenceSubscription.Modification = Modification.unchanged;
         presenceSubscription.Permission = Permission.prompt;
         presenceSubscription.Preference = Permission.block;
         presenceSubscription.Presentity = "dontKnow";
         listPrivacyRelation.Add(presenceSubscription);
         allEvents.Add(new PrivacyListChangedEvent("user#1", listPrivacyRelation));
         allEvents.Add(new ReceivedMsgEvent("user#1", "conf#1", "partner#1", "message"));
         allEvents.Add(new SubscriptionChangedEvent("user#1", listPrivacyRelation));
         allEvents.Add(new UserStatusChangedEvent("user#1", new UserPresenceStatus()));
         List<UserPresenceStatus> statusList = new List<UserPresenceStatus>();
         UserPresenceStatus status = new UserPresenceStatus();
         status.UserId = "user#1";
         status.Location = "location#1";
         status.Note = "note#1";
         status.Timezone = "timezone#1";
         status.Status = PresenceStatus.busyIdle;
         statusList.Add(status);
         allEvents.Add(new UserStatusEvent("user#1", statusList));
      }

      //----------------------------------------------------------------------
      public bool Open(SessionParameter[] parameters, FireEventCallback eventCallback, String sessionId)
      //----------------------------------------------------------------------
      {
         // The parameters and session id are ignored and Open always reports success, so opening a
         // session in mock mode never fails at this step.
         this.FireEvent = eventCallback;
         // The first tick comes after 1000 ms and then one every 1000 ms, so with sixteen events
         // the whole set repeats every sixteen seconds.
         eventTimer = new Timer(OnEventTimer, null, 1000, 1000);
         return true;
      }

      //----------------------------------------------------------------------
      internal void OnEventTimer(Object stateInfo)
      //----------------------------------------------------------------------
      {
         lock (allEvents) {
            // After the sixteenth event fires, cnt is 16, which equals Count, so the next tick
            // resets it and fires event 0 again.
            if (cnt >= allEvents.Count) {
               cnt = 0;
            }

            FireEvent(allEvents[cnt++]);
         }
      }

      //----------------------------------------------------------------------
      public void Close()
      //----------------------------------------------------------------------
      {
         // Because the field is cleared after disposing, a second Close, or a Close before Open,
         // finds null and does nothing.
         if (eventTimer != null) {
            // stop the timer
            eventTimer.Dispose();
            eventTimer = null;
         }
      }

      //----------------------------------------------------------------------
      public UccResponse Execute(UccRequest request)
      //----------------------------------------------------------------------
      {
         // Every GetPreferenceRequest gets the same "accept" preference, whatever its contents.
         if (request is GetPreferenceRequest) {
            GetPreferenceResponse response = new GetPreferenceResponse();
            response.Preference = Permission.accept;
            return response;
         }

         // The web service's Exceute method turns this exception into a FailedResponse that
         // carries the message.
         throw new Exception("request type " + request.GetType().Name + " not yet implemented!");
      }
   }
}
