using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Linq.Mapping;
using System.Linq;

namespace Fendelix.Phone.Core.Datatypes
{
    /// <summary>
    /// A user or a group, keyed by its jid identifier. The contact manager keeps one instance per
    /// identifier and changes it only through Copy, so views that listen to PropertyChanged see
    /// every change. Each stored property raises its own name when its value changes.
    /// </summary>
    [Table]
    public class Contact : INotifyPropertyChanged
    {
        /// <summary>
        /// The member name is sent as the property name via ToString, so it must match the property
        /// exactly.
        /// </summary>
        public enum PropertyNames
        {
            Username,
            DisplayName,
            DisplayPicUri,
            DisplayPicTimestamp,
            DisplayPicThumbUri,
            IsInRoster,
            IsBlocked,
            IsStub,
            IsGroup,
            RequireAck,
            GroupMembers,
            GroupOriginator
        }

        private const string DEFAULT_PIC_BASE = "/ContactDefault";

        private string m_Identifier;
        private string m_Username;
        private string m_DisplayName;
        private string m_DisplayPicUri;
        private string m_DisplayPicTimestamp;
        private bool m_IsInRoster;
        private bool m_IsBlocked;
        private bool m_IsStub;
        private bool m_IsGroup;
        private bool m_RequireAck;
        private string m_GroupOriginator;
        private List<string> m_GroupMembers;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// LINQ to SQL needs a parameterless constructor to materialize rows. Use the Create
        /// methods otherwise.
        /// </summary>
        public Contact()
        {
            m_GroupMembers = new List<string>();
        }

        #region Stored properties

        /// <summary>
        /// The bare jid, e.g. "bob@talk.chatservice.example"; a group's ends in
        /// "@groups.fendelix.com".
        /// </summary>
        [Column(IsPrimaryKey = true, DbType = "NVarChar(100) NOT NULL", CanBeNull = false)]
        public string Identifier
        {
            get { return m_Identifier; }
            set { m_Identifier = value; }
        }

        /// <summary>
        /// Null until the server has sent the contact's details.
        /// </summary>
        [Column]
        public string Username
        {
            get { return m_Username; }
            set
            {
                if (m_Username != value)
                {
                    m_Username = value;
                    NotifyPropertyChanged(PropertyNames.Username);
                }
            }
        }

        [Column]
        public string DisplayName
        {
            get { return m_DisplayName; }
            set
            {
                if (m_DisplayName != value)
                {
                    m_DisplayName = value;
                    NotifyPropertyChanged(PropertyNames.DisplayName);
                }
            }
        }

        /// <summary>
        /// Base address of the contact's profile picture, without a trailing slash. The files are
        /// DisplayPicUri + "/thumb.jpg" and DisplayPicUri + "/orig.jpg".
        /// </summary>
        [Column]
        public string DisplayPicUri
        {
            get { return m_DisplayPicUri; }
            set
            {
                if (m_DisplayPicUri != value)
                {
                    m_DisplayPicUri = value;
                    NotifyPropertyChanged(PropertyNames.DisplayPicUri);
                }
            }
        }

        /// <summary>
        /// The server's version stamp of the picture (the ts of its pic element); a different
        /// value means a new picture.
        /// </summary>
        [Column]
        public string DisplayPicTimestamp
        {
            get { return m_DisplayPicTimestamp; }
            set
            {
                if (m_DisplayPicTimestamp != value)
                {
                    m_DisplayPicTimestamp = value;
                    NotifyPropertyChanged(PropertyNames.DisplayPicTimestamp);
                }
            }
        }

        [Column]
        public bool IsInRoster
        {
            get { return m_IsInRoster; }
            set
            {
                if (m_IsInRoster != value)
                {
                    m_IsInRoster = value;
                    NotifyPropertyChanged(PropertyNames.IsInRoster);
                }
            }
        }

        [Column]
        public bool IsBlocked
        {
            get { return m_IsBlocked; }
            set
            {
                if (m_IsBlocked != value)
                {
                    m_IsBlocked = value;
                    NotifyPropertyChanged(PropertyNames.IsBlocked);
                }
            }
        }

        /// <summary>
        /// True while only the identifier is known; the contact manager then asks the server for
        /// the details.
        /// </summary>
        [Column]
        public bool IsStub
        {
            get { return m_IsStub; }
            set
            {
                if (m_IsStub != value)
                {
                    m_IsStub = value;
                    NotifyPropertyChanged(PropertyNames.IsStub);
                }
            }
        }

        [Column]
        public bool IsGroup
        {
            get { return m_IsGroup; }
            set
            {
                if (m_IsGroup != value)
                {
                    m_IsGroup = value;
                    NotifyPropertyChanged(PropertyNames.IsGroup);
                }
            }
        }

        /// <summary>
        /// Groups only: the server wants this client to acknowledge the group.
        /// </summary>
        [Column]
        public bool RequireAck
        {
            get { return m_RequireAck; }
            set
            {
                if (m_RequireAck != value)
                {
                    m_RequireAck = value;
                    NotifyPropertyChanged(PropertyNames.RequireAck);
                }
            }
        }

        /// <summary>
        /// Groups only: the identifier of the one-on-one chat the group was made from. It is known
        /// only locally, so the server's copies of a group carry null.
        /// </summary>
        [Column]
        public string GroupOriginator
        {
            get { return m_GroupOriginator; }
            set
            {
                if (m_GroupOriginator != value)
                {
                    m_GroupOriginator = value;
                    NotifyPropertyChanged(PropertyNames.GroupOriginator);
                }
            }
        }

        /// <summary>
        /// Groups only: the members' identifiers. Change it through AddMember and RemoveMember so
        /// that the change is raised.
        /// </summary>
        public List<string> GroupMembers
        {
            get { return m_GroupMembers; }
        }

        #endregion

        #region Derived properties

        /// <summary>
        /// The display name up to its first space, e.g. "Ann" for "Ann Lee".
        /// </summary>
        public string FirstName
        {
            get
            {
                if (m_DisplayName == null)
                {
                    return null;
                }
                int space = m_DisplayName.IndexOf(' ');
                return space < 0 ? m_DisplayName : m_DisplayName.Substring(0, space);
            }
        }

        /// <summary>
        /// The display name after its first space, e.g. "Lee" for "Ann Lee"; empty when the name
        /// has no space.
        /// </summary>
        public string LastName
        {
            get
            {
                if (m_DisplayName == null)
                {
                    return null;
                }
                int space = m_DisplayName.IndexOf(' ');
                return space < 0 ? string.Empty : m_DisplayName.Substring(space + 1);
            }
        }

        public bool HasDisplayName
        {
            get { return !string.IsNullOrEmpty(m_DisplayName); }
        }

        /// <summary>
        /// True when the picture's address and its timestamp are both known, so callers may
        /// compare DisplayPicTimestamp.
        /// </summary>
        public bool HasProfilePic
        {
            get { return !string.IsNullOrEmpty(m_DisplayPicUri) && m_DisplayPicTimestamp != null; }
        }

        /// <summary>
        /// The small picture. Without a picture address this is the app's default picture, a
        /// relative path starting with "/".
        /// </summary>
        public string DisplayPicThumbUri
        {
            get { return PicBase + "/thumb.jpg"; }
        }

        /// <summary>
        /// The full-size picture, or the app's default picture as for DisplayPicThumbUri.
        /// </summary>
        public string DisplayPicOrigUri
        {
            get { return PicBase + "/orig.jpg"; }
        }

        private string PicBase
        {
            get { return string.IsNullOrEmpty(m_DisplayPicUri) ? DEFAULT_PIC_BASE : m_DisplayPicUri; }
        }

        #endregion

        #region Creation

        /// <summary>
        /// A contact known only by its identifier.
        /// </summary>
        public static Contact CreateStub(string identifier)
        {
            Contact c = new Contact();
            c.m_Identifier = identifier;
            c.m_IsStub = true;
            return c;
        }

        /// <summary>
        /// A group known only by its identifier, with no members yet.
        /// </summary>
        public static Contact CreateGroupStub(string identifier)
        {
            Contact c = CreateStub(identifier);
            c.m_IsGroup = true;
            return c;
        }

        /// <summary>
        /// A user. A contact without a username has not been filled in by the server yet, so it is
        /// made a stub; that way a stub saved to storage is still looked up after loading.
        /// </summary>
        public static Contact CreateContact(string identifier, string username, string displayName, string displayPicUri, string displayPicTimestamp, bool isInRoster, bool isBlocked)
        {
            Contact c = new Contact();
            c.m_Identifier = identifier;
            c.m_Username = username;
            c.m_DisplayName = displayName;
            c.m_DisplayPicUri = displayPicUri;
            c.m_DisplayPicTimestamp = displayPicTimestamp;
            c.m_IsInRoster = isInRoster;
            c.m_IsBlocked = isBlocked;
            c.m_IsStub = (username == null);
            return c;
        }

        /// <summary>
        /// A group. The member list is copied; null gives an empty list.
        /// </summary>
        public static Contact CreateGroup(string identifier, string displayName, List<string> members, bool requireAck, string originator, bool isInRoster)
        {
            Contact c = new Contact();
            c.m_Identifier = identifier;
            c.m_DisplayName = displayName;
            if (members != null)
            {
                c.m_GroupMembers.AddRange(members);
            }
            c.m_RequireAck = requireAck;
            c.m_GroupOriginator = originator;
            c.m_IsInRoster = isInRoster;
            c.m_IsGroup = true;
            return c;
        }

        /// <summary>
        /// A detached copy with its own member list, for changing and then handing to
        /// AddUpdateContact.
        /// </summary>
        public Contact CreateCopy()
        {
            Contact c = new Contact();
            c.m_Identifier = m_Identifier;
            c.m_Username = m_Username;
            c.m_DisplayName = m_DisplayName;
            c.m_DisplayPicUri = m_DisplayPicUri;
            c.m_DisplayPicTimestamp = m_DisplayPicTimestamp;
            c.m_IsInRoster = m_IsInRoster;
            c.m_IsBlocked = m_IsBlocked;
            c.m_IsStub = m_IsStub;
            c.m_IsGroup = m_IsGroup;
            c.m_RequireAck = m_RequireAck;
            c.m_GroupOriginator = m_GroupOriginator;
            c.m_GroupMembers.AddRange(m_GroupMembers);
            return c;
        }

        #endregion

        #region Updating

        public void Copy(Contact other)
        {
            Copy(other, true);
        }

        /// <summary>
        /// Takes every value of other except the identifier, raising each change. IsInRoster is
        /// taken only when overwriteRoster is true, and GroupOriginator only when other has one,
        /// since the server never sends it.
        /// </summary>
        public void Copy(Contact other, bool overwriteRoster)
        {
            Username = other.Username;
            DisplayName = other.DisplayName;
            DisplayPicUri = other.DisplayPicUri;
            DisplayPicTimestamp = other.DisplayPicTimestamp;
            if (overwriteRoster)
            {
                IsInRoster = other.IsInRoster;
            }
            IsBlocked = other.IsBlocked;
            IsStub = other.IsStub;
            IsGroup = other.IsGroup;
            RequireAck = other.RequireAck;
            if (other.GroupOriginator != null)
            {
                GroupOriginator = other.GroupOriginator;
            }
            if (!m_GroupMembers.SequenceEqual(other.GroupMembers))
            {
                m_GroupMembers = new List<string>(other.GroupMembers);
                NotifyPropertyChanged(PropertyNames.GroupMembers);
            }
        }

        public void AddMember(string identifier)
        {
            if (!m_GroupMembers.Contains(identifier))
            {
                m_GroupMembers.Add(identifier);
                NotifyPropertyChanged(PropertyNames.GroupMembers);
            }
        }

        public void RemoveMember(string identifier)
        {
            if (m_GroupMembers.Remove(identifier))
            {
                NotifyPropertyChanged(PropertyNames.GroupMembers);
            }
        }

        public bool HasMember(string identifier)
        {
            return m_GroupMembers.Contains(identifier);
        }

        /// <summary>
        /// Public so that the app can tell its views that a picture of this contact has loaded.
        /// </summary>
        public void NotifyPropertyChanged(PropertyNames property)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(property.ToString()));
            }
        }

        #endregion
    }
}
