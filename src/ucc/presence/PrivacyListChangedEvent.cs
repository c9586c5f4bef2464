using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using com.siemens.symphonia.ucc.dto;

namespace com.siemens.symphonia.ucc.presence
{
    /// <summary>
    /// An event sent as a response to a GetPrivacyListRequest or as a response to a privacy list
    /// change (incremental changes received from RTC platform after retrieving the base list, or using BDL)
    /// </summary>
    public class PrivacyListChangedEvent : UccEvent
    {
        // privacy list
        private List<PresenceSubscription> privacyList;



        public PrivacyListChangedEvent()
            : base()
        { }


        public PrivacyListChangedEvent(String userId, List<PresenceSubscription> privacyList)
            : base(userId)
        {
            this.privacyList = privacyList;
        }




        public List<PresenceSubscription> PrivacyList
        {
            get { return privacyList; }
            set { privacyList = value; }
        }



        public override String ToString()
        {
            StringBuilder ret = new StringBuilder();

            ret.Append(base.ToString()).Append(", privacyList=");
            // Entries are concatenated with no separator.
            if (privacyList != null)
            {
                foreach (var privacySubscription in privacyList)
                {
                    ret.Append(privacySubscription.ToString());
                }
            }

            return ret.ToString();
        }
    }
}
