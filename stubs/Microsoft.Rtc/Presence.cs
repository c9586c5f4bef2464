// Stand-in for the communications server's managed API (presence part): only the types and members
// that the project calls, working against the in-memory server.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Rtc.Signaling;

namespace Microsoft.Rtc.Collaboration.Presence
{
    public abstract class PresenceCategory
    {
        public abstract string Name { get; }
        public abstract string CreateInnerDataXml();
    }

    public class CustomPresenceCategory : PresenceCategory
    {
        private readonly string name;
        private readonly string xml;

        public CustomPresenceCategory(string name, string xml)
        {
            this.name = name;
            this.xml = xml;
        }

        public override string Name { get { return name; } }
        public override string CreateInnerDataXml() { return xml; }
    }

    public class PresenceCategoryWithMetaData : PresenceCategory
    {
        private readonly PresenceCategory category;

        /// <summary>
        /// instanceId is ignored in this stub and not kept. In UCMA, PresenceCategoryWithMetaData
        /// exposes it as InstanceId.
        /// </summary>
        public PresenceCategoryWithMetaData(long instanceId, int containerId, PresenceCategory category)
        {
            ContainerId = containerId;
            this.category = category;
        }

        public int ContainerId { get; private set; }
        public override string Name { get { return category.Name; } }
        public override string CreateInnerDataXml() { return category.CreateInnerDataXml(); }
    }

    public class AggregatedPresenceState
    {
        internal AggregatedPresenceState(long availabilityValue) { AvailabilityValue = availabilityValue; }
        public long AvailabilityValue { get; private set; }
    }

    public class PersonalNote
    {
        internal PersonalNote(string message) { Message = message; }
        public string Message { get; private set; }
    }

    public class LocalPresentityNotificationEventArgs : EventArgs
    {
        internal LocalPresentityNotificationEventArgs(AggregatedPresenceState aggregatedPresenceState, PersonalNote personalNote)
        {
            AggregatedPresenceState = aggregatedPresenceState;
            PersonalNote = personalNote;
        }

        public AggregatedPresenceState AggregatedPresenceState { get; private set; }
        public PersonalNote PersonalNote { get; private set; }
    }

    public class RemotePresentityNotification
    {
        internal RemotePresentityNotification(string uri, ICollection<PresenceCategoryWithMetaData> categories, AggregatedPresenceState state, PersonalNote note)
        {
            PresentityUri = uri;
            Categories = categories;
            AggregatedPresenceState = state;
            PersonalNote = note;
        }

        public string PresentityUri { get; private set; }
        public ICollection<PresenceCategoryWithMetaData> Categories { get; private set; }
        public AggregatedPresenceState AggregatedPresenceState { get; private set; }
        public PersonalNote PersonalNote { get; private set; }
    }

    public class RemotePresentitiesNotificationEventArgs : EventArgs
    {
        internal RemotePresentitiesNotificationEventArgs(ICollection<RemotePresentityNotification> notifications) { Notifications = notifications; }
        public ICollection<RemotePresentityNotification> Notifications { get; private set; }
    }

    public enum SourceNetwork { None, SameEnterprise, Federated, PublicCloud }

    public class ContainerMembership
    {
        internal ContainerMembership(int containerId, IEnumerable<string> members)
        {
            ContainerId = containerId;
            AllowedSubscribers = members.Select(uri => new RealTimeAddress(uri)).ToList();
            // AllowedSipDomains is always an empty list in this stub. In UCMA, a container
            // notification reports the SIP domains the server holds for that container.
            AllowedSipDomains = new List<string>();
        }

        public int ContainerId { get; private set; }
        public ICollection<RealTimeAddress> AllowedSubscribers { get; private set; }
        public ICollection<string> AllowedSipDomains { get; private set; }
        /// <summary>
        /// AllowedSourceNetworks is never set in this stub, so it is always SourceNetwork.None.
        /// UCMA reports the source networks that the container allows.
        /// </summary>
        public SourceNetwork AllowedSourceNetworks { get; private set; }
    }

    public class ContainerNotificationEventArgs : EventArgs
    {
        internal ContainerNotificationEventArgs(ICollection<ContainerMembership> containerList) { ContainerList = containerList; }
        public ICollection<ContainerMembership> ContainerList { get; private set; }
    }

    public class ContainerUpdateOperation
    {
        internal readonly List<string> Added = new List<string>();
        internal readonly List<string> Deleted = new List<string>();

        public ContainerUpdateOperation(int containerId) { ContainerId = containerId; }

        public int ContainerId { get; private set; }
        public void AddUri(string uri) { Added.Add(uri); }
        public void DeleteUri(string uri) { Deleted.Add(uri); }
    }

    public class DelegatesNotificationEventArgs : EventArgs { }

    public class SubscriberNotificationEventArgs : EventArgs { }

    public class PresenceSubscriptionStateChangedEventArgs : EventArgs
    {
        public SubscriptionState State { get; private set; }
    }

    /// <summary>The user's own presence on the in-memory server.</summary>
    public class LocalOwnerPresence
    {
        private readonly UserEndpoint endpoint;
        private volatile bool subscribed;

        internal LocalOwnerPresence(UserEndpoint endpoint) { this.endpoint = endpoint; }

        public event EventHandler<LocalPresentityNotificationEventArgs> PresenceNotificationReceived;
        public event EventHandler<ContainerNotificationEventArgs> ContainerNotificationReceived;
        public event EventHandler<DelegatesNotificationEventArgs> DelegateNotificationReceived;
        public event EventHandler<SubscriberNotificationEventArgs> SubscriberNotificationReceived;
        public event EventHandler<PresenceSubscriptionStateChangedEventArgs> SubscriptionStateChange;

        /// <summary>From now on the owner hears of its presence; what it published already comes at once.</summary>
        public IAsyncResult BeginSubscribe(AsyncCallback callback, object state)
        {
            subscribed = true;
            return AsyncOperation.Run(NotifyOwner, callback, state);
        }

        public void EndSubscribe(IAsyncResult result) { AsyncOperation.End(result); }

        public IAsyncResult BeginPublishPresence(IEnumerable<PresenceCategory> categories, AsyncCallback callback, object state)
        {
            return AsyncOperation.Run(() =>
            {
                if (endpoint.State != LocalEndpointState.Established) throw new InvalidOperationException("the endpoint is not established");
                InMemoryServer.Publish(endpoint, categories);
            }, callback, state);
        }

        public void EndPublishPresence(IAsyncResult result) { AsyncOperation.End(result); }

        public void EndDeletePresence(IAsyncResult result) { AsyncOperation.End(result); }

        /// <summary>Adds and deletes members per container, then tells the owner the changed containers.</summary>
        public IAsyncResult BeginUpdateContainerMembership(IEnumerable<ContainerUpdateOperation> operations, AsyncCallback callback, object state)
        {
            return AsyncOperation.Run(() =>
            {
                if (endpoint.State != LocalEndpointState.Established) throw new InvalidOperationException("the endpoint is not established");
                PresenceRecord record = InMemoryServer.Presence(endpoint.OwnerUri);
                List<ContainerMembership> changed = new List<ContainerMembership>();
                lock (InMemoryServer.Sync)
                {
                    foreach (IGrouping<int, ContainerUpdateOperation> container in operations.GroupBy(operation => operation.ContainerId))
                    {
                        List<string> members;
                        if (!record.Containers.TryGetValue(container.Key, out members)) members = record.Containers[container.Key] = new List<string>();
                        foreach (ContainerUpdateOperation operation in container)
                        {
                            members.RemoveAll(uri => operation.Deleted.Contains(uri, StringComparer.OrdinalIgnoreCase));
                            members.AddRange(operation.Added.Where(uri => !members.Contains(uri, StringComparer.OrdinalIgnoreCase)));
                        }
                        changed.Add(new ContainerMembership(container.Key, members));
                    }
                }
                EventHandler<ContainerNotificationEventArgs> handler = ContainerNotificationReceived;
                if (subscribed && handler != null) handler(this, new ContainerNotificationEventArgs(changed));
            }, callback, state);
        }

        public void EndUpdateContainerMembership(IAsyncResult result) { AsyncOperation.End(result); }

        internal void NotifyOwner()
        {
            PresenceRecord record = InMemoryServer.Presence(endpoint.OwnerUri);
            LocalPresentityNotificationEventArgs args;
            lock (InMemoryServer.Sync)
            {
                if (record.States.Count == 0 && record.Note == null) return;
                args = new LocalPresentityNotificationEventArgs(record.Aggregated, record.PersonalNote);
            }
            EventHandler<LocalPresentityNotificationEventArgs> handler = PresenceNotificationReceived;
            if (subscribed && handler != null) handler(this, args);
        }
    }

    public class UserEndpointPresenceServices
    {
        /// <summary>One notification with every target's asked categories, then the completion.</summary>
        public IAsyncResult BeginPresenceQuery(IEnumerable<string> targets, string[] categories,
            EventHandler<RemotePresentitiesNotificationEventArgs> queryResultHandler, AsyncCallback callback, object state)
        {
            return AsyncOperation.Run(() =>
            {
                List<RemotePresentityNotification> notifications = targets.Select(uri => InMemoryServer.Notification(uri, categories)).ToList();
                if (queryResultHandler != null) queryResultHandler(this, new RemotePresentitiesNotificationEventArgs(notifications));
                return notifications;
            }, callback, state);
        }

        public IEnumerable<RemotePresentityNotification> EndPresenceQuery(IAsyncResult result)
        {
            return AsyncOperation.End<IEnumerable<RemotePresentityNotification>>(result);
        }
    }

    /// <summary>
    /// The endpoint's own remote presence targets. Subscriptions here go through
    /// RemotePresenceView, so the endpoint holds none of its own and removing them has nothing to do.
    /// </summary>
    public class RemotePresence
    {
        public IAsyncResult BeginRemoveAllTargets(AsyncCallback callback, object state)
        {
            return AsyncOperation.Run(() => { }, callback, state);
        }

        public void EndRemoveAllTargets(IAsyncResult result) { AsyncOperation.End(result); }
    }

    public class RemotePresentitySubscriptionTarget
    {
        public RemotePresentitySubscriptionTarget(string presentityUri) { PresentityUri = presentityUri; }
        public string PresentityUri { get; private set; }
    }

    /// <summary>Watches other users: their current presence at once, then each change.</summary>
    public class RemotePresenceView
    {
        private readonly List<string> presentities = new List<string>();

        public RemotePresenceView(UserEndpoint endpoint) { Endpoint = endpoint; }

        internal UserEndpoint Endpoint { get; private set; }

        public event EventHandler<RemotePresentitiesNotificationEventArgs> PresenceNotificationReceived;

        public void StartSubscribingToPresentities(IEnumerable<RemotePresentitySubscriptionTarget> targets)
        {
            List<string> added = new List<string>();
            lock (presentities)
            {
                foreach (RemotePresentitySubscriptionTarget target in targets)
                {
                    if (!presentities.Contains(target.PresentityUri, StringComparer.OrdinalIgnoreCase)) added.Add(target.PresentityUri);
                }
                presentities.AddRange(added);
            }
            InMemoryServer.Watch(this);
            if (added.Count > 0)
            {
                AsyncOperation.Run(() => Notify(added.Select(uri => InMemoryServer.Notification(uri, null)).ToList()), null, null);
            }
        }

        public ICollection<string> GetPresentities()
        {
            lock (presentities) return presentities.ToList();
        }

        internal bool Watches(string uri)
        {
            lock (presentities) return presentities.Contains(uri, StringComparer.OrdinalIgnoreCase);
        }

        internal void Notify(ICollection<RemotePresentityNotification> notifications)
        {
            EventHandler<RemotePresentitiesNotificationEventArgs> handler = PresenceNotificationReceived;
            if (handler != null) handler(this, new RemotePresentitiesNotificationEventArgs(notifications));
        }
    }
}
