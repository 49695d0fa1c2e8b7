using System.Collections.Concurrent;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Datatypes.MessageExtensions;
using Fendelix.Phone.Core.Net;
using Xunit;

namespace Fendelix.Tests;

/// <summary>Issue 7: pictures over HTTP beside the chat stream (WebTaskManager, chat pictures, profile pictures).</summary>
public sealed class PictureTests : ChatServerTest
{
    /// <summary>A valid 8x8 grey baseline JPEG (djpeg decodes it); q varies the quantisation table, so the bytes differ.</summary>
    static byte[] Jpeg(byte q = 1)
    {
        var j = new List<byte> { 0xFF, 0xD8 };
        void Seg(byte marker, params byte[] body)
        {
            j.AddRange(new byte[] { 0xFF, marker, (byte)((body.Length + 2) >> 8), (byte)(body.Length + 2) });
            j.AddRange(body);
        }
        Seg(0xE0, "JFIF\0"u8.ToArray().Concat(new byte[] { 1, 1, 0, 0, 1, 0, 1, 0, 0 }).ToArray());
        Seg(0xDB, new byte[] { 0 }.Concat(Enumerable.Repeat(q, 64)).ToArray());
        Seg(0xC0, 8, 0, 8, 0, 8, 1, 1, 0x11, 0);
        Seg(0xC4, new byte[] { 0x00, 1 }.Concat(new byte[15]).Append((byte)0).ToArray()); // DC: one code, category 0
        Seg(0xC4, new byte[] { 0x10, 1 }.Concat(new byte[15]).Append((byte)0).ToArray()); // AC: one code, end of block
        Seg(0xDA, 1, 1, 0, 0, 0x3F, 0);
        j.AddRange(new byte[] { 0x3F, 0xFF, 0xD9 });
        return j.ToArray();
    }

    /// <summary>Runs a WebTask on the phone's WebTaskManager; returns the states it reported, once it completed or failed.</summary>
    static List<WebTask.State> Run(TestPhone phone, WebTask task)
    {
        var states = new List<WebTask.State>();
        var ended = new SemaphoreSlim(0);
        task.OnStateChanged += (t, state, d) =>
        {
            lock (states) states.Add(state);
            if (state is WebTask.State.STATE_COMPLETE or WebTask.State.STATE_FAILED) ended.Release();
        };
        phone.Do(() => phone.Core.WebTasks.Enqueue(task));
        Assert.True(ended.Wait(15000), "the web task did not end");
        lock (states) return states.ToList();
    }

    [Fact]
    public void PictureMessageIsUploadedRelayedWithItsFileUrlAndDownloaded()
    {
        var a = NewUser("Alice");
        var b = NewUser("Bob");
        byte[] picture = Jpeg(1), thumb = Jpeg(2);
        string contentId = Guid.NewGuid().ToString();
        var uploaded = new ManualResetEventSlim();

        // What ConvoMessagesViewModel.CreatePlatformMessageFacadeForPicture / SendPlatformMessage do for a camera picture.
        a.Phone.Do(() =>
        {
            a.Phone.Core.Conversations.SendPictureMessageContent(ContentMessage.NATIVE_CAMERA_APP_ID, picture, contentId, uploaded.Set);
            a.Phone.Core.Conversations.SendMessage(Message.OutgoingCameraPictureMessage(
                b.Jid, Convert.ToBase64String(thumb), picture.Length, contentId, a.Phone.Core.Network.CurrentServerTime));
        });
        Assert.True(uploaded.Wait(15000), "the upload did not complete");

        TestPhone.WaitFor(() => b.Received.Count == 1, "the picture message on B");
        var m = b.Received.Single();
        Assert.Equal(a.Jid, m.CorrespondentId);
        var content = ContentMessage.Extract(m);
        Assert.Equal(contentId, content.Uid);
        Assert.Equal(ContentMessage.NATIVE_CAMERA_APP_ID, content.AppId);
        Assert.Equal(Convert.ToBase64String(thumb), content.Images["preview"]);
        Assert.Equal(contentId, content.Strings["file-name"]);
        Assert.Equal(picture.Length.ToString(), content.Strings["file-size"]);

        // LargePictureViewer's download of the full picture.
        var download = new WebTask(new Uri(content.Strings["file-url"]), null, "GET", 5);
        Assert.Equal(WebTask.State.STATE_COMPLETE, Run(b.Phone, download).Last());
        Assert.Equal(picture, download.ResponseData);

        // B forwards content as ConvoMessagesViewModel.CreatePlatformMessageFacadeForMessage does
        // (Extract, then Create under a new outgoing message). First with a launch uri that names no
        // priority: A gets the content and its uri, the priority unset.
        void Forward(ContentMessage forwarded) => b.Phone.Do(() =>
        {
            var f = Message.OutgoingMessage(a.Jid, b.Phone.Core.Network.CurrentServerTime);
            f.Attachments.Assign(ContentMessage.Create(f.Uid, forwarded));
            b.Phone.Core.Conversations.SendMessage(f);
        });
        content.UriContents.Add(new UriContent { Platform = "winphone", Uri = "fendelix-camera://show" });
        Forward(content);
        TestPhone.WaitFor(() => a.Received.Count == 1, "the forwarded content on A");
        var withUri = ContentMessage.Extract(a.Received.Single());
        Assert.NotNull(withUri);
        Assert.Equal(contentId, withUri.Uid);
        var uri = Assert.Single(withUri.UriContents);
        Assert.Equal(("winphone", "fendelix-camera://show", (int?)null), (uri.Platform, uri.Uri, uri.Priority));

        // Then content without its version: it misses the minimum requirements, so no content goes out
        // (the text sent after it is all A gets).
        content.Version = null;
        Forward(content);
        Send(b.Phone, a.Jid, "after");
        TestPhone.WaitFor(() => a.Received.Any(r => Text(r) == "after"), "the text after the incomplete content on A");
        Assert.DoesNotContain(a.Received.Skip(1), r => ContentMessage.Extract(r) != null);
    }

    [Fact]
    public void RefusedUploadIsRetriedThenFailsAndIsRetriedOnceMoreWhenParked()
    {
        var a = NewUser("Alice");
        // Not a JPEG: the server answers 400. Two attempts, then parked as a chat upload is (BackoffRetry).
        var task = new WebTask(new Uri(_server.ProfilePicUploadUrl), "not a picture"u8.ToArray(), 2) { BackoffRetry = true };
        var states = Run(a.Phone, task);
        Assert.Equal(new[] { WebTask.State.STATE_RETRYING, WebTask.State.STATE_RETRYING, WebTask.State.STATE_FAILED }, states);

        // The stream-init QoS wakes the manager (Check), which gives the parked task one more attempt.
        var again = new SemaphoreSlim(0);
        task.OnStateChanged += (t, state, d) => { if (state == WebTask.State.STATE_FAILED) again.Release(); };
        a.Phone.Do(() => a.Phone.Core.WebTasks.Check());
        Assert.True(again.Wait(15000), "the parked task was not retried");
        Assert.Null(task.ResponseData);
    }

    [Fact]
    public void RequestThatIsNeverAnsweredFailsAfterTheTaskTimeout()
    {
        var a = NewUser("Alice");
        // A picture server that takes the connection and never answers.
        var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start();
        var held = new List<System.Net.Sockets.Socket>();
        silent.BeginAcceptSocket(r => held.Add(silent.EndAcceptSocket(r)), null);
        var task = new WebTask(new Uri("http://127.0.0.1:" + ((System.Net.IPEndPoint)silent.LocalEndpoint).Port + "/content/files/x"), Jpeg(), 1);
        var failed = new ManualResetEventSlim();
        task.OnStateChanged += (t, state, d) => { if (state == WebTask.State.STATE_FAILED) failed.Set(); };
        var started = DateTime.UtcNow;
        a.Phone.Do(() => a.Phone.Core.WebTasks.Enqueue(task));
        Assert.True(failed.Wait((int)task.Timeout + 10000), "the unanswered request did not end");
        Assert.True(DateTime.UtcNow - started >= TimeSpan.FromMilliseconds(task.Timeout), "ended before its timeout");
        silent.Stop();
        held.ForEach(s => s.Close());
    }

    [Fact]
    public void ProfilePictureIsServedAndOthersSeeItsNewTimestamp()
    {
        var a = NewUser("Alice");
        var b = NewUser("Bob");   // A's friend: sees A's picture in the roster
        var c = NewUser("Carol"); // looked A up: sees it in contact info
        var updated = new ConcurrentQueue<(string Who, string Jid)>();
        b.Phone.Do(() => b.Phone.Core.Contacts.OnProfilePictureUpdated += jid => updated.Enqueue(("b", jid)));
        c.Phone.Do(() => c.Phone.Core.Contacts.OnProfilePictureUpdated += jid => updated.Enqueue(("c", jid)));
        Assert.NotNull(b.Phone.Call(cb => b.Phone.Core.Contacts.AddFriend(a.Jid, cb)));
        Assert.NotNull(c.Phone.Call(cb => c.Phone.Core.Contacts.FindContact(a.Username, cb)));
        Assert.False(c.Get(a.Jid).HasProfilePic);

        // ProfilePictureHelper.UploadPhoto: one PUT attempt to ProfilePicUploadUrl.
        byte[] picture = Jpeg(3);
        var upload = new WebTask(new Uri(string.Format(a.Phone.Core.Server.ProfilePicUploadUrl)), picture, 1);
        Assert.Equal(new[] { WebTask.State.STATE_COMPLETE }, Run(a.Phone, upload));

        // MainViewModel.ClearProfilePicture: the profile again; <pic> is the base of thumb.jpg and orig.jpg.
        a.Phone.Do(() => a.Phone.Core.Account.RequestUpdates());
        TestPhone.WaitFor(() => a.Phone.Do(() => a.Phone.Core.Account.Profile.PhotoUrl) != null, "A's PhotoUrl");
        string photoUrl = a.Phone.Do(() => a.Phone.Core.Account.Profile.PhotoUrl);
        using (var http = new HttpClient())
        {
            Assert.Equal(picture, http.GetByteArrayAsync(photoUrl + "/thumb.jpg?ts=" + DateTime.Now.ToFileTime()).Result);
            Assert.Equal(picture, http.GetByteArrayAsync(photoUrl + "/orig.jpg").Result);
        }

        // B's roster refresh (MainViewModel.RequestRosterUpdate) and C's new lookup carry the picture's ts.
        b.Phone.Do(() => b.Phone.Core.Contacts.RequestContactUpdates());
        c.Phone.Call(cb => c.Phone.Core.Contacts.FindContact(a.Username, cb));
        TestPhone.WaitFor(() => updated.Count == 2, "OnProfilePictureUpdated on B and C");
        Assert.Equal(new[] { ("b", a.Jid), ("c", a.Jid) }, updated.OrderBy(u => u.Who).ToArray());
        var seenByB = b.Get(a.Jid);
        var seenByC = c.Get(a.Jid);
        Assert.Equal(photoUrl, seenByB.DisplayPicUri);
        Assert.Equal(photoUrl, seenByC.DisplayPicUri);
        Assert.NotNull(seenByB.DisplayPicTimestamp);
        Assert.Equal(seenByB.DisplayPicTimestamp, seenByC.DisplayPicTimestamp);
    }
}
