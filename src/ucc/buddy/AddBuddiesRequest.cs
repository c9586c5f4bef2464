/*
 * Carries a list of Buddy objects and, on execute, passes the whole list to the user's contact
 * event handler in one UpdateBuddies call. A flag derived from the runtime type tells the handler
 * to remove instead of add. Any exception from UpdateBuddies is logged and answered through the
 * same handler's SendFailedResponse, so execute does not throw for it.
 */
using System;
using System.Collections.Generic;
using System.Text;

using log4net;

using com.siemens.symphonia.ucc.dto;
using com.siemens.symphonia.ucma;
using com.siemens.symphonia.ucma.contacts;

namespace com.siemens.symphonia.ucc.buddy
{
    /// <summary>
    /// Adds the given buddies to the user's contact list; a RemoveBuddiesRequest removes them
    /// instead. BuddyId is the contact's URI.
    /// </summary>
    public class AddBuddiesRequest : UccRequest
    {
        private List<Buddy> buddies;

        public AddBuddiesRequest()
        {
        }

        public AddBuddiesRequest(String userId, List<Buddy> buddies)
            : base(userId)
        {
            this.buddies = buddies;
        }

        public List<Buddy> Buddies
        {
            get { return buddies; }
            set { buddies = value; }
        }

        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(base.ToString()).Append(", buddies=");
            // A null list prints as "buddies=" and nothing more; otherwise each buddy's text is
            // bracketed, giving e.g. "buddies=[x][y]".
            if (buddies != null)
            {
                foreach (Buddy buddy in buddies)
                {
                    sb.Append("[").Append(buddy.ToString()).Append("]");
                }
            }
            return sb.ToString();
        }

        public override void execute(PendingRequest request)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("execute: " + GetType().Name + " received: userId=" + request.UserAgent.UserId);
            }
            // Fetched before the try, so an exception while getting the handler leaves execute
            // instead of becoming a failed response.
            UcmaContactEventHandler eventAdapter = request.UserAgent.ContactEventHandler;
            try
            {
                // The flag is true only when this object is a RemoveBuddiesRequest.
                eventAdapter.UpdateBuddies(request, buddies, this is RemoveBuddiesRequest);
            }
            catch (Exception ex)
            {
                m_logger.Error("execute: Exception in UpdateBuddies");
                eventAdapter.SendFailedResponse(request, ex);
            }
        }
        private readonly static ILog m_logger = LogManager.GetLogger(typeof(AddBuddiesRequest).FullName);
    }
}
