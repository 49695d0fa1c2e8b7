/*
 * Collects timing records from any thread into one shared list. Every measuring or marking call
 * first runs Start, which starts the stopwatch if idle and pushes a one-shot timer ten seconds
 * ahead. When the timer fires and no synchronous measurement is running, Finish stops the
 * stopwatch, empties the list and raises onTimingFinished with the records. Measure wraps a
 * delegate call, BeginMeasure and EndMeasure bracket work that ends elsewhere, and Mark records a
 * point in time; each record names its thread from a table filled the first time that thread asks
 * for its id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Fendelix.Phone.Core.Helpers
{
    #region TimingResult

    /// <summary>
    /// One record. For a marker IsMarker is true and Duration stays 0; times are in CurrentTime
    /// units.
    /// </summary>
    public class TimingResult
    {
        public string ThreadName { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsMarker { get; set; }
        public double StartTime { get; set; }
        public double Duration { get; set; }
    }

    #endregion

    /// <summary>
    /// Timing class with simple API for measuring execution times in the app
    /// </summary>
    public class Timing
    {
        #region Required code

        /// <summary>
        /// Never reset, so after a Finish and a new Start the elapsed time carries on from where it
        /// stopped, and start times keep growing across sessions.
        /// </summary>
        private static Stopwatch m_Stopwatch;
        /// <summary>
        /// Maps a managed thread id to the name recorded for it, and also serves as the lock for
        /// thread lookups.
        /// </summary>
        private static Dictionary<int, string> m_ThreadIds;
        private static List<int> m_ThreadOrder;
        /// <summary>
        /// Shared by all threads and always read or written under a lock on itself.
        /// </summary>
        private static List<TimingResult> m_Results;
        /// <summary>
        /// True from the first Start until Finish; it decides whether Start also starts the
        /// stopwatch.
        /// </summary>
        private static bool m_IsActive;
        /// <summary>
        /// Delegates being measured right now; the automatic Finish waits for them.
        /// </summary>
        private static int m_Measuring;

        /// <summary>
        /// Raw stopwatch ticks divided by 100000, so 250000 ticks read as 2.5. The length of a tick
        /// follows Stopwatch.Frequency on the device.
        /// </summary>
        public static double CurrentTime
        {
            get
            {
                return m_Stopwatch.ElapsedTicks / 100000d;
            }
        }

        /// <summary>
        /// The ID of the thread that this code is running on..
        /// </summary>
        public static int CurrentThreadId
        {
            get
            {
                // Registering here captures the name of the thread itself, since RegisterThread
                // reads the calling thread's name.
                RegisterThread(Thread.CurrentThread.ManagedThreadId);
                return Thread.CurrentThread.ManagedThreadId;
            }
        }

        private static Timer m_StopTimer;

        /// <summary>
        /// Both branches re-arm the timer for 10000 ms with no repeat, so while no Measure is
        /// running a session ends ten seconds after the last call to Start: marks at 0 s and 7 s
        /// lead to a finish near 17 s.
        /// </summary>
        public static void Start()
        {
            if (!m_IsActive)
            {
                m_IsActive = true;
                m_StopTimer.Change(10000, Timeout.Infinite);
                m_Stopwatch.Start();
            }
            else
            {
                m_StopTimer.Change(10000, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Runs on a timer thread, so Finish and the onTimingFinished handlers run there too.
        /// </summary>
        private static void StopTimer(object context)
        {
            // A delegate still running would be cut short by the stopped stopwatch and its result
            // would land in the next session, so the finish moves out again.
            if (m_Measuring > 0)
            {
                m_StopTimer.Change(10000, Timeout.Infinite);
                return;
            }
            Finish();
        }

        #endregion

        /// <summary>
        /// Callback to finish timing process and return results
        /// </summary>
        public static event Action<TimingResult[]> onTimingFinished = (x) => {};

        static Timing()
        {
            m_Stopwatch = new Stopwatch();
            m_ThreadIds = new Dictionary<int, string>();
            m_ThreadOrder = new List<int>();
            m_Results = new List<TimingResult>();

            // Both due time and period are Infinite, so the timer stays idle until Start sets it.
            m_StopTimer = new Timer(StopTimer, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Can also be called directly. The results are copied and cleared under the lock, so
        /// records added after the copy go to the next session. Handlers then run outside the lock
        /// with the copied array.
        /// </summary>
        public static TimingResult[] Finish()
        {
            m_IsActive = false;

            m_Stopwatch.Stop();
            m_StopTimer.Change(Timeout.Infinite, Timeout.Infinite);
            TimingResult[] results;
            lock (m_Results)
            {
                results = m_Results.ToArray();
                m_Results.Clear();
            }
            
            onTimingFinished(results);
            return results;
        }

        private static void RegisterThread(int threadId)
        {
            // The name comes from the thread running this code. An unnamed thread 7 becomes
            // "Thread-7". m_ThreadOrder keeps the order in which threads were first seen.
            // The network, storage and UI threads all get here, so the tables are locked.
            lock (m_ThreadIds)
            if (!m_ThreadIds.ContainsKey(threadId))
            {
                m_ThreadOrder.Add(threadId);
                var name = Thread.CurrentThread.Name;
                if (string.IsNullOrEmpty(name))
                    name = string.Format("Thread-{0}", threadId);
                m_ThreadIds.Add(threadId, name);
            }
        }

        #region Public API

        #region Delegate measurement

        #region Simple delegate

        /// <summary>
        /// Overloads without an id name the record TypeName.MethodName from the delegate's target,
        /// so the delegate needs a non-null Target.
        /// </summary>
        public delegate void Method();

        public static void Measure(Method d)
        {
            Measure(string.Format("{0}.{1}", d.Target.GetType().Name, d.Method.Name), d);
        }

        /// <summary>
        /// Start runs first so the stopwatch is going before the start time is read. The finally
        /// block records the call even when the delegate throws, and the exception still reaches
        /// the caller.
        /// </summary>
        public static void Measure(string id, Method d)
        {
            Start();
            var name = d.Method.Name;
            var thread = CurrentThreadId;
            var startingTime = CurrentTime;

            Interlocked.Increment(ref m_Measuring);
            try
            {
                d();
            }
            finally
            {
                // The record goes into the list before the counter drops, so a pending automatic
                // finish cannot miss it.
                MeasurementResult(id, name, thread, startingTime, CurrentTime - startingTime);
                Interlocked.Decrement(ref m_Measuring);
            }
        }

        #endregion

        #region Delegates with arguments

        /// <summary>
        /// The overloads for one to four arguments repeat the shape of the plain version and only
        /// pass the arguments on.
        /// </summary>
        public delegate void Method<T>(T t);

        public static void Measure<T>(Method<T> d, T t)
        {
            Measure(string.Format("{0}.{1}", d.Target.GetType().Name, d.Method.Name), d, t);
        }

        public static void Measure<T>(string id, Method<T> d, T t)
        {
            Start();
            var name = d.Method.Name;
            var thread = CurrentThreadId;
            var startingTime = CurrentTime;

            Interlocked.Increment(ref m_Measuring);
            try
            {
                d(t);
            }
            finally
            {
                MeasurementResult(id, name, thread, startingTime, CurrentTime - startingTime);
                Interlocked.Decrement(ref m_Measuring);
            }
        }

        public delegate void Method<T, U>(T t, U u);

        public static void Measure<T, U>(Method<T, U> d, T t, U u)
        {
            Measure(string.Format("{0}.{1}", d.Target.GetType().Name, d.Method.Name), d, t, u);
        }

        public static void Measure<T, U>(string id, Method<T, U> d, T t, U u)
        {
            Start();
            var name = d.Method.Name;
            var thread = CurrentThreadId;
            var startingTime = CurrentTime;

            Interlocked.Increment(ref m_Measuring);
            try
            {
                d(t, u);
            }
            finally
            {
                MeasurementResult(id, name, thread, startingTime, CurrentTime - startingTime);
                Interlocked.Decrement(ref m_Measuring);
            }
        }

        public delegate void Method<T, U, V>(T t, U u, V v);

        public static void Measure<T, U, V>(Method<T, U, V> d, T t, U u, V v)
        {
            Measure(string.Format("{0}.{1}", d.Target.GetType().Name, d.Method.Name), d, t, u, v);
        }

        public static void Measure<T, U, V>(string id, Method<T, U, V> d, T t, U u, V v)
        {
            Start();
            var name = d.Method.Name;
            var thread = CurrentThreadId;
            var startingTime = CurrentTime;

            Interlocked.Increment(ref m_Measuring);
            try
            {
                d(t, u, v);
            }
            finally
            {
                MeasurementResult(id, name, thread, startingTime, CurrentTime - startingTime);
                Interlocked.Decrement(ref m_Measuring);
            }
        }

        public delegate void Method<T, U, V, W>(T t, U u, V v, W w);

        public static void Measure<T, U, V, W>(Method<T, U, V, W> d, T t, U u, V v, W w)
        {
            Measure(string.Format("{0}.{1}", d.Target.GetType().Name, d.Method.Name), d, t, u, v, w);
        }

        public static void Measure<T, U, V, W>(string id, Method<T, U, V, W> d, T t, U u, V v, W w)
        {
            Start();
            var name = d.Method.Name;
            var thread = CurrentThreadId;
            var startingTime = CurrentTime;

            Interlocked.Increment(ref m_Measuring);
            try
            {
                d(t, u, v, w);
            }
            finally
            {
                MeasurementResult(id, name, thread, startingTime, CurrentTime - startingTime);
                Interlocked.Decrement(ref m_Measuring);
            }
        }

        #endregion

        #endregion

        #region Async measurement

        /// <summary>
        /// Start a measurement asynchronously.
        /// </summary>
        /// <returns>The measurement state.  Pass this to EndMeasure to finish the
        /// measurement.</returns>
        public static IAsyncResult BeginMeasure(string name)
        {
            // Start also runs inside the other overload, where the second call only re-arms the
            // timer. The id is the same as the name.
            Start();
            return BeginMeasure(name, name);
        }

        /// <summary>
        /// Takes the start time and thread now, and nothing is recorded until EndMeasure. A session
        /// that finishes in between stops the stopwatch, so the time while it is stopped is not
        /// counted.
        /// </summary>
        public static IAsyncResult BeginMeasure(string id, string name)
        {
            Start();
            return new TimingAsyncResult(id, name, CurrentTime, CurrentThreadId);
        }

        /// <summary>
        /// Start runs first so a finished session restarts before the end time is read. A null or
        /// foreign IAsyncResult returns 0 and records nothing, and ending the same one twice
        /// records it twice.
        /// </summary>
        public static double EndMeasure(IAsyncResult asyncMeasure)
        {
            Start();
            var timing = asyncMeasure as TimingAsyncResult;

            if (timing == null)
                return 0;

            timing.Finish(CurrentTime);

            MeasurementResult(timing.Id, timing.Name, timing.ThreadId, timing.StartingTime, timing.Duration);
            return timing.Duration;
        }

        #endregion

        #region Marking

        /// <summary>
        /// Mark an event that just happened..
        /// </summary>
        public static void Mark(string name)
        {
            Mark(name, name);
        }

        public static void Mark(string id, string name)
        {
            Start();
            MarkedResult(id, name, CurrentThreadId, CurrentTime);
        }

        #endregion

        #endregion

        #region Result processing

        protected static string GetThreadName(int id)
        {
            // Read under the lock that RegisterThread takes, as another thread may be adding.
            lock (m_ThreadIds)
            {
                if (!m_ThreadIds.ContainsKey(id))
                {
                    // Monitor locks can be re-entered by the same thread, so the nested lock in
                    // RegisterThread does not block. Ids from CurrentThreadId are already present;
                    // any other id gets the calling thread's name, or Thread- followed by the id.
                    RegisterThread(id);
                }
                return m_ThreadIds[id];
            }
        }

        protected static void MarkedResult(string id, string name, int startingThread, double startTime)
        {
            var result = new TimingResult
            {
                Id = id,
                Name = name,
                StartTime = startTime,
                ThreadName = GetThreadName(startingThread),
                IsMarker = true
            };

            lock (m_Results)
                m_Results.Add(result);
        }

        protected static void MeasurementResult(string id, string name, int startingThread, double startTime,
                                              double duration)
        {
            var result = new TimingResult
            {
                Id = id,
                Name = name,
                StartTime = startTime,
                Duration = duration,
                ThreadName = GetThreadName(startingThread),
            };

            lock (m_Results)
                m_Results.Add(result);
        }

        #endregion
    }
}
