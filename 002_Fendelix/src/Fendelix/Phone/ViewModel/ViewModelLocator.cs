/*
 * Holds the app's single core, its file storage and the shared main and account view models in
 * static fields, and hands them out through static and instance properties. The constructor
 * prepares storage, EnsureCore must then build the core, and LoadCore binds storage to that core.
 * LoadCore raises OnLoaded right away when credentials are stored, or otherwise after the first
 * authorization. The view models are created on first access with the current core and are cleared
 * when the core reports it was torn down. The main view model's message and reset events are
 * forwarded to static events.
 */
using System;
using System.Runtime.Serialization.Json;
using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Helpers;
using Fendelix.Phone.Core.Net;
using Fendelix.Phone.Core.Net.Streaming;
using Fendelix.Phone.Core.Storage;
using Fendelix.Phone.Platform;
using Microsoft.Phone.Info;
using System.IO.IsolatedStorage;
using System.ComponentModel;
using GalaSoft.MvvmLight.Threading;

namespace Fendelix.Phone.ViewModel
{
    public class ViewModelLocator : INotifyPropertyChanged
    {
        private static MainViewModel _main = null;
        private static AccountViewModel _account = null;
        private static object _mainLock = new object();
        private static CoreSharp m_Core = null;
        private static FileSystemStorage m_CoreStorage = null;
        private static ViewModelLocator m_Instance = null;
        private static Credentials m_Credentials = null;
        public static event Action OnReset;
        public static event Action<Message, bool> OnNewMessage;
        public static event Action OnLoaded;
        public event PropertyChangedEventHandler PropertyChanged;

        public static ILogger Logger;

        /// <summary>
        /// OnHiding and OnExit do nothing until a core exists.
        /// </summary>
        public static void OnHiding()
        {
            if (m_Core != null)
                m_Core.PrepareForBackground();
        }

        public static void OnExit()
        {
            if (m_Core != null)
                m_Core.Teardown();
        }

        /// <summary>
        /// Each new instance replaces m_Instance and builds a fresh storage object. An instance
        /// must exist before LoadCore or GetCredentials, which use that storage.
        /// </summary>
        public ViewModelLocator()
        {
            m_Instance = this;
            m_CoreStorage = new FileSystemStorage();
            m_CoreStorage.Setup(new Wp7FileSystem());
        }

        public static void Init()
        {
        }

        public static bool IsLoaded { get; private set; }

        private static CoreSharp CreateCore()
        {
            Timing.Mark("Creating Core");
            // The production server is used unless a saved server title names an entry in
            // GlobalConfigList.
            var config = ServerConfig.ProductionServer;
            Logger = Wp7Logger.Open();
            string fendelixConfig = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Network_ServerTitle) as string;
            if (fendelixConfig != null && ServerConfig.GlobalConfigList.ContainsKey(fendelixConfig))
            {
                config = ServerConfig.GlobalConfigList[fendelixConfig];
            }
            // If reading DeviceUniqueId throws, the error is logged and the empty array stays in
            // place.
            byte[] deviceUniqueId = new byte[0];
            try
            {
                deviceUniqueId = DeviceExtendedProperties.GetValue("DeviceUniqueId") as byte[];
            } catch( Exception ex )
            {
                Wp7Logger.Base.Exception("CreateCore", ex);
            }
            var deviceIdentifier = new DeviceIdentifier(
                                                        FormatHelper.ToHexString(deviceUniqueId), "CWP");
            ISessionStrategy strategy = new StreamingSessionStrategy(Logger);
            var coreSharp = new CoreSharp(Logger);
            Credentials credentials = null;
            string alias = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Credentials_Jid) as string;
            string password = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Credentials_Password) as string;
            // Saved credentials reach the core only when both the id and the password are present;
            // otherwise the core is set up with null.
            if (alias != null && password != null)
            {
                credentials = new Credentials(password, Jid.FromString(alias));
            }
            coreSharp.Setup(config, deviceIdentifier, credentials, strategy);
            
            return coreSharp;
        }

        public static void LoadCore()
        {
            Timing.Mark("Loading Core");
            // m_Core must already be set through EnsureCore, because storage is bound to it before
            // loading.
            m_CoreStorage.Bind(m_Core);
            m_CoreStorage.LoadFromStorage();
            m_Credentials = m_CoreStorage.LoadCredentials();
            if (m_Credentials != null)
            {
                // With stored credentials, the calling thread blocks until storage has finished
                // loading, and OnLoaded is raised before authorizing.
                m_CoreStorage.StorageCompleteEvent.WaitOne();
                IsLoaded = true;
                if (OnLoaded != null)
                    OnLoaded();
                m_Core.Authorize(m_Credentials);
            }
            else
            {
                // Without credentials, loading counts as done at the first authorization. The
                // IsLoaded check keeps later authorizations from raising OnLoaded again.
                m_Core.OnAuthorized += () =>
                                           {
                                               if (!IsLoaded)
                                               {
                                                   IsLoaded = true;
                                                   if (OnLoaded != null)
                                                       OnLoaded();
                                               }
                                               
                                           };
            }
        }

        public static bool HasCore { get { return m_Core != null; } }
        public static Credentials GetCredentials()
        {
            // A null result is not cached, so storage is asked again on the next call.
            if (m_Credentials == null)
                m_Credentials = m_CoreStorage.LoadCredentials();
            return m_Credentials;
        }

        public static MainViewModel MainStatic
        {
            get
            {
                if (_main == null)
                {
                    // Each new MainViewModel gets its forwarders here. After ClearMain, the next
                    // read builds a fresh view model and wires it up again.
                    CreateMain();
                    // The lambdas read the static events when they are raised, so subscribers
                    // added later still receive them; with none, nothing is raised.
                    _main.OnNewMessage += (message, notify) => { var handler = OnNewMessage; if (handler != null) handler(message, notify); };
                    _main.OnReset += () => { var handler = OnReset; if (handler != null) handler(); };
                }

                return _main;
            }
        }

        public MainViewModel Main
        {
            get {
                return MainStatic;
            }
        }

        public static AccountViewModel AccountStatic
        {
            get
            {
                if (_account == null)
                {
                    CreateAccount();
                }
                return _account;
            }
        }

        public AccountViewModel Account
        {
            get {
                return AccountStatic;
            }
        }

        public LoginViewModel Login
        {
            get {
                // A new LoginViewModel is built on every read of this property.
                return new LoginViewModel(m_Core);
            }
        }

        public static void ClearMain()
        {
            lock (_mainLock)
            {
                if (_main != null)
                {
                    _main.Cleanup();
                    _main = null;
                }
            }
        }

        public static void ClearAccount()
        {
            // Unlike ClearMain, this runs without taking the lock.
            if (_account != null)
            {
                _account.Cleanup();
                _account = null;
            }
        }

        public static void CreateMain() {
            lock (_mainLock)
            {
                if (_main == null)
                {
                    _main = new MainViewModel(m_Core);
                    // Every creation adds another OnTorndown handler. Repeats are harmless,
                    // because Cleanup skips view models that are already null.
                    m_Core.OnTorndown += () => Cleanup();
                }
            }
        }

        void NotifyPropertyChanged(String property)
        {
            // PropertyChanged is raised on the UI thread, and the handler is checked there rather
            // than at the call.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
                                                      {
                                                          if (PropertyChanged != null)
                                                              PropertyChanged(this, new PropertyChangedEventArgs(property));
                                                      });
        }

        public static void CreateAccount()
        {
            if (_account == null)
            {
                _account = new AccountViewModel(m_Core);
            }
        }

        public static void Cleanup()
        {
            ClearMain();
            ClearAccount();
        }

        /// <summary>
        /// Returns true only when this call built the core, and false when one already existed.
        /// </summary>
        public static bool EnsureCore()
        {
            if (m_Core == null)
            {
                m_Core = CreateCore();
                return true;
            }
            return false;
        }

        public static void Reset()
        {
            // In addition to tearing down the core
            // WP7 should also tell the sharp core to tear down existing convos
            m_Credentials = null;
            // Credentials are dropped first so that a later GetCredentials reloads them from
            // storage.
            if (_main != null)
                _main.Reset();
            if (m_Core != null)
                m_Core.ClearAllAndTeardown();
        }
    }
}
