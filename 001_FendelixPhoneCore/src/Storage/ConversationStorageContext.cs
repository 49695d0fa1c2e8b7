/*
 * Persists conversations and their per-bin message lists (dialogues) through a file system,
 * guarding the shared collections with the base class's storage lock. All conversations go into
 * one file. Each dialogue has its own file under a directory and is loaded on demand. Attach
 * subscribes to conversation manager events so that adds, removals, changes and sent or received
 * messages update the in-memory lists, set dirty flags and call NotifyDirty. SubmitChangesOverride
 * then writes only the dirty data and clears the flags. A dialogue under a fixed name holds
 * outgoing user messages that are still connecting.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;

using Fendelix.Phone.Core.Datatypes;

namespace Fendelix.Phone.Core.Storage
{
	public class ConversationStorageContext : StorageContext
	{
		private const string CONVERSATION_FILEPATH = "conversations.bf2";

		private const string DIALOGUE_DIRECTORY = "dialogues\\";

		private const string UNSENT_MESSAGES_DIALOGUE = "unsentMessages"; //messages that havent been received remotely
		
		private List<Conversation> m_Conversations;
		
		private Dictionary<string, List<Message>> m_Dialogues;

		/// <summary>
		///	We keep track of dirty conversations individually to only write the necessary data.
		///	Conversations are saved all in one file since they are small enough, but dialogues
		///	are saved one bin at a time
		/// </summary>
		private bool m_ConversationsDirty;
		/// <summary>
		/// Keys are the identifiers of dialogues to rewrite. Only the presence of a key matters;
		/// the bool value is never read.
		/// </summary>
		private Dictionary<string, bool> m_DialoguesDirty;

		private static string CreateDialogueFilepath(string identifier)
		{
			// Example: identifier abc maps to dialogues\diag-abc.bf2.
			return DIALOGUE_DIRECTORY + "diag-" + identifier + ".bf2";
		}

		public object DialogueLock { get { return m_StorageLock; } }

		public List<Conversation> Conversations { get { return m_Conversations; } }

		public Dictionary<string, List<Message>> Dialogues { get { return m_Dialogues; } }

		public ConversationStorageContext(IFileSystem fileSystem)
			: base(fileSystem)
		{
			m_Conversations = new List<Conversation>();
			m_Dialogues = new Dictionary<string, List<Message>>();
			
			m_ConversationsDirty = false;
			m_DialoguesDirty = new Dictionary<string, bool>();

			// Builds a path for a throwaway identifier only so that the dialogue directory exists
			// before any dialogue is written.
			FileSystem.CreateAllSubdirectoriesForFile(CreateDialogueFilepath("fake"));
		}

		protected override void LoadOverride()
		{
			FileSystem.ReadFromFile(CONVERSATION_FILEPATH, (stream) =>
			{
				BinaryFormatReader reader = new BinaryFormatReader(stream);

				List<Conversation> conversations = reader.GetFieldList(1, ConversationBinaryFormat.ReadFrom);

				m_Conversations = conversations;
			});
		}

		public void LoadDialogue(String identifier)
		{
			bool lockTaken = false;
			try
			{
				// Monitor locks are reentrant, so AddMessage and the other locked methods can call
				// this while they already hold the lock.
				Monitor.Enter(m_StorageLock, ref lockTaken);

				if (!m_Dialogues.ContainsKey(identifier))
				{
					// An empty list is stored before the read, so the key exists even if the read
					// callback never runs, and later calls do not read the file again.
					m_Dialogues[identifier] = new List<Message>();
					FileSystem.ReadFromFile(CreateDialogueFilepath(identifier), (stream) =>
					{
						BinaryFormatReader reader = new BinaryFormatReader(stream);

						List<Message> messages = reader.GetFieldList(1, MessageBinaryFormat.ReadFrom);

						m_Dialogues[identifier] = messages;
					});
				}
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(m_StorageLock);
			}
		}

		protected override void SubmitChangesOverride()
		{
			if (m_ConversationsDirty)
			{
				FileSystem.WriteToFile(CONVERSATION_FILEPATH, (stream) =>
				{
					BinaryFormatWriter writer = new BinaryFormatWriter(stream);

					writer.WriteFieldList(1, m_Conversations, ConversationBinaryFormat.WriteTo);
				});

				m_ConversationsDirty = false;
			}

			// Each dirty key rewrites its whole dialogue. Every such key also has an entry in
			// m_Dialogues, because each path that marks a key first loads or sets that entry. The
			// flags are cleared only after the loop, since changing the dictionary inside a
			// foreach over its Keys would throw.
			foreach (string key in m_DialoguesDirty.Keys)
			{
				FileSystem.WriteToFile(CreateDialogueFilepath(key), (stream) =>
				{
					BinaryFormatWriter writer = new BinaryFormatWriter(stream);

					writer.WriteFieldList(1, m_Dialogues[key], MessageBinaryFormat.WriteTo);
				});
			}

			m_DialoguesDirty.Clear();
		}

		protected override void DeleteOverride()
		{
			FileSystem.DeleteFile(CONVERSATION_FILEPATH);
			FileSystem.ClearDirectory(DIALOGUE_DIRECTORY);
		}

		/// <summary>
		/// Provides methods for logging conversation manager events. This method will register callbacks to keep track of
		/// conversations, dialogues and messages
		/// </summary>
		/// <param name="cm">Conversation manager of this user</param>
		public void Attach(IConversationManager cm)
		{
			//Conversations
			cm.OnConversationAdded += (c, fromStorage) => { if (!fromStorage) AddConversation(c); };
			cm.OnConversationRemoved += (c) => RemoveConversation(c);
			cm.OnConversationChanged += (c) => ConversationChanged(c);
			cm.OnConversationShowStatusChanged += (c) => ConversationChanged(c);

			//Messages
			cm.OnMessageReceived += (qosid, convo, message, senderBlocked) => { AddMessage(message); };
			// A user-generated outgoing message that is still connecting is kept in the unsent
			// dialogue as well as in its own bin.
			cm.OnMessageSent += (convo, message) => {
				AddMessage(message);
				if(message.IsUserGenerated && message.Outgoing && message.ReadState == Message.MessageState.Connecting)
					AddMessageToUnsentList(message);
			};
		}

		private void AddConversation(Conversation convo)
		{
			bool lockTaken = false;
			try
			{
				Monitor.Enter(m_StorageLock, ref lockTaken);

				m_Conversations.Add(convo);

				m_ConversationsDirty = true;

				NotifyDirty();
			}
			finally 
			{
				if (lockTaken)
					Monitor.Exit(m_StorageLock);
			}
		}

		private void RemoveConversation(Conversation convo)
		{
			bool lockTaken = false;
			try
			{
				Monitor.Enter(m_StorageLock, ref lockTaken);

				m_Conversations.Remove(convo);
				// The dialogue is replaced with an empty list instead of being removed, so the
				// dirty write overwrites its stored file with no messages.
				m_Dialogues[convo.Identifier] = new List<Message>();

				m_ConversationsDirty = true;
				m_DialoguesDirty[convo.Identifier] = true; //because we just cleared it out

				NotifyDirty();
			}
			finally 
			{
				if (lockTaken)
					Monitor.Exit(m_StorageLock);
			}
		}

		private void ConversationChanged(Conversation convo)
		{
			bool lockTaken = false;
			try
			{
				Monitor.Enter(m_StorageLock, ref lockTaken);

				m_ConversationsDirty = true;
				// A dialogue not loaded into memory has nothing changed to write (its file stays).
				if (m_Dialogues.ContainsKey(convo.Identifier))
					m_DialoguesDirty[convo.Identifier] = true; //because we dont really know what changed

				NotifyDirty();
			}
			finally 
			{
				if (lockTaken)
					Monitor.Exit(m_StorageLock);
			}
		}

		/// <summary>
		/// Adds a message to its respective dialogue, removing the oldest one if the dialogue
		/// is exceeding storable size.
		/// </summary>
		/// <param name="message">Message to add</param>
		public void AddMessage(Message message)
		{
			bool lockTaken = false;
			try
			{
				Monitor.Enter(m_StorageLock, ref lockTaken);

				LoadDialogue(message.BinId);
				m_Dialogues[message.BinId].Add(message);

				// Caps each dialogue at 100 messages by dropping the earliest added first; for
				// example, adding the 101st message removes index 0.
				while (m_Dialogues[message.BinId].Count > 100)
				{
					m_Dialogues[message.BinId].RemoveAt(0);
				}

				m_DialoguesDirty[message.BinId] = true;

				NotifyDirty();
			}
			finally 
			{
				if (lockTaken)
					Monitor.Exit(m_StorageLock);
			}
		}

		private void AddMessageToUnsentList(Message message)
		{
			bool lockTaken = false;
			try
			{
				Monitor.Enter(m_StorageLock, ref lockTaken);

				LoadDialogue(UNSENT_MESSAGES_DIALOGUE);
				// Unlike AddMessage, this path puts no size cap on the unsent dialogue.
				m_Dialogues[UNSENT_MESSAGES_DIALOGUE].Add(message);
				m_DialoguesDirty[UNSENT_MESSAGES_DIALOGUE] = true;

				NotifyDirty();
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(m_StorageLock);
			}
		}

		public void RemoveMessageFromUnsentList(Message message)
		{
			bool lockTaken = false;
			try
			{
				Monitor.Enter(m_StorageLock, ref lockTaken);

				// Nothing happens if the unsent dialogue was never loaded or does not contain the
				// message. Remove matches using the Message type's equality.
				if (m_Dialogues.ContainsKey(UNSENT_MESSAGES_DIALOGUE) && m_Dialogues[UNSENT_MESSAGES_DIALOGUE].Remove(message))
				{
					m_DialoguesDirty[UNSENT_MESSAGES_DIALOGUE] = true;
					NotifyDirty();
				}
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(m_StorageLock);
			}
		}

		public List<Message> GetUnsentList()
		{
			bool lockTaken = false;
			List<Message> outValue;
			try
			{
				Monitor.Enter(m_StorageLock, ref lockTaken);

				LoadDialogue(UNSENT_MESSAGES_DIALOGUE);
				// Returns the stored list itself, so any change the caller makes also shows up in
				// what is written later.
				outValue = m_Dialogues[UNSENT_MESSAGES_DIALOGUE];
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(m_StorageLock);
			}
			return outValue;
		}
		
		public void AddAllConversations(IEnumerable<Conversation> convos)
		{
			bool lockTaken = false;
			try
			{
				Monitor.Enter(m_StorageLock, ref lockTaken);

				m_Conversations.AddRange(convos);

				m_ConversationsDirty = true;

				NotifyDirty();
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(m_StorageLock);
			}
		}

		public void AddAllMessages(IEnumerable<Message> msgs)
		{
			bool lockTaken = false;
			try
			{
				Monitor.Enter(m_StorageLock, ref lockTaken);

				foreach (Message msg in msgs)
				{
					// AddMessage takes the same lock again, which Monitor allows for the thread
					// that owns it. Each message goes through the 100-message cap.
					AddMessage(msg);
				}
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(m_StorageLock);
			}
		}

		public void ClearAll()
		{
			// Resets in-memory state only and marks nothing dirty, so existing files stay as they
			// are; DeleteOverride is what removes them.
			m_Conversations = new List<Conversation>();
			m_Dialogues = new Dictionary<string, List<Message>>();

			m_ConversationsDirty = false;
			m_DialoguesDirty = new Dictionary<string, bool>();
		}
	}
}
