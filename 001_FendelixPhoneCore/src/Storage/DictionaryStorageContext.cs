/*
 * Persists one string-to-long dictionary in a single file, using the base class for locking and
 * background saving. Load replaces the in-memory dictionary with the file's contents,
 * SubmitChanges writes it out through DictionaryBinaryFormat, and Clear deletes the file.
 */
using System.Collections.Generic;

using System.Windows;

using System.IO;
using System.IO.IsolatedStorage;

namespace Fendelix.Phone.Core.Storage
{
	public class DictionaryStorageContext : StorageContext
	{
		private string m_Filepath;
		private Dictionary<string, long> m_Dictionary;

		/// <summary>
		/// Returns the live dictionary. Edits made through it are not locked, and they are saved
		/// only after NotifyDirty or ForceSave.
		/// </summary>
		public Dictionary<string, long> Items
		{
			get { return m_Dictionary; }
		}

		public DictionaryStorageContext( string filepath, IFileSystem fileSystem )
			: base( fileSystem )
		{
			m_Filepath = filepath;
			m_Dictionary = new Dictionary<string, long>();
		}

		protected override void LoadOverride()
		{
			FileSystem.ReadFromFile( m_Filepath,
				delegate( Stream stream )
				{
					BinaryFormatReader reader = new BinaryFormatReader( stream );
					m_Dictionary = DictionaryBinaryFormat.ReadFrom( reader );
				} );
		}

		protected override void SubmitChangesOverride()
		{
			FileSystem.WriteToFile( m_Filepath,
				delegate( Stream stream )
				{
					BinaryFormatWriter writer = new BinaryFormatWriter( stream );
					DictionaryBinaryFormat.WriteTo( m_Dictionary, writer );
				} );
		}

		protected override void DeleteOverride()
		{
			FileSystem.DeleteFile( m_Filepath );
		}

		/// <summary>
		/// Replaces the reference under the storage lock, so a save already in progress finishes
		/// writing one whole dictionary. It then schedules a save ten seconds later.
		/// </summary>
		public void SetDictionary( Dictionary<string, long> dictionary )
		{
			lock ( m_StorageLock )
			{
				m_Dictionary = dictionary;
				NotifyDirty();
			}
		}
	}
}
