/*
 * Connects one user's instant-messaging calls and conference invitations on a collaboration
 * endpoint to a request/response and event model. Incoming calls and invitations are stored
 * through UcmaConferenceManager and announced through the event callback. Each internal request
 * method maps the caller's foreign conference id to a conversation id, finds the stored call or
 * invitation, and starts an asynchronous Begin operation. The completion callback gets a Transfer
 * that carries the PendingRequest and answers it through SendSuccessResponse or
 * SendFailedResponse. Flow and conversation handlers turn flow state, composing state, messages,
 * roles and attendance into events keyed by the foreign conference id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using log4net;
using System.Management;
using System.Security.Cryptography.X509Certificates;
using com.siemens.symphonia.ucc.connector;
using com.siemens.symphonia.ucc.enums;
using com.siemens.symphonia.ucc.im;
using Microsoft.Rtc.Collaboration;

namespace com.siemens.symphonia.ucma.im
{
    /// <summary>
    /// Each instance serves one user id. That id keys every UcmaConferenceManager lookup made here,
    /// and every event this class builds goes to the single callback given to the constructor.
    /// </summary>
    public class UcmaInstantMessagingEventHandler
    {
        /// <summary>
        /// Fixed text placed in every FailedResponse that SendFailedResponse builds. The exception
        /// itself is not put into the response; it is passed to the request's finished callback
        /// instead.
        /// </summary>
        private const String ERROR_MSG_OCS_EXCEPTION = "OCS Exception occured";
        /// <summary>
        /// Static, so all handler instances share one logger. Most messages add m_UserId so that
        /// output from different users can be told apart.
        /// </summary>
        private static readonly ILog m_logger = 
            LogManager.GetLogger(typeof(UcmaInstantMessagingEventHandler).FullName);
        /// <summary>
        /// Prefix of the form "userId=&lt;id&gt;". Only the debug messages in registerEvents and
        /// unregisterEvents use it; the other messages add m_UserId directly.
        /// </summary>
        private String m_logId;
        private String m_UserId;
        /// <summary>
        /// Receives every event built by this class: incoming sessions, IM status, composing state,
        /// received messages, participant changes and errors. It is invoked synchronously on
        /// whichever thread runs the handler or completion that builds the event.
        /// </summary>
        private UccProxyWS.FireEventCallback m_eventCallback;

        /// <summary>
        /// Stores the callback and the user id. The same userId is used as the log prefix and as
        /// the key for every conference lookup this instance makes.
        /// </summary>
        public UcmaInstantMessagingEventHandler(UccProxyWS.FireEventCallback eventCallback, string userId)
        {
            m_eventCallback = eventCallback;
            m_logId = "userId="+userId;
            m_UserId = userId;
        }

        /// <summary>
        /// Subscribes this instance to incoming IM calls and conference invitations on the
        /// endpoint. It has to run before any session can reach InstantMessagingCallReceived or
        /// ConferenceInvitationReceived. The subscriptions are method delegates bound to this
        /// instance, so unregisterEvents has to be called on the same handler with the same
        /// endpoint to remove them.
        /// </summary>
        public void registerEvents(UserEndpoint userEndpoint)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug(m_logId+", registerEvents entered: " + m_UserId);
            }
            userEndpoint.RegisterForIncomingCall<InstantMessagingCall>(this.InstantMessagingCallReceived);
            // A C# event subscription adds one more delegate each time it runs. If registerEvents
            // is called twice for one endpoint, every invitation reaches
            // ConferenceInvitationReceived twice.
            userEndpoint.ConferenceInvitationReceived += this.ConferenceInvitationReceived;
        }

        /// <summary>
        /// Reverses registerEvents. The -= removes the matching delegate of this instance; if none
        /// is subscribed, nothing is removed.
        /// </summary>
        public void unregisterEvents(UserEndpoint userEndpoint)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug(m_logId+", unregisterEvents entered: " + m_UserId);
            }
            userEndpoint.UnregisterForIncomingCall<InstantMessagingCall>(this.InstantMessagingCallReceived);
            userEndpoint.ConferenceInvitationReceived -= this.ConferenceInvitationReceived;
        }

        /// <summary>
        /// Handles an incoming two-party IM call. The call is not accepted here: it is stored with
        /// its remote participant and conversation id, and an IncomingImSessionEvent tells the
        /// client about it. AcceptIncomingCall or DeclineIncomingCall then finds the call again
        /// through the foreign conference id that the manager assigns. Conversation-level handlers
        /// are not attached at this point; AcceptIncomingCall attaches them.
        /// </summary>
        private void InstantMessagingCallReceived(object sender, CallReceivedEventArgs<InstantMessagingCall> e)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("InstantMessagingCallReceived entered for user: "+m_UserId+ "Conversation-Id=" + e.Call.Conversation.Id + "Call id="+e.Call.CallId);
                m_logger.Debug("InstantMessagingCallReceived: Call Received From: " + e.RemoteParticipant.Uri + " Message is: " + e.ToastMessage.Message);
            }

            InstantMessagingCall incomingIMCall = e.Call;
            // Call-state and flow-configuration handlers are attached before the call is stored or
            // accepted. This way the flow's message, composing and state handlers are attached
            // whenever the call's flow is later configured.
            incomingIMCall.StateChanged += new EventHandler<CallStateChangedEventArgs>(InstantMessagingCall_StateChanged);
            incomingIMCall.InstantMessagingFlowConfigurationRequested += new EventHandler<InstantMessagingFlowConfigurationRequestedEventArgs>(instantMessagingCall_InstantMessagingFlowConfigurationRequested);
            // A non-null call and a null invitation mark this entry as a two-party session.
            // AcceptIncomingCall and DeclineIncomingCall choose their branch by this difference.
            UcmaConferenceManager.AddConferenceByImSessionReceived(m_UserId,e.RemoteParticipant.Uri, e.Call.Conversation.Id, incomingIMCall, null);

            // The foreign id is not made here. It is read back from the manager after
            // AddConferenceByImSessionReceived, and every event for this conversation carries it.
            String foreignConferenceId = UcmaConferenceManager.GetForeignConferenceId(m_UserId, e.Call.Conversation.Id);
            // The event carries the conversation subject and the toast text of the incoming call,
            // so the client can show the first message before it accepts.
            IncomingImSessionEvent imEvent = new IncomingImSessionEvent(m_UserId, foreignConferenceId, e.RemoteParticipant.Uri, e.Call.Conversation.Subject, e.ToastMessage.Message);
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("InstantMessagingCallReceived: try to send *** IncomingImSessionEvent *** for user: " + m_UserId + "Conversation-Id=" + e.Call.Conversation.Id + "Call id=" + e.Call.CallId);
            }
            m_eventCallback(imEvent);
        }

        /// <summary>
        /// Accepts a pending session. A stored IM call means a two-party call from
        /// InstantMessagingCallReceived; no stored call means a conference invitation from
        /// ConferenceInvitationReceived. Both branches accept asynchronously, and the request is
        /// answered by the completion chain, not here. If no id mapping exists, the method returns
        /// and sends no response. An exception thrown while starting the accept is logged and
        /// rethrown to the caller.
        /// </summary>
        internal void AcceptIncomingCall(String conferenceId, PendingRequest request)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("%%% AcceptIncomingCall %%% entered:" + m_UserId+ " requestId="+request.Request.RequestId);
            }

            // Maps the caller's foreign conference id to the conversation id under which the call
            // or invitation was stored.
            String ocsConferenceId = UcmaConferenceManager.GetOcsConferenceId(m_UserId, conferenceId);
            if (ocsConferenceId != null && ocsConferenceId.Length > 0)
            {
                InstantMessagingCall incomingIMCall = UcmaConferenceManager.GetInstantMessagingCall(m_UserId, ocsConferenceId);
                if (incomingIMCall != null)
                {
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("AcceptIncomingCall: Two party call");
                    }
                    // The Transfer travels as the AsyncState of the Begin call and is the only way
                    // the completion callback reaches the call and the request. The invitation
                    // slot stays null in the two-party branch.
                    Transfer transfer = new Transfer(conferenceId, incomingIMCall, null, request);
                    // Conversation handlers are attached before the accept starts, so state and
                    // attendance changes that happen during acceptance are seen. Through
                    // Conversation_StateChanged they also remove the stored entry when the
                    // conversation ends.
                    this.RegisterConversationHandlers(incomingIMCall.Conversation);
                    try
                    {
                        // EndAcceptCall finishes this operation and answers the request with
                        // success or failure.
                        incomingIMCall.BeginAccept(this.EndAcceptCall, transfer);
                        if (m_logger.IsDebugEnabled)
                        {
                            m_logger.Debug("AcceptIncomingCall: imCall.BeginAccept succeeded");
                        }
                    }
                    catch (Exception imCallBeginAcceptEx)
                    {
                        m_logger.Error("AcceptIncomingCall: Exception in imCall.BeginAccept: " + imCallBeginAcceptEx);
                        throw;
                    }
                }
                else
                {
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("AcceptIncomingCall: Conference call");
                    }
                    String ocsId = UcmaConferenceManager.GetOcsConferenceId(m_UserId, conferenceId);
                    // The call slot is null in this branch, so every later step of the chain
                    // reaches the conversation through transfer.Invitation.
                    ConferenceInvitation incomingConferenceInv = UcmaConferenceManager.GetInvitation(m_UserId, ocsId);
                    Transfer transfer = new Transfer(conferenceId, null, incomingConferenceInv, request);
                    try
                    {
                        // Starts a chain of three steps: ConferenceInvitation_AcceptCompleted
                        // joins the conference session, ConferenceSession_JoinCompleted
                        // establishes a new IM call, and Conference_CallEstablishCompleted answers
                        // the request.
                        incomingConferenceInv.BeginAccept(this.ConferenceInvitation_AcceptCompleted, transfer);
                        if (m_logger.IsDebugEnabled)
                        {
                            m_logger.Debug("AcceptIncomingCall: invitation.BeginAccept succeeded");
                        }
                    }
                    catch (Exception invitationBeginAcceptEx)
                    {
                        m_logger.Error("AcceptIncomingCall: Exception in invitation.BeginAccept: " + invitationBeginAcceptEx);
                        throw;
                    }
                }                
            }
        }

        /// <summary>
        /// Completion of the two-party accept. EndAccept rethrows any failure of the asynchronous
        /// accept, so exactly one of the two responses is sent from this method.
        /// </summary>
        private void EndAcceptCall(IAsyncResult result)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("EndAcceptCall entered: " + m_UserId);
            }

            // AcceptIncomingCall always passes a Transfer as state, so the cast yields the
            // Transfer holding the accepted call and the request.
            Transfer transfer = result.AsyncState as Transfer;
            InstantMessagingCall incomingIMCall = transfer.InstantMessageCall;
            try
            {
                incomingIMCall.EndAccept(result);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("EndAcceptCall: succeeded");
                }
                SendSuccessResponse(transfer.Request);
            }
            catch (Exception imCallEndAcceptEx)
            {
                m_logger.Error("EndAcceptCall: Exception: " + imCallEndAcceptEx.ToString());
                SendFailedResponse(transfer.Request, imCallEndAcceptEx);
            }
        }

        /// <summary>
        /// First step of the conference accept. After EndAccept succeeds, it attaches the
        /// conversation handlers and starts joining the conference session. On success it sends no
        /// response and leaves that to the later steps. A failure in EndAccept or in starting
        /// BeginJoin answers the request with FailedResponse.
        /// </summary>
        private void ConferenceInvitation_AcceptCompleted(IAsyncResult result)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("ConferenceInvitation_AcceptCompleted entered: " + m_UserId);
            }
            Transfer transfer = result.AsyncState as Transfer;
            ConferenceInvitation invitation = transfer.Invitation;
            try
            {
                invitation.EndAccept(result);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("ConferenceInvitation_AcceptCompleted: invite.EndAccept succeeded");
                }

                Conversation conversation = invitation.Conversation;
                // Unlike the two-party branch, the conversation handlers are attached only after
                // the invitation has been accepted, because the invitation's conversation is only
                // used from this point on.
                this.RegisterConversationHandlers(conversation);

                // The same Transfer, still holding the invitation and the request, is passed on to
                // the join completion.
                conversation.ConferenceSession.BeginJoin(this.ConferenceSession_JoinCompleted, transfer);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("ConferenceInvitation_AcceptCompleted: BeginJoin succeeded");
                }
            }
            catch (Exception ex)
            {
                m_logger.Error("ConferenceInvitation_AcceptCompleted: Exception: " + ex.ToString());
                SendFailedResponse(transfer.Request, ex);
            }
        }

        /// <summary>
        /// Second step of the conference accept. After the join it checks the invitation's media
        /// types. Only when "message" is offered does it create and establish a new IM call on the
        /// invitation's conversation. The outer catch answers a failed EndJoin; the inner catch
        /// answers a failure while setting up or starting the call, so each failure sends one
        /// FailedResponse.
        /// </summary>
        private void ConferenceSession_JoinCompleted(IAsyncResult result)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("ConferenceSession_JoinCompleted entered: " + m_UserId);
            }
            Transfer transfer = result.AsyncState as Transfer;
            ConferenceInvitation invitation = transfer.Invitation;
            ConferenceSession session = invitation.Conversation.ConferenceSession;
            try
            {
                session.EndJoin(result);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("ConferenceSession_JoinCompleted: EndJoin succeeded");
                }

                ICollection<string> availableMediaTypes = invitation.GetAvailableMediaTypes();
                // Only this exact string is tested. A conference that offers other media types but
                // not "message" gets no IM call from this method.
                if (availableMediaTypes.Contains("message"))
                {
                    try
                    {
                        //new InstantMessagingCall
                        InstantMessagingCall imCall = new InstantMessagingCall(invitation.Conversation);
                        // The same call-state and flow handlers as in InstantMessagingCallReceived
                        // and CreateImCall are attached before BeginEstablish, so message and
                        // status events from this call reach the client.
                        imCall.StateChanged += new System.EventHandler<Microsoft.Rtc.Collaboration.CallStateChangedEventArgs>(InstantMessagingCall_StateChanged);
                        imCall.InstantMessagingFlowConfigurationRequested += new System.EventHandler<Microsoft.Rtc.Collaboration.InstantMessagingFlowConfigurationRequestedEventArgs>(this.instantMessagingCall_InstantMessagingFlowConfigurationRequested);

                        // A new Transfer is built because the completion needs the new call to end
                        // the establishment. It keeps the original foreign id and request, so the
                        // answer still goes to the caller of AcceptIncomingCall.
                        Transfer callTransfer = new Transfer(transfer.ForeignConferenceId, imCall, invitation, transfer.Request);
                        imCall.BeginEstablish(this.Conference_CallEstablishCompleted, callTransfer);
                        if (m_logger.IsDebugEnabled)
                        {
                            m_logger.Debug("ConferenceSession_JoinCompleted: imCall.BeginEstablish succeeded");
                        }
                    }
                    catch (Exception imCallBeginEstablishEx)
                    {
                        m_logger.Error("ConferenceSession_JoinCompleted: Exception: " + imCallBeginEstablishEx.ToString());
                        SendFailedResponse(transfer.Request, imCallBeginEstablishEx);
                    }
                }
            }
            catch (Exception sessionBeginJoinEx)
            {
                m_logger.Error("ConferenceSession_JoinCompleted: Exception: " + sessionBeginJoinEx.ToString());
                SendFailedResponse(transfer.Request, sessionBeginJoinEx);
            }
        }

        /// <summary>
        /// Final step of the conference accept. It ends the establishment, records the new call,
        /// and answers the request. A failure is logged at debug level only, then answered with
        /// FailedResponse.
        /// </summary>
        private void Conference_CallEstablishCompleted(IAsyncResult result)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("Conference_CallEstablishCompleted entered: " + m_UserId);
            }
            Transfer transfer = result.AsyncState as Transfer;
            InstantMessagingCall imCall = transfer.InstantMessageCall;
            try
            {
                imCall.EndEstablish(result);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("ConferenceCallEstablishCompleted for user: " +  m_UserId + "Conversation-Id="+imCall.Conversation.Id+" Call id=" + imCall.CallId);
                }
                // The call is stored under its conversation id before success is sent. Once the
                // client sees success, later SendMsg, AddParticipants or TerminateImCall requests
                // can already find the call through GetInstantMessagingCall.
                UcmaConferenceManager.SetConferenceInstantMessagingCall(m_UserId, imCall.Conversation.Id, imCall);
                SendSuccessResponse(transfer.Request);
            }
            catch (Exception imCallEndEstablishEx)
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("Exception in ConferenceCallEstablishCompleted for user: " + m_UserId + " Call id=" + imCall.CallId + imCallEndEstablishEx);
                }
                SendFailedResponse(transfer.Request, imCallEndEstablishEx);
            }
        }
    

        /// <summary>
        /// Rejects a pending session, branching like AcceptIncomingCall. Decline is synchronous, so
        /// each branch sends success directly after it returns. An exception from Decline is logged
        /// and rethrown without a response. When no id mapping exists, the method returns without a
        /// response.
        /// </summary>
        internal void DeclineIncomingCall(String conferenceId, PendingRequest request)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("%%% DeclineIncomingCall %%% entered: " + m_UserId+ " requestId="+request.Request.RequestId);
            }
            String ocsConferenceId = UcmaConferenceManager.GetOcsConferenceId(m_UserId, conferenceId);
            if (ocsConferenceId != null && ocsConferenceId.Length > 0)
            {
                InstantMessagingCall incomingIMCall = UcmaConferenceManager.GetInstantMessagingCall(m_UserId, ocsConferenceId);
                if (incomingIMCall != null)
                {
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("DeclineIncomingCall: Two party call");
                    }
                    try
                    {
                        incomingIMCall.Decline();
                        // No conversation handlers are attached to a declined call, so its entry
                        // is removed here.
                        UcmaConferenceManager.RemoveConference(m_UserId, incomingIMCall.Conversation.Id);
                        if (m_logger.IsDebugEnabled)
                        {
                            m_logger.Debug("DeclineIncomingCall succeded for user: " + m_UserId + " Call id=" + incomingIMCall.CallId);
                        }
                        SendSuccessResponse(request);
                    }
                    catch (Exception e)
                    {
                        m_logger.Error("DeclineIncomingCall: Exception in Decline(): " + e);
                        throw;
                    }
                }
                else
                {
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("DeclineIncomingCall: Conference call");
                    }

                    String ocsId = UcmaConferenceManager.GetOcsConferenceId(m_UserId, conferenceId);
                    ConferenceInvitation invitation = UcmaConferenceManager.GetInvitation(m_UserId, ocsId);
                    // In this branch the entry is removed before Decline is called, so it is gone
                    // even if Decline throws. In the two-party branch the entry is removed only
                    // after Decline returns.
                    UcmaConferenceManager.RemoveConference(m_UserId, invitation.Conversation.Id);
                    try
                    {
                        invitation.Decline();
                        if (m_logger.IsDebugEnabled)
                        {
                            m_logger.Debug("DeclineIncomingCall succeded for user: " + m_UserId + " Conversation id=" + invitation.Conversation.Id);
                        }
                        SendSuccessResponse(request);
                    }
                    catch (Exception e)
                    {
                        m_logger.Error("DeclineIncomingCall: Exception in Decline(): " + e);
                        throw;
                    }                    
                }
            }
        }
        
        /// <summary>
        /// Sends a message on the flow of a stored call. sendSuccess decides whether
        /// SendMessageCompleted answers the request. A non-empty chatPartners list is invited after
        /// the send, and that invite chain gives the answer. When no id mapping exists, an
        /// ImErrorEvent with MsgSendError is fired. When a mapping exists but no call is stored,
        /// nothing is sent and no event is fired.
        /// </summary>
        internal void SendMsg(String conferenceId, String msg, PendingRequest request, bool sendSuccess, List<String> chatPartners)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("%%% SendMsg %%% entered: " + m_UserId+ " requestId="+request.Request.RequestId);
            }
            String ocsConferenceId = UcmaConferenceManager.GetOcsConferenceId(m_UserId, conferenceId);
            if (ocsConferenceId != null && ocsConferenceId.Length > 0)
            {
                InstantMessagingCall call = UcmaConferenceManager.GetInstantMessagingCall(m_UserId, ocsConferenceId);
                if (call != null)
                {
                    // The flow belongs to an established call. Before that, flow-dependent steps
                    // such as this one are not reached through the CreateImCall or accept paths.
                    InstantMessagingFlow flow = call.Flow;
                    Transfer transfer = new Transfer(conferenceId, call, null, request);
                    // Msg, ChatPartners and SendSuccess are used only by SendMessageCompleted.
                    // They let it decide after the send whether to answer the request or to
                    // continue with AddParticipants.
                    transfer.ChatPartners = chatPartners;
                    transfer.SendSuccess = sendSuccess;
                    transfer.Msg = msg;
                    flow.BeginSendInstantMessage(msg, this.SendMessageCompleted, transfer);
                }
            }
            else
            {
                m_logger.Error("SendMsg: No ocs id found");
                m_logger.Debug("SendMsg: try to send *** ImErrorEvent *** for user: " + m_UserId + "Conference-Id=" + conferenceId + " Msg="+ImError.MsgSendError.ToString());
               
                // The error event carries the caller's foreign id as given, since no mapped id
                // exists for it.
                ImErrorEvent errorEvent = new ImErrorEvent(m_UserId, conferenceId, ImError.MsgSendError);
                m_eventCallback(errorEvent);
            }
        }

        /// <summary>
        /// Completion of a send. Example: CreateImCall with partners [a, b, c] and msg "hi" calls
        /// a. CallEstablishCompleted then calls SendMsg with sendSuccess false and partners [b, c].
        /// Here no success is sent, and AddParticipants invites b and c and answers later. With
        /// partners [a] alone, sendSuccess is true and the request is answered here. Any exception,
        /// including one rethrown synchronously by AddParticipants, sends FailedResponse plus an
        /// ImErrorEvent with MsgSendWarningUnavailable.
        /// </summary>
        private void SendMessageCompleted(IAsyncResult result)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("SendMessageCompleted entered: " + m_UserId);
            }
            Transfer transfer = result.AsyncState as Transfer;
            InstantMessagingCall imCall = transfer.InstantMessageCall;
            // The flow is read again from the call rather than carried in the Transfer, so
            // EndSendInstantMessage is called on the flow of the call the send started from.
            InstantMessagingFlow flow = imCall.Flow;
            try
            {
                flow.EndSendInstantMessage(result);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("SendMessageCompleted for user: " + m_UserId + " Call id=" + flow.SignalingContext.DialogContext.CallID);
                }
                // On the CreateImCall path, SendSuccess is false only when partners remain to be
                // invited. In that case the invite chain below answers the request instead.
                if (transfer.SendSuccess)
                {
                    SendSuccessResponse(transfer.Request);
                }
                // The null check covers SendMsg callers that pass no partner list.
                if (transfer.ChatPartners != null && transfer.ChatPartners.Count > 0)
                {
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("CreateImCall: Try to AddParticipants....");
                    }
                    AddParticipants(transfer.ForeignConferenceId, transfer.ChatPartners, transfer.Msg, transfer.Request);
                }
            }
            catch (Exception sendMessageEx)
            {
                m_logger.Error("SendMessageCompleted: Exception in EndSendMessage: " + sendMessageEx);
                SendFailedResponse(transfer.Request, sendMessageEx);

                ImErrorEvent errorEvent = new ImErrorEvent(m_UserId, transfer.ForeignConferenceId, ImError.MsgSendWarningUnavailable);
                m_eventCallback(errorEvent);
            }
        }

        /// <summary>
        /// Ends the whole conversation of the stored call, not only the IM call. The stored entry
        /// is removed later by Conversation_StateChanged when the conversation reaches Terminated.
        /// When the id mapping or the call is missing, the method returns without a response.
        /// CloseAllImSessions calls this method once per conference with one shared request.
        /// </summary>
        internal void TerminateImCall(String conferenceId, PendingRequest request)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("%%% TerminateImCall %%% entered: " + m_UserId+ " requestId="+request.Request.RequestId);
            }
            String ocsConferenceId = UcmaConferenceManager.GetOcsConferenceId(m_UserId, conferenceId);
            if (ocsConferenceId != null && ocsConferenceId.Length > 0)
            {
                InstantMessagingCall imCall = UcmaConferenceManager.GetInstantMessagingCall(m_UserId, ocsConferenceId);
                if (imCall != null)
                {
                    Conversation conversation = imCall.Conversation;
                    // The Transfer holds the call so the completion can reach the same
                    // conversation to end the termination.
                    Transfer transfer = new Transfer(conferenceId, imCall, null, request);
                    try
                    {
                        conversation.BeginTerminate(this.Conversation_TerminateCompleted, transfer);
                    }
                    catch (Exception e)
                    {
                        m_logger.Error("TerminateImCall: Exception in BeginAccept: " + e);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Ends the termination and answers the request. When CloseAllImSessions started it, the
        /// request's callback is the wrapper that forwards only the first answer.
        /// </summary>
        private void Conversation_TerminateCompleted(IAsyncResult result)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("Conversation_TerminateCompleted entered: " + m_UserId);
            }
            Transfer transfer = result.AsyncState as Transfer;
            InstantMessagingCall imCall = transfer.InstantMessageCall;
            Conversation conversation = imCall.Conversation;
            try
            {
                conversation.EndTerminate(result);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("Conversation_TerminateCompleted for user: " + m_UserId + "Conversation-Id=" + imCall.Conversation.Id + " Call id=" + imCall.CallId);
                }
                SendSuccessResponse(transfer.Request);
            }
            catch (Exception terminateCompletedEx)
            {
                m_logger.Error("Conversation_TerminateCompleted: Exception in EndSendMessage: " + terminateCompletedEx);
                SendFailedResponse(transfer.Request, terminateCompletedEx);
            }
        }

        /// <summary>
        /// Only logs call state changes. Call ids, conversation ids and state strings are computed
        /// even when debug logging is off. No event is fired here; ImStatusEvent comes from flow
        /// state changes in InstantMessagingFlow_StateChanged.
        /// </summary>
        private void InstantMessagingCall_StateChanged(object o, CallStateChangedEventArgs e)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("InstantMessagingCall_StateChanged entered: " + m_UserId);
            }
            InstantMessagingCall imCall = o as InstantMessagingCall;
            String callId = imCall.CallId;
            String conversationId = imCall.Conversation.Id;
            String previousState = e.PreviousState.ToString();
            String currentState = e.State.ToString();
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("InstantMessagingCall_StateChanged: ConversationId=" + conversationId + " Call-Id=" + callId + " Call state change from " + previousState + " to " + currentState);
            }
        }

        /// <summary>
        /// Attaches the state, composing and message handlers to a call's flow when that flow is
        /// configured. This is the only place where flow-level handlers are attached. Incoming,
        /// conference-joined and created calls all subscribe to it before they are accepted or
        /// established.
        /// </summary>
        private void instantMessagingCall_InstantMessagingFlowConfigurationRequested(object sender, InstantMessagingFlowConfigurationRequestedEventArgs e)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("instantMessagingCall_InstantMessagingFlowConfigurationRequested entered: " + m_UserId);
            }
            InstantMessagingFlow newflow = e.Flow;
            newflow.StateChanged += new EventHandler<MediaFlowStateChangedEventArgs>(this.InstantMessagingFlow_StateChanged);
            newflow.RemoteComposingStateChanged += new EventHandler<ComposingStateChangedEventArgs>(InstantMessagingFlow_RemoteComposingStateChanged);
            newflow.MessageReceived += new EventHandler<InstantMessageReceivedEventArgs>(InstantMessagingFlow_MessageReceived);
        }

        /// <summary>
        /// Turns a flow state change into an ImStatusEvent. The flow is traced back to the client's
        /// conference in two steps: from its call id to the conversation id, then from the
        /// conversation id to the foreign id. If either link is missing, a warning is logged and
        /// the event is dropped.
        /// </summary>
        private void InstantMessagingFlow_StateChanged(object sender, MediaFlowStateChangedEventArgs e)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("InstantMessagingFlow_StateChanged entered: " + m_UserId);
            }

            InstantMessagingFlow imFlow = sender as InstantMessagingFlow;
            // The flow carries no conversation reference that is used here, so the call id of its
            // signaling dialog is the key the manager maps back to a conversation.
            String callId = imFlow.SignalingContext.DialogContext.CallID;
            String conversationId = UcmaConferenceManager.GetConversationIdFromCallId(m_UserId,callId);
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("InstantMessagingFlow_StateChanged: callId=" + callId + " conversationId=" + conversationId);
                m_logger.Debug("InstantMessagingFlow_StateChanged: Flow state changed from " + e.PreviousState + " to " + e.State);
            }

            // Mapping: Active gives SessionYes, Terminated gives SessionNo, and any other flow
            // state keeps the starting value NoConnection.
            ImStatus imStatus = ImStatus.NoConnection;
            if (e.State.Equals(MediaFlowState.Active))
            {
                imStatus = ImStatus.SessionYes;
            }
            else if (e.State.Equals(MediaFlowState.Terminated))
            {
                imStatus = ImStatus.SessionNo;
            }

            if (conversationId != null)
            {
                String foreignConferenceId = UcmaConferenceManager.GetForeignConferenceId(m_UserId,conversationId);
                if (foreignConferenceId != null)
                {
                    ImStatusEvent statusEvent = new ImStatusEvent(m_UserId, foreignConferenceId, imStatus);
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("InstantMessagingFlow_StateChanged: try to send *** ImStatusEvent ***: " + statusEvent.ToString());
                    }
                    m_eventCallback(statusEvent);
                }
                else
                {
                    m_logger.Warn("InstantMessagingFlow_StateChanged: ImStatusEvent could not be sent because foreignConferenceId is null");
                }
            }
            else
            {
                m_logger.Warn("InstantMessagingFlow_StateChanged: ImStatusEvent could not be sent because conversationId is null");
            }
        }

        /// <summary>
        /// Turns the remote side's composing state into a ComposingStatusEvent that names the
        /// participant. It uses the same two-step lookup from call id to conversation id to foreign
        /// id as the flow state handler. If either id is missing, a warning is logged and no event
        /// is sent.
        /// </summary>
        private void InstantMessagingFlow_RemoteComposingStateChanged(object sender, ComposingStateChangedEventArgs e)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("InstantMessagingFlow_RemoteComposingStateChanged entered: " + m_UserId);
            }

            InstantMessagingFlow imFlow = sender as InstantMessagingFlow;
            String callId = imFlow.SignalingContext.DialogContext.CallID;
            String conversationId = UcmaConferenceManager.GetConversationIdFromCallId(m_UserId,callId);
            String participantId = e.Participant.Uri;
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("InstantMessagingFlow_RemoteComposingStateChanged: callId=" + callId + " conversationId=" + conversationId);
                m_logger.Debug("InstantMessagingFlow_RemoteComposingStateChanged: Composing state changed of " + participantId + " to " + e.ComposingState);
            }
            String foreignConferenceId = UcmaConferenceManager.GetForeignConferenceId(m_UserId, conversationId);
            if (conversationId != null)
            {
                if (foreignConferenceId != null)
                {
                    // The state is converted into the client's ComposingStatus before the event is
                    // built.
                    ComposingStatus composingStatus = OcsComposingStateToUccComposingState(e.ComposingState);
                    ComposingStatusEvent composingStatusEvent = new ComposingStatusEvent(m_UserId, foreignConferenceId, participantId, composingStatus);
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("InstantMessagingFlow_RemoteComposingStateChanged: try to send *** ComposingStatusEvent ***: " + composingStatusEvent.ToString());
                    }
                    m_eventCallback(composingStatusEvent);
                }
                else
                {
                    m_logger.Warn("InstantMessagingFlow_RemoteComposingStateChanged: ComposingStatusEvent could not be sent because foreignConferenceId is null");
                }
            }
            else
            {
                m_logger.Warn("InstantMessagingFlow_RemoteComposingStateChanged: ComposingStatusEvent could not be sent because conversationId is null");
            }            
        }

        /// <summary>
        /// Maps Composing to Composing and Idle to Idle. Any other value keeps the starting value
        /// Idle.
        /// </summary>
        private ComposingStatus OcsComposingStateToUccComposingState(ComposingState composingState)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("OcsComposingStateToUccComposingState entered: " + m_UserId);
            }
            ComposingStatus uccState = ComposingStatus.Idle;
            switch (composingState)
            {
                case ComposingState.Composing:
                    uccState = ComposingStatus.Composing;
                    break;
                case ComposingState.Idle:
                    uccState = ComposingStatus.Idle;
                    break;
            }
            return uccState;
        }

        /// <summary>
        /// Inverse of OcsComposingStateToUccComposingState, used by NotifyComposingStatus. Any
        /// value other than Composing or Idle also becomes Idle.
        /// </summary>
        private ComposingState UccComposingStateToOcsComposingState(ComposingStatus uccState)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("UccComposingStateToOcsComposingState entered: " + m_UserId);
            }
            ComposingState ocsState = ComposingState.Idle;
            switch (uccState)
            {
                case ComposingStatus.Composing:
                    ocsState = ComposingState.Composing;
                    break;
                case ComposingStatus.Idle:
                    ocsState = ComposingState.Idle;
                    break;
            }
            return ocsState;
        }

        /// <summary>
        /// Forwards a received message as a ReceivedMsgEvent with the sender's URI and the text
        /// body. It uses the same two-step lookup from call id to conversation id to foreign id as
        /// the other flow handlers.
        /// </summary>
        private void InstantMessagingFlow_MessageReceived(object sender, InstantMessageReceivedEventArgs e)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("InstantMessagingFlow_MessageReceived entered: " + m_UserId);
            }

            InstantMessagingFlow imFlow = sender as InstantMessagingFlow;
            String callId = imFlow.SignalingContext.DialogContext.CallID;
            String conversationId = UcmaConferenceManager.GetConversationIdFromCallId(m_UserId, callId);
            String participantId = e.Sender.Uri;
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("InstantMessagingFlow_MessageReceived: callId=" + callId + " conversationId=" + conversationId);
                m_logger.Debug("InstantMessagingFlow_MessageReceived: Message received from: " + participantId + ": message=" + e.TextBody);
            }                       
            if (conversationId != null)
            {
                String foreignConferenceId = UcmaConferenceManager.GetForeignConferenceId(m_UserId, conversationId);
                if (foreignConferenceId != null)
                {
                    // Only TextBody is forwarded, so the event carries the message's plain-text
                    // content.
                    ReceivedMsgEvent receivedMessageEvent = new ReceivedMsgEvent(m_UserId, foreignConferenceId, participantId, e.TextBody);
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("InstantMessagingFlow_MessageReceived: try to send *** ReceivedMsgEvent ***: " + receivedMessageEvent.ToString());
                    }
                    m_eventCallback(receivedMessageEvent);
                }
                else
                {
                    m_logger.Warn("InstantMessagingFlow_MessageReceived: ReceivedMsgEvent could not be sent because foreignConferenceId is null");
                }
            }
            else
            {
                m_logger.Warn("InstantMessagingFlow_MessageReceived: ReceivedMsgEvent could not be sent because conversationId is null");
            }
        }

        /// <summary>
        /// Starts a new chat from the client's side. It places a two-party call to the first
        /// partner and records the rest to be invited once the call is established. The conference
        /// is registered under the caller's foreign id before the call starts. The request is
        /// answered later by CallEstablishCompleted or by the send and invite chains that it
        /// starts.
        /// </summary>
        internal void CreateImCall(UserEndpoint userEndPoint, String conferenceId, List<String> chatPartnerIds, String subject, String msg, PendingRequest request)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("%%% CreateImCall %%% entered: " + m_UserId+ " requestId="+request.Request.RequestId);
            }

            String firstPartner = null;
            List<String> partnersToInvite = new List<String>();
            bool firstPartnerFound = false;
            // Splits the list in order. For [a, b, c], firstPartner is a and partnersToInvite is
            // [b, c]. An empty list leaves firstPartner null and partnersToInvite empty.
            foreach (String chatPartnerId in chatPartnerIds)
            {
                if (!firstPartnerFound)
                {
                    firstPartner = chatPartnerId;
                    firstPartnerFound = true;
                }
                else
                {
                    partnersToInvite.Add(chatPartnerId);
                }
            }
            if (m_logger.IsDebugEnabled)
            {
                // Builds a debug string such as "b;c;" with a trailing separator after each
                // partner.
                String partnerstext = "";
                foreach (String chatPartner in partnersToInvite)
                {
                    partnerstext += chatPartner;
                    partnerstext += ";";
                }
                m_logger.Debug("CreateImCall for user: " + m_UserId + "firstPartner="+firstPartner+" partnersToInvite="+partnerstext);
            }


            ConversationSettings newConvSettings = new ConversationSettings();
            newConvSettings.Priority = "Normal";
            newConvSettings.Subject = subject;
            Conversation newConversation = new Conversation(userEndPoint, newConvSettings);

            InstantMessagingCall newImCall = new InstantMessagingCall(newConversation);
            // The entry is stored under the caller's conferenceId with the full partner list,
            // including the first partner, before BeginEstablish. This way flow and conversation
            // events raised during establishment already find the foreign id.
            UcmaConferenceManager.AddConference(conferenceId, newImCall.Conversation.Id, m_UserId, chatPartnerIds, newImCall, null);

            // Conversation handlers are attached before the call starts, so attendance, state and
            // invite updates for this conversation are seen from the beginning.
            this.RegisterConversationHandlers(newConversation);
            
            newImCall.StateChanged += new EventHandler<CallStateChangedEventArgs>(InstantMessagingCall_StateChanged);
            newImCall.InstantMessagingFlowConfigurationRequested += new EventHandler<InstantMessagingFlowConfigurationRequestedEventArgs>(this.instantMessagingCall_InstantMessagingFlowConfigurationRequested);

            // Msg and ChatPartners are read by CallEstablishCompleted. ChatPartners here is the
            // list of remaining partners, never null, so its Count can be read without a check
            // there.
            Transfer transfer = new Transfer(conferenceId, newImCall, null, request);
            transfer.Msg = msg;
            transfer.ChatPartners = partnersToInvite;

            try
            {
                //Establish Im Call
                newImCall.BeginEstablish(firstPartner, null, this.CallEstablishCompleted, transfer);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("CreateImCall: BeginEstablish succeeded");
                }

            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Decides what follows a successful establishment. A non-empty msg goes to SendMsg, with
        /// sendSuccess true only when no partners remain. An empty msg with no partners answers
        /// success at once. An empty msg with partners goes to AddParticipants, which sends no
        /// toast because msg is empty. A failure of EndEstablish is logged at debug level and
        /// answered with FailedResponse.
        /// </summary>
        private void CallEstablishCompleted(IAsyncResult result)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("CallEstablishedCompleted entered: " + m_UserId);
            }
            Transfer transfer = result.AsyncState as Transfer;
            InstantMessagingCall imCall = transfer.InstantMessageCall;
            try
            {
                imCall.EndEstablish(result);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("CallEstablishCompleted for user: " + m_UserId + "Conversation-Id=" + imCall.Conversation.Id + " Call id=" + imCall.CallId);
                }
  
                if (transfer.Msg != null && transfer.Msg.Length > 0)
                {
                    bool sendSuccess = false;
                    if (transfer.ChatPartners.Count == 0)
                    {
                        sendSuccess = true;
                    }
                    // SendMsg looks the call up again through the foreign id that CreateImCall
                    // registered, rather than using imCall directly.
                    SendMsg(transfer.ForeignConferenceId, transfer.Msg, transfer.Request, sendSuccess, transfer.ChatPartners);
                }
                else 
                {
                    if (transfer.ChatPartners.Count == 0)
                    {
                        //no participants to invite
                        SendSuccessResponse(transfer.Request);
                    }
                    else
                    {
                        if (m_logger.IsDebugEnabled)
                        {
                            m_logger.Debug("CallEstablishCompleted for user: " + m_UserId + " - try to invite other participant(s)");
                        }
                        AddParticipants(transfer.ForeignConferenceId, transfer.ChatPartners, transfer.Msg, transfer.Request);
                    }
                }
            }
            catch (Exception imCallEndEstablishEx)
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("Exception in CallEstablishCompleted for user: " + m_UserId + " Call id=" + imCall.CallId + imCallEndEstablishEx);
                }
                SendFailedResponse(transfer.Request, imCallEndEstablishEx);
            }
        }

        /// <summary>
        /// Handles an escalation that the conversation asks for. It joins the conference session
        /// and, in EndJoinConferenceRequested, escalates. No request is involved, so failures are
        /// only logged at debug level and no response or event is sent. The conversation itself is
        /// passed as AsyncState instead of a Transfer.
        /// </summary>
        private void Conversation_EscalateToConferenceRequested(object sender, EscalateToConferenceRequestedEventArgs e)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("Conversation_EscalateToConferenceRequested entered: " + m_UserId);
            }
            Conversation conversation = sender as Conversation;
            try
            {
                conversation.ConferenceSession.BeginJoin(this.EndJoinConferenceRequested, conversation);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("Conversation_EscalateToConferenceRequested: BeginJoin succeeded");
                }
            }
            catch (Exception e1)
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("Conversation_EscalateToConferenceRequested: BeginJoin failed " + e1.ToString());
                }
            }
        }

        /// <summary>
        /// The escalation has to wait for the join to finish, so it is started only here, after
        /// EndJoin has succeeded. The nested try blocks tell a failed join apart from a failed
        /// start of the escalation in the log.
        /// </summary>
        private void EndJoinConferenceRequested(IAsyncResult result)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("EndJoinConferenceRequested entered: " + m_UserId);
            }
            Conversation conversation = result.AsyncState as Conversation;
            try
            {
                conversation.ConferenceSession.EndJoin(result);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("EndJoinConferenceRequested: EndJoin succeeded for user: " + m_UserId);
                }
                try
                {
                    conversation.BeginEscalateToConference(this.Conference_EscalateCompletedRequested, conversation);
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("EndJoinConferenceRequested: BeginEscalateToConference succeeded for user: " + m_UserId);
                    }
                }
                catch (Exception e)
                {
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("EndJoinConferenceRequested failed: Exception in BeginEscalateToConference: " + e);
                    }
                }
            }
            catch (Exception e)
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("EndJoinConferenceRequested failed: Exception in EndJoin: " + e);
                }
            }
        }


        /// <summary>
        /// Ends the escalation that EndJoinConferenceRequested started. The result is only logged,
        /// since no request waits for it.
        /// </summary>
        private void Conference_EscalateCompletedRequested(IAsyncResult result)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("Conference_EscalateCompletedRequested entered: " + m_UserId);
            }
            Conversation conversation = result.AsyncState as Conversation;
            try
            {
                conversation.EndEscalateToConference(result);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("Conference_EscalateCompletedRequested: EndEscalateToConference succeeded");
                }
            }
            catch (Exception e)
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("Conference_EscalateCompletedRequested failed: Exception in EndEscalateToConference: " + e);
                }
            }
        }

        /// <summary>
        /// Receives per-invitee updates of an invitation. Only the Failed status produces an
        /// AddParticipantFailedEvent for the invitee's URI; every other status is ignored.
        /// </summary>
        private void Conversation_InviteRemoteParticipantUpdate(object sender, InviteParticipantUpdateEventArgs e)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("Conversation_InviteRemoteParticipantUpdate entered: " + m_UserId);
            }

            Conversation conversation = sender as Conversation;
            String foreignConferenceId = UcmaConferenceManager.GetForeignConferenceId(m_UserId, conversation.Id);
            if (e.Response.Status.Equals(ConferenceInvitationStatus.Failed))
            {
                AddParticipantFailedEvent addParticipantFailedEvent = new AddParticipantFailedEvent(m_UserId, foreignConferenceId, e.Address.Uri);
                m_eventCallback(addParticipantFailedEvent);
            }
           
        }

        /// <summary>
        /// Turns a participant's changed properties into a ParticipantRoleChangedEvent. Unlike the
        /// other events, this one gets the participant's URI as its first argument instead of
        /// m_UserId. A missing foreign id only logs a warning.
        /// </summary>
        private void Conversation_ParticipantPropertiesChanged(object sender, ParticipantPropertiesChangedEventArgs e)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("Conversation_ParticipantPropertiesChanged entered: " + m_UserId);
            }

            Conversation conversation = sender as Conversation;
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("Conversation_ParticipantPropertiesChanged: Participant=" + e.Participant.Uri + "Role=" + e.Participant.Role.ToString());
            }
            String foreignConferenceId = UcmaConferenceManager.GetForeignConferenceId(m_UserId, conversation.Id);
            if (foreignConferenceId != null)
            {
                // The role is converted through OcsRoleToUccRole, so a role other than Attendee or
                // Leader is sent as nodata.
                ParticipantRole participantRole = OcsRoleToUccRole(e.Participant.Role);
                ParticipantRoleChangedEvent participantRoleChangedEvent = new ParticipantRoleChangedEvent(e.Participant.Uri, foreignConferenceId, participantRole);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("Conversation_ParticipantPropertiesChanged: try to send *** ParticipantRoleChangedEvent ***: " + participantRoleChangedEvent.ToString());
                }
                m_eventCallback(participantRoleChangedEvent);
            }
            else
            {
                m_logger.Warn("Conversation_ParticipantPropertiesChanged: ParticipantRoleChangedEvent could not be sent because conferenceId is null");
            }   
        }

        /// <summary>
        /// Sends one ParticipantAddedEvent for each added participant, with its display name and
        /// converted role, and one ParticipantRemovedEvent for each removed one. Within one change,
        /// additions are sent before removals. If the foreign id is missing, nothing is sent for
        /// either list.
        /// </summary>
        private void Conversation_RemoteParticipantAttendanceChanged(object sender, ParticipantAttendanceChangedEventArgs e)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("Conversation_RemoteParticipantAttendanceChanged entered: " + m_UserId);
            }

            Conversation conversation = sender as Conversation;

            String foreignConferenceId = UcmaConferenceManager.GetForeignConferenceId(m_UserId, conversation.Id);
            if (foreignConferenceId != null)
            {
                if (e.Added.Count > 0)
                {
                    ParticipantRole participantRole;
                    foreach (ConversationParticipant part in e.Added)
                    {
                        participantRole = OcsRoleToUccRole(part.Role);
                        ParticipantAddedEvent newParticipant = new ParticipantAddedEvent(m_UserId, foreignConferenceId, part.Uri, part.DisplayName, participantRole);
                        if (m_logger.IsDebugEnabled)
                        {
                            m_logger.Debug("Conversation_RemoteParticipantAttendanceChanged: try to send *** ParticipantAddedEvent ***: " + newParticipant.ToString());
                        }
                        m_eventCallback(newParticipant);
                    }
                }
                if (e.Removed.Count > 0)
                {
                    foreach (ConversationParticipant part in e.Removed)
                    {
                        ParticipantRemovedEvent removedParticipant = new ParticipantRemovedEvent(m_UserId, foreignConferenceId, part.Uri);
                        if (m_logger.IsDebugEnabled)
                        {
                            m_logger.Debug("Conversation_RemoteParticipantAttendanceChanged: try to send *** ParticipantRemovedEvent ***: " + removedParticipant.ToString());
                        }
                        m_eventCallback(removedParticipant);
                    }
                }
            }
            else
            {
                m_logger.Warn("Conversation_RemoteParticipantAttendanceChanged: ParticipantAddedEvent/ParticipantRemovedEvent could not be sent because conferenceId is null");
            }
        }

        /// <summary>
        /// Mapping: Attendee gives attendee, Leader gives presenter, and any other role keeps the
        /// starting value nodata.
        /// </summary>
        private ParticipantRole OcsRoleToUccRole(ConferencingRole conferencingRole)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("OcsRoleToUccRole entered: " + m_UserId);
            }
            ParticipantRole uccParticipantRole = ParticipantRole.nodata;

            if (conferencingRole == ConferencingRole.Attendee)
            {
                uccParticipantRole = ParticipantRole.attendee;
            }
            else if (conferencingRole == ConferencingRole.Leader)
            {
                uccParticipantRole = ParticipantRole.presenter;
            }
            return uccParticipantRole;
        }

        /// <summary>
        /// Acts only on the Terminated state and removes the stored conference entry for the
        /// conversation. This cleans up conversations that received their handlers through
        /// RegisterConversationHandlers; all other state changes are only logged.
        /// </summary>
        private void Conversation_StateChanged(object sender, Microsoft.Rtc.Signaling.StateChangedEventArgs<ConversationState> e)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("Conversation_StateChanged entered: " + m_UserId);
            }          
            Conversation conversation = sender as Conversation;
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("Conversation_StateChanged:State=" + e.State);
            }
            if (e.State == ConversationState.Terminated)
            {
                UcmaConferenceManager.RemoveConference(m_UserId, conversation.Id);
           }
        }

        /// <summary>
        /// Only logs. The switch tells the four expected property names apart, and any other name
        /// goes to the default branch. Nothing runs unless debug logging is enabled, and then only
        /// when property names are given.
        /// </summary>
        private void Conversation_PropertiesChanged(object sender, PropertiesChangedEventArgs<ConversationProperties> e)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("Conversation_PropertiesChanged: entered: " + m_UserId);
                if (e.ChangedPropertyNames != null)
                {
                    foreach (string name in e.ChangedPropertyNames)
                    {
                        switch (name)
                        {
                            case "ConversationId":
                                m_logger.Debug("Conversation_PropertiesChanged: Conversation id changed to " + e.Properties.Id);
                                break;
                            case "ConversationPriority":
                                m_logger.Debug("Conversation_PropertiesChanged: Conversation priority changed to " + e.Properties.Priority);
                                break;
                            case "ConversationSubject":
                                m_logger.Debug("Conversation_PropertiesChanged: Conversation subject changed to " + e.Properties.Subject);
                                break;
                            case "ConversationActiveMediaTypes":
                                m_logger.Debug("Conversation_PropertiesChanged: Conversation active media types property name changed");
                                break;
                            default:
                                m_logger.Debug("Conversation_PropertiesChanged: Conversation_PropertiesChanged: property name not expected");
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles an incoming conference invitation. It stores the invitation with a null call,
        /// which marks the session as a conference for AcceptIncomingCall and DeclineIncomingCall.
        /// It then fires an IncomingImSessionEvent with the inviter's URI. A missing toast or
        /// subject is replaced by an empty string, so the event never carries null for these.
        /// </summary>
        private void ConferenceInvitationReceived(object sender, ConferenceInvitationReceivedEventArgs e)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("ConferenceInvitationReceived entered: " + m_UserId);
            }
            ConferenceInvitation invite = e.Invitation;
            // Here m_UserId is passed in the argument position where the two-party path passes the
            // remote participant's URI. The inviter's URI goes only into the event below.
            UcmaConferenceManager.AddConferenceByImSessionReceived(m_UserId,m_UserId, invite.Conversation.Id, null, invite);

            String toastMessage = "";
            if (e.ToastMessage != null)
            {
                toastMessage = e.ToastMessage.Message;
            }

            String conversationSubject = "";
            if (invite.Conversation.Subject != null)
            {
                conversationSubject = invite.Conversation.Subject;
            }

            // As in the two-party path, the foreign id is assigned by the manager and read back
            // after the entry is stored.
            String conferenceId = UcmaConferenceManager.GetForeignConferenceId(m_UserId, invite.Conversation.Id);

            IncomingImSessionEvent imEvent = new IncomingImSessionEvent(m_UserId, conferenceId, e.RemoteParticipant.Uri, conversationSubject, toastMessage);
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("ConferenceInvitationReceived: try to send *** IncomingImSessionEvent ***: " + imEvent.ToString());
            }                
            m_eventCallback(imEvent);
        }

        /// <summary>
        /// Sets this user's local composing state on the flow of the stored call. The property is
        /// set synchronously, so success is answered at once. If the id mapping or the call is
        /// missing, only a debug message is logged and no response is sent from this method.
        /// </summary>
        internal void NotifyComposingStatus(String conferenceId, ComposingStatus composingStatus, PendingRequest request)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("%%% NotifyComposingStatus %%% entered: " + m_UserId + " requestId="+request.Request.RequestId);
            }
            // The conversion runs before the lookup, so even an unmapped status becomes Idle
            // before it is used.
            ComposingState ocsComposingState = UccComposingStateToOcsComposingState(composingStatus);
            
            String ocsConferenceId = UcmaConferenceManager.GetOcsConferenceId(m_UserId, conferenceId);
            if (ocsConferenceId != null && ocsConferenceId.Length > 0)
            {
                InstantMessagingCall call = UcmaConferenceManager.GetInstantMessagingCall(m_UserId, ocsConferenceId);
                if (call != null)
                {

                    InstantMessagingFlow flow = call.Flow;
                    flow.LocalComposingState = ocsComposingState;
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("NotifyComposingStatus succeeded for user: " + m_UserId+"Composing="+ocsComposingState);
                    }
                    SendSuccessResponse(request);
                }
                else
                {
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("NotifyComposingStatus failed: no InstantMessagingCall object found");
                    }
                }
            }
            else
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("NotifyComposingStatus failed: no ocsConferenceId found");
                }
            }
        }

        /// <summary>
        /// Invites partners into a stored conversation. A conversation without a conference URI is
        /// still two-party, so it first joins the conference session, then escalates, then invites:
        /// EndJoinConference, then Conference_EscalateCompleted, then
        /// Conference_InviteRemoteParticipantsCompleted. A conversation that already has a URI is
        /// invited directly. A failure to start the join is rethrown; a failure to start the invite
        /// is answered with FailedResponse.
        /// </summary>
        internal void AddParticipants(String conferenceId, List<String> chatPartnerIds, String msg, PendingRequest request)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("%%% AddParticipants %%% entered: " + m_UserId+ " requestId="+request.Request.RequestId);
            }
            String ocsConferenceId = UcmaConferenceManager.GetOcsConferenceId(m_UserId, conferenceId);
            if (ocsConferenceId != null && ocsConferenceId.Length > 0)
            {
                InstantMessagingCall call = UcmaConferenceManager.GetInstantMessagingCall(m_UserId, ocsConferenceId);
                if (call != null)
                {
                    Conversation conversation = call.Conversation;
                    Transfer transfer = new Transfer(conferenceId, call, null, request);
                    transfer.Msg = msg;
                    transfer.ChatPartners = chatPartnerIds;
                    // A null or empty URI both count as not yet escalated. For example, a call
                    // made by CreateImCall to a single partner takes the join-and-escalate path
                    // the first time partners are added.
                    String conferenceUri = conversation.ConferenceSession.ConferenceUri;
                    if (conferenceUri == null || conferenceUri.Length == 0)
                    {
                        if (m_logger.IsDebugEnabled)
                        {
                            m_logger.Debug("AddParticipants: Conversation must be escalated to conference..." + "for user: " + m_UserId);
                        }
                        try
                        {
                            conversation.ConferenceSession.BeginJoin(this.EndJoinConference, transfer);
                            if (m_logger.IsDebugEnabled)
                            {
                                m_logger.Debug("AddParticipants: BeginJoin succeeded for user: " + m_UserId);
                            }
                        }
                        catch (Exception beginJoinException)
                        {
                            m_logger.Error("AddParticipants: Exception in conversation.ConferenceSession.BeginJoin: " + beginJoinException);
                            throw;
                        }
                    }
                    else
                    {
                        //Conversation must not be escalated to conference
                        try
                        {
                            ToastMessage toastMessage = null;
                            // A toast is attached only for a non-empty msg. When
                            // CallEstablishCompleted calls this method with an empty msg, the
                            // invitees get no toast.
                            if (msg != null && msg.Length > 0)
                            {
                                toastMessage = new ToastMessage(transfer.Msg);
                            }
                            conversation.BeginInviteRemoteParticipants(chatPartnerIds, toastMessage,
                            this.Conference_InviteRemoteParticipantsCompleted, transfer);
                            if (m_logger.IsDebugEnabled)
                            {
                                m_logger.Debug("AddParticipants: BeginInviteRemoteParticipants succeeded for user: " + m_UserId);
                            }
                        }
                        catch (Exception invParticEx)
                        {
                            m_logger.Error("AddParticipants: Exception in conversation.BeginInviteRemoteParticipants: " + invParticEx);
                            SendFailedResponse(transfer.Request, invParticEx);
                        }
                    }
                }
                else
                {
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("AddParticipants failed: no InstantMessagingCall object found");
                    }
                }
            }
            else
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("AddParticipants failed: no ocsConferenceId found");
                }
            }
        }

        /// <summary>
        /// First completion of the escalation path. Ending the join and starting the escalation are
        /// caught separately. A failed EndJoin answers FailedResponse and fires an
        /// AddParticipantFailedEvent for every pending partner. A failure to start the escalation
        /// answers FailedResponse only.
        /// </summary>
        private void EndJoinConference(IAsyncResult result)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("EndJoinCobference entered: " + m_UserId);
            }
            Transfer transfer = result.AsyncState as Transfer;
            Conversation conversation = transfer.InstantMessageCall.Conversation;
            try
            {
                conversation.ConferenceSession.EndJoin(result);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("EndJoinConference: EndJoin succeeded for user: " + m_UserId);
                }
                try
                {
                    // The same Transfer goes on to Conference_EscalateCompleted, which still needs
                    // its partner list and message to build the invitations.
                    conversation.BeginEscalateToConference(this.Conference_EscalateCompleted, transfer);
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("EndJoinConference: BeginEscalateToConference succeeded for user: " + m_UserId);
                    }
                }
                catch (Exception e)
                {
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("EndJoinConference failed: Exception in BeginEscalateToConference: " + e);
                    }
                    SendFailedResponse(transfer.Request, e);
                }
            }
            catch (Exception e)
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("EndJoinConference failed: Exception in EndJoin: " + e);
                }
                SendFailedResponse(transfer.Request, e);
                sendAddParticipantFailedEvent(transfer.ForeignConferenceId, transfer.ChatPartners);
            }
        }

        /// <summary>
        /// Second completion of the escalation path. After the conversation has become a
        /// conference, it starts inviting the pending partners with the optional toast. A failed
        /// escalation also fires per-partner failure events; a failure to start the invite answers
        /// FailedResponse only.
        /// </summary>
        private void Conference_EscalateCompleted(IAsyncResult result)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("Conference_EscalateCompleted entered: " + m_UserId);
            }
            Transfer transfer = result.AsyncState as Transfer;
            Conversation conversation = transfer.InstantMessageCall.Conversation;
            try
            {
                conversation.EndEscalateToConference(result);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("Conference_EscalateCompleted: EndEscalateToConference succeeded");
                }
                try
                {
                    ToastMessage toastMessage = null;
                    if (transfer.Msg != null && transfer.Msg.Length > 0)
                    {
                        toastMessage = new ToastMessage(transfer.Msg);
                    }
                    conversation.BeginInviteRemoteParticipants(transfer.ChatPartners, toastMessage,
                    this.Conference_InviteRemoteParticipantsCompleted, transfer);
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("Conference_EscalateCompleted: BeginInviteRemoteParticipants succeeded for user: " + m_UserId);
                    }
                }
                catch (Exception invParticEx)
                {
                    m_logger.Error("Conference_EscalateCompleted: Exception in conversation.BeginInviteRemoteParticipants: " + invParticEx);
                    SendFailedResponse(transfer.Request, invParticEx);
                }
            }
            catch (Exception e)
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("Conference_EscalateCompleted failed: Exception in EndEscalateToConference: " + e);
                }
                SendFailedResponse(transfer.Request, e);
                sendAddParticipantFailedEvent(transfer.ForeignConferenceId, transfer.ChatPartners);
            }
        }

        /// <summary>
        /// Last step for both invite paths. Success means the invitation operation ended; each
        /// invitee's outcome arrives separately through Conversation_InviteRemoteParticipantUpdate.
        /// On failure, every partner in the Transfer gets an AddParticipantFailedEvent.
        /// </summary>
        private void Conference_InviteRemoteParticipantsCompleted(IAsyncResult result)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("Conference_InviteRemoteParticipantsCompleted entered: " + m_UserId);
            }
            Transfer transfer = result.AsyncState as Transfer;
            Conversation conversation = transfer.InstantMessageCall.Conversation;

            try
            {
                conversation.EndInviteRemoteParticipants(result);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("Conference_InviteRemoteParticipantsCompleted succeeded");
                }
                SendSuccessResponse(transfer.Request);
            }
            catch (Exception e)
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("Conference_InviteRemoteParticipantsCompleted failed: Exception in EndInviteRemoteParticipants: " + e);
                }
                SendFailedResponse(transfer.Request, e);
                sendAddParticipantFailedEvent(transfer.ForeignConferenceId, transfer.ChatPartners);
            }
           
        }

        /// <summary>
        /// Ejects one remote participant through the conversation's conference session. The
        /// participant is found by URI among the conversation's remote participants. When no
        /// participant matches, only a debug message is logged and no response is sent. A failure
        /// to start the eject is rethrown to the caller.
        /// </summary>
        internal void RemoveParticipant(String conferenceId, String chatPartnerId, PendingRequest request)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("%%% RemoveParticipant %%% entered: " + m_UserId+ " requestId="+request.Request.RequestId);
            }
            String ocsConferenceId = UcmaConferenceManager.GetOcsConferenceId(m_UserId, conferenceId);
            if (ocsConferenceId != null && ocsConferenceId.Length > 0)
            {
                InstantMessagingCall imCall = UcmaConferenceManager.GetInstantMessagingCall(m_UserId, ocsConferenceId);
                ConferenceSession session = imCall.Conversation.ConferenceSession;
                Transfer transfer = new Transfer(conferenceId, imCall, null, request);
                //Conversation may not be escalated to conference - participant to remove is remote participant
                ConversationParticipant eject = null;
                foreach (ConversationParticipant remoteParticipant in imCall.Conversation.RemoteParticipants)
                {
                    // string.Equals with a string argument compares case by case, ordinal. So
                    // "sip:A@host" does not match "sip:a@host", and such a partner counts as not
                    // found.
                    if (remoteParticipant.Uri.Equals(chatPartnerId))
                    {
                        eject = remoteParticipant;
                        break;
                    }
                }
                if (eject != null)
                {
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("RemoveParticipant: participant found: " + eject.Uri);
                    }
                    try
                    {
                        // ConferenceSession_EjectCompleted ends the eject and answers the request
                        // through the Transfer.
                        session.BeginEject(eject, this.ConferenceSession_EjectCompleted, transfer);
                        if (m_logger.IsDebugEnabled)
                        {
                            m_logger.Debug("RemoveParticipant: BeginEject succeeded");
                        }
                    }
                    catch (Exception beginEjectEx)
                    {
                        m_logger.Error("RemoveParticipant: Exception in conversation.ConferenceSession.BeginEject: " + beginEjectEx);
                        throw;
                    }
                }
                else
                {
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("RemoveParticipant: participant not found: "+"userid=" + m_UserId + "user to remove=" + chatPartnerId);
                    }
                }
             }
            else
            {
                m_logger.Warn("RemoveParticipant: ocsConferenceId not found: " + chatPartnerId);
            }
        }

        private void ConferenceSession_EjectCompleted(IAsyncResult result)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("ConferenceSession_EjectCompleted entered: " + m_UserId);
            }
            Transfer transfer = result.AsyncState as Transfer;
            ConferenceSession session = transfer.InstantMessageCall.Conversation.ConferenceSession;
            try
            {
                session.EndEject(result);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("ConferenceSession_EjectCompleted: EndEject succeeded for  " + m_UserId);
                }
                SendSuccessResponse(transfer.Request);
            }
            catch (Exception e)
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("ConferenceSession_EjectCompleted failed: Exception in EndEject: " + e);
                }
                SendFailedResponse(transfer.Request, e);
            }
        }
        
        /// <summary>
        /// Sets Response before calling the finished callback, because the callback takes the
        /// response from the request object. A null exception marks success.
        /// </summary>
        private void SendSuccessResponse(PendingRequest request)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("SendSuccessResponse entered: *** SuccessResponse *** for "+m_UserId + " requestId="+request.Request.RequestId);
            }
            request.Response = new SuccessResponse(request.Request.RequestId, m_UserId);
            request.RequestFinishedCallback(request, null);
        }

        /// <summary>
        /// Marks the request as failed and passes the exception to the callback. The response's
        /// user id comes from request.UserAgent.UserId, not from m_UserId as in
        /// SendSuccessResponse.
        /// </summary>
        internal void SendFailedResponse(PendingRequest request, Exception ex)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("SendFailedResponse entered: *** FailedResponse *** for "+m_UserId + " requestId="+request.Request.RequestId);
            }          
            request.Response = new FailedResponse(request.Request.RequestId, request.UserAgent.UserId, ERROR_MSG_OCS_EXCEPTION);
            request.RequestFinishedCallback(request, ex);
        }

        /// <summary>
        /// Fires one AddParticipantFailedEvent for each partner, in list order. An empty list fires
        /// none.
        /// </summary>
        private void sendAddParticipantFailedEvent(String conferenceId,List<String> chatPartners)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("sendAddParticipantFailedEvent entered: " + m_UserId);
            }           
            foreach (String part in chatPartners)
            {
                AddParticipantFailedEvent addParticipantFailedEvent = new AddParticipantFailedEvent(m_UserId, conferenceId, part);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("sendAddParticipantFailedEvent: try to send *** AddParticipantFailedEvent ***");
                }
                m_eventCallback(addParticipantFailedEvent);
            }
        }

        /// <summary>
        /// Attaches the six conversation handlers for property, escalation, invite, participant,
        /// attendance and state changes. AcceptIncomingCall (two-party),
        /// ConferenceInvitation_AcceptCompleted and CreateImCall each call it once per
        /// conversation. A second call on the same conversation would add a second set of delegates
        /// and double every event.
        /// </summary>
        private void RegisterConversationHandlers(Conversation conversation)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("RegisterConversationHandlers entered: " + m_UserId);
            }
            conversation.PropertiesChanged += new EventHandler<PropertiesChangedEventArgs<ConversationProperties>>(this.Conversation_PropertiesChanged);
            conversation.EscalateToConferenceRequested += new EventHandler<EscalateToConferenceRequestedEventArgs>(this.Conversation_EscalateToConferenceRequested);
            conversation.InviteRemoteParticipantUpdate += new EventHandler<InviteParticipantUpdateEventArgs>(this.Conversation_InviteRemoteParticipantUpdate);
            conversation.ParticipantPropertiesChanged += new EventHandler<ParticipantPropertiesChangedEventArgs>(this.Conversation_ParticipantPropertiesChanged);
            conversation.RemoteParticipantAttendanceChanged += new EventHandler<ParticipantAttendanceChangedEventArgs>(this.Conversation_RemoteParticipantAttendanceChanged);
            conversation.StateChanged += new EventHandler<Microsoft.Rtc.Signaling.StateChangedEventArgs<ConversationState>>(this.Conversation_StateChanged);
        }

        /// <summary>
        /// Answers the request synchronously with counts filled in through ref parameters that
        /// start at 0. The manager call takes no user id, so the counts come from the manager as
        /// given and are not filtered by m_UserId in this method.
        /// </summary>
        internal void GetImStatistic(PendingRequest request)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("%%% GetImStatistic %%% entered: " + m_UserId+ " requestId="+request.Request.RequestId);
            }
            int activeChatsCount = 0;
            int activeParticipantsCount = 0;
            UcmaConferenceManager.GetNumOfActiveChatsAndNumOfActiveParticipants(ref activeChatsCount, ref activeParticipantsCount);
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("GetImStatistic: try to send GetImStatisticResponse...");
            }
            request.Response = new GetImStatisticResponse(request.Request.RequestId, request.UserAgent.UserId, activeChatsCount, activeParticipantsCount);
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("GetImStatistic: GetImStatisticResponse=" + request.Response.ToString());
            }
            request.RequestFinishedCallback(request, null);
        }

        /// <summary>
        /// Terminates every chat of this user. An empty or missing map completes the request at
        /// once. Otherwise the same request is passed to each TerminateImCall, and the first
        /// termination that ends completes it; the others are not answered again. The first
        /// termination that throws stops the loop, and the exception is rethrown.
        /// </summary>
        internal void CloseAllImSessions(PendingRequest request)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.Debug("%%% CloseAllImSessions %%% entered: " + m_UserId+ " requestId="+request.Request.RequestId);
            }
            // The map holds this user's conferences, keyed by string, with each Conference giving
            // the foreign id that is passed to TerminateImCall.
            SynchronizedDictionary<string, Conference> conferenceMap = UcmaConferenceManager.GetConferenceMap(m_UserId);
            if (conferenceMap != null)
            {
                if (conferenceMap.Count == 0)
                {
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.Debug("CloseAllImSessions: no conferenceMap available(empty) - nothing to do");
                    }
                    SendSuccessResponse(request);
                }
                else
                {
                    // The original callback is kept so that the wrapper below can forward to it.
                    // After this point, every completion sees only the wrapper on the request.
                    PendingRequestResponse requestFinished = request.RequestFinishedCallback;
                    int completed = 0;
                    request.RequestFinishedCallback = delegate (PendingRequest finishedRequest, Exception ex)
                    {
                        // Interlocked.Exchange sets completed to 1 and returns the old value. The
                        // first answer sees 0 and is forwarded; every later answer sees 1 and is
                        // dropped. This holds even when completions run at the same time on
                        // different threads.
                        if (System.Threading.Interlocked.Exchange(ref completed, 1) == 0)
                            requestFinished(finishedRequest, ex);
                    };
                    // Termination only starts here. Entries leave the map later, in
                    // Conversation_StateChanged, which may run while this loop does, so the loop
                    // walks a copy of the map's values.
                    foreach (Conference conf in conferenceMap.GetValues())
                    {
                        if (m_logger.IsDebugEnabled)
                        {
                            m_logger.Debug("CloseAllImSessions: try to terminate session for conferenceId=" + conf.ForeignConferenceId);
                        }
                        try
                        {
                            // Every TerminateImCall gets the same request object, so each
                            // termination completion calls the wrapped callback that was set
                            // above.
                            TerminateImCall(conf.ForeignConferenceId, request);
                        }
                        catch (Exception e)
                        {
                            if (m_logger.IsDebugEnabled)
                            {
                                m_logger.Debug("CloseAllImSessions: Exception in TerminateImCall" + e.ToString());
                            }
                            throw;
                        }
                    }
                }
            }
            else
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("CloseAllImSessions: no conferenceMap available(null) - nothing to do");
                }
                SendSuccessResponse(request);
            }
        }
    }
}
