/*
 * Carries one BeginMeasure to EndMeasure measurement. Id, name, starting thread and start time are
 * fixed at creation, and Finish marks it complete and sets the end time. Duration is end minus
 * start, and AsyncState hands back that same value.
 */
using System;
using System.Threading;

namespace Fendelix.Phone.Core.Helpers
{
    internal class TimingAsyncResult : IAsyncResult
    {
        private bool m_IsComplete;

        public string Id { get; private set; }
        public string Name { get; private set; }

        public double StartingTime { get; private set; }

        public double EndingTime { get; private set; }

        /// <summary>
        /// Before Finish the end time is 0, so a measurement started at 3.2 reports -3.2; after
        /// Finish at 5.0 it reports 1.8.
        /// </summary>
        public double Duration
        {
            get
            {
                return EndingTime - StartingTime;
            }
        }

        public int ThreadId { get; private set; }

        public TimingAsyncResult(string id, string name, double time, int threadId)
        {
            Id = id;
            Name = name;
            StartingTime = time;
            ThreadId = threadId;
        }

        #region IAsyncResult Members

        public object AsyncState
        {
            get 
            { 
                return Duration;
            }
        }

        public WaitHandle AsyncWaitHandle
        {
            get 
            { 
                throw new NotImplementedException();
            }
        }

        public bool CompletedSynchronously
        {
            get 
            { 
                return false;
            }
        }

        public bool IsCompleted
        {
            get 
            { 
                return m_IsComplete;
            }
        }

        #endregion

        /// <summary>
        /// A second call overwrites the end time.
        /// </summary>
        public void Finish(double time)
        {
            m_IsComplete = true;
            EndingTime = time;
        }
    }
}
