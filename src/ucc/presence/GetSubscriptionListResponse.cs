/*
 * Response carrying a list of presentity strings for a user. The list can be read and written
 * through PresentitiesList, and ToString joins it into the response's text form.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Text;


namespace com.siemens.symphonia.ucc.presence
{
    public class GetSubscriptionListResponse : UccResponse
    {
        private List<string> presentitiesList;

        public GetSubscriptionListResponse() { } // default constructor

        public GetSubscriptionListResponse(String requestId, String userId, List<string> presentitiesList)
            : base(requestId, userId)
        {
            this.presentitiesList = presentitiesList;
        }

        public List<string> PresentitiesList
        {
            get { return presentitiesList; }
            set { presentitiesList = value; }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // A null list leaves nothing after "presentitiesList=", since appending a null string
            // adds nothing; ["a","b"] gives "presentitiesList=a,b".
            sb.Append(base.ToString()).Append(", presentitiesList=").Append(presentitiesList == null ? null : String.Join(",", presentitiesList));
            return sb.ToString();
        }
    }
}
