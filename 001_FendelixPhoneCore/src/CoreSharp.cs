/*
 * Wires the phone core's managers together and drives their lifecycle in a fixed sequence. The
 * constructor builds each manager, Setup passes the managers to one another, and Authorize hands
 * the credentials to each. Teardown or PrepareForBackground then wind the managers down. The
 * managers share this object's Network, Conversations and Contacts instances, so Setup must run
 * before Authorize. When the network manager reports a failed authorization, ClearAllAndTeardown
 * clears state and tears everything down. Lifecycle changes are announced through the
 * OnAuthorized, OnTorndown and OnClearAll events.
 */
using System;

using Fendelix.Phone.Core.Net;
using Fendelix.Phone.Core.Datatypes;

namespace Fendelix.Phone.Core
{
	public class CoreSharp
	{
		public event Action OnAuthorized;
		public event Action OnTorndown;
		public event Action OnClearAll;
		public ILogger Logger { get; private set; }
		public ISessionStrategy SessionStrategy { get; private set; }
		public bool IsAuthorized { get; private set; }
		public IConversationManager Conversations { get; private set; }
		public INetworkManager Network { get; private set; }
		public IContactManager Contacts { get; private set; }
		public IGroupManager Groups { get; private set; }
		public IAccountManager Account { get; private set; }
		public DeviceIdentifier DeviceId { get; private set; }
		public Credentials Credentials { get; private set; }
		public WebTaskManager WebTasks { get; private set; }
		public ServerConfig Server { get; private set; }
		public IAddressBookIntegration AddressBook { get; private set; }

		public CoreSharp (ILogger logger)
		{
			// The core keeps a child logger named "Core" for itself, while each manager receives
			// the caller's original logger.
			Logger = logger.Get ("Core");
			WebTasks = new WebTaskManager ();
			Network = new NetworkManager (logger);
			Account = new AccountManager (logger);
			Contacts = new ContactManager (logger);
			Conversations = new ConversationManager (logger);
			Groups = new GroupManager (logger);
			AddressBook = new AddressBookIntegration ();
		}
		
		public CoreSharp Setup (ServerConfig serverConfig, DeviceIdentifier deviceId, Credentials credentials, ISessionStrategy sessionStrategy)
		{
			Server = serverConfig;
			SessionStrategy = sessionStrategy;
			DeviceId = deviceId;
			Network.OnAuthorizationFailed += AuthorizationFailed;
			
			// Network is set up before the managers that receive it as a Setup argument, and each
			// Setup call runs through Timing.Measure with its arguments.
			Helpers.Timing.Measure (Network.Setup, serverConfig, sessionStrategy, credentials);
			Helpers.Timing.Measure (Account.Setup, deviceId, Network, Conversations);
			Helpers.Timing.Measure (Contacts.Setup, Network, Conversations);
			Helpers.Timing.Measure (Conversations.Setup, serverConfig, Contacts, Network, WebTasks);
			Helpers.Timing.Measure (Groups.Setup, Network, Conversations, Contacts);
			Helpers.Timing.Measure (AddressBook.Setup, Network);
			return this;
		}
		
		public void Authorize (Credentials credentials)
		{
			Credentials = credentials;
			// IsAuthorized turns true before any manager is authorized, and the network manager is
			// authorized last, after the others already hold the credentials.
			IsAuthorized = true;
			WebTasks.Start (credentials);
			Helpers.Timing.Measure (Conversations.Authorize, credentials);
			Helpers.Timing.Measure (Account.Authorize, credentials);
			Helpers.Timing.Measure (Contacts.Authorize, credentials);
			Helpers.Timing.Measure (Groups.Authorize, credentials);
			Helpers.Timing.Measure (AddressBook.Authorize, credentials);
			Helpers.Timing.Measure (Network.Authorize, credentials);
			if (OnAuthorized != null) {
				OnAuthorized ();
			}
		}

		public void PrepareForBackground ()
		{
			// Each manager is wound down in its own try block, so an exception from one is
			// discarded and the remaining steps still run.
			try {
				Network.PrepareForBackground ();
			} catch (Exception) {
			}
			
			try {
				Account.PrepareForBackground ();
			} catch (Exception) {
			}
			
			try {
				Contacts.PrepareForBackground ();
			} catch (Exception) {
			}
		
			try {
				Conversations.PrepareForBackground ();
			} catch (Exception) {
			}
			
			try {
				Groups.PrepareForBackground ();
			} catch (Exception) {
			}
			
			try {
				AddressBook.Teardown ();
			} catch (Exception) {
			}
		}

		public void Teardown ()
		{
			// As in PrepareForBackground, every step swallows its exception, so IsAuthorized is
			// reset and OnTorndown is raised even if some teardown threw.
			try {
				WebTasks.Stop ();
			} catch (Exception) {
			}
			
			try {
				Network.Teardown ();
			} catch (Exception) {
			}
			
			try {
				Account.Teardown ();
			} catch (Exception) {
			}
			
			try {
				Contacts.Teardown ();
			} catch (Exception) {
			}
		
			try {
				Conversations.Teardown ();
			} catch (Exception) {
			}
			
			try {
				Groups.Teardown ();
			} catch (Exception) {
			}
			
			try {
				AddressBook.Teardown ();
			} catch (Exception) {
			}
			
			IsAuthorized = false;
			if (OnTorndown != null) {
				OnTorndown ();
			}
		}

		private void AuthorizationFailed ()
		{
			ClearAllAndTeardown ();
		}

		public void ClearAllAndTeardown ()
		{
			// OnClearAll subscribers run before any manager is torn down.
			if (OnClearAll != null) {
				OnClearAll ();
			}
			Teardown ();
		}
	}
}
