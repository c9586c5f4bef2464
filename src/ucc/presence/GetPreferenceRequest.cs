using System;

using com.siemens.symphonia.ucma;
using com.siemens.symphonia.ucma.presence;

namespace com.siemens.symphonia.ucc.presence
{
    /// <summary>
    /// Asks for the presence acceptance preference the user set with a SetPreferenceRequest.
    /// </summary>
    public class GetPreferenceRequest : UccRequest
    {
        public GetPreferenceRequest() { }

        public GetPreferenceRequest(String userId)
            : base(userId)
        {
        }

        /// <summary>
        /// Answers at once with the preference kept by the user's presence handler.
        /// </summary>
        public override void execute(PendingRequest request)
        {
            UcmaPresenceEventHandler presenceEventHandler = request.UserAgent.PresenceEventHandler;
            request.Response = new GetPreferenceResponse(request.Request.RequestId, request.UserAgent.UserId, presenceEventHandler.Preference);
            request.RequestFinishedCallback(request, null);
        }
    }
}
