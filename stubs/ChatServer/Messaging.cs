// Stand-in for the chat service (see ChatServer.cs): message routing — one-to-one and group
// messages, typing notices, receipts, offline storage handed out as QoS history, and the QoS acks
// that tell the server a stanza arrived (protocol.md §2.1-2.2, §2.18, §2.20, §3).
using System.Xml.Linq;

namespace Fendelix.Server;

public sealed partial class ChatServer
{
    static readonly XNamespace NsReceipt = "fendelix:message:receipt";

    /// <summary>Routes a client &lt;message&gt; (its ack is already written).</summary>
    internal void HandleMessage(ChatSession s, XElement msg)
    {
        var me = s.Account;
        if (me == null) return;
        string id = (string)msg.Attribute("id");

        lock (Sync)
        {
            // A stanza resent after a reconnect carries the id it had; it was routed the first time.
            if (id != null && !me.SeenStanzaIds.Add(id))
            {
                Trace($"duplicate stanza {id} from {me.Jid} not routed again");
                return;
            }

            string type = (string)msg.Attribute("type");
            string to = BareJid((string)msg.Attribute("to"));
            string groupJid = (string)msg.Element("g")?.Attribute("jid");
            if (groupJid == null && IsGroupJid(to)) groupJid = to;

            var copy = new XElement(msg);
            copy.SetAttributeValue("from", me.Jid);
            StampTime(copy);

            if (type == "receipt")
            {
                // Read receipts go to the original sender named in "to" (§3.4).
                var sender = FindByJid(to);
                if (sender != null)
                    Deliver(sender, new Delivery { Id = id, Xml = Xml(copy), NeedsAck = NeedsAck(copy) });
                return;
            }

            AddFileUrls(copy);
            bool typingOnly = copy.Element("is-typing") != null && copy.Element("body") == null && copy.Element("content") == null;
            var request = copy.Element(NsReceipt + "request");
            bool wantsDelivered = (string)request?.Attribute("d") == "true";

            if (groupJid != null)
            {
                if (!_groups.TryGetValue(groupJid, out var group) || !group.Members.Contains(me.Jid))
                {
                    Log($"{me.Jid} is not in group {groupJid}: message {id} failed");
                    SendFailure(me, groupJid, id, groupJid);
                    return;
                }
                if (copy.Element("g") == null) copy.Add(new XElement("g", new XAttribute("jid", groupJid)));
                string xml = Xml(copy);
                foreach (var memberJid in group.Members.Where(m => m != me.Jid).ToList())
                {
                    Deliver(_accounts[memberJid], new Delivery
                    {
                        Id = id, Xml = xml, NeedsAck = NeedsAck(copy), LiveOnly = typingOnly,
                        ReceiptTo = wantsDelivered ? me.Jid : null, ReceiptGroup = groupJid,
                    });
                }
                return;
            }

            var recipient = FindByJid(to);
            if (recipient == null)
            {
                Log($"message {id} from {me.Jid} to unknown {to} failed");
                if (to != null && to.Contains('@')) SendFailure(me, to, id, null);
                return;
            }
            if (HasBlocked(recipient, me))
            {
                Trace($"{recipient.Jid} blocked {me.Jid}: message {id} dropped");
                return;
            }
            Deliver(recipient, new Delivery
            {
                Id = id, Xml = Xml(copy), NeedsAck = NeedsAck(copy), LiveOnly = typingOnly,
                ReceiptTo = wantsDelivered ? me.Jid : null,
            });
        }
    }

    static string Xml(XElement e) => e.ToString(SaveOptions.DisableFormatting | SaveOptions.OmitDuplicateNamespaces);

    /// <summary>The client acks a stanza by QoS when its fendelix tag is there and qos is not "false" (§3.1).</summary>
    static bool NeedsAck(XElement msg)
    {
        var tag = msg.Element("fendelix");
        return tag != null && (string)tag.Attribute("qos") != "false";
    }

    /// <summary>Keeps the sender's server-time stamp; adds one where it is missing or unreadable.</summary>
    void StampTime(XElement msg)
    {
        var tag = msg.Element("fendelix");
        if (tag == null)
        {
            msg.Add(new XElement("fendelix", new XAttribute("push", "false"), new XAttribute("qos", "false"),
                new XAttribute("timestamp", Clock())));
        }
        else if (!long.TryParse((string)tag.Attribute("timestamp"), out _))
        {
            tag.SetAttributeValue("timestamp", Clock());
        }
    }

    /// <summary>
    /// A picture travels without its full-size address: the sender uploads it to ChatPicUploadUrl
    /// + its file name (the content id). The relayed copy gets that address as the "file-url" string.
    /// </summary>
    void AddFileUrls(XElement msg)
    {
        foreach (var content in msg.Elements("content"))
        {
            var strings = content.Element("strings");
            var fileName = strings?.Elements("item").FirstOrDefault(i => (string)i.Attribute("key") == "file-name")?.Value;
            if (string.IsNullOrEmpty(fileName)) continue;
            var url = strings.Elements("item").FirstOrDefault(i => (string)i.Attribute("key") == "file-url");
            if (url == null)
                strings.Add(url = new XElement("item", new XAttribute("key", "file-url")));
            url.Value = ChatPicUploadUrl + Uri.EscapeDataString(fileName);
        }
    }

    /// <summary>Tells the sender a message could not be delivered: the client marks it failed (§3.5).</summary>
    void SendFailure(Account sender, string from, string id, string groupJid)
    {
        if (id == null) return;
        var el = new El("message").A("type", "error").A("from", from).A("id", id).Open();
        if (groupJid != null) el.Add(new El("g").A("jid", groupJid));
        Deliver(sender, new Delivery { Id = Guid.NewGuid().ToString(), Xml = el.ToString() });
    }

    /// <summary>
    /// Writes the stanza to the user's connections when the user is online (kept until the client's
    /// QoS ack if it asks for one), otherwise stores it for the next connection.
    /// </summary>
    void Deliver(Account to, Delivery d)
    {
        var sessions = LiveSessions(to);
        if (sessions.Count > 0)
        {
            foreach (var session in sessions)
            {
                session.Send(d.Xml);
                if (d.NeedsAck) session.InFlight.Add(d);
            }
            Handed(to, d);
        }
        else if (!d.LiveOnly)
        {
            to.Offline.Add(d);
        }
    }

    /// <summary>Once a message reaches its recipient, its sender gets a "delivered" receipt (§3.3).</summary>
    void Handed(Account recipient, Delivery d)
    {
        if (d.ReceiptTo == null || !_accounts.TryGetValue(d.ReceiptTo, out var sender)) return;
        d.ReceiptTo = null;
        string receiptId = Guid.NewGuid().ToString();
        var receipt = new El("message").A("type", "receipt").A("from", recipient.Jid).A("id", receiptId)
            .Add(new El("receipt", NsReceipt.NamespaceName).A("type", "delivered").Add(new El("msgid").A("id", d.Id)));
        if (d.ReceiptGroup != null) receipt.Add(new El("g").A("jid", d.ReceiptGroup));
        receipt.Add(new El("fendelix").A("push", "false").A("qos", "false").A("timestamp", Clock().ToString()));
        Deliver(sender, new Delivery { Id = receiptId, Xml = receipt.ToString() });
    }

    /// <summary>
    /// QoS (what QosRequest writes): &lt;msg-acks&gt; lists stanzas the client received, which are
    /// then done with; &lt;history attach="true"/&gt; asks for stored stanzas, handed out in batches
    /// in the result. The first such request on a connection (the stream-init one) makes the
    /// connection live: later stanzas are written to it directly.
    /// </summary>
    void Qos(ChatSession s, string id, XElement query)
    {
        XName N(string local) => XName.Get(local, NsQos);
        var me = s.Account;
        foreach (var msgid in query.Element(N("msg-acks"))?.Elements(N("msgid")) ?? Enumerable.Empty<XElement>())
        {
            string acked = (string)msgid.Attribute("id");
            int i = s.InFlight.FindIndex(d => d.Id == acked);
            if (i < 0) continue;
            s.InFlight[i].Acked = true;
            s.InFlight.RemoveAt(i);
        }

        var result = new El("query", NsQos).A("interval", QosPollingIntervalMs.ToString()).Open();
        if ((string)query.Element(N("history"))?.Attribute("attach") == "true")
        {
            var batch = me.Offline.Take(HistoryBatchSize).ToList();
            me.Offline.RemoveRange(0, batch.Count);
            var history = new El("history").A("more", me.Offline.Count > 0 ? "true" : "false").Open();
            foreach (var d in batch)
            {
                history.Raw(d.Xml);
                s.InFlight.Add(d);
            }
            result.Add(history);
            Result(s, id, result);
            foreach (var d in batch) Handed(me, d);
            s.Live = true;
            return;
        }
        Result(s, id, result);
    }
}
