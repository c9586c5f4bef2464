/*
 * Carries a contact-list fetch for one user. When executed, it passes the pending request to that
 * user's contact event handler, which gets the request itself so it can produce the answer. Any
 * exception thrown while starting the fetch is logged and turned into a failed response through
 * the same handler, so execute does not rethrow it.
 */
using System;

using log4net;
using com.siemens.symphonia.ucc;
using com.siemens.symphonia.ucma;
using com.siemens.symphonia.ucma.contacts;

namespace com.siemens.symphonia.ucc.buddy
{
    public class GetBuddyListRequest : UccRequest
    {
        public GetBuddyListRequest() { } // default constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="userId">the contact list owner</param> 
        public GetBuddyListRequest(string userId)
            : base(userId)
        {
        }

        public override string ToString()
        {
            return base.ToString();
        }

        public override void execute(PendingRequest request)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("execute: %%% GetBuddyListRequest %%% received: userId=" + request.UserAgent.UserId );
            }
            // The handler is read before the try block so the catch reports failure through this
            // same instance.
            UcmaContactEventHandler eventAdapter = request.UserAgent.ContactEventHandler;
            try
            {
                eventAdapter.GetBuddyList(request);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("execute: GetBuddyList succeeded for "+request.UserAgent.UserId);
                }
            }
            catch (Exception ex)
            {
                m_logger.Error("execute: Exception in GetBuddyList");
                eventAdapter.SendFailedResponse(request, ex);
            }
        }
        private readonly static ILog m_logger = LogManager.GetLogger(typeof(GetBuddyListRequest).FullName);
    }
}
