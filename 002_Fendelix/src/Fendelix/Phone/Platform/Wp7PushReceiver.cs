/*
 * Manages a Windows Phone push notification channel. It finds or opens the channel, binds it to
 * the tile and toast, and reports the channel URI to the server as a push-token stanza. Setup must
 * run first because it supplies the logger, network and stanza router that the other members use.
 * Authorize then allows URI sends, and Start builds the channel on a background thread. The
 * channel's URI-updated and error events lead back into sending and rebuilding, and raw HTTP
 * notifications are parsed as XML for the stanza router. The acknowledged URI is saved in storage
 * so ChannelOpen holds across runs, and Disable saves it as empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Net;
using Fendelix.Phone.Core.Stanzas;
using Microsoft.Phone.Notification;
using Fendelix.Phone.Core.Storage;
using Fendelix.Phone.Core.Stanzas.Outgoing;
using System.Xml.Schema;
using System.Collections.ObjectModel;

namespace Fendelix.Phone.Platform
{
    public class Wp7PushReceiver : IPushReceiver
    {
        /// <summary>
        /// HttpNotificationChannel.Find looks the channel up by this name, so a channel opened in
        /// an earlier run is reused instead of being created again.
        /// </summary>
        const string NotificationChannelName = "FendelixChannel";
        const string NotificationServiceName = "blackberry-fendelix";

        /// <summary>
        /// Null until CreateNotificationChannel runs on the thread from Start, and null again after
        /// Stop; callers on other threads read it.
        /// </summary>
        public HttpNotificationChannel m_Channel;

        ILogger Logger;

        /// <summary>
        /// Set only by Authorize. Until then SendChannelUri drops every URI, and Authorize sends
        /// the current one.
        /// </summary>
        bool m_Authorized = false;
        /// <summary>
        /// Becomes true when the server answers a token request, or when Setup loads a saved token;
        /// ChannelOpen returns it.
        /// </summary>
        bool m_ChannelWasSent = false;
        IncomingStanzaRouter m_StanzaRouter;
        INetworkManager m_Network;

        /// <summary>
        /// Retries allowed after a failed token request. Each new channel URI,
        /// CreateNotificationChannel and Enable reset the counter to this value.
        /// </summary>
        const int DEFAULT_SEND_RETRIES = 3;
        /// <summary>
        /// The failure handler tests and post-decrements this value: 3, 2 and 1 pass and 0 stops,
        /// so one URI gets at most four attempts.
        /// </summary>
        int m_SendRetries = DEFAULT_SEND_RETRIES;
        /// <summary>
        /// Holds the URI loaded from storage or the last URI the server acknowledged.
        /// </summary>
        string m_PushToken;

        #region IPushReceiver implementation

        /// <summary>
        /// Logger, the router and the network are only assigned here, so the handlers and
        /// SendChannelUri need Setup to have run first.
        /// </summary>
        public void Setup( INetworkManager network, ILogger logger )
        {
            // A URI saved from an earlier run marks the channel as already sent, so ChannelOpen is
            // true before any new send. Disable saves an empty string, which is no URI.
            string pushToken = FileSystemStorage.LoadSetting( FileSystemStorage.Setting.Network_PushToken ) as string;
            if ( !string.IsNullOrEmpty( pushToken ) )
            {
                m_PushToken = pushToken;
                m_ChannelWasSent = true;
            }

            this.m_StanzaRouter = network.StanzaRouter;
            this.m_Network = network;
            IsEnabled = true;

            // Logger is null before this line, and SendChannelUri and ErrorOccurred call it.
            Logger = logger.Get( "Push" );
        }

		/// <summary>
		/// Posts a tile update to the channel's own URI, so the update comes back to this device
		/// through the push service. Returns without sending if there is no channel or URI, or if
		/// reading them throws.
		/// </summary>
		public void UpdateTile2( int count, string url, string text )
		{
			Uri uri;
			try
			{
				if ( m_Channel != null && m_Channel.ChannelUri != null )
				{
					uri = m_Channel.ChannelUri;
				}
				else
				{
					return;
				}
			}
			catch
			{
				return;
			}

			// In the string.Format call below, {0} is the background image url, {1} the count and
			// {2} the title text.
			string message = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + 
				"<wp:Notification xmlns:wp=\"WPNotification\">" +
				"<wp:Tile>" +
				"<wp:BackgroundImage>{0}</wp:BackgroundImage>" +
				"<wp:Count>{1}</wp:Count>" +
				"<wp:Title>{2}</wp:Title>" +		
				"</wp:Tile>" +
				"</wp:Notification>";

			byte[] content = UTF8Encoding.UTF8.GetBytes( string.Format( message, url, count, text ) );
			
		    System.Net.HttpWebRequest request = ( System.Net.HttpWebRequest ) System.Net.HttpWebRequest.Create( uri );
		    request.Headers[ "X-MessageID" ] = System.Guid.NewGuid().ToString();
		    // The tile target with class 1 marks this as a tile notification for immediate
		    // delivery.
		    request.Headers[ "X-NotificationClass" ] = "1";
		    request.Headers[ "X-WindowsPhone-Target" ] = "token";
		    request.ContentType = "text/xml";
		    request.Method = "POST";
			request.AllowAutoRedirect = true;

			// The body is written and the response fetched asynchronously. The response stream is
			// closed unread, and errors in either stage are swallowed, so the caller never learns
			// the outcome.
			request.BeginGetRequestStream(
				new AsyncCallback(
					delegate( IAsyncResult asRequest )
					{
						try
						{
							using ( Stream requestStream = request.EndGetRequestStream( asRequest ) )
							{
								requestStream.Write( content, 0, content.Length );
								requestStream.Flush();
							}

							request.BeginGetResponse(
								new AsyncCallback(
									delegate( IAsyncResult asResponse )
									{
										try
										{
											using ( System.Net.WebResponse response = request.EndGetResponse( asResponse ) )
											{
												using ( Stream responseStream = response.GetResponseStream() )
												{
													responseStream.Close();
												}
											}
										}
										catch
										{

										}
									}
							    ), request
							);
						}
						catch
						{

						}
				}
		        ), request
		    );
		}

        /// <summary>
        /// The flag is set before the check. If there is no URI yet, CreateNotificationChannel or
        /// ChannelUriUpdated sends it later. The retry counter is not reset here.
        /// </summary>
        public void Authorize()
        {
            m_Authorized = true;

            try
            {
                if ( m_Channel != null &&
                     m_Channel.ChannelUri != null &&
                     IsEnabled )
                {
                    SendChannelUri( m_Channel.ChannelUri.ToString() );
                }
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Returns before the channel exists, so m_Channel may still be null or an older instance
        /// right after this call.
        /// </summary>
        public void Start()
        {
            Thread t = new Thread( delegate()
            {
                CreateNotificationChannel();
            } );
            t.Start();
        }


        /// <summary>
        /// Unbinds the tile and toast before closing. Clearing the field makes BindToTile,
        /// BindToToast and UpdateTile2 do nothing until the channel is built again.
        /// </summary>
        public void Stop()
        {
            //  Close the notification channel if it is open
            if ( m_Channel != null )
            {
                m_Channel.UnbindToShellTile();
                m_Channel.UnbindToShellToast();
                m_Channel.Close();
            }

            m_Channel = null;
        }

        /// <summary>
        /// Means a URI was acknowledged by the server or loaded from storage; it does not show
        /// whether m_Channel is currently open.
        /// </summary>
        public bool ChannelOpen
        {
            get
            {
                return m_ChannelWasSent;
            }
        }

        #endregion

        /// <summary>
        /// If the URI is still null after Open, sending and binding wait for ChannelUriUpdated.
        /// Every exception inside is caught and ignored.
        /// </summary>
        public void CreateNotificationChannel()
        {
            //Check to see if the channel already exists
            bool channelExists = true;

            try
            {
                m_Channel = HttpNotificationChannel.Find( NotificationChannelName );

                //Create the notification channel
                if ( m_Channel == null )
                {
                    m_Channel = new HttpNotificationChannel( NotificationChannelName, "wpns.messenger.example" );
                    channelExists = false;
                }

                // Find may return the instance already subscribed here (ErrorOccurred rebuilds
                // through this method), so each handler is removed before it is added and is
                // subscribed once.
                m_Channel.ChannelUriUpdated -= ChannelUriUpdated;
                m_Channel.ChannelUriUpdated +=
                    new EventHandler<NotificationChannelUriEventArgs>( ChannelUriUpdated );

                m_Channel.HttpNotificationReceived -= HttpNotificationReceived;
                m_Channel.HttpNotificationReceived += new EventHandler<HttpNotificationEventArgs>( HttpNotificationReceived );

                m_Channel.ShellToastNotificationReceived -= ShellToastNotificationReceived;
                m_Channel.ShellToastNotificationReceived += new EventHandler<NotificationEventArgs>( ShellToastNotificationReceived );

                m_Channel.ErrorOccurred -= ErrorOccurred;
                m_Channel.ErrorOccurred += new EventHandler<NotificationChannelErrorEventArgs>( ErrorOccurred );

                //If the channel was just created, open it
                if ( !channelExists )
                {
                    // Only a newly created channel is opened; a channel returned by Find is used
                    // as it is.
                    m_Channel.Open();
                }

                if ( m_Channel.ChannelUri != null )
                {
                    //Get the URI that the MPNs use to internally identify the device
                    if ( IsEnabled )
                    {
                        // Gives this URI the full retry budget before sending.
                        m_SendRetries = DEFAULT_SEND_RETRIES;
                        SendChannelUri( m_Channel.ChannelUri.ToString() );
                    }

                    // Binding runs even when IsEnabled is false; only the URI send depends on it.
                    BindToTile();
                    BindToToast();
                }
            }
            catch ( Exception )
            {

            }
        }

        /// <summary>  Send the URI the MPNS uses to identify the device </summary>
        private void SendChannelUri( string uri )
        {
            // A URI arriving before Authorize is dropped here; Authorize sends the channel's URI
            // again.
            if ( !m_Authorized )
            {
                return;
            }

            Logger.Debug( "Sending new push channel URI: " + uri );

            PushTokenRequest request = new PushTokenRequest( uri );
            request.OnStateChanged +=
                    delegate( OutgoingXmppStanza stanza, StateChangedEventArgs args )
                    {
                        // States are compared as strings. Only "Responded" and "Exception" act,
                        // and every other state is ignored.
                        if ( args.NewState == "Responded" )
                        {
                            m_PushToken = uri;
                            m_ChannelWasSent = true;
                            // Saving the URI makes the next Setup treat the channel as already
                            // sent.
                            FileSystemStorage.SaveSetting( FileSystemStorage.Setting.Network_PushToken, uri );
                        }
                        else if ( args.NewState == "Exception" )
                        {
                            if ( m_SendRetries-- > 0 )
                            {
                                // The retry is queued on the UI dispatcher, not called from inside
                                // this state callback, and it resends the same captured uri.
                                GalaSoft.MvvmLight.Threading.DispatcherHelper.UIDispatcher.BeginInvoke(
                                    () => SendChannelUri( uri )
                                );
                            }
                        }
                     };

            m_Network.SendStanza( request );
        }
                

        #region Event handlers for pushchannel events

        /// <summary>
        /// This event handler is triggered when the URI is updated, requiring the app to send it again
        /// </summary>
        private void ChannelUriUpdated( object sender, NotificationChannelUriEventArgs e )
        {
            // A new URI starts over with the full retry count.
            m_SendRetries = DEFAULT_SEND_RETRIES;

            if ( IsEnabled )
            {
                SendChannelUri( e.ChannelUri.ToString() );
            }

            BindToTile();
            BindToToast();
        }

        /// <summary>
        /// Logs the four listed error types and nothing for any other type. It then always rebuilds
        /// through CreateNotificationChannel, which removes each handler before adding it.
        /// </summary>
        private void ErrorOccurred( object sender, NotificationChannelErrorEventArgs e )
        {
            switch ( e.ErrorType )
            {
                case ChannelErrorType.ChannelOpenFailed:
                    Logger.Error( "Failed to open push channel" );
                    break;
                case ChannelErrorType.MessageBadContent:
                    Logger.Error( "Bad message content" );
                    break;
                case ChannelErrorType.NotificationRateTooHigh:
                    Logger.Error( "Notification rate too high" );
                    break;
                case ChannelErrorType.PayloadFormatError:
                    Logger.Error( "Bad payload format" );
                    break;
            }

            CreateNotificationChannel();
        }

        /// <summary>  Use for toast notifications when app is running</summary>
        private void ShellToastNotificationReceived( object sender, NotificationEventArgs e )
        {
            if ( e.Collection != null )
            {
                Dictionary<string, string> toastcol = e.Collection as Dictionary<string, string>;

                StringBuilder str = new StringBuilder();
                foreach ( string key in toastcol.Keys )
                {
                }
            }
        }

        /// <summary>
        /// Needs both a body and headers. The body is wrapped in an XML reader and given to the
        /// incoming stanza router.
        /// </summary>
        private void HttpNotificationReceived( object sender, HttpNotificationEventArgs e )
        {

            if ( e.Notification.Body != null && e.Notification.Headers != null )
            {
                StreamReader sr = new StreamReader( e.Notification.Body );
                m_StanzaRouter.HandleIncomingStream(
                    XmppCommon.CreateXmlReader( sr )
                );
            }
        }

        #endregion

        /// <summary>Binds the push channel to the tile in order for the tile to update remotely</summary>
        private void BindToTile()
        {
            // Skips the bind when the tile is already bound or there is no channel.
            if ( m_Channel == null || m_Channel.IsShellTileBound )
            {
                return;
            }

            // These are the hosts the bound tile may load remote images from.
            Collection<Uri> uris = new Collection<Uri>()
            {
                new Uri( "http://push1.messenger.example:8080/" ),
                new Uri( "http://push1.messenger.example/" ),
                new Uri( "http://push2.messenger.example/" ),
                new Uri( "http://pushbeta.messenger.example:8080/" ),
                new Uri( "http://tile.messenger.example/" )
            };

            try
            {
                // Only InvalidOperationException is caught here; other errors reach the caller,
                // and CreateNotificationChannel swallows them.
                m_Channel.BindToShellTile( uris );
            }
            catch ( InvalidOperationException )
            {
                
            }
        }

        /// <summary>Binds the push channel to toast notifications</summary>
        private void BindToToast()
        {
            if ( m_Channel == null )
            {
                return;
            }

            // There is no try block here, so a failed bind throws to the caller.
            if ( !m_Channel.IsShellToastBound )
            {
                m_Channel.BindToShellToast();
            }
        }

        /// <summary>
        /// IsEnabled is cleared first so that no callback still running sends a URI. The empty
        /// saved token keeps the next Setup from treating the channel as sent.
        /// </summary>
        public void Disable()
        {
            IsEnabled = false;
            Logger.Debug( "Clearing push channel URI" );
            Stop();
            FileSystemStorage.SaveSetting( FileSystemStorage.Setting.Network_PushToken, string.Empty );
        }

        /// <summary>
        /// Start is asynchronous, so m_Channel is often still null here; the access then throws and
        /// the catch ignores it. In that case the background CreateNotificationChannel sends the
        /// URI, because IsEnabled is already true.
        /// </summary>
        public void Enable()
        {
            IsEnabled = true;
            Start();

            try
            {
                if ( m_Channel.ChannelUri != null )
                {
                    m_SendRetries = DEFAULT_SEND_RETRIES;
                    SendChannelUri( m_Channel.ChannelUri.ToString() );
                }
            }
            catch
            {

            }
            
        }

        /// <summary>
        /// True after Setup or Enable and false after Disable. It controls URI sends, not tile or
        /// toast binding.
        /// </summary>
        public bool IsEnabled
        {
            get;
            private set;
        }
    }
}
