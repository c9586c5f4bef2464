using System.Collections.Generic;

using com.siemens.symphonia.ucc.enums;

namespace com.siemens.symphonia.ucc
{
    ///<summary>Describes the capabilities of a connector. The MetaConnector uses this
    ///         information to determine whether other services can be used with a given 
    ///         connector. If <c>SupportsPresence</c> returns true for a connector, users will be
    ///         able to publish their presence information. If <c>SupportsIM</c> returns true,
    ///         users can send and receive instant messages.
    ///</summary>
    public class Capabilities 
    {
        #region instance attributes

        private bool supportsPresence;
        private bool supportsIM;
        private bool supportsContacts;        
        /// <summary>
        /// Per-feature detail lists; each may be null if never assigned, as nothing here
        /// initialises them.
        /// </summary>
        private List<CapabilitiesPresence> featuresPresence;
        private List<CapabilitiesIM> featuresIM;
        private List<CapabilitiesBuddy> featuresContact;
        #endregion

        #region instance properties

        ///<summary>Determines the user's ability to publish presence information.</summary>
        ///<value> <c>true</c> if the user is able to publish his presence information;
        ///        <c>false</c> otherwise.
        ///</value>
        public bool SupportsPresence
        {
            get { return supportsPresence; }
            set { supportsPresence = value; }
        }



        ///<summary>Determines the user's ability to send and receive instant messages.</summary>
        ///<value> <c>true</c> if the user is able to send and receive instant messages;
        ///        <c>false</c> otherwise.
        ///</value>
        public bool SupportsIM
        {
            get { return supportsIM; }
            set { supportsIM = value; }
        }



        ///<summary>Determines the user's ability to query for presence, billing and
        ///         buddy information of other users. Right now, this parameter can
        ///         only be <c>true</c> if the connector is an OCS Connector as well.
        ///</summary>
        ///<value> <c>true</c> if the user is based on an OCS and is able to use the
        ///        features listed above;
        ///        <c>false</c> otherwise.
        ///</value>
        public bool SupportsContacts
        {
            get { return supportsContacts; }
            set { supportsContacts = value; }
        }



        /// <summary>
        /// Presence feature flags; only meaningful when SupportsPresence is true.
        /// </summary>
        public List<CapabilitiesPresence> FeaturesPresence
        {
            get { return featuresPresence; }
            set { featuresPresence = value; }
        }



        /// <summary>
        /// IM feature flags; only meaningful when SupportsIM is true.
        /// </summary>
        public List<CapabilitiesIM> FeaturesIM
        {
            get { return featuresIM; }
            set { featuresIM = value; }
        }



        /// <summary>
        /// Contact feature flags; only meaningful when SupportsContacts is true.
        /// </summary>
        public List<CapabilitiesBuddy> FeaturesContact
        {
            get { return featuresContact; }
            set { featuresContact = value; }
        }
        #endregion

    }
}
