/*
 * Computes a value on a new thread started by the constructor. Reading Value blocks until the
 * fetcher has returned and stored its result, and later reads return at once.
 */
using System;
using System.Threading;

namespace Fendelix.Phone.Core.Helpers
{
	public class AsyncValue<T>
	{
		public T Value {
			get {
				m_ValueEvent.WaitOne ();
				return m_Value;
			}
			set {
				lock (m_ValueLock) {
					m_Value = value;
					m_ValueEvent.Set ();
				}
			}
		}
		
		private T m_Value;
		private ManualResetEvent m_ValueEvent = new ManualResetEvent (false);
		private object m_ValueLock = new Object ();

		public AsyncValue (ValueFetcher fetcher)
		{
			new Thread (() => {
				Value = fetcher ();
			}).Start ();
		}
		
		public delegate T ValueFetcher ();
	}
}
