/*
 * Defines the abstract request that every client command derives from. It stores a request id and
 * a user id as read-write properties and leaves the work to execute, which gets the PendingRequest
 * that tracks the call. The XmlInclude list lets XmlSerializer handle each listed subclass where
 * the declared type is UccRequest; a request class not listed there cannot be serialized through
 * this base type.
 */
using System;
using System.Text;
using System.Xml.Serialization;

using com.siemens.symphonia.ucc.buddy;
using com.siemens.symphonia.ucc.connector;
using com.siemens.symphonia.ucc.im;
using com.siemens.symphonia.ucc.presence;
using com.siemens.symphonia.ucma;

namespace com.siemens.symphonia.ucc
{
    /// <summary>
    /// A client request for one user; execute starts it and completes it through the pending
    /// request's finished callback.
    /// </summary>
    [XmlInclude(typeof(LoginUserRequest)), XmlInclude(typeof(LogoutUserRequest))]
    [XmlInclude(typeof(GetBuddyInfoRequest)), XmlInclude(typeof(GetBuddyListRequest)), XmlInclude(typeof(AddBuddiesRequest)), XmlInclude(typeof(RemoveBuddiesRequest))]
    [XmlInclude(typeof(CreateImSessionRequest)), XmlInclude(typeof(AcceptImSessionRequest)), XmlInclude(typeof(DeclineImSessionRequest))]
    [XmlInclude(typeof(SendMsgRequest)), XmlInclude(typeof(NotifyComposingStatusRequest)), XmlInclude(typeof(TerminateImSessionRequest))]
    [XmlInclude(typeof(RemoveParticipantRequest)), XmlInclude(typeof(CloseAllOpenImSessionsRequest)), XmlInclude(typeof(GetImStatisticRequest))]
    [XmlInclude(typeof(SetUserStatusRequest)), XmlInclude(typeof(SetUserInfoRequest)), XmlInclude(typeof(GetUserStatusRequest))]
    [XmlInclude(typeof(SubscribeRequest)), XmlInclude(typeof(GetSubscriptionListRequest)), XmlInclude(typeof(AcknowledgeSubscriptionRequest))]
    [XmlInclude(typeof(SetPreferenceRequest)), XmlInclude(typeof(GetPreferenceRequest))]
    public abstract class UccRequest
    {
        /// <summary>
        /// Neither constructor sets it, so it is null until RequestId is assigned.
        /// </summary>
        private String requestId;
        private String userId;

        public UccRequest()
        {
        }

        public UccRequest(String userId)
        {
            this.userId = userId;
        }

        public String RequestId
        {
            get { return requestId; }
            set { requestId = value; }
        }

        public virtual String UserId
        {
            get { return userId; }
            set { userId = value; }
        }

        /// <summary>
        /// Returns nothing; in the requests shown, results and failures go out through handler
        /// calls that receive this PendingRequest.
        /// </summary>
        public abstract void execute(PendingRequest request);

        public override String ToString()
        {
            // Example: a SendMsgRequest with ids r1 and u1 prints "SendMsgRequest: requestId=r1,
            // userId=u1"; a null id prints as nothing after its "=".
            return new StringBuilder(GetType().Name).Append(": requestId=").Append(requestId).Append(", userId=").Append(userId).ToString();
        }
    }
}
