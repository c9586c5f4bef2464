/*
 * Subscribes a user to the presence of a list of other users. execute passes the list and the user
 * endpoint to the user agent's presence event handler. If that call returns, execute sets a
 * SuccessResponse and calls the request's finished callback. If it throws, a failure response with
 * the OCS exception message is sent instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using com.siemens.symphonia.ucma;

namespace com.siemens.symphonia.ucc.presence
{

    /// <summary>
    /// A request to subscribe to the presence information of other users.
    /// </summary>
    public class SubscribeRequest : UccRequest
    {
        #region instance attributes

        /// <summary>
        /// Presentity ids as given by the caller; a null list or duplicate ids are passed on
        /// unchecked.
        /// </summary>
        private List<String> presentities;
        #endregion



        public SubscribeRequest() : base()
        { }

        public List<String> Presentities
        {
            get { return presentities; }
            set { presentities = value; }
        }

        public SubscribeRequest(String userId, List<String> presentities) : base(userId)
        {
            this.presentities = presentities;
        }



        #region instance methods

        public override String ToString()
        {
            StringBuilder ret = new StringBuilder();

            // A null list prints nothing after the label. Otherwise the ids are joined with
            // commas, for example "a,b".
            ret.Append(base.ToString()).Append(", presentities=").Append(presentities == null ? null : String.Join(",", presentities));

            return ret.ToString();
        }

        #endregion



        #region UccRequest members

        /// <summary>
        /// Starts watching the presentities through the user's presence handler and answers at
        /// once; their presence follows as UserStatusEvents.
        /// </summary>
        public override void execute(PendingRequest request)
        {
            try
            {
                request.UserAgent.PresenceEventHandler.SubscribePresentities(request.UserAgent.UserEndpoint, presentities);
            }
            catch (Exception ex)
            {
                PresenceUtils.sendFailedResponse(request, PresenceUtils.ERROR_MSG_OCS_EXCEPTION, ex);
                // Returning here keeps a success response from following the failure.
                return;
            }
            request.Response = new com.siemens.symphonia.ucc.connector.SuccessResponse(request.Request.RequestId, request.UserAgent.UserId);
            request.RequestFinishedCallback(request, null);
        }

        #endregion
    }
}
