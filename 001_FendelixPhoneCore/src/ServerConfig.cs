/*
 * Holds the connection and media-upload settings for one server and keeps a static registry of the
 * built-in servers. The static constructor builds a production entry and a beta entry, which
 * differ only in title and connection address. It indexes both by Title in GlobalConfigList.
 */
using System.Collections.Generic;

namespace Fendelix.Phone.Core
{
	public class ServerConfig
	{
		public string Title
		{
			get;
			set;
		}
		public string Address
		{
			get;
			set;
		}
		public bool UseTls
		{
			get;
			set;
		}
		public int Port
		{
			get;
			set;
		}
		public string XmppDomain
		{
			get;
			set;
		}
		public string ProfilePicUploadUrl
		{
			get;
			set;
		}
		public string ProfilePicDownloadUrl
		{
			get;
			set;
		}
		public string ChatPicUploadUrl
		{
			get;
			set;
		}

		/// <summary>
		/// Ignores this instance, because every ServerConfig returns the values of the same shared
		/// registry.
		/// </summary>
		public ICollection<ServerConfig> ConfigList
		{
			get
			{
				return GlobalConfigList.Values;
			}
		}

		public ServerConfig()
		{
		}

		public ServerConfig( string title, string address, int port, bool useTls, string xmppDomain, string profilePicUpload, string profilePicDownload, string chatPicUpload )
		{
			this.Title = title;
			this.Address = address;
			this.Port = port;
			this.UseTls = useTls;
			this.XmppDomain = xmppDomain;
			this.ProfilePicUploadUrl = profilePicUpload;
			this.ProfilePicDownloadUrl = profilePicDownload;
			this.ChatPicUploadUrl = chatPicUpload;
		}

		public static readonly ServerConfig ProductionServer;
		public static readonly ServerConfig BetaServer;

		/// <summary>
		/// Keyed by Title, and Dictionary.Add throws on a repeated title, so each entry added here
		/// needs a distinct one.
		/// </summary>
		public static Dictionary<string, ServerConfig> GlobalConfigList;

		/// <summary>
		/// Runs once before the type is first used, so both built-in servers and the registry exist
		/// before any caller reads them.
		/// </summary>
		static ServerConfig()
		{
			ProductionServer = new ServerConfig( "Production",	"xmpp.chatservice.example", 5222, true, "talk.chatservice.example",	"http://picsup.chatservice.example/profilepics", "http://pics.chatservice.example/",
														"https://files.chatservice.example/content/files/" );
			BetaServer = new ServerConfig( "Beta",	"xmppbeta.chatservice.example",	5222, true, "talk.chatservice.example", "http://picsup.chatservice.example/profilepics",	"http://pics.chatservice.example/",
														"https://files.chatservice.example/content/files/" );

			GlobalConfigList = new Dictionary<string, ServerConfig>();
			GlobalConfigList.Add( ProductionServer.Title, ProductionServer );			
			GlobalConfigList.Add( BetaServer.Title, BetaServer );
		}
	}
}
