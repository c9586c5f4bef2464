using System;
using System.Collections.Generic;

using System.Threading;
using log4net;

namespace com.siemens.symphonia.ucma
{
    /// <summary>
    /// Work queue served by a fixed pool of threads; each wake-up drains the whole queue into one
    /// batch for processElements.
    /// </summary>
    public abstract class BlockingQueue<T> : IDisposable
    {



        private object   locker = new object();
        private Queue<T> taskQ  = new Queue<T>();

        private int   m_id;
        private String m_name;

        private static readonly ILog m_logger = LogManager.GetLogger(typeof(BlockingQueue<T>).FullName);


        private Thread[]  workers;

        /// <summary>
        /// Called on a worker thread outside the lock, so batches from different workers may run
        /// concurrently.
        /// </summary>
        public abstract void processElements(T[] elements);
        
        
        public BlockingQueue(int workerCount, String name)
        {
            m_name = name;

            // Worker count is clamped to 1..20; for example 0 becomes 1 and 50 becomes 20.
            if (workerCount < 1)
                workerCount = 1;
            else if (workerCount > 20)
                workerCount = 20;

            m_logger.Info("BlockingQueue " + m_name + " base ctor called with workerCount: " + workerCount);

            workers  = new Thread[workerCount];

                
            // Create and start a separate thread for each worker
            for (int i = 0; i < workerCount; i++)
                (workers[i] = new Thread(Consume)).Start();
        }

        // Enqueue a null for each worker to indicate completion, then wait
        // for them to finish
        public void Dispose()
        {
            // One default(T) per worker; a worker stops at the first default it dequeues.
            foreach (Thread worker in workers)
                Enqueue(default(T));
            foreach (Thread worker in workers)
                worker.Join();
        }

        // Enqueue one item
        public virtual void Enqueue(T item)
        {
            lock (locker)
            {
                taskQ.Enqueue(item);
                // Pulse wakes one waiter; the woken worker takes every queued item.
                Monitor.Pulse(locker);     // wake up  a single thread.
            }
        }
       
        public void Enqueue(List<T> items)
        {
            if(items != null)
            {
                lock (locker)
                {
                    foreach (T item in items)
                        taskQ.Enqueue(item);
                    // One pulse for the whole list is enough, since one worker drains everything
                    // queued.
                    Monitor.Pulse(locker); // wake up  a single thread.
                }
            }
        }

        void Consume()
        {
            if(Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = m_name + " T-" + Interlocked.Increment(ref m_id);
            // Keep consuming until told otherwise

            while (true)
            {

                T[] elements;
                bool stop = false;
                lock (locker)
                {
                    // Loop guards against wake-ups that find the queue already emptied by another
                    // worker.
                    while (taskQ.Count == 0)
                        Monitor.Wait(locker);

                    int queueLength = taskQ.Count;
                    m_logger.Debug("New task arrived with number of elements: " + queueLength);
                    elements = new T[queueLength];
                    for (int i = 0; i < queueLength; i ++)
                    {
                        T element = taskQ.Dequeue();
                        // A default element stops this thread once the elements taken earlier in
                        // this batch are processed; the remaining queue stays for other workers.
                        // For value types default(T) is never null, so this check never fires.
                        if (element == null)
                        {
                            m_logger.Debug("null element received, this thread will now be terminated");
                            Array.Resize(ref elements, i);
                            stop = true;      // This signals our exit
                            break;
                        }

                        m_logger.Debug("Adding element " +element+" for processing");
                        elements[i] = element;
                    }
                }
                m_logger.Debug("About to process " + elements.Length + " number of elements");
                processElements(elements);
                m_logger.Debug("This thread finished processing " + elements.Length + " number of elements");
                if (stop)
                    return;
            } 
        }
    }

}
