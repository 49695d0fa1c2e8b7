/*
 * Hand-built IAsyncResult holding the caller's state and an optional error text and code. The
 * constructors that take an error code leave it incomplete, while the state-only constructor marks
 * it complete with code zero and null text. It offers no wait handle and never reports synchronous
 * completion, so callers must check IsCompleted or rely on a callback.
 */
using System;
using System.Threading;

namespace Fendelix.Phone.Core.Net
{
    public class RequestAsyncResult : IAsyncResult
    {
        private string m_ErrorText;
        private int m_ErrorCode;
        private bool m_IsCompleted;
        private object m_AsyncState;

        public RequestAsyncResult(object state, String errorText, int errorCode)
        {
            m_AsyncState = state;
            m_ErrorCode = errorCode;
            m_ErrorText = errorText;
            m_IsCompleted = false;
        }

        /// <summary>
        /// Delegates with null error text.
        /// </summary>
        public RequestAsyncResult(object state, int errorCode)
            : this(state, null, errorCode)
        {
            // This space intentially left blank.
        }

        public RequestAsyncResult(object state)
        {
            m_AsyncState = state;
            m_IsCompleted = true;
        }

        public String ErrorText
        {
            get { return m_ErrorText; }
        }

        public int ErrorCode
        {
            get { return m_ErrorCode; }
        }

        #region IAsyncResult Members

        public object AsyncState
        {
            get { return m_AsyncState; }
        }

        public WaitHandle AsyncWaitHandle
        {
            // Throws on every access, so this result cannot be waited on through a handle.
            get { throw new NotSupportedException(); }
        }

        public bool CompletedSynchronously
        {
            get { return false; }
        }

        public bool IsCompleted
        {
            get { return m_IsCompleted; }
        }

        #endregion
    }
}
