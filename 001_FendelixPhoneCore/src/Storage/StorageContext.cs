/*
 * Coordinates delayed saving of a subclass's data on a background thread. NotifyDirty sets a save
 * deadline ten seconds ahead and wakes the worker, which sleeps until that deadline and then calls
 * SubmitChanges. ForceSave skips the wait and can block until a save completes. Load,
 * SubmitChanges and Clear all hold m_StorageLock, which subclasses also use to guard their own
 * data.
 */
using System;
using System.Windows;
using System.Threading;
using System.Xml.Serialization;

namespace Fendelix.Phone.Core.Storage
{
	public abstract class StorageContext
	{
		ManualResetEvent m_ForceSaveWait = new ManualResetEvent(false);

		Thread m_StorageWorker;
		bool m_ForceSave;
		DateTime m_DueTime;
		ManualResetEvent m_StorageWorkerWait;
		AutoResetEvent m_StorageWorkerDelay;
		protected IFileSystem FileSystem { get; private set; }

		protected object m_StorageLock = new object();

		public StorageContext( IFileSystem filesystem )
		{
			this.FileSystem = filesystem;
		}

		/// <summary>
		/// Must run before NotifyDirty or ForceSave, which use the events created here. Calling it
		/// again while the worker runs keeps that worker and its events (Thread.Abort is gone on .NET).
		/// </summary>
		public void StartStorageThread()
		{
			if ( m_StorageWorker != null && m_StorageWorker.IsAlive )
			{
				return;
			}
			m_StorageWorkerWait = new ManualResetEvent( false );
			m_StorageWorkerDelay = new AutoResetEvent( false );
			m_StorageWorker = new Thread( new ThreadStart( StorageWorkerThread ) );
			m_StorageWorker.Name = this.GetType().FullName + " Storage Worker";
			m_StorageWorker.Start();
		}

		private void StorageWorkerThread()
		{
			try
			{
				for ( ;;)
				{
					m_StorageWorkerWait.WaitOne();

					// The worker sleeps only while the deadline is more than 100 ms away, and each
					// NotifyDirty sets the delay event so the worker wakes and recomputes. For
					// example, a NotifyDirty at T gives a 10000 ms wait. Another at T+4s moves the
					// deadline to T+14s, and the worker waits again.
					if ( !m_ForceSave )
					{
						TimeSpan ts = m_DueTime - DateTime.Now;
						int delayTime = (int)ts.TotalMilliseconds;
						if ( delayTime > 100 )
						{
							m_StorageWorkerDelay.WaitOne( delayTime );
							continue;
						}
					}
					m_ForceSave = false;

					// Reset before saving, so a NotifyDirty that arrives during the save sets the
					// event again and triggers another save.
					m_StorageWorkerWait.Reset();
					SubmitChanges();
				}
			}
			catch ( Exception )
			{
				// Likely the result of an Abort
			}
			finally
			{
				// Saves once more when the loop ends through an exception.
				SubmitChanges();
			}
		}

		public void ForceSave( bool block )
		{
			m_ForceSave = true;
			m_ForceSaveWait.Reset();
			m_StorageWorkerWait.Set();
			m_StorageWorkerDelay.Set();
			if ( block )
			{
				// Released by the next SubmitChanges from any caller, because SubmitChanges sets
				// m_ForceSaveWait in its finally block.
				m_ForceSaveWait.WaitOne();
			}
		}

		void NotifyWorker()
		{
			m_DueTime = DateTime.Now + TimeSpan.FromSeconds( 10 );
			m_StorageWorkerWait.Set();
			m_StorageWorkerDelay.Set();
		}

		public void NotifyDirty()
		{
			NotifyWorker();
		}

		protected abstract void SubmitChangesOverride();
		protected abstract void LoadOverride();
		protected abstract void DeleteOverride();

		public void SubmitChanges()
		{
			lock ( m_StorageLock )
			{
				try
				{
					SubmitChangesOverride();
				}
				finally
				{
					m_ForceSaveWait.Set();
				}
			}
		}

		public void Load()
		{
			lock ( m_StorageLock )
			{
				LoadOverride();
			}
		}

		public void Clear()
		{
			lock ( m_StorageLock )
			{
				DeleteOverride();
			}
		}
	}
}
