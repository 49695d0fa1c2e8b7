/*
 * WebTask describes one HTTP request together with its retry count, headers and payload.
 * WebTaskManager runs queued tasks one at a time on a single worker thread, which adds credential
 * headers when a task asks for them, retries failed attempts after a growing pause, and reports
 * each outcome through the task's OnStateChanged. Enqueue and Check wake the worker through a
 * ManualResetEvent that also serves as the lock on the queue. Failed tasks with BackoffRetry are
 * parked and later requeued for a single attempt. Start must be called before anything runs, and
 * Stop ends the worker after its current task.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Linq;

namespace Fendelix.Phone.Core.Net
{
    public class WebTask
    {
        public enum State
        {
            STATE_WAITING, STATE_RETRYING, STATE_FAILED, STATE_COMPLETE
        }

        /// <summary>
        /// Raised for retries from the request callback thread, and for completion or failure from
        /// the worker thread.
        /// </summary>
        public delegate void StateChanged(WebTask sender, State state, string description);
        public event StateChanged OnStateChanged = delegate { };

        public string Method { get; private set; }
        public Dictionary<string, string> Headers { get; private set; }
        public long Timeout { get; private set; }
        /// <summary>
        /// Read before each attempt, so lowering it, as Cancel does, ends a running task after its
        /// current attempt.
        /// </summary>
        public int Retries { get; set; }
        public string ContentType { get; private set; }
        public Uri TargetUri { get; private set; }
        public byte[] Data { get; private set; }
        public byte[] ResponseData { get; set; }

        /// <summary>
        /// When true, a task that fails all its attempts is parked and retried later instead of
        /// being dropped.
        /// </summary>
        public bool BackoffRetry { get; set; }

        /// <summary>
        /// A task cancelled while still queued makes no attempt, fires STATE_FAILED and is not
        /// parked.
        /// </summary>
        public void Cancel()
        {
            Retries = 0;
            BackoffRetry = false;
        }

        public bool RequiresCredentials { get; set; }

        public void FireStateChanged(State state, string description)
        {
            OnStateChanged(this, state, description);
        }

        /// <summary>
        /// The shorter constructors default to PUT, "image/jpeg", five retries and credentials
        /// required.
        /// </summary>
        public WebTask(Uri uri, byte[] data) : this(uri, data, 5) { }
        public WebTask(Uri uri, byte[] data, String method) : this(uri, data, "image/jpeg", method, 5, true) { }
        public WebTask(Uri uri, byte[] data, int retries) : this(uri, data, "PUT", retries) { }
        public WebTask(Uri uri, byte[] data, String method, int retries) : this(uri, data, "image/jpeg", method, retries, true) { }
        public WebTask(Uri uri, byte[] data, String contentType, String method, int retries) : this(uri, data, contentType, method, retries, true) { }
        public WebTask(Uri uri, byte[] data, String contentType, String method, int retries, bool requiresCredentials)
        {
            Retries = retries;
            Data = data;
            Method = method;
            TargetUri = uri;
            ContentType = contentType;
            Headers = new Dictionary<string, string>();

            RequiresCredentials = requiresCredentials;
            BackoffRetry = false;

            // In milliseconds; this is how long the worker waits for one attempt before aborting
            // it.
            Timeout = 30000;
        }
    }

    public class WebTaskManager
    {
        /// <summary>
        /// Milliseconds; the pause after a failed attempt starts here and grows by a third each
        /// time.
        /// </summary>
        private const int MinimumBackoffTime = 1000;
        private const int MaximumBackoffTime = 20000;

        private bool m_Running = false;

        private Thread m_WorkerThread;
        private ManualResetEvent m_WakeWorker = new ManualResetEvent(false);
        private Queue<WebTask> m_WorkQueue = new Queue<WebTask>();
        
        public WebTaskManager()
        {
            // This space intentionally left blank.
        }

        public void Enqueue(WebTask task)
        {
            // Enqueue and Set happen under the same lock the worker holds while resetting, so a
            // wake cannot be lost between its queue check and its Reset.
            lock (m_WakeWorker)
            {
                m_WorkQueue.Enqueue(task);
                m_WakeWorker.Set();
            }
        }

        public void Check()
        {
            lock (m_WakeWorker)
            {
                m_WakeWorker.Set();
            }
        }

        public void Start(Credentials credentials)
        {
            // A running worker is stopped first; the new thread sets m_Running back to true when
            // it starts.
            if (m_Running) { Stop(); }

            m_WorkerThread = new Thread(TaskThreadMain);
            m_WorkerThread.Name = "Web Task Worker";
            m_WorkerThread.Start(credentials);
        }

        public void Stop()
        {
            m_Running = false;
            m_WakeWorker.Set();

            // Gives the old worker a moment to see the cleared flag; it does not wait for it to
            // exit.
            Thread.Sleep(100);
        }

        private void TaskThreadMain(object credentials)
        {
            Credentials c = credentials as Credentials;
            int backoff = MinimumBackoffTime;
            m_Running = true;

            string jid = null;
            string password = null;

            if (c != null)
            {
                // Credentials are read once per worker, so new ones take effect only after Start
                // runs again.
                jid = c.Jid.Identifier;
                password = c.Password;
            }

            // Tasks that failed with BackoffRetry, held here until the queue drains.
            List<WebTask> waiting = new List<WebTask>();

            // A worker that a later Start replaced stops after its current task, even though the
            // new worker sets m_Running again.
            while (m_Running && m_WorkerThread == Thread.CurrentThread)
            {
                WebTask task = null;
                m_WakeWorker.WaitOne();
                
                lock (m_WakeWorker)
                {
                    if (m_WorkQueue.Count == 0)
                    {
                        // Woken with nothing queued (Check): parked tasks go back into the queue;
                        // with none parked the event is reset, so the worker waits, not spins.
                        foreach (var item in waiting)
                        {
                            m_WorkQueue.Enqueue(item);
                        }
                        if (waiting.Count == 0)
                        {
                            m_WakeWorker.Reset();
                        }
                        waiting.Clear();
                        continue;
                    }
                    else
                    {   
                        task = m_WorkQueue.Dequeue();
                        
                        // When the last queued task is taken, the event is reset and parked tasks
                        // go back into the queue; they run only after the next Enqueue or Check.
                        if (m_WorkQueue.Count == 0)
                        {
                            m_WakeWorker.Reset();

                            foreach (var item in waiting)
                            {
                                m_WorkQueue.Enqueue(item);
                            }

                            waiting.Clear();
                        }
                    }
                }

                bool success = false;
                bool stop = false;
                int attempt = 0;

                // With zero retries no attempt is made and the task goes straight to STATE_FAILED.
                while (attempt < task.Retries)
                {
                    ManualResetEvent webRequestWait = new ManualResetEvent(false);
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(task.TargetUri);
                    
                    if (task.RequiresCredentials)
                    {
                        // Sent on every attempt of a task that requires credentials; with no
                        // credentials the values are null.
                        request.Headers["x-fendelix-jid"] = jid;
                        request.Headers["x-fendelix-password"] = password;
                    }

                    request.AllowAutoRedirect = true;

                    foreach (var kvp in task.Headers)
                    {
                        request.Headers[kvp.Key] = kvp.Value;
                    }

                    request.Method = task.Method;

                    if ("POST".Equals(request.Method) || "PUT".Equals(request.Method))
                    {
                        // set the right content headers
                        request.ContentType = task.ContentType;

                        request.BeginGetRequestStream(asRequest =>
                        {
                            try
                            {
                                using (Stream stream = request.EndGetRequestStream(asRequest))
                                {
                                    stream.Write(task.Data, 0, task.Data.Length);
                                    stream.Flush();
                                }

                                request.BeginGetResponse(asResponse =>
                                {
                                    try
                                    {
                                        using (var response = (HttpWebResponse)request.EndGetResponse(asResponse))
                                        {
                                            // A status of 500 or above ends the retries at once;
                                            // 200 counts as success, and any other status returned
                                            // without an exception counts as a failed attempt.
                                            if (response.StatusCode >= HttpStatusCode.InternalServerError)
                                            {
                                                success = false;
                                                stop = true;
                                            }
                                            else if (response.StatusCode == HttpStatusCode.OK)
                                            {
                                                using (Stream responseStream = response.GetResponseStream())
                                                {
                                                    task.ResponseData = ReadStreamFully(responseStream);
                                                    responseStream.Close();
                                                    success = true;
                                                }
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        // The attempt number is zero-based, so the first failure
                                        // of a five-retry task reports "Retrying 0 of 5".
                                        task.FireStateChanged(WebTask.State.STATE_RETRYING, string.Format("Retrying {0} of {1}", attempt, task.Retries));
                                    }
                                    finally
                                    {
                                        webRequestWait.Set();
                                    }
                                }, request);
                            }
                            catch
                            {
                                task.FireStateChanged(WebTask.State.STATE_RETRYING, string.Format("Retrying {0} of {1}", attempt, task.Retries));
                                webRequestWait.Set();
                            }
                        }, request);
                    }
                    else
                    {
                        // Methods other than POST and PUT send no body, and any response that
                        // arrives without an exception counts as success.
                        request.BeginGetResponse(asResponse =>
                            {
                                try
                                {
                                    using (var response = request.EndGetResponse(asResponse))
                                    {
                                        using (Stream stream = response.GetResponseStream())
                                        {
                                            task.ResponseData = ReadStreamFully(stream);
                                            stream.Close();
                                            success = true;
                                        }
                                    }
                                }
                                catch
                                {
                                    task.FireStateChanged(WebTask.State.STATE_RETRYING, string.Format("Retrying {0} of {1}", attempt, task.Retries));
                                }
                                finally
                                {
                                    webRequestWait.Set();
                                }
                            }, request);
                    }

                    // Blocks the worker until a callback sets the event, so tasks run strictly one
                    // at a time. A request with no answer within the task's Timeout is aborted,
                    // which fails this attempt.
                    if (!webRequestWait.WaitOne((int)task.Timeout))
                    {
                        // The second wait relies on the aborted call's callback still running and
                        // setting the event from its catch or finally.
                        request.Abort();
                        webRequestWait.WaitOne();
                    }

                    if (success || stop) { break; }

                    ++attempt;
                    // The pause grows by four thirds per failure, using integer division: 1333,
                    // 1777, 2369, 3158 ms and so on, capped at 20000. It also applies after the
                    // final failed attempt.
                    backoff = Math.Min(MaximumBackoffTime, backoff * 4 / 3);

                    Thread.Sleep(backoff);

                }

                // Each task starts again from the minimum pause.
                backoff = MinimumBackoffTime;
                
                if (success)
                {
                    task.FireStateChanged(WebTask.State.STATE_COMPLETE, "Success!");
                    // Pauses 50 ms after each success before the next task.
                    Thread.Sleep(50);
                }
                else
                {
                    task.FireStateChanged(WebTask.State.STATE_FAILED, "Failed to upload");

                    if (task.BackoffRetry)
                    {
                        // A parked task gets a single attempt each time it is requeued, and it is
                        // parked again while it keeps failing.
                        task.Retries = 1;
                        waiting.Add(task);
                    }
                }
            }
        }

        /// <summary>
        /// Reads in 256-byte chunks until Read returns zero. An exception ends reading quietly, and
        /// the bytes read so far are returned.
        /// </summary>
        private byte[] ReadStreamFully(Stream stream)
        {
            var memoryStream = new MemoryStream();
            try
            {
                var bytes = new byte[256];
                while (true)
                {
                    var bytesRead = stream.Read(bytes, 0, bytes.Length);
                    if (bytesRead <= 0) break;
                    memoryStream.Write(bytes, 0, bytesRead);
                }
            }
            catch
            {
                //ignore any fancy exceptions
            }
            return memoryStream.ToArray();
        }
    }
}
