/*
 * Publishes a user's presence status through the user endpoint's local owner presence. execute
 * maps the requested status and media value to numeric codes with PresenceUtils, then chooses one
 * of two publications. If the media code is BUSY or AVAILABLE, it publishes a phone state alone.
 * Otherwise it publishes the manual state plus a machine state, and the note, each only when
 * usable. Both publications go out through BeginPublishPresence with the pending request as the
 * async state, and PublishPresenceCompleted ends the publish and answers with a SuccessResponse or
 * a failure response. DeletePresenceCompleted is the matching completion for a presence delete.
 */
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Collaboration;
using System;
using System.Linq;
using System.Text;
using log4net;

using com.siemens.symphonia.ucc.enums;
using com.siemens.symphonia.ucc.dto;
using com.siemens.symphonia.ucc.connector;
using com.siemens.symphonia.ucma;

namespace com.siemens.symphonia.ucc.presence {
	/// <summary>
	/// A request to set the presence status of a user.
	/// </summary>
	public class SetUserStatusRequest : UccRequest {

		#region constants
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(SetUserStatusRequest).FullName);

        // XML containing the user state
        private const String STATE_XML_FORMAT = "<state xmlns=\"http://schemas.microsoft.com/2006/09/sip/state\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" manual=\"true\" xsi:type=\"userState\"><availability>{0}</availability></state>";
        /// <summary>
        /// The same state element as the manual template, but marked manual="false" and typed
        /// machineState. execute fills it with the OFFLINE code.
        /// </summary>
        private const String MACHINE_STATE_XML_FORMAT = "<state xmlns=\"http://schemas.microsoft.com/2006/09/sip/state\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" manual=\"false\" xsi:type=\"machineState\"><availability>{0}</availability></state>";
        /// <summary>
        /// Internal so that SetUserInfoRequest can reuse it. {0} must already be XML-escaped,
        /// because it is placed inside the body element as is.
        /// </summary>
        internal const String NOTE_XML = "<note xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://schemas.microsoft.com/2006/09/sip/note\"><body type=\"personal\" uri=\"\">{0}</body></note>";

        // XML containing the phone state
        private const String PHONE_STATE_XML_FORMAT = "<state xmlns=\"http://schemas.microsoft.com/2006/09/sip/state\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" manual=\"false\" xsi:type=\"phoneState\"><availability>{0}</availability><activity xmlns=\"http://schemas.microsoft.com/2006/09/sip/state\" token=\"on-the-phone\" minAvailability=\"6500\" maxAvailability=\"8999\"></activity></state>";

        // XML containing the phone state without on the phone token
        private const String PHONE_STATE_XML_FORMAT_NO_TOKEN = "<state xmlns=\"http://schemas.microsoft.com/2006/09/sip/state\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" manual=\"false\" xsi:type=\"phoneState\"><availability>{0}</availability><activity xmlns=\"http://schemas.microsoft.com/2006/09/sip/state\" minAvailability=\"6500\" maxAvailability=\"8999\"></activity></state>";
		# endregion

        #region instance attributes

        /// <summary>
        /// Log prefix built from the user id; only the two-argument constructor sets it.
        /// </summary>
        private String m_logId;
        /// <summary>
        /// Holds the presence status, the media status and the note that execute reads.
        /// </summary>
        private UserPresenceStatus status;

        #endregion



        public SetUserStatusRequest() : base()
        { }

        public virtual UserPresenceStatus Status
        {
            get { return status; }
            set { status = value; }
        }
		#region instance methods


        public SetUserStatusRequest(String userId, UserPresenceStatus status)
            : base(userId)
        {
            this.status = status;
            m_logId = "userId=" + userId;
        }

        public override String ToString()
        {
            StringBuilder ret = new StringBuilder();

            ret.Append(base.ToString()).Append("status=").Append(status);

            return ret.ToString();
        }

        #endregion



        #region UccRequest members

        /// <see cref="UccRequest"/>
        public override void execute(com.siemens.symphonia.ucma.PendingRequest request)
        {
            if (m_logger.IsDebugEnabled)
                m_logger.Debug(" %%% SetUserStatusRequest %%%  received: " + request.Request.ToString());

            int stateValue = 0;
            int mediaValue = 0;

            PresenceStatus uccStatus = status.Status;
            MediaStatus uccMediaStatus = status.Media;
            String note = status.Note;

            // These three flags decide what is published. The note counts when it is non-null, the
            // state counts when its mapping is not -1, and the phone state counts only for the two
            // media codes checked below.
            bool noteSet = true;
            bool stateSet = true;
            bool phoneStateSet = false;

            if (note == null)
                noteSet = false;

            // A result of -1 is treated as no usable status, which clears stateSet.
            stateValue = PresenceUtils.UccStatusToOCSStatus(uccStatus);

            if (stateValue == -1)
                stateSet = false;

            mediaValue = PresenceUtils.UccMediaStatusToOCSMediaStatus(uccMediaStatus);

            // Only media values BUSY and AVAILABLE trigger a phone-state publication; any other
            // value is ignored.
            if (mediaValue == OcsUserPresenceStatus.BUSY || mediaValue == OcsUserPresenceStatus.AVAILABLE)
                phoneStateSet = true;

            // Error: none of the parameters was acceptable
            if (!stateSet && !noteSet && !phoneStateSet)
            {
                // Reached, for example, when the status maps to -1, the note is null and the media
                // code is neither BUSY nor AVAILABLE.
                m_logger.Warn("execute: " + m_logId + " no valid status or note");
                PresenceUtils.sendFailedResponse(request, PresenceUtils.ERROR_MSG_NO_VALID_VALUE, null);
                return;
            }

            // Only the categories whose flag is set are built. catCount tracks how many there are,
            // so that the array below can be sized exactly.
            CustomPresenceCategory availability = null;
            CustomPresenceCategory badge = null;
            CustomPresenceCategory noteObj = null;
            CustomPresenceCategory phoneStatus = null;
            int catCount = 0;

            // When this branch runs, the state and the note are not published at all, even if they
            // are valid.
            if (phoneStateSet)
            {
                // publish phone presence only
                String xmlCat;
                // AVAILABLE uses the template without the on-the-phone token; BUSY uses the
                // template with it.
                if (mediaValue == OcsUserPresenceStatus.AVAILABLE)
                    xmlCat = PHONE_STATE_XML_FORMAT_NO_TOKEN;
                else
                    xmlCat = PHONE_STATE_XML_FORMAT;
                // mediaValue becomes the availability number of the phone state.
                String xml = String.Format(xmlCat , mediaValue);
                phoneStatus = new CustomPresenceCategory("state", xml);
                catCount++;

                m_logger.Info("execute: " + m_logId + " media status: " + mediaValue);

                // The phone category is wrapped with fixed metadata arguments, unlike the plain
                // categories published in the other branch.
                PresenceCategoryWithMetaData[] phoneCategories = { new PresenceCategoryWithMetaData(2165379345L, 2, phoneStatus) };

                try
                {
                  
                    // Errors thrown while starting the publish are caught below; later errors
                    // reach PublishPresenceCompleted.
                    request.UserAgent.UserEndpoint.LocalOwnerPresence.BeginPublishPresence(phoneCategories, new
                   AsyncCallback(PublishPresenceCompleted), request);
                    if (m_logger.IsDebugEnabled)
                        m_logger.Debug("execute: " + "BeginPublishPresence (media) succeeded");

                }
                catch (Exception ex)
                {
                    m_logger.Error("execute: " + "BeginPublishPresence (media) failed:" + m_logId, ex);
                    PresenceUtils.sendFailedResponse(request, PresenceUtils.ERROR_MSG_OCS_EXCEPTION, ex);
                }
            }
            else
            {
                // A valid status publishes two categories: the manual state and a machine state of
                // OFFLINE.
                if (stateSet)
                {
                    // create category for the status
                    String xml = String.Format(STATE_XML_FORMAT, stateValue);
                    availability = new CustomPresenceCategory("state", xml);
                    catCount++;

                    // create activity (availability) for local user (badge)
                    xml = String.Format(MACHINE_STATE_XML_FORMAT, OcsUserPresenceStatus.OFFLINE);
                    badge = new CustomPresenceCategory("state", xml);
                    catCount++;
                    m_logger.Info("execute: " + m_logId + " status: " + stateValue);
                }

                if (noteSet)
                {
                    // create category for the note
                    String xml = String.Format(NOTE_XML, System.Security.SecurityElement.Escape(note));

                    noteObj = new CustomPresenceCategory("note", xml);
                    catCount++;
                    m_logger.Info("execute: " + m_logId + " note: " + note);
                }

                // Example: a valid status with a note gives catCount 3 in the order state, machine
                // state, note. A note alone gives catCount 1, with the note at index 0.
                PresenceCategory[] categories = new PresenceCategory[catCount];
                if (stateSet)
                {
                    // Indexes 0 and 1 are fixed for the two state categories, so the note moves to
                    // index 2 only when those two are present.
                    categories.SetValue(availability, 0);
                    categories.SetValue(badge, 1);

                    if (noteSet)
                        categories.SetValue(noteObj, 2);
                }
                else if (noteSet)
                {
                    categories.SetValue(noteObj, 0);
                }

                if (categories.Length > 0)
                {
                    try
                    {
                        // The whole array goes out in a single publish with one completion
                        // callback.
                        request.UserAgent.UserEndpoint.LocalOwnerPresence.BeginPublishPresence(categories, new
                      AsyncCallback(PublishPresenceCompleted), request);
                        if (m_logger.IsDebugEnabled)
                            m_logger.Debug("execute: " + "BeginPublishPresence succeeded");

                    }
                    catch (Exception ex)
                    {
                        m_logger.Error("execute: " + "BeginPublishPresence failed:" + m_logId, ex);
                        PresenceUtils.sendFailedResponse(request, PresenceUtils.ERROR_MSG_OCS_EXCEPTION, ex);
                    }
                }
            }
        }

        // Callback when the presence is published
        public void PublishPresenceCompleted(IAsyncResult result)
        {
            if (m_logger.IsDebugEnabled)
                m_logger.Debug("PublishPresenceCompleted entered");

            // The pending request is recovered from the async state. The request id and the user
            // agent are read up front for the log and for the success response.
            com.siemens.symphonia.ucma.PendingRequest request = result.AsyncState as com.siemens.symphonia.ucma.PendingRequest;
            String requestId = request.Request.RequestId;
            UcmaUserAgent userAgent = request.UserAgent;

            try
            {
                // An error of the publish surfaces here as an exception and turns into a failure
                // response with the OCS exception message.
                userAgent.UserEndpoint.LocalOwnerPresence.EndPublishPresence(result);

                if (m_logger.IsDebugEnabled)
                    m_logger.Debug("PublishPresenceCompleted: EndPublishPresence successfully: " + m_logId + " requestId=" + requestId);

            }
            catch (Exception ex)
            {
                m_logger.Error("EndPublishPresence failed: " + m_logId, ex);
                PresenceUtils.sendFailedResponse(request, PresenceUtils.ERROR_MSG_OCS_EXCEPTION, ex);
                return;
            }
            if (m_logger.IsDebugEnabled)
                m_logger.Debug("PublishPresenceCompleted: try to send SuccessResponse...");

            // Success is reported only after EndPublishPresence has returned without throwing.
            request.Response = new SuccessResponse(requestId, userAgent.UserId);
            request.RequestFinishedCallback.Invoke(request, null);
        }




        // Callback when the presence is deleted
        public void DeletePresenceCompleted(IAsyncResult result)
        {
            if (m_logger.IsDebugEnabled)
                m_logger.Debug("DeletePresenceCompleted entered");

            // Recovers the pending request the same way as PublishPresenceCompleted, but for a
            // presence delete.
            com.siemens.symphonia.ucma.PendingRequest request = result.AsyncState as com.siemens.symphonia.ucma.PendingRequest;
            String requestId = request.Request.RequestId;
            UcmaUserAgent userAgent = request.UserAgent;

            try
            {
                userAgent.UserEndpoint.LocalOwnerPresence.EndDeletePresence(result);

                if (m_logger.IsDebugEnabled)
                    m_logger.Debug("DeletePresenceCompleted: EndDeletePresence successfully: " + m_logId + " requestId=" + requestId);
            }
            catch (Exception ex)
            {
                m_logger.Error("EndDeletePresence failed: " + m_logId, ex);
                return;
            }

            if (m_logger.IsDebugEnabled)
                m_logger.Debug("DeletePresenceCompleted: try to send SuccessResponse...");

            // After a successful delete, the request is answered with a SuccessResponse, just as
            // after a publish.
            request.Response = new SuccessResponse(requestId, userAgent.UserId);
            request.RequestFinishedCallback.Invoke(request, null);
        }

        #endregion
    }




}
