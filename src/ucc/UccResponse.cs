/*
 * Extends the base event with the id of the request being answered, so a response goes out as an
 * event like any other while still naming its request. Its XmlInclude list does for response
 * classes what the event list does for events.
 */
using System;
using System.Text;
using System.Xml.Serialization;

using com.siemens.symphonia.ucc.buddy;
using com.siemens.symphonia.ucc.connector;
using com.siemens.symphonia.ucc.im;
using com.siemens.symphonia.ucc.presence;

namespace com.siemens.symphonia.ucc
{
    /// <summary>
    /// Answer to a request, matched to it by the request id.
    /// </summary>
    [XmlInclude(typeof(CapabilitiyResponse)), XmlInclude(typeof(FailedResponse)), XmlInclude(typeof(LoginUserResponse))]
    [XmlInclude(typeof(LogoutUserResponse)), XmlInclude(typeof(RequestResponse)), XmlInclude(typeof(SuccessResponse))]
    [XmlInclude(typeof(GetBuddyInfoResponse)), XmlInclude(typeof(GetBuddyListResponse)), XmlInclude(typeof(GetImStatisticResponse))]
    [XmlInclude(typeof(GetSubscriptionListResponse)), XmlInclude(typeof(GetUserInfoResponse)), XmlInclude(typeof(GetPreferenceResponse))]
    public class UccResponse : UccEvent
    {
        protected String requestId;

        public UccResponse()
        {
        }

        public UccResponse(String requestId, String userId)
            : base(userId)
        {
            this.requestId = requestId;
        }

        public virtual String RequestId
        {
            get { return requestId; }
            set { requestId = value; }
        }

        public override String ToString()
        {
            // Builds on the event text, e.g. request r1 for u1 prints "UccResponse: userId=u1,
            // requestId=r1".
            return new StringBuilder(base.ToString()).Append(", requestId=").Append(requestId).ToString();
        }
    }
}
