using System.Text;
using com.siemens.symphonia.ucc;
using com.siemens.symphonia.ucc.enums;
using com.siemens.symphonia.ucma;
using com.siemens.symphonia.ucma.presence;

namespace com.siemens.symphonia.ucc.presence
{
    /// <summary>
    /// Request that carries a presence acceptance preference and a reciprocate flag for a user's
    /// contacts.
    /// </summary>
    public class SetPreferenceRequest : UccRequest
    {
        private Permission preference;
        private bool reciprocate;

        /// <summary>
        /// Parameterless constructor leaves preference at the enum default and reciprocate false.
        /// </summary>
        public SetPreferenceRequest() { } 

        public virtual Permission Preference
        {
            get { return preference; }
            set { preference = value; }
        }
        public virtual bool Reciprocate
        {
            get { return reciprocate; }
            set { reciprocate = value; }
        }
        /// <param name="userId">the userId of the contacts list the contact should be added</param>
        /// <param name="preference">the presence acceptance (Permission)</param>
        /// <param name="reciprocate">wether there should be an additional subscription request to see the presence</param>
        public SetPreferenceRequest(string userId, Permission preference, bool reciprocate)
            : base(userId)
        {
            this.preference = preference;
            this.reciprocate = reciprocate;
        }
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // preference is an enum value, so ToString never meets a null here.
            sb.Append(base.ToString()).Append(", preference=").Append(preference.ToString()).Append(", reciprocate=").Append(reciprocate);
            return sb.ToString();
        }

        /// <summary>
        /// Keeps the preference and the reciprocate flag on the user's presence handler and answers
        /// at once.
        /// </summary>
        public override void execute(PendingRequest request)
        {
            UcmaPresenceEventHandler presenceEventHandler = request.UserAgent.PresenceEventHandler;
            presenceEventHandler.Preference = preference;
            presenceEventHandler.Reciprocate = reciprocate;
            request.Response = new com.siemens.symphonia.ucc.connector.SuccessResponse(request.Request.RequestId, request.UserAgent.UserId);
            request.RequestFinishedCallback(request, null);
        }
    }
}
