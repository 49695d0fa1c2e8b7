/*
 * An InvalidOperationException that carries one long backoff amount, fixed at construction and
 * readable through the Backoff property.
 */
using System;

namespace Fendelix.Phone.Core.Net
{
    public class BackoffRequiredException : InvalidOperationException
    {
        private readonly long m_backoff;
        public long Backoff
        {
            get
            {
                return m_backoff;
            }
        }

        public BackoffRequiredException(long backoff)
        {
            m_backoff = backoff;
        }
    }
}
