using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using log4net;

namespace com.siemens.symphonia.ucc.presence
{
    /// <summary>
    /// Status query request carrying a list of presentities.
    /// </summary>
    public class GetUserStatusRequest : UccRequest
    {
        private List<String> presentities;

        /// <summary>
        /// default constructor
        /// </summary>
        public GetUserStatusRequest()
            : base()
        {
            // default
        }

        public GetUserStatusRequest(String userId, List<String> presentities)
            : base(userId)
        {
            this.presentities = presentities;
        }

        public List<string> Presentities
        {
            get
            {
                return presentities;
            }

            set
            {
                presentities = value;
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Throws when presentities is null, e.g. after the parameterless constructor.
            // List.ToString prints the type name, not the elements.
            sb.Append(base.ToString())
             .Append(", presentities=").Append(presentities.ToString());

            return sb.ToString();
        }

        /// <summary>
        /// Execute request
        /// </summary>
        /// <param name="request"></param>
        public override void execute(ucma.PendingRequest request)
        {
        }
    }
}
