/*
 * Requests instant-messaging statistics for a user by passing the pending request to that user's
 * instant-messaging handler, which receives the request so it can answer it.
 */
using System;
using log4net;
using com.siemens.symphonia.ucma;
using com.siemens.symphonia.ucc;
using com.siemens.symphonia.ucma.im;


namespace com.siemens.symphonia.ucc.im
{
    public class GetImStatisticRequest : UccRequest
    {
        public GetImStatisticRequest() { } // default constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="userId">the userId of Ucc client initiating the get_im_statistics query</param> 
        public GetImStatisticRequest(string userId)
            : base(userId)
        {
        }

        public override string ToString()
        {
            return base.ToString();
        }

        /// <summary>
        /// The debug log names the agent's user id taken from the pending request, not this
        /// object's own UserId. A success log only means GetImStatistic returned without throwing.
        /// </summary>
        public override void execute(PendingRequest request)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("execute: %%% GetImStatisticRequest %%% received: userId=" + request.UserAgent.UserId);
            }
            // Fetched outside the try so the catch reports failure through this same handler
            // instance.
            UcmaInstantMessagingEventHandler imAdapter = request.UserAgent.InstantMessageEventHandler;
            try
            {
                // Exceptions are turned into a failed response through the same handler.
                imAdapter.GetImStatistic(request);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("execute: GetImStatisticRequest succeeded");
                }
            }
            catch (Exception ex)
            {
                m_logger.Error("execute: Exception in GetImStatistic");
                imAdapter.SendFailedResponse(request, ex);
            }
        }
        private readonly static ILog m_logger = LogManager.GetLogger(typeof(GetImStatisticRequest).FullName);
    }
}
