/*
 * Answers a user info request with three optional strings, a note, a location and a timezone,
 * added to the request and user ids of the base response.
 */
using System;
using System.Linq;
using System.Text;

namespace com.siemens.symphonia.ucc.presence
{
    /// <summary>
    /// The return value of {@link GetUserInfoRequest}, containing the note, location and timezone of the specified user.
    /// </summary>
    public class GetUserInfoResponse : UccResponse
    {
        #region instance attributes
        /// <summary>
        /// Each of the three may be null; ToString then writes nothing after that field's label.
        /// </summary>
        private String note;
        private String location;
        private String timezone;
        #endregion

        public GetUserInfoResponse() : base()
        { }

        public virtual String Location
        {
            get { return location; }
            set { location = value; }
        }



        public virtual String Note
        {
            get { return this.note; }
            set { this.note = value; }
        }


        public virtual String Timezone
        {
            get { return timezone; }
            set { timezone = value; }
        }



        /// <summary>
        /// The arguments come in the order note, location, timezone, which differs from the order
        /// of the properties above.
        /// </summary>
        public GetUserInfoResponse(String requestId, String userId, String note, String location, String timezone) : base(requestId, userId)
        {
            this.note = note;
            this.location = location;
            this.timezone = timezone;
        }



        public override String ToString()
        {
            StringBuilder ret = new StringBuilder();

            // Example: note "away", location null and timezone "UTC" give ", note=away, location=,
            // timezone=UTC" after the base text.
            ret.Append(base.ToString()).Append(", note=").Append(note).Append(", location=").Append(location).Append(", timezone=").Append(timezone);

            return ret.ToString();
        }
    }
}
