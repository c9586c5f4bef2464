// Stand-in for the communications server's managed API: the asynchronous Begin/End pattern.
using System;
using System.Threading;

namespace Microsoft.Rtc.Collaboration
{
    /// <summary>
    /// One Begin/End operation: it completes once, with a result or a failure, then calls the
    /// callback with itself; End waits for it and rethrows the failure.
    /// </summary>
    internal sealed class AsyncOperation : IAsyncResult
    {
        private readonly AsyncCallback callback;
        private readonly ManualResetEvent done = new ManualResetEvent(false);
        private object result;
        private Exception error;

        internal AsyncOperation(AsyncCallback callback, object state)
        {
            this.callback = callback;
            AsyncState = state;
        }

        public object AsyncState { get; private set; }
        public WaitHandle AsyncWaitHandle { get { return done; } }
        public bool CompletedSynchronously { get { return false; } }
        public bool IsCompleted { get; private set; }

        /// <summary>Runs work on the thread pool and completes with what it returns or throws.</summary>
        internal static IAsyncResult Run(Func<object> work, AsyncCallback callback, object state)
        {
            AsyncOperation operation = new AsyncOperation(callback, state);
            ThreadPool.QueueUserWorkItem(delegate
            {
                object value = null;
                Exception failure = null;
                try { value = work(); }
                catch (Exception e) { failure = e; }
                operation.Complete(value, failure);
            });
            return operation;
        }

        internal static IAsyncResult Run(Action work, AsyncCallback callback, object state)
        {
            return Run(() => { work(); return null; }, callback, state);
        }

        internal void Complete(object value, Exception failure)
        {
            lock (done)
            {
                if (IsCompleted) return;
                result = value;
                error = failure;
                IsCompleted = true;
                done.Set();
            }
            if (callback != null) callback(this);
        }

        internal static T End<T>(IAsyncResult asyncResult)
        {
            AsyncOperation operation = (AsyncOperation)asyncResult;
            operation.done.WaitOne();
            if (operation.error != null) throw operation.error;
            return (T)operation.result;
        }

        internal static void End(IAsyncResult asyncResult)
        {
            End<object>(asyncResult);
        }
    }
}
