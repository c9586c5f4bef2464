using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using com.siemens.symphonia.ucc;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using com.siemens.symphonia.ucc.presence;
using com.siemens.symphonia.ucc.im;
using log4net;

namespace com.siemens.symphonia.ucma
{
    /// <summary>
    /// Class to hold request references during connection process, where multiple
    /// requests may be waiting for connection and resulting UserEndpoint instance.
    /// </summary>
    public class PendingRequest
    {
        /// <summary>
        /// Ten minutes expressed in milliseconds; IsExpired compares against this value after
        /// converting ticks.
        /// </summary>
        public const long MaxLifetimeMilliSeconds = 600000; // 10min
        public UccRequest Request;
        public UcmaUserAgent UserAgent;
        
        public PendingRequestResponse RequestFinishedCallback;
        public object ClientData;
        public UccEvent Response;


        /// <summary>
        /// All timestamps start at zero, so a phase that was never marked shows up in ToString as 0
        /// or as a large meaningless value.
        /// </summary>
        private long m_tickInstanceCreated = 0;
        private long m_tickWaitPlatformEstablishedBegin = 0;
        private long m_tickWaitPlatformEstablishedEnd = 0;
        private long m_tickWaitUserEndpointEstablishedBegin = 0;
        private long m_tickWaitUserEndpointEstablishedEnd = 0;
        private long m_tickRequestStarted = 0;
        private long m_tickRequestFinished = 0;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="request">request instance, where parameter informations are stored</param>
        /// <param name="finishedCallback">callback</param>
        public PendingRequest(UcmaUserAgent userAgent, UccRequest request, PendingRequestResponse finishedCallback)
        {
            UserAgent = userAgent;
            Request = request;
            RequestFinishedCallback = finishedCallback;
            // Creation time is the base for both IsExpired and RequestTotalTime, so it is set once
            // here and never reset.
            m_tickInstanceCreated = DateTime.Now.Ticks;
        }

        /// <summary>
        /// Check time elapsed since instance creation to prevent queue re-enqueuing of aborted requests
        /// </summary>
        /// <returns>expired</returns>
        public bool IsExpired()
        {
            // DateTime.Now is local wall-clock time, so a clock change shifts the measured age.
            long passed = (DateTime.Now.Ticks - m_tickInstanceCreated) / TimeSpan.TicksPerMillisecond;
            return (passed) > MaxLifetimeMilliSeconds;
        }

        public void setRequestStarted()
        {
            this.m_tickRequestStarted = DateTime.Now.Ticks;
        }

        public void setRequestFinished()
        {
            this.m_tickRequestFinished = DateTime.Now.Ticks;
        }

        public void setWaitPlatformEstablishedBegin()
        {
            m_tickWaitPlatformEstablishedBegin = DateTime.Now.Ticks;
        }

        public void setWaitPlatformEstablishedEnd()
        {
            m_tickWaitPlatformEstablishedEnd = DateTime.Now.Ticks;
        }

        public void setWaitUserEndpointEstablishedBegin()
        {
            m_tickWaitUserEndpointEstablishedBegin = DateTime.Now.Ticks;
        }

        public void setWaitUserEndpointEstablishedEnd()
        {
            m_tickWaitUserEndpointEstablishedEnd = DateTime.Now.Ticks;
        }
        
        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            if (this.UserAgent != null)
            {
                s.Append(this.UserAgent.ToString());
            }

            if (this.Request != null)
            {
                s.Append("\r\n").Append(this.Request.ToString());
            }

            if (this.Response != null)
            {
                s.Append("\r\n").Append(this.Response.ToString());
            }

            // Each figure is an end tick minus a begin tick in milliseconds; a phase whose end was
            // never set yields a negative number.
            s.Append("\r\nPerformanceParameter:")
                .Append("Request=").Append((this.m_tickRequestFinished - this.m_tickRequestStarted) / TimeSpan.TicksPerMillisecond)
                .Append(", WaitPlatformEstablished=").Append((this.m_tickWaitPlatformEstablishedEnd - this.m_tickWaitPlatformEstablishedBegin) / TimeSpan.TicksPerMillisecond)
                .Append(", WaitUserEndpointEstablished=").Append((this.m_tickWaitUserEndpointEstablishedEnd - this.m_tickWaitUserEndpointEstablishedBegin) / TimeSpan.TicksPerMillisecond)
                .Append(", RequestTotalTime=").Append((this.m_tickRequestFinished - this.m_tickInstanceCreated) / TimeSpan.TicksPerMillisecond);

            return s.ToString();
        }
    }


    /// <summary>
    /// Request input queue, processing requests max. with configured rate per second
    /// Instantiation to UserAgent required due to TaskCreationOptions.LongRunning and TaskScheduler.Current.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal class InputQueue<T> : BlockingQueue<T>
    {
        /// <summary>
        /// Invoked once per dequeued element on the queue's worker.
        /// </summary>
        private InputQueueProcessElement m_processRequestCallback;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="processRequestCallback">Callback for every request to execute (connection must be established)</param>
        public InputQueue(InputQueueProcessElement processRequestCallback) : base(20, "InputQueueTask")
        {
            this.m_processRequestCallback = processRequestCallback;
        }

        public override void processElements(T[] elements)
        {
            foreach (T request in elements)
            {
                // The 'as' cast yields null when T is not PendingRequest, so the callback must
                // tolerate a null argument.
                m_processRequestCallback(request as PendingRequest);
            }
        }
    }
   

    /// <summary>
    /// Class controlling the establishing of a UCMA user endpoint.
    /// Especially critical is the establishment of platform connection.
    /// If no connection exists, and no connection is currently establishing, connection establishment is started,
    /// callback issued stores results in this instanc. If requests arive during connection establishment,
    /// they are enqueued to a waiting queue. On connection establishment resend of pending queue to connection
    /// mutex will establish user endpoint, if not existing.
    /// </summary>
    internal class EstablishConnectionMutex
    {
        /// <summary>
        /// No locking exists in this class; callers must serialise access to the flags and the
        /// list.
        /// </summary>
        private bool m_connected = false;
        private bool m_connecting = false;
        private List<PendingRequest> m_waitingRequests = new List<PendingRequest>();

        /// <summary>
        /// Flag marking an established connection
        /// </summary>
        public bool Connected
        {
            get { return m_connected; }
            set { m_connected = value; }
        }

        /// <summary>
        /// Flag marking connection establishment in progress
        /// </summary>
        public bool Connecting
        {
            get { return m_connecting; }
            set { m_connecting = value; }
        }

        /// <summary>
        /// Add a request to the waiting requests
        /// </summary>
        /// <param name="waitingRequest"></param>
        public void addWaitingRequest(PendingRequest waitingRequest)
        {
            m_waitingRequests.Add(waitingRequest);
        }

        /// <summary>
        /// Get all waiting requests and clear after operation
        /// </summary>
        /// <returns></returns>
        public List<PendingRequest> getWaitingRequestsAndClear()
        {
            // The snapshot is taken before clearing so that requests added while callers iterate
            // the result are not lost or double-processed.
            List<PendingRequest> copy = new List<PendingRequest>(m_waitingRequests);
            m_waitingRequests.Clear();
            return copy;
        }
    }


    /// <summary>
    /// Queue comunicating with single user endpoint.
    /// If the platform is not yet connected, user agents are held in a waiting list.
    /// When platform is connected they are enqueued and establish their user endpoint.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal class EstablishUserEndpointQueue<T> : BlockingQueue<T>
    {
        /// <summary>
        /// Items that arrive while this flag is false are parked in waitingUserAgents rather than
        /// processed.
        /// </summary>
        private bool m_platformConnected = false;
        private EstablishUserEndpointCompleted m_establishUserEndpointCompletedCallback;
		private List<T> waitingUserAgents = new List<T>();
       
        /// <summary>
        /// Constructor
        /// </summary>
        public EstablishUserEndpointQueue(EstablishUserEndpointCompleted establishUserEndpointCompletedCallback)
            : base(20, "EstablishUserEndpointThread")
        {
            m_establishUserEndpointCompletedCallback = establishUserEndpointCompletedCallback;
        }

        public bool PlatformConnected
        {
            get { return m_platformConnected; }
            set
            {
                // The flag is set and the parked list is flushed under the lock that Enqueue takes,
                // so new items go straight to the base queue from now on and none stays parked.
                lock (waitingUserAgents)
                {
                    m_platformConnected = value;
                    if (m_platformConnected)
                    {
                        if (waitingUserAgents.Count > 0)
                        {
                            // Flushes all parked agents in one call and then empties the list
                            // under the same lock, so none is enqueued twice.
                            Enqueue(waitingUserAgents);
                            waitingUserAgents.Clear();
                        }
                    }
                }
            }
        }

        public override void Enqueue(T item)
        {
            // While the platform is disconnected, items are held back; nothing reaches
            // processElements until PlatformConnected becomes true. The stop elements of Dispose
            // are never held back.
            lock (waitingUserAgents)
            {
                if (m_platformConnected || item == null)
                {
                    base.Enqueue(item);
                }
                else
                {
                    waitingUserAgents.Add(item);
                }
            }
        }

        /// <summary>
        /// Every element is expected to be a UcmaUserAgent; any other T becomes null after the cast
        /// and the call throws.
        /// </summary>
        public override void processElements(T[] elements)
        {
            foreach (T userAgent in elements)
            {
                (userAgent as UcmaUserAgent).EstablishUserEndpoint(m_establishUserEndpointCompletedCallback);
            }
        }
    }


    /// <summary>
    /// Synchronized dictionary using lock object surrounding all operations
    /// </summary>
    public class SynchronizedDictionary<TKey, TValue> : IDictionary<TKey, TValue>
    {
        /// <summary>
        /// Private lock object, so outside code cannot take this lock.
        /// </summary>
        private readonly object syncRoot = new Object();
        private Dictionary<TKey, TValue> dictionary = new Dictionary<TKey, TValue>();

        public void Add(TKey key, TValue value)
        {
            lock (syncRoot)
            {
                dictionary.Add(key, value);
            }
        }

        public bool ContainsKey(TKey key)
        {
            lock (syncRoot)
            {
                return dictionary.ContainsKey(key);
            }
        }

        public ICollection<TKey> Keys
        {
            get
            {
                lock (syncRoot)
                {
                    // Returns the live key collection; enumerating it after the lock is released
                    // is not protected.
                    return dictionary.Keys;
                }
            }
        }

        public bool Remove(TKey key)
        {
            lock (syncRoot)
            {
                return dictionary.Remove(key);
            }
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            lock (syncRoot)
            {
                return dictionary.TryGetValue(key, out value);
            }
        }

        public ICollection<TValue> Values
        {
            get
            {
                lock (syncRoot)
                {
                    // Returns the live collection as well; GetValues returns a snapshot copy
                    // instead.
                    return dictionary.Values;
                }
            }
        }

        public TValue this[TKey key]
        {
            get
            {
                lock (syncRoot)
                {
                    return dictionary[key];
                }
            }
            set
            {
                lock (syncRoot)
                {
                    dictionary[key] = value;
                }
            }
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            lock (syncRoot)
            {
                ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Add(item);
            }
        }

        public void Clear()
        {
            lock (syncRoot)
            {
                dictionary.Clear();
            }
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            lock (syncRoot)
            {
                return ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Contains(item);
            }
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            lock(syncRoot)
            {
                ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).CopyTo(array, arrayIndex);
            }
        }

        public int Count
        {
            get { return dictionary.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            lock (syncRoot)
            {
                return ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Remove(item);
            }
        }

        /// <summary>
        /// Enumeration runs unlocked over the inner dictionary; a concurrent write makes it throw.
        /// </summary>
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return dictionary.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return dictionary.GetEnumerator();
        }

        /// <summary>
        /// Get a copy of all values at a certain point in time just before transferring from list to array
        /// </summary>
        /// <returns></returns>
        public List<TValue> GetValues()
        {
            List<TValue> lst;
            lock (syncRoot)
            {
                // The copy is made inside the lock, so the returned list reflects a single
                // consistent moment.
                lst = new List<TValue>(dictionary.Values);
            }
            return lst;
        }
    }
}
