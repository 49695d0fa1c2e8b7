/*
 * Keeps one process-wide offset between the local clock and the server clock, which CurrentTime
 * adds to local now. Synchronize derives the offset from a server timestamp, SetOffset sets it
 * directly, and either one marks the clock as synced.
 */
using System;

using Fendelix.Phone.Core.Helpers;

namespace Fendelix.Phone.Core
{
	public class ServerTime
	{
		//Add this to local time to get server time
		private static long m_OffsetMilliseconds = 0;

		private static bool m_Synced = false;

		public static DateTime CurrentTime
		{
			get
			{
				return DateTime.Now.AddMilliseconds(m_OffsetMilliseconds);
			}
		}

		public static long Offset { get { return m_OffsetMilliseconds; } }

		public static void Synchronize(long servertime)
		{
			// Example: if the server timestamp converts to a time 1500 ms ahead of local now, the
			// offset becomes 1500.
			m_OffsetMilliseconds = (long)DateUtils.FromUnixEpochMillis(servertime).Subtract(DateTime.Now).TotalMilliseconds;
			m_Synced = true;
		}

		public static void SetOffset(long offset)
		{
			m_OffsetMilliseconds = offset;
			m_Synced = true;
		}

		public static bool IsSynchronized { get { return m_Synced; } }

	}
}
