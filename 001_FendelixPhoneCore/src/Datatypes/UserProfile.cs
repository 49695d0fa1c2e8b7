/*
 * Holds a user's profile fields and raises PropertyChanged whenever one is assigned, naming the
 * property through the text form of the UserProfileProperties enum.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace Fendelix.Phone.Core.Datatypes
{
	public class UserProfile: INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		
		/// <summary>
		/// Nothing is raised when there are no subscribers; the event's property name is the enum
		/// member's name as returned by ToString.
		/// </summary>
		protected void NotifyPropertyChanged (UserProfileProperties property)
		{
			if (PropertyChanged != null) {
				PropertyChanged (this, new PropertyChangedEventArgs (property.ToString ()));
			}
		}

		public string DisplayName {
			get {
				// Until both name parts are known the placeholder is shown, so FirstName "Ann"
				// with LastName null yields "Updating Name...".
				if (FirstName == null || LastName == null) {
					return "Updating Name...";
				} 
				return FirstName + " " + LastName;
			}
		}

		private string m_FirstName;

		public string FirstName {
			get {
				return m_FirstName;
			}
			set {
				// Every assignment notifies, even when the value is unchanged, and also reports
				// DisplayName because DisplayName is built from this field.
				m_FirstName = value;
				NotifyPropertyChanged (UserProfileProperties.FirstName);
				NotifyPropertyChanged (UserProfileProperties.DisplayName);
			}
		}

		private string m_LastName;

		public string LastName {
			get {
				return m_LastName;
			}
			set {
				m_LastName = value;
				// DisplayName is reported here too, as for FirstName, since it also depends on
				// LastName.
				NotifyPropertyChanged (UserProfileProperties.LastName);
				NotifyPropertyChanged (UserProfileProperties.DisplayName);
			}
		}

		private string m_Username;

		public string Username {
			get {
				return m_Username;
			}
			set {
				m_Username = value;
				NotifyPropertyChanged (UserProfileProperties.Username);
			}
		}

		private string m_PhotoUrl;

		public string PhotoUrl {
			get {
				return m_PhotoUrl;
			}
			set {
				m_PhotoUrl = value;
				NotifyPropertyChanged (UserProfileProperties.PhotoUrl);
			}
		}
		
		private string m_Email;

		public string Email {
			get {
				return m_Email;
			}
			set {
				m_Email = value;
				NotifyPropertyChanged (UserProfileProperties.Email);
			}
		}
		
		private bool m_EmailConfirmed;

		public bool EmailConfirmed {
			get {
				return m_EmailConfirmed;
			}
			set {
				m_EmailConfirmed = value;
				NotifyPropertyChanged (UserProfileProperties.EmailConfirmed);
			}
		}
		
		private bool m_PushPreview;

		public bool PushPreview {
			get {
				return m_PushPreview;
			}
			set {
				m_PushPreview = value;
				NotifyPropertyChanged (UserProfileProperties.PushPreview);
			}
		}
	}
}
