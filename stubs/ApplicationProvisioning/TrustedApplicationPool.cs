// Stand-in for the trusted-application lookup library, which no package registry serves. It reads the
// trusted application pools from topology.xml beside this assembly; without that file it finds no pool.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ApplicationProvisioning
{
    public class TrustedService
    {
        public string Gruu { get; internal set; }
        public string Fqdn { get; internal set; }
        public int Port { get; internal set; }
    }

    public class Contact
    {
        public string DisplayName { get; internal set; }
        public string SipUri { get; internal set; }
    }

    public class TrustedApplicationPool
    {
        public IEnumerable<TrustedService> ApplicationServerTrustedServices { get; private set; }
        public ICollection<Contact> Contacts { get; private set; }

        /// <summary>
        /// The pools whose application attribute equals appName, in file order.
        /// </summary>
        public static ICollection<TrustedApplicationPool> GetApplication(string appName)
        {
            string file = Path.Combine(Path.GetDirectoryName(new Uri(typeof(TrustedApplicationPool).Assembly.CodeBase).LocalPath), "topology.xml");
            if (!File.Exists(file))
            {
                return new List<TrustedApplicationPool>();
            }
            return XDocument.Load(file).Root.Elements("pool")
                .Where(pool => (string)pool.Attribute("application") == appName)
                .Select(pool => new TrustedApplicationPool
                {
                    ApplicationServerTrustedServices = pool.Elements("trustedService").Select(service => new TrustedService
                    {
                        Gruu = (string)service.Attribute("gruu"),
                        Fqdn = (string)service.Attribute("fqdn"),
                        Port = (int)service.Attribute("port")
                    }).ToList(),
                    Contacts = pool.Elements("contact").Select(contact => new Contact
                    {
                        DisplayName = (string)contact.Attribute("displayName"),
                        SipUri = (string)contact.Attribute("sipUri")
                    }).ToList()
                }).ToList();
        }
    }
}
