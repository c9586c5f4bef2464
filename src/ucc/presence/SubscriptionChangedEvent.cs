/*
 * Carries a user id and a list of presence subscription changes, as a plain holder with one list
 * property. The list is kept by reference, whether it comes from the constructor or the setter.
 * ToString appends it after the base text.
 */
using com.siemens.symphonia.ucc.dto;

namespace com.siemens.symphonia.ucc.presence
{
    ///<summary>
    /// UccEvent containing subscription data (WatcherList).
    /// This is sent from UCMA to UCC after receiving a initial presence subscription.
    /// </summary>
    public class SubscriptionChangedEvent : UccEvent
    {
        private System.Collections.Generic.List<PresenceSubscription> subscriptionChangeList;

        /// <summary>
        /// default constructor
        /// </summary>
        public SubscriptionChangedEvent()
            : base()
        {
            // default
        }

        public SubscriptionChangedEvent(string userId, System.Collections.Generic.List<PresenceSubscription> subscriptionChangeList)
            : base(userId)
        {
            // The caller's list is stored as given, so later changes to it show up in the event.
            this.subscriptionChangeList = subscriptionChangeList;
        }
       
        public System.Collections.Generic.List<PresenceSubscription> SubscriptionChangeList
        {
            get
            {
                return subscriptionChangeList;
            }

            set
            {
                subscriptionChangeList = value;
            }
        }

        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Each subscription is written with its own ToString and separated by commas. A null
            // or empty list prints nothing after the equals sign.
            sb.Append(base.ToString())
             .Append(", subscriptionChangeList=").Append(subscriptionChangeList == null ? null : string.Join(",", subscriptionChangeList));

            return sb.ToString();
        }
    }
}
