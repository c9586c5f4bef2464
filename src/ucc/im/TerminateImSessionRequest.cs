/*
 * Describes a request to end one instant-messaging conversation for a user, identified by its
 * conference id. execute passes the work to the instant-messaging event handler of the user agent
 * attached to the pending request. Any exception is reported through that same handler as a failed
 * response, so nothing propagates to the caller of execute.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using com.siemens.symphonia.ucma;
using com.siemens.symphonia.ucma.im;
using log4net;
using com.siemens.symphonia.ucma.presence;
using com.siemens.symphonia.ucc.enums;
using com.siemens.symphonia.ucc.dto;
using com.siemens.symphonia.ucc.connector;

namespace com.siemens.symphonia.ucc.im
{
   /// <summary>
   /// The public parameterless constructor and the virtual read-write ConferenceId property let
   /// XmlSerializer create and fill this object.
   /// </summary>
   public class TerminateImSessionRequest : UccRequest
   {
      //----------------------------------------------------------------------
      private static readonly ILog m_logger = LogManager.GetLogger(typeof(TerminateImSessionRequest).FullName);
      //----------------------------------------------------------------------
      private String conferenceId;

      //----------------------------------------------------------------------
      public TerminateImSessionRequest()
      //----------------------------------------------------------------------
      {
      }

      //----------------------------------------------------------------------
      public virtual String ConferenceId
      //----------------------------------------------------------------------
      {
         get { return conferenceId; }
         set { this.conferenceId = value; }
      }

      //----------------------------------------------------------------------
      public TerminateImSessionRequest(String userId, String conferenceId)
         : base(userId)
      //----------------------------------------------------------------------
      {
         // userId goes to the base request; only the conference id is kept here.
         this.conferenceId = conferenceId;
      }

      //----------------------------------------------------------------------
      public override String ToString()
      //----------------------------------------------------------------------
      {
         StringBuilder sb = new StringBuilder();
         sb.Append(base.ToString())            
            .Append(", conferenceId=").Append(conferenceId);

         return sb.ToString();
      }

      //----------------------------------------------------------------------
      public override void execute(PendingRequest request)
      //----------------------------------------------------------------------
      {
         if (m_logger.IsDebugEnabled == true) {
            m_logger.Debug("execute: TerminateImSessionRequest received: userId=" + UserId + " conferenceId=" + conferenceId);
         }

         // The pending request carries the user agent whose handler does the work, and it is
         // passed along so the handler can answer that same request.
         UcmaInstantMessagingEventHandler imEventHandler = request.UserAgent.InstantMessageEventHandler;

         try {
            imEventHandler.TerminateImCall(this.conferenceId, request);
            if (m_logger.IsDebugEnabled == true) {
               m_logger.Debug("execute: TerminateImSessionRequest succeeded");
            }
         }
         catch (Exception e) {
            // Only a fixed message is logged here. The exception itself goes to
            // SendFailedResponse, which reports it against the same pending request.
            m_logger.Error("execute: Exception in TerminateImCall");
            imEventHandler.SendFailedResponse(request, e);
         }
      }

   }
}
