// Stand-in for the communications server itself: one in-memory server per process, so that users
// logged in through this service reach each other. It keeps the registered endpoints, presence, the
// directory of users (directory.xml beside this assembly: contact lists and contact cards) and the
// conferences.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Rtc.Collaboration.Presence;

namespace Microsoft.Rtc.Collaboration
{
    internal class DirectoryEntry
    {
        internal readonly List<string> Contacts = new List<string>();
        internal string Card;
    }

    /// <summary>What one user published: states by type, the note, other categories, containers.</summary>
    internal class PresenceRecord
    {
        internal readonly Dictionary<string, long> States = new Dictionary<string, long>();
        internal readonly Dictionary<string, string> Categories = new Dictionary<string, string>();
        internal readonly Dictionary<int, List<string>> Containers = new Dictionary<int, List<string>>();
        internal string Note;

        /// <summary>A userState wins over machine and phone states; of those the most available counts.</summary>
        internal AggregatedPresenceState Aggregated
        {
            get
            {
                if (States.Count == 0) return null;
                long value;
                return new AggregatedPresenceState(States.TryGetValue("userState", out value) ? value : States.Values.Min());
            }
        }

        internal PersonalNote PersonalNote
        {
            get { return Note == null ? null : new PersonalNote(Note); }
        }
    }

    /// <summary>Conversations that hear each other: a two-party chat, or a conference once it has a URI.</summary>
    internal class Room
    {
        internal string Uri;
        internal readonly List<Conversation> Members = new List<Conversation>();
    }

    internal static class InMemoryServer
    {
        internal static readonly object Sync = new object();
        private static readonly Dictionary<string, UserEndpoint> endpoints = new Dictionary<string, UserEndpoint>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, PresenceRecord> presence = new Dictionary<string, PresenceRecord>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Room> conferences = new Dictionary<string, Room>();
        private static readonly List<RemotePresenceView> views = new List<RemotePresenceView>();
        private static Dictionary<string, DirectoryEntry> directory;

        internal static void Register(UserEndpoint endpoint)
        {
            lock (Sync) endpoints[endpoint.OwnerUri] = endpoint;
        }

        internal static void Unregister(UserEndpoint endpoint)
        {
            lock (Sync)
            {
                UserEndpoint registered;
                if (endpoints.TryGetValue(endpoint.OwnerUri, out registered) && registered == endpoint)
                    endpoints.Remove(endpoint.OwnerUri);
                views.RemoveAll(view => view.Endpoint == endpoint);
            }
            NotifyWatchers(endpoint.OwnerUri);
        }

        /// <summary>The established endpoint of a user, or null.</summary>
        internal static UserEndpoint Find(string uri)
        {
            UserEndpoint endpoint;
            lock (Sync) endpoints.TryGetValue(uri ?? "", out endpoint);
            return endpoint;
        }

        internal static DirectoryEntry Directory(string uri)
        {
            lock (Sync)
            {
                if (directory == null)
                {
                    directory = new Dictionary<string, DirectoryEntry>(StringComparer.OrdinalIgnoreCase);
                    string file = Path.Combine(Path.GetDirectoryName(new Uri(typeof(InMemoryServer).Assembly.CodeBase).LocalPath), "directory.xml");
                    if (File.Exists(file))
                    {
                        foreach (XElement user in XDocument.Load(file).Root.Elements("user"))
                        {
                            DirectoryEntry entry = new DirectoryEntry();
                            entry.Contacts.AddRange(user.Elements("contact").Select(contact => (string)contact.Attribute("uri")));
                            XElement card = user.Elements().FirstOrDefault(element => element.Name.LocalName == "contactCard");
                            entry.Card = card == null ? null : card.ToString(SaveOptions.DisableFormatting);
                            directory[(string)user.Attribute("uri")] = entry;
                        }
                    }
                }
                DirectoryEntry found;
                if (!directory.TryGetValue(uri, out found))
                {
                    found = directory[uri] = new DirectoryEntry();
                }
                return found;
            }
        }

        internal static PresenceRecord Presence(string uri)
        {
            lock (Sync)
            {
                PresenceRecord record;
                if (!presence.TryGetValue(uri, out record))
                {
                    record = presence[uri] = new PresenceRecord();
                }
                return record;
            }
        }

        /// <summary>Stores the categories, then tells the owner and every watcher the new presence.</summary>
        internal static void Publish(UserEndpoint owner, IEnumerable<PresenceCategory> categories)
        {
            PresenceRecord record = Presence(owner.OwnerUri);
            lock (Sync)
            {
                foreach (PresenceCategory category in categories)
                {
                    string data = category.CreateInnerDataXml();
                    XElement xml = XElement.Parse(data);
                    if (category.Name == "state")
                    {
                        string type = (string)xml.Attribute(XName.Get("type", "http://www.w3.org/2001/XMLSchema-instance")) ?? "userState";
                        record.States[type] = (long)xml.Elements().First(element => element.Name.LocalName == "availability");
                    }
                    else if (category.Name == "note")
                    {
                        XElement body = xml.Elements().FirstOrDefault(element => element.Name.LocalName == "body");
                        record.Note = body == null ? "" : body.Value;
                    }
                    else
                    {
                        record.Categories[category.Name] = data;
                    }
                }
            }
            owner.LocalOwnerPresence.NotifyOwner();
            NotifyWatchers(owner.OwnerUri);
        }

        private const long Offline = 18000;

        /// <summary>
        /// What a watcher learns of one user: aggregated state, note and the asked categories; a
        /// user who is not logged in shows offline.
        /// </summary>
        internal static RemotePresentityNotification Notification(string uri, IEnumerable<string> categoryNames)
        {
            PresenceRecord record = Presence(uri);
            List<PresenceCategoryWithMetaData> categories = new List<PresenceCategoryWithMetaData>();
            lock (Sync)
            {
                foreach (string name in categoryNames ?? new string[0])
                {
                    string xml;
                    if (name == "contactCard") xml = Directory(uri).Card;
                    else record.Categories.TryGetValue(name, out xml);
                    if (xml != null) categories.Add(new PresenceCategoryWithMetaData(0, 0, new CustomPresenceCategory(name, xml)));
                }
                if (Find(uri) == null) return new RemotePresentityNotification(uri, categories, new AggregatedPresenceState(Offline), null);
                return new RemotePresentityNotification(uri, categories, record.Aggregated, record.PersonalNote);
            }
        }

        internal static void Watch(RemotePresenceView view)
        {
            lock (Sync) if (!views.Contains(view)) views.Add(view);
        }

        private static void NotifyWatchers(string uri)
        {
            List<RemotePresenceView> watching;
            lock (Sync) watching = views.Where(view => view.Watches(uri)).ToList();
            foreach (RemotePresenceView view in watching)
            {
                view.Notify(new[] { Notification(uri, null) });
            }
        }

        internal static Room Conference(string uri)
        {
            Room room;
            lock (Sync) conferences.TryGetValue(uri ?? "", out room);
            return room;
        }

        internal static void AddConference(Room room)
        {
            lock (Sync) conferences[room.Uri] = room;
        }
    }
}
