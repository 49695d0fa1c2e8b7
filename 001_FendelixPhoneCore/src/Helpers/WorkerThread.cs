using System;
using System.Collections.Generic;
using System.Threading;

namespace Fendelix.Phone.Core.Helpers
{
    /// <summary>
    /// Runs dispatched actions one at a time, in dispatch order, on a single dedicated thread.
    /// </summary>
    public class WorkerThread
    {
        /* Maintains a queue of 'actions' to execute, usually the controller
         * maintains one of these
         */
        private Queue<Action> m_WorkQueue;
        
        /* Signals the main processing thread for more work */
        private ManualResetEvent m_WorkLock;

        /* Signals the worker thread to shutdown */
        private bool m_Shutdown;

        private bool m_Finished;

        private String m_ThreadName;

        private Thread m_WorkerThread;

        public WorkerThread() : this("Worker Thread") {}

        public WorkerThread(String name)
        {
            m_WorkLock = new ManualResetEvent(false);
            m_WorkQueue = new Queue<Action>();
            m_ThreadName = name;
        }

        /** Starts the worker thread associated with this controller, can only be
         * called once!
         */
        public void Start()
        {
            m_WorkerThread = new Thread(ThreadMain);
            m_WorkerThread.Name=m_ThreadName;
            m_WorkerThread.Start();
        }

        public void Dispatch(Action action)
        {
            // The event also serves as the lock for the queue. Enqueue and Set happen together, so
            // while the event is set the queue is never empty, except after shutdown.
            lock(m_WorkLock)
            {
                m_WorkQueue.Enqueue(action);
                m_WorkLock.Set();
            }
        }

        /* Tell the worker thread to shut down; actions still queued are
         * not executed
         */
        public void Shutdown()
        {
            lock(m_WorkLock)
            {
                if (!m_Shutdown)
                {
                    m_Shutdown = true;
                    // Wakes the worker so it sees m_Shutdown. An action that is already running
                    // still completes first.
                    m_WorkLock.Set();
                    /* cheesy sanity check - if we haven't shutdown after 2 
                       seconds, terminate */
                    new Timer((context) => {
                            // Fires once, 2000 ms later (the period is Infinite), and aborts only
                            // if ThreadMain has not reached its end.
                            if (!m_Finished)
                            {
                                m_WorkerThread.Abort();
                            }
                    }, null, 2000, System.Threading.Timeout.Infinite);
                }
            }
        }

        /* Not really all that interesting, we just check several events, 
         * see if we have work to do.
         */
        private void ThreadMain()
        {
            while (!m_Shutdown)
            {
                // The event stays signalled while items remain, so this returns at once until the
                // queue drains.
                m_WorkLock.WaitOne();
                if (m_Shutdown)
                {
                    break;
                }

                Action action;
                lock(m_WorkLock)
                {
                    action = m_WorkQueue.Dequeue();
                }
                action();

                lock(m_WorkLock)
                {
                    // Reset happens only under the lock and only when the queue is empty, so a
                    // concurrent Dispatch cannot have its Set undone.
                    if (m_WorkQueue.Count == 0)
                    {
                        m_WorkLock.Reset();
                    }
                }
            }
            // The shutdown timer reads this to decide whether to abort.
            m_Finished = true;
        }
    }
}
