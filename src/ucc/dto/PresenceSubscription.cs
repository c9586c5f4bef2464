/*
 * Holds one presence subscription entry as four public auto-properties, which XmlSerializer can
 * read and write, and renders it for logs.
 */
using System;
using System.Text;

using com.siemens.symphonia.ucc.enums;

namespace com.siemens.symphonia.ucc.dto
{
    /// <summary>
    /// One watcher relation: the presentity, its permission and preference, and how it changed.
    /// </summary>
    public class PresenceSubscription
    {
        public String Presentity { get; set; }
        public Permission Permission { get; set; }
        public Permission Preference { get; set; }
        public Modification Modification { get; set; }

        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();
            // The brackets keep entries apart when several are appended in a row; null values
            // print as nothing after their names.
            sb.Append("[presentity=").Append(Presentity).Append(", permission=").Append(Permission)
                .Append(", preference=").Append(Preference).Append(", modification=").Append(Modification).Append("]");
            return sb.ToString();
        }
    }
}
