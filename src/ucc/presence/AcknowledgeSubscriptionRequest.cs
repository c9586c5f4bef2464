/*
 * Turns a list of presence subscription decisions into container membership updates for the
 * requesting user, then reports the outcome through the pending request. execute builds one
 * ContainerUpdateOperation per subscription: it removes the presentity URI on accept and adds it
 * on block. It then starts a single asynchronous UpdateContainerMembership call with the whole
 * batch. The pending request travels as the async state, so ContainerUpdateCompleted can end the
 * call and either set a SuccessResponse or send a failed response through PresenceUtils. The
 * response comes directly from execute when no call is started or starting it throws, and
 * otherwise later from the callback.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Web;
using log4net;
using com.siemens.symphonia.ucc.dto;
using com.siemens.symphonia.ucc.connector;
using com.siemens.symphonia.ucma;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;

namespace com.siemens.symphonia.ucc.presence
{
    public class AcknowledgeSubscriptionRequest : UccRequest
    {
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(AcknowledgeSubscriptionRequest).FullName);
        /// <summary>
        /// Prefix for error logs. Only the parameterized constructor sets it, so with the
        /// parameterless constructor the error logs carry no user id.
        /// </summary>
        private string m_logId;

        /// <summary>
        /// The decisions to apply. execute iterates it without a null check, so it has to be set
        /// before execute runs.
        /// </summary>
        List<PresenceSubscription> subscriptionStatusList;

        public AcknowledgeSubscriptionRequest()
        {
        }

        public AcknowledgeSubscriptionRequest(string userId, List<PresenceSubscription> subscriptionStatusList)
            : base(userId)
        {
            this.subscriptionStatusList = subscriptionStatusList;
            m_logId = "userId=" + userId;
        }

        public List<PresenceSubscription> SubscriptionStatusList
        {
            get { return this.subscriptionStatusList; }
            set { this.subscriptionStatusList = value; }
        }

        public override string ToString()
        {
            StringBuilder messageBuffer = new StringBuilder();
            // Entries are appended back to back with no separator; a null list leaves only the
            // label.
            messageBuffer.Append(base.ToString()).Append(", subscriptionStatusList=");

            if (subscriptionStatusList != null)
            {
                foreach (PresenceSubscription presenceSubscription in subscriptionStatusList)
                {
                    messageBuffer.Append(presenceSubscription.ToString());
                }
            }

            return messageBuffer.ToString();
        }

        public override void execute(PendingRequest request)
        {
            if (m_logger.IsDebugEnabled)
                m_logger.Debug("execute: %%% AcknowledgeSubscriptionRequest %%% received: " + request.Request.ToString());
            // Holds only the operations that were built without an exception; their count decides
            // below whether a server call is made at all.
            List<ContainerUpdateOperation> listOfOperations = new List<ContainerUpdateOperation>(0);
            ContainerUpdateOperation containerUpdateOperation;
            // Keeps only the most recent per-entry exception; earlier ones are logged and then
            // dropped.
            Exception failure = null;

            foreach (PresenceSubscription _presenceSubscription in subscriptionStatusList)
            {
                try
                {
                    // Each subscription gets its own operation, all built with the same
                    // constructor argument.
                    containerUpdateOperation = new ContainerUpdateOperation(32000);
                    if (_presenceSubscription.Permission == com.siemens.symphonia.ucc.enums.Permission.accept)
                    {
                        containerUpdateOperation.DeleteUri(_presenceSubscription.Presentity);
                        if (m_logger.IsDebugEnabled)
                            m_logger.Debug("execute: Permission: accept -> DeleteUri for " + _presenceSubscription.Presentity);
                    }
                    else if (_presenceSubscription.Permission == com.siemens.symphonia.ucc.enums.Permission.block)
                    {
                        containerUpdateOperation.AddUri(_presenceSubscription.Presentity);
                        if (m_logger.IsDebugEnabled)
                            m_logger.Debug("execute: Permission: block -> AddUri for " + _presenceSubscription.Presentity);
                    }
                    // Added for any permission, so a value other than accept or block still
                    // contributes an operation that changes no URI.
                    listOfOperations.Add(containerUpdateOperation);
                }
                catch (Exception e)
                {
                    m_logger.Error("ContainerUpdateOperation failed:" + m_logId, e);
                    failure = e;
                }
            }

            UcmaUserAgent userAgent;
            LocalOwnerPresence owner;
            // With no operations nothing is sent to the server: an empty list succeeds at once, a
            // list whose every entry failed fails.
            if (listOfOperations.Count > 0)
            {
                userAgent = request.UserAgent;
                owner = userAgent.UserEndpoint.LocalOwnerPresence;
                try
                {
                    // Asynchronous: the result arrives in ContainerUpdateCompleted, which finds
                    // this request again because it is passed as the state. Getting past this line
                    // only means the call was started, not that it succeeded.
                    owner.BeginUpdateContainerMembership(listOfOperations, new AsyncCallback(ContainerUpdateCompleted), request);
                    if (m_logger.IsDebugEnabled)
                        m_logger.Debug("execute: BeginUpdateContainerMembership succeeded");
                }
                catch (Exception e)
                {
                    m_logger.Error("BeginUpdateContainerMembership failed:" + m_logId, e);
                    //send failed response
                    if (m_logger.IsDebugEnabled)
                        m_logger.Debug("execute: try to send FailedResponse...");
                    // The Begin call threw, so no completion callback follows and this is the only
                    // response sent for the request.
                    PresenceUtils.sendFailedResponse(request, PresenceUtils.ERROR_MSG_OCS_EXCEPTION, e);
                }
            }
            else
            {
                if (m_logger.IsDebugEnabled)
                    m_logger.Debug("execute: Count of ContainerUpdateOperation is 0 -> nothing to do");
                if (failure != null)
                {
                    PresenceUtils.sendFailedResponse(request, PresenceUtils.ERROR_MSG_OCS_EXCEPTION, failure);
                    return;
                }
                // An empty input list means there is nothing to change, so success is reported
                // synchronously without contacting the server.
                request.Response = new SuccessResponse(request.Request.RequestId, request.Request.UserId);
                request.RequestFinishedCallback(request, null);
            }
        }

        private void ContainerUpdateCompleted(IAsyncResult result)
        {
            if (m_logger.IsDebugEnabled)
                m_logger.Debug("ContainerUpdateCompleted entered");
            PendingRequest pendingRequest = result.AsyncState as PendingRequest;
            try
            {
                // End rethrows any error of the server operation, so reaching the next line means
                // the whole batch was applied.
                pendingRequest.UserAgent.UserEndpoint.LocalOwnerPresence.EndUpdateContainerMembership(result);
                m_logger.Info("ContainerUpdateCompleted: EndUpdateContainerMembership succeeded for: " + pendingRequest.UserAgent.UserId + " requestId = " + pendingRequest.Request.RequestId);

				if (m_logger.IsDebugEnabled) m_logger.Debug("ContainerUpdateCompleted: try to send SuccessResponse...");
				pendingRequest.Response = new SuccessResponse(pendingRequest.Request.RequestId, pendingRequest.Request.UserId);
                // Completes the request the same way as the synchronous success path in execute,
                // with null as the second argument.
                pendingRequest.RequestFinishedCallback(pendingRequest, null);
            }
            catch (Exception e)
            {
                m_logger.Error("EndUpdateContainerMembership failed:" + m_logId, e);
                //send failed response
                if (m_logger.IsDebugEnabled)
                    m_logger.Debug("ContainerUpdateCompleted: try to send FailedResponse...");
                // Reports a failure of the whole batch on the server side; errors caught per entry
                // in execute never reach this point.
                PresenceUtils.sendFailedResponse(pendingRequest, PresenceUtils.ERROR_MSG_OCS_EXCEPTION, e);
            }
        }
    }
}
