/*
 * Validates login and registration form input, sends the matching account request through the
 * shared core, and reports the outcome through events. A page binds its fields to the string
 * properties and then calls ClickLogin or ClickRegister. Those methods check the input locally and
 * then hand an AsyncCallback to the core's account service. When that callback reports success,
 * AuthorizeCore builds credentials from the request's returned node and authorizes the core before
 * the success event fires. Failures are turned into user-facing messages and raised through the
 * failure events. A separate path sends a username uniqueness stanza directly over the network and
 * reports the reply through its own event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Storage;
using Fendelix.Phone.Core.Net;
using Fendelix.Phone.Core.Stanzas;
using Fendelix.Phone.Core.Stanzas.Outgoing;
using Fendelix.Phone.Core.Helpers;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Platform;

namespace Fendelix.Phone.ViewModel
{
    public class LoginViewModel : ViewModelExtensions
    {
        #region Events
        /// <summary>
        /// Each event starts with an empty delegate, so raising it with no subscribers does not
        /// throw.
        /// </summary>
        public event LoggedIn OnLoggedIn = delegate { };
        public event LoginFailed OnLoginFailed = delegate { };

        public event Registered OnRegistered = delegate { };
        public event RegisterFailed OnRegisterFailed = delegate { };

        public event UsernameUniquenessChecked OnUsernameUniquenessChecked = delegate { };
        public event EmailUniquenessChecked OnEmailUniquenessChecked = delegate { };

        #endregion

        #region Properties

        public string FirstName { get { return m_FirstName; } set { m_FirstName = value; } }
        private string m_FirstName = string.Empty;

        public string LastName { get { return m_LastName; } set { m_LastName = value; } }
        private string m_LastName = string.Empty;

        public string Username { get { return m_Username; } set { m_Username = value; } }
        private string m_Username = string.Empty;

        public string Email { get { return m_Email; } set { m_Email = value; } }
        private string m_Email = string.Empty;

        public string UsernameOrEmail { get { return m_UsernameOrEmail; } set { m_UsernameOrEmail = value; } }
        private string m_UsernameOrEmail = string.Empty;

        public string LoginPassword { get { return m_LoginPassword; } set { m_LoginPassword = value; } }
        private string m_LoginPassword = string.Empty;

        public string RegistrationPassword { get { return m_RegistrationPassword; } set { m_RegistrationPassword = value; } }
        private string m_RegistrationPassword = string.Empty;

        public string RegistrationConfirmPassword { get { return m_RegistrationConfirmPassword; } set { m_RegistrationConfirmPassword = value; } }
        private string m_RegistrationConfirmPassword = string.Empty;

        /// <summary>
        /// Defaults to true.
        /// </summary>
        public bool UploadInfo
        {
            get { return m_UploadInfo; }
            set { m_UploadInfo = value; }
        }
        bool m_UploadInfo = true;

        /// <summary>
        /// Saved to settings only after a successful registration, and not validated before that.
        /// </summary>
        public string PhoneNumber
        {
            get { return m_PhoneNumber; }
            set { m_PhoneNumber = value; }
        }
        private string m_PhoneNumber = string.Empty;

        #endregion

        /// <summary>
        /// Every request and the final authorization go through this instance, which the
        /// constructor receives.
        /// </summary>
        private CoreSharp m_Core;

        public LoginViewModel(CoreSharp core)
        {
            m_Core = core;
        }

        /// <summary>
        /// Call this function to login using the username and password provided in this ViewModel.
        /// </summary>
        public void ClickLogin()
        {
            // The identifier passes if it is either a well-formed username or a valid email, so
            // one field serves both login styles. The password only has to be non-empty; its
            // strength is not checked here.
            if ((FormatHelper.CheckUsername(m_UsernameOrEmail) == FormatHelper.UsernameError.Ok || FormatHelper.isValidEmail(m_UsernameOrEmail)) && m_LoginPassword.Length > 0)
            {
                // The callback runs when the account service finishes the request. IsCompleted
                // true is treated as success, and anything else as failure with details on the
                // request object.
                m_Core.Account.Login(m_UsernameOrEmail, m_LoginPassword, new AsyncCallback((IAsyncResult x) =>
                {
                    RequestAsyncResult result = x as RequestAsyncResult;
                    if (result.IsCompleted)
                    {
                        LoginRequest request = result.AsyncState as LoginRequest;
                        // The core is authorized before OnLoggedIn fires, so handlers already run
                        // against an authorized core.
                        AuthorizeCore(request.Password, request.Node);
                        OnLoggedIn();
                    }
                    else
                    {
                        LoginRequest request = result.AsyncState as LoginRequest;
                        // A timeout is handled before the error-code switch. The network-enabled
                        // flag only chooses which of two messages to show.
                        if (request.ErrorCode == OutgoingXmppStanza.ERROR_CODE_STANZA_TIMEOUT)
                        {
                            var errorMessage = "This is taking longer than it should. You should try again in a bit.";
                            if (!Wp7NetworkHelper.IsNetworkEnabled) // quick heuristic to check for connectivity
                                errorMessage = "Your network is currently disabled. Please enable the network in settings any try again.";
                            OnLoginFailed("Login Failed: " + errorMessage);
                        }
                        else
                        {
                            // Known server error codes map to fixed messages, and the email and
                            // username cases include ErrorContext. Any other code falls through to
                            // the shared default message builder.
                            switch (request.ErrorCode)
                            {
                                case LoginRequest.ERROR_CODE_EMAIL_NOT_REGISTERED:
                                    OnLoginFailed("Login Failed: The email " + request.ErrorContext + " is not registered with Fendelix.");
                                    break;
                                case LoginRequest.ERROR_CODE_USERNAME_NOT_REGISTERED:
                                    OnLoginFailed("Login Failed: The username " + request.ErrorContext + " is not registered with Fendelix.");
                                    break;
                                case LoginRequest.ERROR_CODE_WRONG_PASSWORD:
                                    OnLoginFailed("Login Failed: The password is incorrect.");
                                    break;
                                case LoginRequest.ERROR_CODE_TOO_MANY_DEVICES:
                                    OnLoginFailed("Login Failed: You have tried to Log in too often with different devices.");
                                    break;
                                default:
                                    OnLoginFailed("Login Failed: " + StaticResources.GetDefaultStanzaErrorMessage(request.ErrorCode, request.ErrorText, request.ErrorContext));
                                    break;
                            }
                        }
                    }
                }));
            }
            else
            {
                OnLoginFailed("Cannot Log in: not all fields are filled in properly.");
            }
        }

        /// <summary>
        /// Call this function to register a new account for fendelix using the registered email, username and pw.
        /// </summary>
        public void ClickRegister()
        {
            // The checks run in order and only the first failure is reported. For example,
            // mismatched passwords together with an empty first name produce only "Passwords do
            // not match." Every local failure passes cancel=false.
            if (m_RegistrationConfirmPassword != m_RegistrationPassword)
            {
                OnRegisterFailed("Passwords do not match.", RegistrationError.Password, false);
            }
            else if (FormatHelper.CheckFirstName(m_FirstName) != FormatHelper.FirstLastNameError.Ok)
            {
                OnRegisterFailed("First Name is invalid.", RegistrationError.FirstName, false);
            }
            else if (FormatHelper.CheckLastName(m_LastName) != FormatHelper.FirstLastNameError.Ok)
            {
                OnRegisterFailed("Last Name is invalid.", RegistrationError.LastName, false);
            }
            else if (FormatHelper.CheckUsername(m_Username) != FormatHelper.UsernameError.Ok)
            {
                // CheckUsername is evaluated again and its enum value is cast to int to index
                // UsernameErrorStrings. The string array order therefore has to match the enum
                // order.
                OnRegisterFailed(FormatHelper.UsernameErrorStrings[(int)FormatHelper.CheckUsername(m_Username)], RegistrationError.Username, false);
            }
            else if (m_RegistrationPassword.Length < 4)
            {
                // This runs after the equality check, so both passwords are already the same here.
                // For example, "abc" has length 3 and is rejected, while "abcd" passes.
                OnRegisterFailed("Passwords must be at least four characters long.", RegistrationError.Password, false);
            }
            else if (!FormatHelper.isValidEmail(Email))
            {
                OnRegisterFailed("Please enter a valid email.", RegistrationError.Email, false);
            }
            else
            {
                m_Core.Account.Register(m_FirstName, m_LastName, m_Username, m_Email, m_RegistrationPassword,
                    new AsyncCallback((IAsyncResult x) =>
                    {
                        RequestAsyncResult result = x as RequestAsyncResult;
                        if (result.IsCompleted)
                        {
                            RegistrationRequest request = result.AsyncState as RegistrationRequest;
                            // A completed request can still carry a non-success status. Only
                            // STATUS_SUCCESS leads on to saving settings and authorizing.
                            if (request.Status == RegistrationRequest.STATUS_SUCCESS) // SUCCESS
                            {
                                // The email and phone number are saved before authorization, so
                                // they are already stored when OnRegistered handlers run.
                                FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Profile_Email, m_Email);
                                FileSystemStorage.SaveSetting(FileSystemStorage.Setting.AddressBook_UserPhoneNumber, m_PhoneNumber);                                
                                AuthorizeCore(request.Password, request.Node);
                                OnRegistered();
                            }
                            else
                            {
                                // The cancel flag is true only when the server status is
                                // STATUS_CANCEL_REGISTRATION.
                                OnRegisterFailed(StringResources.RegistrationFailed_Generic, RegistrationError.GeneralError, request.Status == RegistrationRequest.STATUS_CANCEL_REGISTRATION);
                            }
                        }
                        else
                        {
                            RegistrationRequest request = result.AsyncState as RegistrationRequest;
                            if (request.ErrorCode == OutgoingXmppStanza.ERROR_CODE_STANZA_TIMEOUT)
                            {
                                var errorMessage = "This is taking longer than it should. You should try again in a bit.";
                                if (!Wp7NetworkHelper.IsNetworkEnabled) // quick heuristic to check for connectivity
                                    errorMessage = "Your network is currently disabled. Please enable the network in settings any try again.";
                                // Unlike the local validation failures, a timeout always passes
                                // cancel=true.
                                OnRegisterFailed("Registration Failed: " + errorMessage, RegistrationError.GeneralError, true);
                            }
                            else
                            {
                                switch (request.ErrorCode)
                                {
                                    // For taken usernames and emails, ErrorContext is formatted
                                    // into a resource string and the matching field is flagged. As
                                    // elsewhere, cancel follows the request status.
                                    case RegistrationRequest.ERROR_CODE_USERNAME_TAKEN: OnRegisterFailed(StaticResources.GetFormattedString("RegistrationFailed_Username", new object[] { request.ErrorContext }), RegistrationError.Username, request.Status == RegistrationRequest.STATUS_CANCEL_REGISTRATION); break;
                                    case RegistrationRequest.ERROR_CODE_EMAIL_TAKEN: OnRegisterFailed(StaticResources.GetFormattedString("RegistrationFailed_Email", new object[] { request.ErrorContext }), RegistrationError.Email, request.Status == RegistrationRequest.STATUS_CANCEL_REGISTRATION); break;
                                    default: OnRegisterFailed(StaticResources.GetString("RegistrationFailed_Unknown"), RegistrationError.GeneralError, request.Status == RegistrationRequest.STATUS_CANCEL_REGISTRATION); break;
                                }
                            }
                        }
                    }));
            }
        }

        /// <summary>
        /// Only a SHA-1 hash of the password goes into the credentials. The Jid combines the node
        /// returned by the server with the server's XMPP domain and this device's resource.
        /// </summary>
        private void AuthorizeCore(string password, string node)
        {
            Credentials creds = new Credentials(FormatHelper.Sha1Hash(password), new Jid(node, m_Core.Server.XmppDomain, m_Core.DeviceId.Resource));
            m_Core.Authorize(creds);
        }

        /// <summary>
        /// An empty username sends nothing and raises no event, so the caller gets no callback for
        /// it.
        /// </summary>
        public void CheckUsernameUniqueness(string username)
        {
            if (username.Length > 0)
            { 
                UniquenessCheckRequest request = new UniquenessCheckRequest(username, UniquenessCheckRequest.CHECK_USERNAME);
                // The state handler is attached before SendStanza, so a fast reply cannot be
                // missed. State names are compared as plain strings.
                request.OnStateChanged += new OutgoingXmppStanza.StateChanged((OutgoingXmppStanza stanza, StateChangedEventArgs args) =>
                {
                    switch (args.NewState)
                    {
                        case "Responded":
                            // On "Responded" the handler receives the string the server checked
                            // and its IsUnique verdict.
                            if (OnUsernameUniquenessChecked != null)
                                OnUsernameUniquenessChecked(request.StringToCheck, request.IsUnique);
                            break;
                        case "Exception":
                            // On "Exception" the username argument is null. That is how a
                            // subscriber tells a failed check apart from a name that is simply
                            // taken.
                            if (OnUsernameUniquenessChecked != null)
                                OnUsernameUniquenessChecked(null, false);
                            break;
                    }
                });
                // The stanza goes straight to the network layer rather than through the account
                // service and AsyncCallback path used by login and registration.
                m_Core.Network.SendStanza(request);
            }
        }

        public delegate void LoggedIn();
        public delegate void LoginFailed(string message);
        public delegate void Registered();
        /// <summary>
        /// The error value tells the page which field to highlight. Cancel is true for timeouts and
        /// for server responses that carry the cancel-registration status.
        /// </summary>
        public delegate void RegisterFailed(string message, RegistrationError error, bool cancel);
        public delegate void UsernameUniquenessChecked(string username, bool isUnique);
        public delegate void EmailUniquenessChecked(string email, bool isUnique);
    }
}
