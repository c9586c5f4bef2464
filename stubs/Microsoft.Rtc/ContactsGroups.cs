// Stand-in for the communications server's managed API (contact list part): only the types and
// members that the project calls, working on the user's contact list in the in-memory directory.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;

namespace Microsoft.Rtc.Collaboration.ContactsGroups
{
    public enum PublishOperation { Add, Update, Delete }

    public class Contact
    {
        /// <summary>
        /// Name is always the URI in this stub, whereas UCMA gives the name stored with the
        /// contact.
        /// </summary>
        internal Contact(string uri) { Uri = uri; Name = uri; }
        public string Uri { get; private set; }
        public string Name { get; private set; }
    }

    public class NotificationItem<T>
    {
        internal NotificationItem(PublishOperation operation, T item) { Operation = operation; Item = item; }
        public PublishOperation Operation { get; private set; }
        public T Item { get; private set; }
    }

    public class ContactGroupNotificationEventArgs : EventArgs
    {
        internal ContactGroupNotificationEventArgs(bool isFullNotification, ICollection<NotificationItem<Contact>> contacts)
        {
            IsFullNotification = isFullNotification;
            Contacts = contacts;
        }

        public bool IsFullNotification { get; private set; }
        public ICollection<NotificationItem<Contact>> Contacts { get; private set; }
    }

    /// <summary>The user's contact list: a subscription reports it whole, then each change.</summary>
    public class ContactGroupServices
    {
        private readonly UserEndpoint endpoint;
        private volatile bool subscribed;

        internal ContactGroupServices(UserEndpoint endpoint) { this.endpoint = endpoint; }

        public event EventHandler<PresenceSubscriptionStateChangedEventArgs> SubscriptionStateChange;
        public event EventHandler<SubscriptionStateChangedEventArgs> SubscriptionStateChanged;
        public event EventHandler<ContactGroupNotificationEventArgs> NotificationReceived;

        public IAsyncResult BeginSubscribe(AsyncCallback callback, object state)
        {
            return AsyncOperation.Run(() =>
            {
                if (endpoint.State != LocalEndpointState.Established) throw new InvalidOperationException("the endpoint is not established");
                subscribed = true;
                RaiseState(SubscriptionState.Subscribed);
                List<string> contacts;
                lock (InMemoryServer.Sync) contacts = InMemoryServer.Directory(endpoint.OwnerUri).Contacts.ToList();
                Notify(true, PublishOperation.Add, contacts);
            }, callback, state);
        }

        public void EndSubscribe(IAsyncResult result) { AsyncOperation.End(result); }

        public IAsyncResult BeginUnsubscribe(AsyncCallback callback, object state)
        {
            return AsyncOperation.Run(() =>
            {
                subscribed = false;
                RaiseState(SubscriptionState.Terminated);
            }, callback, state);
        }

        public void EndUnsubscribe(IAsyncResult result) { AsyncOperation.End(result); }

        public IAsyncResult BeginAddContact(string contactUri, AsyncCallback callback, object state)
        {
            return Change(contactUri, PublishOperation.Add, callback, state);
        }

        public void EndAddContact(IAsyncResult result) { AsyncOperation.End(result); }

        public IAsyncResult BeginDeleteContact(string contactUri, AsyncCallback callback, object state)
        {
            return Change(contactUri, PublishOperation.Delete, callback, state);
        }

        public void EndDeleteContact(IAsyncResult result) { AsyncOperation.End(result); }

        /// <summary>Adding a contact already listed, or deleting one not listed, fails.</summary>
        private IAsyncResult Change(string contactUri, PublishOperation operation, AsyncCallback callback, object state)
        {
            return AsyncOperation.Run(() =>
            {
                if (String.IsNullOrEmpty(contactUri)) throw new ArgumentException("no contact uri");
                lock (InMemoryServer.Sync)
                {
                    List<string> contacts = InMemoryServer.Directory(endpoint.OwnerUri).Contacts;
                    int index = contacts.FindIndex(uri => String.Equals(uri, contactUri, StringComparison.OrdinalIgnoreCase));
                    if (operation == PublishOperation.Add && index >= 0) throw new FailureResponseException("409 contact exists: " + contactUri);
                    if (operation == PublishOperation.Delete && index < 0) throw new FailureResponseException("404 no such contact: " + contactUri);
                    if (operation == PublishOperation.Add) contacts.Add(contactUri);
                    else contacts.RemoveAt(index);
                }
                if (subscribed) Notify(false, operation, new[] { contactUri });
            }, callback, state);
        }

        private void Notify(bool full, PublishOperation operation, IEnumerable<string> contacts)
        {
            EventHandler<ContactGroupNotificationEventArgs> handler = NotificationReceived;
            if (handler != null)
                handler(this, new ContactGroupNotificationEventArgs(full, contacts.Select(uri => new NotificationItem<Contact>(operation, new Contact(uri))).ToList()));
        }

        private void RaiseState(SubscriptionState state)
        {
            EventHandler<SubscriptionStateChangedEventArgs> handler = SubscriptionStateChanged;
            if (handler != null) handler(this, new SubscriptionStateChangedEventArgs(state));
        }
    }
}
