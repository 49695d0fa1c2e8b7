/*
 * Keeps the signed-in user's profile, loads it from stored settings in Setup, and sends login,
 * registration and profile-change requests through the network manager. Each request method builds
 * an outgoing stanza, subscribes to its OnStateChanged event and then sends it. The handler acts
 * on "Responded" or "Exception": it copies reply values into Profile, saves them to storage and
 * invokes the caller's callback. Setup must run first, since it supplies the device id, the
 * network manager and the conversation manager. The profile methods throw NotAuthorizedException
 * until Authorize stores non-null credentials, and Authorize also hooks RequestUpdates to the
 * conversation manager's OnStreamInitQosReturned event.
 */
using System;

using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Net;
using Fendelix.Phone.Core.Stanzas;
using Fendelix.Phone.Core.Stanzas.Outgoing;
using Fendelix.Phone.Core.Storage;

namespace Fendelix.Phone.Core
{
    public class AccountManager : IAccountManager
    {
        /// <summary>
        /// Created empty in the constructor and never replaced; Setup fills it from stored settings
        /// and the request handlers overwrite its fields from server replies, so callers holding
        /// this reference see later updates.
        /// </summary>
        public UserProfile Profile { get; private set; }

        /// <summary>
        /// Passed into the login and registration requests; it stays null until Setup runs.
        /// </summary>
        private DeviceIdentifier m_DeviceId;
        /// <summary>
        /// Null until Authorize runs; CheckAuthorization tests only this field for null, not the
        /// credentials' content.
        /// </summary>
        private Credentials m_Credentials;
        private ILogger Logger;
        /// <summary>
        /// Every request in this class is sent through SendStanza on this network manager.
        /// </summary>
        private INetworkManager m_Comm;
        /// <summary>
        /// Used only to subscribe RequestUpdates to OnStreamInitQosReturned in Authorize.
        /// </summary>
        private IConversationManager m_Convo;

        public AccountManager(ILogger logger)
        {
            Logger = logger.Get("Account");
            Profile = new UserProfile();
        }

        public void Setup(DeviceIdentifier deviceId, INetworkManager network, IConversationManager convo)
        {
            m_DeviceId = deviceId;
            m_Comm = network;
            m_Convo = convo;
            // Read in stored profile information if any
            var username = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Profile_Username) as string;
            // The as cast yields null both when the setting is absent and when it holds a
            // non-string, so in either case the profile's default is kept.
            if (username != null)
            {
                Profile.Username = username;
            }
            var email = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Profile_Email) as string;
            if (email != null)
            {
                Profile.Email = email;
            }
            // The as bool? cast gives null for a missing or non-bool setting, and HasValue then
            // leaves the default EmailConfirmed in place.
            var emailState = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Profile_EmailConfirmed) as bool?;
            if (emailState.HasValue)
            {
                Profile.EmailConfirmed = emailState.Value;
            }
            var first = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Profile_FirstName) as string;
            if (first != null)
            {
                Profile.FirstName = first;
            }
            var last = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Profile_LastName) as string;
            if (last != null)
            {
                Profile.LastName = last;
            }
            var pic = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Profile_PhotoUrl) as string;
            if (pic != null)
            {
                Profile.PhotoUrl = pic;
            }
            var preview = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Profile_PushPreview) as bool?;
            if (preview.HasValue)
            {
                Profile.PushPreview = preview.Value;
            }
        }

        /// <summary>
        /// Writes all seven fields each time, whatever their values, so storage matches the whole
        /// Profile after each successful reply; Setup reads the same keys back.
        /// </summary>
        private void SaveProfile()
        {
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Profile_Username, Profile.Username);
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Profile_Email, Profile.Email);
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Profile_EmailConfirmed, Profile.EmailConfirmed);
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Profile_FirstName, Profile.FirstName);
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Profile_LastName, Profile.LastName);
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Profile_PhotoUrl, Profile.PhotoUrl);
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Profile_PushPreview, Profile.PushPreview);
        }

        public void Login(string username, string password, AsyncCallback callback)
        {
            var request = new LoginRequest(username, password, m_DeviceId, true);

            // Subscribed before SendStanza so the handler is already attached when the request
            // starts changing state; only the Responded and Exception states are acted on and any
            // other state is ignored.
            request.OnStateChanged += (OutgoingXmppStanza stanza, StateChangedEventArgs args) =>
            {
                // When our Iq is either responded to or has an exception we are done
                switch (args.NewState)
                {
                    case "Responded":
                        {
                            
                            // The success result wraps the request itself, so the caller reads the
                            // login reply from the request's own properties; callback is invoked
                            // without a null check, so a caller must pass one.
                            var asyncResult = new RequestAsyncResult(request);
                            Logger.Debug(string.Format("Logged in: {0}", request.Node));
                            callback.Invoke(asyncResult);
                        }
                        break;

                    case "Exception":
                        {
                            // On failure the result carries the request along with the server's
                            // error text and code.
                            var asyncResult = new RequestAsyncResult(request, request.ErrorText, request.ErrorCode);
                            Logger.Debug(string.Format("Failed to Login: {0}", request.ErrorCode));
                            callback.Invoke(asyncResult);
                        }
                        break;
                }
            };

            m_Comm.SendStanza(request);
		}

        public void Register(string firstName, string lastName, string username, string email, string password, AsyncCallback callback)
        {
            // Handled the same way as Login: one handler for Responded and Exception, subscribed
            // before sending, with the callback invoked in either case.
            var request = new RegistrationRequest(email, password, m_DeviceId, username, firstName, lastName, true);
            request.OnStateChanged += (OutgoingXmppStanza stanza, StateChangedEventArgs args) =>
            {
                // When our Iq is either responded to or has an exception we are done
                switch (args.NewState)
                {
                    case "Responded":
                        {
                            
                            var asyncResult = new RequestAsyncResult(request);
                            Logger.Debug(string.Format("Registered with: {0}", request.Node));
                            callback.Invoke(asyncResult);
                        }
                        break;

                    case "Exception":
                        {
                            var asyncResult = new RequestAsyncResult(request, request.ErrorText, request.ErrorCode);
                            Logger.Debug(string.Format("Failed to Register: {0}", request.ErrorCode));
                            callback.Invoke(asyncResult);
                        }
                        break;
                }
            };

            m_Comm.SendStanza(request);
        }

        public void RequestUpdates()
        {
            // Throws NotAuthorizedException before any stanza is built if Authorize has not stored
            // credentials; the same check guards the three Change methods.
            CheckAuthorization("User profile requested without credentials");
            var upr = new UserProfileRequest();
            upr.OnStateChanged += (OutgoingXmppStanza stanza, StateChangedEventArgs args) =>
            {
                // When our Iq is either responded to or has an exception we are done
                switch (args.NewState)
                {
                    case "Responded":
                        {
                            // A get request starts with every field null, so any element missing
                            // from the reply sets the matching profile field to null and
                            // EmailConfirmed to false; only PushPreview is kept when the reply
                            // lacks it.
                            Profile.Username = upr.Username;
                            Profile.Email = upr.Email;
                            Profile.EmailConfirmed = upr.IsEmailConfirmed;
                            Profile.FirstName = upr.FirstName;
                            Profile.LastName = upr.LastName;
                            if (upr.PushPreview != null)
                            {
                                Profile.PushPreview = upr.PushPreview.Value;
                            }
                            Profile.PhotoUrl = upr.PhotoUrl;
                            // Persisted after the copy so the next Setup restores these values.
                            SaveProfile();
                        }
                        break;

                    case "Exception":
                        {
                            // unable to retrieve profile information, do nothing for now
                        }
                        break;
                }
            };

            m_Comm.SendStanza(upr);
        }

        public void ChangeName(string first, string last, AsyncCallback callback)
        {
            CheckAuthorization("Attempted to change name without credentials");
            // A set request carrying only the names; the null email and push preview keep those
            // elements out of the query.
            var upr = new UserProfileRequest(first, last, null, null);
            upr.OnStateChanged += (OutgoingXmppStanza stanza, StateChangedEventArgs args) =>
            {
                // When our Iq is either responded to or has an exception we are done
                switch (args.NewState)
                {
                    case "Responded":
                        {
                            // Taken from the request after parsing: the request starts with the
                            // values passed in, and the parser replaces them only when the reply
                            // has first or last elements, so a reply without them keeps the sent
                            // names.
                            Profile.FirstName = upr.FirstName;
                            Profile.LastName = upr.LastName;
                            SaveProfile();
                            // The result holds the joined name, e.g. first "Ann" and last "Lee"
                            // give "Ann Lee"; a null part joins as an empty string, giving "Ann ".
                            var asyncResult = new RequestAsyncResult(Profile.FirstName + " " + Profile.LastName);
                            callback.Invoke(asyncResult);
                        }
                        break;

                    case "Exception":
                        {
                            // We encountered an error trying to change the name, finish this
                            // IAR off with an error
                            var asyncResult = 
                                new RequestAsyncResult(upr.ErrorContext, upr.ErrorText, upr.ErrorCode);
                            callback.Invoke(asyncResult);
                        }
                        break;
                }
            };

            m_Comm.SendStanza(upr);
        }
        
        public void ChangeEmail(string email, AsyncCallback callback)
        {
            CheckAuthorization("Attempted to change email without credentials");
            // Only the email element is written; the names and push preview are left out because
            // they are null.
            var upr = new UserProfileRequest(null, null, email, null);
            upr.OnStateChanged += (OutgoingXmppStanza stanza, StateChangedEventArgs args) =>
            {
                // When our Iq is either responded to or has an exception we are done
                switch (args.NewState)
                {
                    case "Responded":
                        {
                            Profile.Email = upr.Email;
                            // The request's confirmed flag starts false and becomes true only if
                            // the reply's email element has confirmed="true", so changing the
                            // address resets it unless the server says otherwise.
                            Profile.EmailConfirmed = upr.IsEmailConfirmed;
                            SaveProfile();

                            var asyncResult = new RequestAsyncResult(Profile.Email);
                            callback.Invoke(asyncResult);
                        }
                        break;

                    case "Exception":
                        {
                            // We encountered an error trying to change the email, finish this
                            // IAR off with an error
                            var asyncResult =
                                new RequestAsyncResult(upr.ErrorContext, upr.ErrorText, upr.ErrorCode);
                            callback.Invoke(asyncResult);
                        }
                        break;
                }
            };

            m_Comm.SendStanza(upr);
        }

        public void ChangePreview(bool preview, AsyncCallback callback)
        {
            CheckAuthorization("Attempted to change push preview without credentials");
            // preview is a non-null bool here, so the push-preview element is always written.
            var upr = new UserProfileRequest(null, null, null, preview);
            upr.OnStateChanged += (OutgoingXmppStanza stanza, StateChangedEventArgs args) =>
            {
                // When our Iq is either responded to or has an exception we are done
                switch (args.NewState)
                {
                    case "Responded":
                        {
                            // The request already holds the sent value, so this is non-null even
                            // when the reply omits push-preview; a reply element replaces it with
                            // true only for the exact text "true".
                            if (upr.PushPreview != null)
                            {
                                Profile.PushPreview = upr.PushPreview.Value;
                            }
                            SaveProfile();
                            // The result carries the boolean preview setting now in the profile.
                            var asyncResult = new RequestAsyncResult(Profile.PushPreview);
                            callback.Invoke(asyncResult);
                        }
                        break;

                    case "Exception":
                        {
                            // We encountered an error trying to change the push preview, finish this
                            // IAR off with an error
                            var asyncResult =
                                new RequestAsyncResult(upr.ErrorContext, upr.ErrorText, upr.ErrorCode);
                            callback.Invoke(asyncResult);
                        }
                        break;
                }
            };

            m_Comm.SendStanza(upr);
        }

        public void Teardown()
        {
            
        }

        public void PrepareForBackground()
        {
            
        }

        /// <summary>
        /// Credentials are set before subscribing, so the RequestUpdates run by the event passes
        /// CheckAuthorization. The handler is subscribed once, however often this runs.
        /// </summary>
        public void Authorize(Credentials credentials)
        {
            m_Credentials = credentials;
            // request updated user profile after authorizing
            m_Convo.OnStreamInitQosReturned -= RequestUpdates;
            m_Convo.OnStreamInitQosReturned += RequestUpdates;
        }

        /// <summary>
        /// Called at the start of each profile method so an unauthorized call fails with the given
        /// message before anything is sent.
        /// </summary>
        private void CheckAuthorization(string errorMessage)
        {
            if (m_Credentials == null)
                throw new NotAuthorizedException(errorMessage);
        }
    }
}
