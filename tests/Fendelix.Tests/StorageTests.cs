using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Datatypes.MessageExtensions;
using Fendelix.Phone.Core.Storage;
using Xunit;

namespace Fendelix.Tests;

public class StorageTests
{
    const string Domain = "talk.chatservice.example";
    static readonly ServerConfig Offline = new ServerConfig("Offline", "127.0.0.1", 1, false, Domain, null, null, null);

    [Fact]
    public void ContactsGroupAndConversationComeBackAfterARestart()
    {
        string me = "me@" + Domain, alice = "alice@" + Domain, bob = "bob@" + Domain, group = "g1@groups.fendelix.com";
        var phone = new TestPhone(Offline);
        phone.Do(() =>
        {
            // Stored credentials, as after a login: without them LoadFromStorage starts from a clean store.
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Credentials_Jid, me + "/CWP");
            FileSystemStorage.SaveSetting(FileSystemStorage.Setting.Credentials_Password, "hash");
            phone.Core.Contacts.AddUpdateContact(Contact.CreateContact(alice, "alice", "Alice A", null, null, true, false));
            phone.Core.Contacts.AddUpdateContact(Contact.CreateGroup(group, "Friends", new List<string> { alice, bob }, false, alice, true));
            phone.Core.Conversations.SendMessage(Message.OutgoingTextMessage("first", alice, DateTime.Now));
            phone.Core.Conversations.SendMessage(Message.OutgoingTextMessage("second", alice, DateTime.Now.AddSeconds(1)));
        });
        phone.Exit();

        var again = new TestPhone(Offline, phone.Folder);
        again.Do(() =>
        {
            var contacts = again.Core.Contacts;
            Assert.Equal("Alice A", contacts.GetExistingContact(alice).DisplayName);
            Assert.Equal("alice", contacts.GetExistingContact(alice).Username);
            var g = contacts.GetExistingContact(group);
            Assert.True(g.IsGroup);
            Assert.Equal("Friends", g.DisplayName);
            Assert.Equal(new[] { alice, bob }, g.GroupMembers.OrderBy(m => m).ToArray());
            Assert.True(again.Core.Conversations.Conversations.ContainsKey(alice));
            Assert.Equal(new[] { "first", "second" }, again.Core.Conversations.GetDialogue(alice).Select(m => MessageBody.Extract(m).Body).ToArray());
        });
        again.Exit();
    }
}
