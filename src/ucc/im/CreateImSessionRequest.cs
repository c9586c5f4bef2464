/*
 * Holds the data for opening an IM session: partner ids, an optional conference id, a subject and
 * a first message. On execute it hands them, with the user's endpoint and the pending request, to
 * the user's instant-messaging handler. Exceptions thrown while starting the call are logged and
 * turned into a failed response by that same handler. The properties let the fields be filled
 * after the default constructor.
 */
using System;
using System.Collections.Generic;
using System.Text;
using log4net;
using com.siemens.symphonia.ucma;
using com.siemens.symphonia.ucc;
using com.siemens.symphonia.ucma.im;

namespace com.siemens.symphonia.ucc.im
{
    public class CreateImSessionRequest : UccRequest
    {
        private List<string> chatPartnerIds;
        private string conferenceId;
        private string subject;
        private string msg;

        public CreateImSessionRequest() { } // default constructor

        public virtual string ConferenceId
        {
            get { return conferenceId; }
            set { conferenceId = value; }
        }
        public virtual string Msg
        {
            get { return msg; }
            set { msg = value; }
        }
        public virtual string Subject
        {
            get { return subject; }
            set { subject = value; }
        }

        /// <param name="userId">the userId of the IM event originator</param> 
        /// <param name="chatPartnerIds">the IM recipient list where newly invited contacts can be added later on</param> 
        /// <param name="conferenceId">the conferenceId of the IM session (if not yet assigned, the parameter is empty)</param> 
        /// <param name="subject">the subject keyword the IM session creater wants to attach to the IM session</param> 
        /// <param name="msg">the initial IM message session</param> 
        public CreateImSessionRequest(string userId, List<string> chatPartnerIds, string conferenceId, string subject, string msg)
            : base(userId)
        {
            // The list reference is stored as given, not copied, so later changes made by the
            // caller or through ChatPartnerIds are seen by execute and ToString.
            this.chatPartnerIds = chatPartnerIds;
            this.conferenceId = conferenceId;
            this.subject = subject;
            this.msg = msg;
        }
        public List<string> ChatPartnerIds
        {
            get { return chatPartnerIds; }
            set { chatPartnerIds = value; }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(base.ToString()).Append(", conferenceId=").
                Append(conferenceId).Append(", subject=").Append(subject).Append(", msg=").Append(msg).Append(", chatPartnerIds=[");
            // A null list and an empty list both print as "[]". Otherwise each id is followed by a
            // semicolon, so partners a and b give "chatPartnerIds=[a;b;]".
            if (chatPartnerIds != null)
            {
                foreach (string ctp in chatPartnerIds)
                {
                    sb.Append(ctp);
                    sb.Append(";");
                }
            }
            sb.Append("]");
            return sb.ToString();
        }

        public override void execute(PendingRequest request)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("execute: CreateImSessionRequest received: "+request.Request.ToString());
            }
            UcmaInstantMessagingEventHandler imAdapter = request.UserAgent.InstantMessageEventHandler;
            try
            {
                // conferenceId is passed on unchanged, even when it is empty because none is
                // assigned yet. The success log below means only that this call returned without
                // throwing.
                imAdapter.CreateImCall(request.UserAgent.UserEndpoint, conferenceId, chatPartnerIds, subject, msg, request);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("execute: CreateImSessionRequest succeeded");
                }
            }
            catch (Exception ex)
            {
                m_logger.Error("execute: Exception in CreateImCall");
                imAdapter.SendFailedResponse(request, ex);
            }
        }
        private readonly static ILog m_logger = LogManager.GetLogger(typeof(CreateImSessionRequest).FullName);
    }
}
