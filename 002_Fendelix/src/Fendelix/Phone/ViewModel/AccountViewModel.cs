/*
 * Exposes the signed-in user's profile to data binding and turns account change requests into
 * success and failure callbacks. The constructor takes the profile from the core account, or uses
 * a placeholder in design mode. It then registers which profile property names map to which
 * properties here. Each change method passes a callback to the core account that turns the async
 * result into successAction or a failure message. Address-book uploads report their hit count
 * through one stored callback.
 */
using System;
using Fendelix.Phone.Core.Net;
using Fendelix.Phone.Core.Stanzas;
using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Datatypes;

namespace Fendelix.Phone.ViewModel
{
    public class AccountViewModel : ViewModelExtensions
    {
        /// <summary>
        /// Stays null in design mode, so Jid, the change methods, the uploads and UpdateAccount can
        /// only run outside design mode.
        /// </summary>
        CoreSharp m_Core;
        UserProfile m_Profile;

        public string Jid
        {
            get
            {
                // Returns null until credentials exist.
                if ( m_Core.Credentials != null )
                {
                    return m_Core.Credentials.Jid.Identifier;
                }

                return null;
            }
        }

        public string Email
        {
            get { return m_Profile.Email; }
        }

        public string Username
        {
            get { return m_Profile.Username; }
        }

        public string DisplayName
        {
            // Joins the names with one space, and string concatenation treats null as empty:
            // FirstName "Ann" with a null LastName gives "Ann ".
            get { return m_Profile.FirstName + " " + m_Profile.LastName; }
        }

        public string FirstName
        {
            get { return m_Profile.FirstName; }
        }

        public string LastName
        {
            get { return m_Profile.LastName; }
        }

        public string AccountStatus
        {
            get
            {
                // Computed from EmailConfirmed, which is why EmailConfirmed is redirected to this
                // property in the constructor.
                if ( !m_Profile.EmailConfirmed )
                    return "Unconfirmed";
                else
                    return "Confirmed";
            }
        }

        public bool EmailConfirmed
        {
            get { return m_Profile.EmailConfirmed; }
        }

        public bool PushPreview
        {
            get { return m_Profile.PushPreview; }
        }

        public AccountViewModel( CoreSharp core )
        {
            // In design mode only a placeholder profile is set, and m_Core stays null, so the
            // address-book subscription below is skipped.
            if ( IsInDesignMode )
            {
                m_Profile = new UserProfile 
                {
                    FirstName = "Mike",
                    LastName = "FakePerson",
                    Email = "fake@messenger.example",
                    EmailConfirmed = false,
                    PhotoUrl = "http://cheezdailysquee.files.wordpress.com/2011/03/ed6d4d8a-f568-4122-a9de-3003392bfa6a.jpg",
                    Username = "wowimfake"
                };
            }
            else
            {
                m_Core = core;
                m_Profile = m_Core.Account.Profile;
            }

            if ( m_Core != null )
            {
                m_Core.AddressBook.OnAddressBookUploadComplete += AddressBookUploadComplete;
            }

            // EmailConfirmed is registered twice: once for AccountStatus, which is computed from
            // it, and once for its own property.
            RedirectBinding( m_Profile, "Email", "Email" );
            RedirectBinding( m_Profile, "EmailConfirmed", "AccountStatus" );
            RedirectBinding( m_Profile, "Username", "Username" );
            RedirectBinding( m_Profile, "EmailConfirmed", "EmailConfirmed" );
            RedirectBinding( m_Profile, "FirstName", "FirstName" );
            RedirectBinding( m_Profile, "LastName", "LastName" );
            RedirectBinding( m_Profile, "DisplayName", "DisplayName" );
            RedirectBinding( m_Profile, "PushPreview", "PushPreview" );
        }
        
        /// <summary>
        /// If the result is not a RequestAsyncResult, neither action runs. A completed result calls
        /// successAction; any other result calls failedAction with a prefix and the default stanza
        /// error text.
        /// </summary>
        public void ChangeName( string first, string last, Action successAction, Action<string> failedAction )
        {
            m_Core.Account.ChangeName
            ( first, last, 
                ( IAsyncResult result ) =>
                {
                    RequestAsyncResult rarr = result as RequestAsyncResult;
                    if ( rarr == null ) return;

                    if ( rarr.IsCompleted )
                    {
                        successAction();
                    }
                    else
                    {
                        failedAction( "Failed to change name: " + StaticResources.GetDefaultStanzaErrorMessage( rarr.ErrorCode, rarr.ErrorText, rarr.AsyncState ) );
                    }
                }
            );
        }

        public void ChangeEmail( string email, Action successAction, Action<string> failedAction )
        {
            m_Core.Account.ChangeEmail
            ( email, 
                ( IAsyncResult result ) =>
                {
                    RequestAsyncResult rarr = result as RequestAsyncResult;
                    if ( rarr == null ) return;

                    if ( rarr.IsCompleted )
                    {
                        successAction();
                    }
                    else
                    {
                        failedAction( "Failed to change email: " + StaticResources.GetDefaultStanzaErrorMessage( rarr.ErrorCode, rarr.ErrorText, rarr.AsyncState ) );
                    }
                }
            );
        }

        /// <summary>
        /// Sends the current profile email through ChangeEmail again to request a new confirmation.
        /// </summary>
        public void ResendEmailConfirmation( Action successAction, Action<string> failedAction )
        {
            m_Core.Account.ChangeEmail
            ( m_Profile.Email,
                ( IAsyncResult result ) =>
                {
                    RequestAsyncResult rarr = result as RequestAsyncResult;
                    if ( rarr == null ) return;

                    if ( rarr.IsCompleted )
                    {
                        successAction();
                    }
                    else
                    {
                        failedAction( "Failed to resend email confirmation: " + StaticResources.GetDefaultStanzaErrorMessage( rarr.ErrorCode, rarr.ErrorText, rarr.AsyncState ) );
                    }
                }
            );
        }

        public void ChangePreview( bool preview, Action successAction, Action<string> failedAction )
        {
            m_Core.Account.ChangePreview
            ( preview,
                ( IAsyncResult result ) =>
                {
                    RequestAsyncResult rarr = result as RequestAsyncResult;
                    if ( rarr == null ) return;

                    if ( rarr.IsCompleted )
                    {
                        successAction();
                    }
                    else
                    {
                        failedAction( "Failed to change push preview: " + StaticResources.GetDefaultStanzaErrorMessage( rarr.ErrorCode, rarr.ErrorText, rarr.AsyncState ) );
                    }
                }
            );
        }
        
        /// <summary>
        /// Holds one callback. A second UploadFullAddressBook replaces the first, and the callback
        /// is never cleared, so later completions also call it, including those after
        /// UploadEmptyAddressBook.
        /// </summary>
        Action<int> m_AddressBookUploadCompleteCallback;
        public void UploadFullAddressBook( Action<int> completeCallback )
        {
            m_AddressBookUploadCompleteCallback = completeCallback;
            m_Core.AddressBook.SendFullAddressBookUploadRequest();
        }

        public void UploadEmptyAddressBook()
        {
            m_Core.AddressBook.SendEmptyAddressBookUploadRequest();
        }

        /// <summary>
        /// Subscribed to the address book's upload-complete event in the constructor, and only
        /// outside design mode.
        /// </summary>
        private void AddressBookUploadComplete( int hits )
        {
            if ( m_AddressBookUploadCompleteCallback != null )
            {
                m_AddressBookUploadCompleteCallback( hits );
            }
        }
        
        /// <summary>
        /// Passes the request to the core account; no callback is taken here.
        /// </summary>
        public void UpdateAccount()
        {
            m_Core.Account.RequestUpdates();
        }

    }
}
