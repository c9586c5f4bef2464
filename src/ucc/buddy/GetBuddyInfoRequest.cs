/*
 * Asks for one buddy's details. The request holds a user id and a buddy id, and execute passes the
 * pending request and the buddy id to the contact event handler of the request's user agent. On
 * success execute sets no response itself, so the answer is left to that handler. If the call
 * throws, the same handler is asked to send the failure.
 */
using System;
using System.Linq;
using System.Text;

using log4net;

using com.siemens.symphonia.ucma;
using com.siemens.symphonia.ucma.contacts;

namespace com.siemens.symphonia.ucc.buddy
{
    /// <summary>
    /// A request to load the information of a buddy of a user.
    /// </summary>
    public class GetBuddyInfoRequest : UccRequest
    {
        #region instance attributes

        /// <summary>
        /// Id of the buddy to look up. It is passed on as is to GetBuddyInfo, so null or empty ids
        /// are not checked here.
        /// </summary>
        private String buddyId;
        #endregion


        public GetBuddyInfoRequest() : base()
        { }

        public virtual String BuddyId
        {
            get { return this.buddyId; }
            set { this.buddyId = value; }
        }
        #region instance methods

        public GetBuddyInfoRequest(String userId, String buddyId) :base(userId)
        {
            this.buddyId = buddyId;
        }



        public override String ToString()
        {
            StringBuilder ret = new StringBuilder();

            ret.Append(base.ToString()).Append(", buddyId=").Append(buddyId);

            return ret.ToString();
        }

        #endregion



        #region UccRequest members

        /// <summary>
        /// Any exception from GetBuddyInfo becomes a failed response.
        /// </summary>
        public override void execute(PendingRequest request)
        {
            // The handler is fetched before the try so that the catch block can use it to send the
            // failure.
            UcmaContactEventHandler eventAdapter = request.UserAgent.ContactEventHandler;
            try
            {
                eventAdapter.GetBuddyInfo(request, buddyId);
            }
            catch (Exception ex)
            {
                m_logger.Error("execute: Exception in GetBuddyInfo");
                eventAdapter.SendFailedResponse(request, ex);
            }
        }

        private readonly static ILog m_logger = LogManager.GetLogger(typeof(GetBuddyInfoRequest).FullName);

        #endregion
    }
}
