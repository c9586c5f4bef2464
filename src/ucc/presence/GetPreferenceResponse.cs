/*
 * Response that adds one Permission value, the preference, to the request and user ids of
 * UccResponse. It has the parameterless constructor and property that XML serialization needs.
 */
using System;
using System.Text;

using com.siemens.symphonia.ucc.enums;

namespace com.siemens.symphonia.ucc.presence
{
    /// <summary>
    /// Answer to a GetPreferenceRequest, carrying the user's presence acceptance preference.
    /// </summary>
    public class GetPreferenceResponse : UccResponse
    {
        private Permission preference;

        public GetPreferenceResponse() { }

        public GetPreferenceResponse(String requestId, String userId, Permission preference)
            : base(requestId, userId)
        {
            this.preference = preference;
        }

        public virtual Permission Preference
        {
            get { return preference; }
            set { preference = value; }
        }

        public override String ToString()
        {
            // Example: request r1 for u1 prints "GetPreferenceResponse: userId=u1, requestId=r1,
            // preference=" followed by the preference's text.
            return new StringBuilder(base.ToString()).Append(", preference=").Append(preference).ToString();
        }
    }
}
