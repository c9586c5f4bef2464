/*
 * Models a buddy as an id plus a map from BuddyAttr to a string value. The map is exposed twice:
 * Properties serves code, and PropertiesXml converts the map to and from an array of BuddyProperty
 * pairs. This lets XML serialization carry the map, which XmlSerializer cannot write directly as a
 * Dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

using System.Text;

using com.siemens.symphonia.ucc.enums;

namespace com.siemens.symphonia.ucc.dto
{
    /// <summary>
    /// One key and value pair of a buddy's property map, used as the array element of
    /// PropertiesXml.
    /// </summary>
    public class BuddyProperty
    {
        public BuddyAttr Attr;

        public string Value;
    }


    public class Buddy
    {
        #region instance attributes
        private String buddyId;
        /// <summary>
        /// Null until it is set through Properties or PropertiesXml.
        /// </summary>
        private Dictionary<BuddyAttr, string> properties;

        #endregion

        public Buddy()
        {
        }

        public virtual String BuddyId
        {
            set
            {
                this.buddyId = value;
            }
            get
            {
                return buddyId;
            }
        }

        
        [XmlElement(ElementName="Properties")]
        public BuddyProperty[] PropertiesXml
        {
            get
            {
                // The array follows the dictionary's enumeration order, which is not guaranteed to
                // match insertion order.
                BuddyProperty[] propertiesXml = new BuddyProperty[properties.Count];
                int i = 0;
                foreach (BuddyAttr key in properties.Keys)
                {
                    propertiesXml[i] = new BuddyProperty();
                    propertiesXml[i].Attr = key;
                    propertiesXml[i].Value = properties[key];
                    i++;
                }
                return propertiesXml;
            }

            // Rebuilds the dictionary from the array; a repeated Attr makes Add throw, and a null
            // array, as the serializer gives for a buddy sent without properties, gives none.
            set
            {
                value = value ?? new BuddyProperty[0];
                this.properties = new Dictionary<BuddyAttr, string>(value.Length);
                foreach (var item in value)
                {
                    this.properties.Add(item.Attr, item.Value);
                }
            }
        }

        /// <summary>
        /// Excluded from XML so that the map is written only once, through PropertiesXml.
        /// </summary>
        [XmlIgnore]
        public Dictionary<BuddyAttr, String> Properties
        {
            set
            {
                this.properties = value;
            }
            get
            {
                return properties;
            }
        }
        #region instance methods

        public override String ToString()
        {
            StringBuilder ret = new StringBuilder();

            ret.Append("buddyId=").Append(buddyId).Append(", properties=");
            if (properties == null)
            {
                ret.Append("null");
            }
            else
            {
                Dictionary<BuddyAttr, String>.KeyCollection keys = properties.Keys;
                String attrValue;
                foreach (BuddyAttr attr in keys)
                {
                    attrValue = null;
                    properties.TryGetValue(attr, out attrValue);
                    // Null and empty values are skipped. For example, a map with two attributes,
                    // one holding an empty string, prints only the other one, as Attr=value;.
                    if (attrValue != null && attrValue.Length > 0)
                    {
                        ret.Append(attr.ToString() + "=" + attrValue + ";");
                    }
                }
            }

            return ret.ToString();
        }

        #endregion
    }
}
