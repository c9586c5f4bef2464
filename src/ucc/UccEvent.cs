/*
 * Defines the base event that records which user it concerns and can travel through XML
 * serialization. The user id is held in a protected field, exposed as a public read-write
 * property, and printed by ToString after the runtime type's name. UccResponse and the other
 * subclasses read the field directly and extend ToString by appending to the base text.
 */
using System;
using System.Text;
using System.Xml.Serialization;

using com.siemens.symphonia.ucc.buddy;
using com.siemens.symphonia.ucc.connector;
using com.siemens.symphonia.ucc.im;
using com.siemens.symphonia.ucc.presence;
using com.siemens.symphonia.ucma;

namespace com.siemens.symphonia.ucc
{
    /// <summary>
    /// Base of everything sent to the client through the event queue, responses included; lists
    /// its subclasses so the SOAP interface can carry them by this base type.
    /// </summary>
    [XmlInclude(typeof(UccResponse))]
    [XmlInclude(typeof(AddParticipantFailedEvent)), XmlInclude(typeof(ComposingStatusEvent)), XmlInclude(typeof(ImErrorEvent))]
    [XmlInclude(typeof(ImStatusEvent)), XmlInclude(typeof(IncomingImSessionEvent)), XmlInclude(typeof(ParticipantAddedEvent))]
    [XmlInclude(typeof(ParticipantRemovedEvent)), XmlInclude(typeof(ParticipantRoleChangedEvent)), XmlInclude(typeof(ReceivedMsgEvent))]
    [XmlInclude(typeof(BuddiesAddedEvent)), XmlInclude(typeof(BuddiesRemovedEvent)), XmlInclude(typeof(BuddiesUpdatedEvent))]
    [XmlInclude(typeof(PrivacyListChangedEvent)), XmlInclude(typeof(SubscriptionChangedEvent))]
    [XmlInclude(typeof(UserStatusChangedEvent)), XmlInclude(typeof(UserStatusEvent)), XmlInclude(typeof(UcmaProxyStatusEvent))]
    public class UccEvent
    {
        protected String userId;

        /// <summary>
        /// Public and empty because XmlSerializer needs a parameterless constructor to build
        /// instances while reading; userId stays null until it is set.
        /// </summary>
        public UccEvent()
        {
        }

        public UccEvent(String userId)
        {
            this.userId = userId;
        }

        public virtual String UserId
        {
            get { return userId; }
            set { userId = value; }
        }

        public override String ToString()
        {
            // GetType gives the runtime class, so a subclass prints its own name, e.g.
            // "ReceivedMsgEvent: userId=u1"; a null userId appends nothing after the "=".
            return new StringBuilder(GetType().Name).Append(": userId=").Append(userId).ToString();
        }
    }
}
