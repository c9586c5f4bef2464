/*
 * Publishes a user's note, location and timezone as custom presence categories, separate from the
 * availability state. execute escapes each non-null value, wraps it in its XML snippet and starts
 * an asynchronous publish on the user endpoint's local owner presence, with the pending request as
 * the async state. PublishPresenceCompleted later ends that publish and then either sets a
 * SuccessResponse and calls the request's finished callback, or sends a failure response. The note
 * template is shared with SetUserStatusRequest.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Linq;
using System.Text;

using log4net;

using com.siemens.symphonia.ucma;
using com.siemens.symphonia.ucc.connector;
using Microsoft.Rtc.Collaboration.Presence;

namespace com.siemens.symphonia.ucc.presence
{
    /// <summary>
    /// A request to set and publish the note, location and timezone of a user independend
    /// from the current presence status.
    /// </summary>
    public class SetUserInfoRequest : UccRequest
    {
        #region instance attributes
        /// <summary>
        /// A null field means that item is left out of the publication. An empty string is still
        /// published.
        /// </summary>
        private String note;
        private String location;
        private String timezone;

        #endregion

        public SetUserInfoRequest() : base()
        { }

        public virtual String Location
        {
            get { return location; }
            set { location = value; }
        }


        
        public virtual String Note
        {
            get { return note; }
            set { note = value; }
        }



        public virtual String Timezone
        {
            get { return timezone; }
            set { timezone = value; }
        }



        #region instance methods

        public SetUserInfoRequest(String userId, String note, String location, String timezone) : base(userId)
        {
            this.location = location;
            this.note = note;
            this.timezone = timezone;
        }



        public override String ToString()
        {
            StringBuilder ret = new StringBuilder();

            ret.Append(base.ToString()).Append(", note=").Append(note).Append(", location=").Append(location).Append(", timezone=").Append(timezone);

            return ret.ToString();
        }

        #endregion



        #region UccRequest members

        /// <summary>
        /// Publishes each of note, location and timezone that is set; the answer follows when the
        /// publication completes.
        /// </summary>
        public override void execute(PendingRequest request)
        {
            List<PresenceCategory> categories = new List<PresenceCategory>();
            // SecurityElement.Escape turns characters such as < and & into XML entities, so a note
            // like "a<b" ends up as a&lt;b inside the body element.
            if (note != null)
                categories.Add(new CustomPresenceCategory("note", String.Format(SetUserStatusRequest.NOTE_XML, SecurityElement.Escape(note))));
            if (location != null)
                categories.Add(new CustomPresenceCategory("location", String.Format(LOCATION_XML, SecurityElement.Escape(location))));
            if (timezone != null)
                categories.Add(new CustomPresenceCategory("timezone", String.Format(TIMEZONE_XML, SecurityElement.Escape(timezone))));
            // With all three values null there is nothing to publish, so the request fails at once
            // with the no-valid-value message and no exception.
            if (categories.Count == 0)
            {
                PresenceUtils.sendFailedResponse(request, PresenceUtils.ERROR_MSG_NO_VALID_VALUE, null);
                return;
            }
            try
            {
                // Only starting the publish can fail here; errors from the publish itself come
                // back later in EndPublishPresence.
                request.UserAgent.UserEndpoint.LocalOwnerPresence.BeginPublishPresence(categories, new AsyncCallback(PublishPresenceCompleted), request);
            }
            catch (Exception ex)
            {
                m_logger.Error("execute: BeginPublishPresence failed", ex);
                PresenceUtils.sendFailedResponse(request, PresenceUtils.ERROR_MSG_OCS_EXCEPTION, ex);
            }
        }

        private void PublishPresenceCompleted(IAsyncResult result)
        {
            // The pending request comes back through the async state that was given to
            // BeginPublishPresence.
            PendingRequest request = result.AsyncState as PendingRequest;
            try
            {
                request.UserAgent.UserEndpoint.LocalOwnerPresence.EndPublishPresence(result);
            }
            catch (Exception ex)
            {
                m_logger.Error("PublishPresenceCompleted: EndPublishPresence failed", ex);
                PresenceUtils.sendFailedResponse(request, PresenceUtils.ERROR_MSG_OCS_EXCEPTION, ex);
                return;
            }
            // Reached only when EndPublishPresence did not throw. The success response reuses the
            // original request id.
            request.Response = new SuccessResponse(request.Request.RequestId, request.UserAgent.UserId);
            request.RequestFinishedCallback(request, null);
        }

        private const String LOCATION_XML = "<location>{0}</location>";
        private const String TIMEZONE_XML = "<timezone>{0}</timezone>";
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(SetUserInfoRequest).FullName);

        #endregion
    }
}
