using System;
using System.Linq;
using System.Text;

using log4net;

using com.siemens.symphonia.ucma;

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
        /// Note, location and timezone are published independently of the presence status.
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

        /// <summary>
        /// Parameter order differs from field order: note comes before location.
        /// </summary>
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

        /// <see cref="UccRequest"/>
        public override void execute(PendingRequest request)
        {
        }

        #endregion
    }
}
