/*
 * Holds one user's presence as public auto-properties that XmlSerializer can read and write, and
 * renders them for logs.
 */
using System;
using System.Text;

using com.siemens.symphonia.ucc.enums;

namespace com.siemens.symphonia.ucc.dto
{
    /// <summary>
    /// Presence of one user: status, media state, note, location and timezone.
    /// </summary>
    public class UserPresenceStatus
    {
        public String UserId { get; set; }
        public PresenceStatus Status { get; set; }
        public MediaStatus Media { get; set; }
        public String Note { get; set; }
        public String Location { get; set; }
        public String Timezone { get; set; }

        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Unlike PresenceSubscription, the text has no brackets, so callers that print several
            // statuses must separate them themselves; null strings print as nothing after their
            // names.
            sb.Append("userId=").Append(UserId).Append(", status=").Append(Status).Append(", media=").Append(Media)
                .Append(", note=").Append(Note).Append(", location=").Append(Location).Append(", timezone=").Append(Timezone);
            return sb.ToString();
        }
    }
}
