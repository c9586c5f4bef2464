using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using com.siemens.symphonia.ucma;

namespace com.siemens.symphonia.ucc.presence {
	/// <summary>
	/// A request to load the subscription list of a user.
	/// </summary>
	public class GetSubscriptionListRequest : UccRequest {

		#region instance constructors

		/// <summary>
		/// Parameterless constructor for deserialization; the user id is then set through the base.
		/// </summary>
		public GetSubscriptionListRequest() : base() {
		}

		public GetSubscriptionListRequest(String symUserId) : base(symUserId) {
		}
		#endregion
		#region instance methods

		public override String ToString() {
			StringBuilder ret = new StringBuilder();

			ret.Append(base.ToString());

			return ret.ToString();
		}
		#endregion

        /// <summary>
        /// Answers at once with the presentities the user's presence handler watches.
        /// </summary>
        public override void execute(PendingRequest request)
        {
            List<String> presentities = request.UserAgent.PresenceEventHandler.SubscribedPresentities;
            request.Response = new GetSubscriptionListResponse(request.Request.RequestId, request.UserAgent.UserId, presentities);
            request.RequestFinishedCallback(request, null);
        }
    }

}
