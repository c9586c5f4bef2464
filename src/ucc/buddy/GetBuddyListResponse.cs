/*
 * Carries the buddy list that answers a buddy-list request, together with the request and user ids
 * kept by the base response, and renders all of it in ToString for logging.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using com.siemens.symphonia.ucma;
using log4net;
using com.siemens.symphonia.ucc.dto;

namespace com.siemens.symphonia.ucc.buddy
{
   /// <summary>
   /// The public parameterless constructor and the read-write BuddyList property let XmlSerializer
   /// rebuild this object from a SOAP message.
   /// </summary>
   public class GetBuddyListResponse : UccResponse
   {
      private List<Buddy> buddyList;
      //----------------------------------------------------------------------
      public GetBuddyListResponse()
      //----------------------------------------------------------------------
      {
      }

      //----------------------------------------------------------------------
      public GetBuddyListResponse(String requestId, String userId, List<Buddy> buddyList)
         : base(requestId, userId)
      //----------------------------------------------------------------------
      {
         // Keeps a reference to the caller's list as given.
         this.buddyList = buddyList;
      }

      //----------------------------------------------------------------------
      public List<Buddy> BuddyList
      //----------------------------------------------------------------------
      {
         get { return buddyList; }
         set { this.buddyList = value; }
      }

      //----------------------------------------------------------------------
      public override String ToString()
      //----------------------------------------------------------------------
      {
         StringBuilder sb = new StringBuilder();
         sb.Append(base.ToString())
            .Append(", buddyList=");
         // A null list leaves "buddyList=" with nothing after it. Otherwise buddies are appended
         // one after another with no separator.
         if (buddyList != null)
         {
            foreach (Buddy buddy in buddyList)
            { 
              sb.Append(buddy.ToString());
            }
         }
         
         return sb.ToString();
      }
      
   }
}
