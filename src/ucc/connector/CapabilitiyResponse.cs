/*
 * Carries a user's capabilities in a response whose request and user ids go to the base
 * UccResponse, and adds those capabilities to the base text form when the response is printed.
 */
using System;
using System.Linq;
using System.Text;

namespace com.siemens.symphonia.ucc.connector
{
    public class CapabilitiyResponse : UccResponse
    {

        /// <summary>
        /// Stays null until set through the Capabilities property, since neither constructor
        /// assigns it.
        /// </summary>
        private Capabilities capabilities;


        /// <summary>
        /// Constructor
        /// </summary>
        public CapabilitiyResponse()
        {

        }

        /// <summary>
        /// Getter & Setter for the capabilities of the user.
        /// </summary>
        public virtual Capabilities Capabilities
        {
            get
            {
                return this.capabilities;
            }
            set
            {
                this.capabilities = value;
            }
        }

        /// <summary>
        /// Initialization of the Response
        /// </summary>
        public CapabilitiyResponse(string requestId, string userId)
            : base(requestId, userId)
        {

        }

        /// <summary>
        /// Writes the base text, then ", capabilities=" and the value's own string; a null value
        /// leaves only the label.
        /// </summary>
        public override String ToString()
        {
            StringBuilder s = new StringBuilder();
            s.Append(base.ToString()).Append(", capabilities=").Append(this.capabilities);
            return s.ToString();

        }
    }
}
