/*
 * Keeps the outgoing XMPP stanza queues and matches server replies to them. Stanzas enter
 * m_WaitingToSend through EnqueueStanza, move to m_WaitingForAck through GetNextStanzaToWrite, and
 * leave that list when ReceivedAck names their id. IQs are also held in m_WaitingForResponse until
 * ReceivedStanza sees an iq with the same id. m_SendAckResponseLock guards all three collections,
 * while UpdateNextTimeout fails stanzas whose deadline has passed and keeps one one-shot timer
 * armed for the earliest remaining deadline. SessionEnded puts unacknowledged stanzas back on the
 * send queue so they are written again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Fendelix.Phone.Core.Helpers;
using Fendelix.Phone.Core.Net.Streaming;
using Fendelix.Phone.Core.Stanzas;
using System.Xml;

namespace Fendelix.Phone.Core.Net
{
    public class StanzaController
    {
        public event StanzaEnqueued OnStanzaEnqueued;
        public event StanzaTimedOut OnStanzaTimedOut;
        public event IncomingStanza OnIncomingStanza;
        public event OutgoingIqExpected OnOutgoingIqExpected;

        public delegate void StanzaEnqueued(OutgoingXmppStanza stanza);
        public delegate void StanzaTimedOut();
        public delegate void IncomingStanza(XmlReader reader);
        public delegate void OutgoingIqExpected(OutgoingXmppIq iq);

        /// <summary>
        /// Guards m_WaitingToSend, m_WaitingForAck and m_WaitingForResponse; every read or change
        /// of them in this class happens under it.
        /// </summary>
        private readonly object m_SendAckResponseLock = new object();
        private Timer m_NextTimeoutTimer = null;
        /// <summary>
        /// Guards only m_NextTimeoutTimer, so the timer can be disposed or replaced without holding
        /// the queue lock.
        /// </summary>
        private object m_TimeoutLock;

        /// <summary>
        /// Manual reset: once set it stays signaled and releases every waiter until
        /// SetCoreReady(false) resets it.
        /// </summary>
        private ManualResetEvent m_CoreReadyEvent = new ManualResetEvent(false);
        private List<OutgoingXmppStanza> m_WaitingToSend;
        private List<OutgoingXmppStanza> m_WaitingForAck;
        /// <summary>
        /// Keyed by IQ id; filled by EnqueueStanza and ExpectStanza, emptied by a matching iq
        /// reply, a timeout or SessionEnded.
        /// </summary>
        private Dictionary<string, OutgoingXmppIq> m_WaitingForResponse;
        private ILogger Logger;

        public StanzaController(ILogger logger)
        {
            Logger = logger.Get("Stanzas");
            m_TimeoutLock = new object();
            m_WaitingToSend = new List<OutgoingXmppStanza>();
            m_WaitingForAck = new List<OutgoingXmppStanza>();
            m_WaitingForResponse = new Dictionary<string,OutgoingXmppIq>();
        }

        public void EnqueueStanza(OutgoingXmppStanza stanza)
        {
            EnqueueStanza(stanza, false);
        }

        public void EnqueueStanza(OutgoingXmppStanza stanza, bool prioritize)
        {
            List<OutgoingXmppStanza> replaced = new List<OutgoingXmppStanza>();
            bool foundDupe = false;

            Logger.Debug("Sending stanza id=" + stanza.Id + ", type=" + stanza.GetType().Name);

            lock (m_SendAckResponseLock)
            {
                OutgoingXmppStanza dup = null;

                // Only the first queued stanza that IsDuplicate matches is replaced, because of
                // the break below.
                for (int i = 0; i < m_WaitingToSend.Count; ++i)
                {
                    if (stanza.IsDuplicate(this.m_WaitingToSend.ElementAt(i)))
                    {
                        dup = m_WaitingToSend.ElementAt(i);

                        Logger.Debug(string.Format("It's a dupe id={0} of id={1}, type={2}", stanza.Id, dup.Id, stanza.GetType().Name));                                   

                        foundDupe = true;

                        // Inserting at i puts the new stanza just ahead of the duplicate, which
                        // shifts to i+1 and is removed after the loop, so the new stanza takes its
                        // place; with prioritize it goes to the front instead. Example: [A, B, C]
                        // with B duplicated by N becomes [A, N, B, C], then [A, N, C].
                        m_WaitingToSend.Insert(prioritize ? 0 : i, stanza);

                        var dIq = stanza as OutgoingXmppIq;
                        // Clears any entry under the new IQ's id so the Dictionary.Add after the
                        // loop does not throw on a repeated key.
                        if (dIq != null)
                            m_WaitingForResponse.Remove(dIq.Id);

                        dup.ErrorCode = OutgoingXmppStanza.ERROR_CODE_DUPLICATE;

                        replaced.Add(dup);

                        break;
                    }
                }

                if (dup != null)
                    m_WaitingToSend.Remove(dup);

                Logger.Debug(string.Format("Enqueued id={0}, type={1}", stanza.Id, stanza.GetType().Name));

                if (!foundDupe)
                {
                    if (prioritize)
                    {
                        m_WaitingToSend.Insert(0, stanza);
                    }
                    else
                    {
                        m_WaitingToSend.Add(stanza);
                    }
                }

                // Every IQ is registered by id so ReceivedStanza can hand the reply to it;
                // Dictionary.Add throws if the id is already present.
                var iq = stanza as OutgoingXmppIq;
                if (iq != null)
                    m_WaitingForResponse.Add(iq.Id, iq);

                // Recomputes the timer, since the newly queued stanza may carry the earliest
                // deadline.
                UpdateNextTimeout();
            }

            // Replaced stanzas are failed after the lock is released; their ErrorCode was already
            // set to the duplicate code inside it.
            foreach (var old in replaced)
                old.State = OutgoingXmppStanza.STATE_EXCEPTION;

            if (OnStanzaEnqueued != null)
                OnStanzaEnqueued(stanza);
        }

        /// <summary>
        /// Registers an IQ that is not queued for writing: it goes straight to the ack list and the
        /// reply map, so it can be acknowledged, time out or get a reply like a written one. The
        /// expected event is raised while the lock is held, and Dictionary.Add throws if the id is
        /// already waiting.
        /// </summary>
        public void ExpectStanza(OutgoingXmppIq iq)
        {
            lock (m_SendAckResponseLock)
            {
                m_WaitingForAck.Add(iq);
                m_WaitingForResponse.Add(iq.Id, iq);
                if (OnOutgoingIqExpected != null)
                    OnOutgoingIqExpected(iq);
            }
        }

        /// <summary>
        /// Pops the head of the send queue and moves it to the ack list in one locked step, so the
        /// stanza is never outside both lists. Returns null when the queue is empty.
        /// </summary>
        public OutgoingXmppStanza GetNextStanzaToWrite()
        {
            OutgoingXmppStanza nextStanza = null;

            lock (m_SendAckResponseLock)
            {
                if (m_WaitingToSend.Count > 0)
                {
                    nextStanza = m_WaitingToSend[0];
                    m_WaitingToSend.RemoveAt(0);
                }

                if (nextStanza != null)
                {
                    m_WaitingForAck.Add(nextStanza);
                }
            }

            return nextStanza;
        }

        /// <summary>
        /// Marks the first waiting stanza with this id as sent and drops it from the ack list; an
        /// unknown id changes nothing. An IQ stays in m_WaitingForResponse until its reply arrives.
        /// </summary>
        public void ReceivedAck(string stanzaId)
        {
            Logger.Debug("Ack stanza id={0}", stanzaId);

            OutgoingXmppStanza stanza = null;
            lock (m_SendAckResponseLock)
            {
                foreach (var ws in m_WaitingForAck)
                {
                    if (ws.Id.Equals(stanzaId))
                    {
                        stanza = ws;
                        break;
                    }
                }

                if (stanza != null)
                {
                    stanza.State = OutgoingXmppStanza.STATE_SENT;
                    m_WaitingForAck.Remove(stanza);
                }
            }
        }

        public void SetCoreReady(bool ready)
        {
            if (ready)
            {
                m_CoreReadyEvent.Set();
            }
            else
            {
                m_CoreReadyEvent.Reset();
            }
        }

        /// <summary>
        /// Blocks until SetCoreReady(true): NetworkManager.Authorize with credentials from Setup
        /// connects only then, so the stream-init QoS reply reaches every authorized manager.
        /// </summary>
        public void WaitCoreReady()
        {
            m_CoreReadyEvent.WaitOne();
        }

        /// <summary>
        /// Reads to the first node. An iq is matched by its id to a waiting IQ, which parses it,
        /// and is then skipped, so iq elements never reach OnIncomingStanza. Every other element is
        /// passed to that event with the reader positioned on it.
        /// </summary>
        public void ReceivedStanza(XmlReader reader)
        {
            OutgoingXmppIq resIq = null;
            reader.Read();
            switch (reader.Name)
            {
                case "iq":
                    {
                        string id = reader.GetAttribute("id");
                        Logger.Debug(string.Format("Received stanza id={0}", id));

                        lock (m_SendAckResponseLock)
                        {
                            if (m_WaitingForResponse.ContainsKey(id))
                            {
                                resIq = m_WaitingForResponse[id];
                                m_WaitingForResponse.Remove(id);
                            }
                        }

                        UpdateNextTimeout();

                        if (resIq != null)
                        {
                            resIq.ParseIq(reader);
                        }

                        //Responses do not do anything here
                        reader.Skip();
                        return;
                    }
                default:
                    break;
            }

            if (OnIncomingStanza != null)
                OnIncomingStanza(reader);
        }


        /// <summary>
        /// Moves all unacknowledged stanzas to the end of the send queue, and fails each IQ whose
        /// State is STATE_SENT (acknowledged but without a reply) with the timeout error code.
        /// </summary>
        public void SessionEnded()
        {
            lock (m_SendAckResponseLock)
            {
                foreach (var stanza in m_WaitingForAck)
                    m_WaitingToSend.Add(stanza);

                m_WaitingForAck.Clear();

                List<OutgoingXmppStanza> remove = new List<OutgoingXmppStanza>();
                // ToList takes a snapshot of the values; the removals happen in the following
                // loop.
                foreach (var iq in m_WaitingForResponse.Values.ToList())
                {
                    if (iq.State == OutgoingXmppStanza.STATE_SENT)
                    {
                        iq.State = OutgoingXmppStanza.STATE_EXCEPTION;
                        iq.ErrorCode = OutgoingXmppStanza.ERROR_CODE_STANZA_TIMEOUT;
                        remove.Add(iq);
                    }
                }
                foreach (var stanza in remove)
                    m_WaitingForResponse.Remove(stanza.Id);


            }
        }

        /// <summary>
        /// Disposes the current timer, fails every stanza in the ack or send list whose deadline
        /// has passed, and arms a one-shot timer for the earliest remaining deadline. The timer
        /// callback calls this method again, so the check repeats until no deadlines remain.
        /// </summary>
        protected void UpdateNextTimeout()
        {
            DateTime now = DateTime.Now;
            lock (m_TimeoutLock)
            {
                if (m_NextTimeoutTimer != null)
                {
                    m_NextTimeoutTimer.Dispose();
                    m_NextTimeoutTimer = null;
                }
            }

            DateTime nextTimeout = DateTime.MaxValue;
            // Shared by both scans: the second locked block below fails the stanzas that expired
            // while waiting for an ack as well as those still queued.
            List<OutgoingXmppStanza> timedOut = new List<OutgoingXmppStanza>();
            lock (m_SendAckResponseLock)
            {
                foreach (OutgoingXmppStanza sent in m_WaitingForAck)
                {
                    if (sent.IsStanzaTimeoutSet())
                    {
                        if (sent.IsTimedOut(now))
                        {
                            Logger.Debug(string.Format("Timed out stanza id={0}", sent.Id));
                            timedOut.Add(sent);
                        }
                        else
                        {
                            nextTimeout = DateTime.Compare(nextTimeout, sent.TimeoutDue) < 0 ? nextTimeout : sent.TimeoutDue;
                        }
                    }
                }

                foreach (OutgoingXmppStanza stanza in timedOut)
                {
                    m_WaitingForAck.Remove(stanza);
                }
            }

            // The event carries no stanza and is raised at most once per call, outside the lock,
            // however many stanzas expired.
            if (timedOut.Count() > 0 && OnStanzaTimedOut != null)
            {
                OnStanzaTimedOut();
            }

            lock (m_SendAckResponseLock)
            {
                foreach (OutgoingXmppStanza sent in m_WaitingToSend)
                {
                    if (sent.IsStanzaTimeoutSet())
                    {
                        if (sent.IsTimedOut(now))
                        {
                            timedOut.Add(sent);
                        }
                        else
                        {
                            nextTimeout = DateTime.Compare(nextTimeout, sent.TimeoutDue) < 0 ? nextTimeout : sent.TimeoutDue;
                        }
                    }
                }

                foreach (OutgoingXmppStanza stanza in timedOut)
                {
                    // Removing a stanza that came from the ack list finds nothing here and leaves
                    // the send queue unchanged.
                    m_WaitingToSend.Remove(stanza);
                }

                foreach (OutgoingXmppStanza stanza in timedOut)
                {
                    m_WaitingForResponse.Remove(stanza.Id);
                    stanza.ErrorCode = OutgoingXmppStanza.ERROR_CODE_STANZA_TIMEOUT;
                    stanza.State = OutgoingXmppStanza.STATE_EXCEPTION;
                }
            }

            // MaxValue means no pending stanza has a live deadline, so no timer is armed.
            if (nextTimeout < DateTime.MaxValue)
            {
                lock (m_TimeoutLock)
                {
                    // Example: now 10:00:00 with deadlines 10:00:05 and 10:00:02 gives a due time
                    // of 2000 ms. Math.Max turns a negative delay into an immediate run, and
                    // Timeout.Infinite makes the timer fire only once.
                    m_NextTimeoutTimer = new Timer((x) => {UpdateNextTimeout();}, null, Math.Max(0, (int)nextTimeout.Subtract(now).TotalMilliseconds), Timeout.Infinite);   
                }
            }
        }
   }
}
