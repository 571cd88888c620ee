/*
 * Drives the session life cycle. Link disposes any previous session, registers when credentials
 * are missing, wires a TLS transport to the MQTT client and then blocks until the first announce.
 * The transport raises transportOpened, which starts the handshake under a 15 second bail-out;
 * mqttReady subscribes and arms the announce poll; mqttMessage stores each retained value in the
 * entity cache and, once the devices are announced, updates them. Disconnects, handshake timeouts
 * and auth refusals go through scheduleReconnect or mqttRefused, which retry after 10 or 60
 * seconds unless a permanent refusal has set Forbidden. Every callback carries the Generation
 * value from linkMqtt and ignores itself once a newer link or Dispose has moved that value on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    //
    // SOLNOTECSpan - The SOLNOTECMqtt wiring, the re-registration on auth refusal, and the PUBLISH inbox
    //
    public partial class SOLNOTECSpan
    {
        //
        // Link - Handle the link to the address
        //
        // host: The IP address or host name of the SPAN Panel
        // credentials: The credentials therein
        // passphrase: The panel passphrase when one is set
        // Returns: TRUE when refreshed
        //
        public bool Link(string host, SpanCredentials credentials, string passphrase)
        {
            onConsole?.Invoke(String.Format("Enter: host:{0} credentials:{1}", host, credentials));//#
            try
            {
                // Dispose increments Generation, stops the timers and sets FirstRefreshEvent, so
                // an earlier Link still waiting returns; ForbidReconnect is then cleared for the
                // new session.
                Dispose();//#
                ForbidReconnect = false;//#
                                        //#
                Address = host?.Trim() ?? String.Empty;//#
                Passphrase = passphrase ?? String.Empty;//#
                Credentials = credentials;//#
                int generation;//#
                bool answered;//#
                lock (SpanLock)//#
                {//#
                    // A second increment gives this link its own value. Clearing the entity cache
                    // and the announced IDs makes the devices announce again from fresh retained
                    // data, while the device maps themselves are kept.
                    generation = ++Generation;//#
                    Entities.Clear();//#
                    AnnouncedIDs.Clear();//#
                    Refreshed = false;//#
                    RefreshTimer?.Dispose();//#
                    RefreshTimer = null;//#
                    // Reset after the Set done by Dispose, so this link waits for its own
                    // announce.
                    FirstRefreshEvent.Reset();//#
                }//#
                Reregistered = false;//#
                QuickRetry = false;//#
                Forbidden = false;//#
                if (Address == String.Empty)//# If there is no address
                {
                    onInvalidIP?.Invoke();
                    return false;
                }
                // Registration runs only when no valid credentials were supplied; on success the
                // caller receives them through onCredentials before MQTT starts.
                if (Credentials == null || !Credentials.isValid)//# The credentials must be acquired first
                {
                    bool refused;
                    Credentials = register(Address, Passphrase, out refused);
                    if (Credentials == null)
                    {
                        // A refusal means the panel answered and turned the registration down;
                        // anything else means it could not be reached or sent an unusable reply.
                        if (refused) onInvalidLogin?.Invoke();
                        else onInvalidIP?.Invoke();
                        return false;
                    }
                    onCredentials?.Invoke(Credentials);
                }
                lock (SpanLock)//#
                {//#
                    // Registration can block for up to 10 seconds, during which Dispose or another
                    // Link may have run; a changed Generation abandons this link.
                    if (generation != Generation) return false;//#
                    linkMqtt(generation);//#
                }//#
                isLinked = true;//#
                // The result is true only when onAnnounce set the event. A Dispose during the wait
                // also sets it, and the generation comparison below then rejects that case.
                answered = FirstRefreshEvent.WaitOne(Math.Max(1, announceWait) * 1000);//#
                onConsole?.Invoke("Enter: " + Address + " Mute - " + (answered ? "yes" : "no"));//#
                return answered && generation == Generation;//# Refreshed only when data actually arrived
            }
            catch (Exception ex) { onException?.Invoke("Link-9", ex); }
            return false;
        }
        //
        // linkMqtt - Wire the MQTT transport and client (under SpanLock)
        //
        // generation: A snapshot value of Generation
        //
        private void linkMqtt(int generation)
        {
            onConsole?.Invoke(String.Format("Enter: {0} MQTT:{1} serial:{2}",
                Address, Credentials.MqttPort, Credentials.Serial));
            // A port of zero or less in the credentials falls back to 8883.
            MqttPort = Credentials.MqttPort > 0 ? Credentials.MqttPort : cMqttPort;
            Mqtt = new SOLNOTECMqtt();
            Mqtt.onConsole = onConsole;
            Mqtt.onException = onException;
            // The client id is the 4-character prefix plus the first 16 hex digits of a new GUID,
            // 20 characters in all, so every link connects under a fresh id.
            Mqtt.clientId = String.Format("this{0:N}", Guid.NewGuid()).Substring(0, 20);
            Mqtt.username = Credentials.Serial;
            Mqtt.password = Credentials.Password;
            Mqtt.keepAlive = 60;
            // Every delegate captures generation, so events this client raises after a newer Link
            // are ignored by the handlers.
            Mqtt.onReady = delegate () { mqttReady(generation); };//# When connected
            Mqtt.onMessage = delegate (string topic, string body) { mqttMessage(generation, topic, body); };//# When messaged
            Mqtt.onRefused = delegate (string reason) { mqttRefused(generation, reason); };//# When refused
            // mqttClosed only marks devices offline; retries come from the transport's disconnect
            // and invalid-address callbacks and from handshakeTimeout.
            Mqtt.onError = delegate (string reason) { mqttClosed(generation, reason); };//# When an error occurs
            Mqtt.onClosed = delegate (string reason) { mqttClosed(generation, reason); };//# When closed
            //
            Transport = new SOLNOTECTcp();
            Transport.autoReconnect = true;
            Transport.reconnectDelay = 10;
            Transport.traceRx = false;
            Transport.useTls = true;
            Transport.tlsHost = Address;
            Transport.onConsole = onConsole;
            Transport.onException = onException;
            Transport.onConnected = delegate () { transportOpened(generation); };//# When connected
            Transport.onRx = Mqtt.transportReceived;//# When received
            // A dropped connection and an address that cannot be used both go through
            // scheduleReconnect, which applies the 10 or 60 second delay.
            Transport.onDisconnected = delegate () { scheduleReconnect(generation); };//# When disconnected
            Transport.onInvalidAddress = delegate (Exception ex) { scheduleReconnect(generation); };//# When not valid
            // The local copy ties the send and unlink delegates to this transport instance rather
            // than to whatever the field later holds.
            SOLNOTECTcp tcp = Transport;
            //
            Mqtt.LinkTransport(delegate (byte[] data) { return tcp.TxSend(data); },
                delegate () { tcp.UnLink(); });
            // The connection starts last, once every callback is in place.
            Transport.Link(Address, MqttPort, false);
        }
        //
        // transportOpened - The TLS/TCP connection is up; arm the handshake bail-out and start the MQTT handshake
        //
        // generation: A snapshot value of Generation
        //
        private void transportOpened(int generation)
        {
            onConsole?.Invoke("Enter:");
            SOLNOTECMqtt client = Mqtt;//# Local snapshot of the MQTT instance
            // Returns when the link is stale or has been disposed.
            if (generation != Generation || client == null) return;//#
            lock (SpanLock)//#
            {//#
                HandshakeTimer?.Dispose();//#
                // If mqttReady has not disposed this timer within 15 seconds, handshakeTimeout
                // drops the link.
                HandshakeTimer = new SOLNOTECTimer(delegate () { handshakeTimeout(generation); }, 15.0, false, false);//#
            }//#
            // The handshake starts only after the timer is armed, so even a fast reply finds a
            // timer to dispose.
            client.transportOpened();//#
        }
        //
        // handshakeTimeout - The MQTT handshake did not complete in time; drop the link and retry
        //
        // generation: A snapshot value of Generation
        //
        private void handshakeTimeout(int generation)
        {
            onConsole?.Invoke(String.Format(StringTable.oc(1434054279), Mqtt?.isReady));
            SOLNOTECMqtt client = Mqtt;//#
            // Does nothing if the session became ready in the meantime, so a timer that fires just
            // after mqttReady is harmless.
            if (generation != Generation || client == null || client.isReady) return;//#
            onConsole?.Invoke(String.Format(StringTable.oc(1434054318), Address, MqttPort));//#
            scheduleReconnect(generation);//#
        }
        //
        // mqttReady - The MQTT handshake completed; subscribe and arm the announce poll
        //
        // generation: A snapshot value of Generation
        //
        private void mqttReady(int generation)
        {
            onConsole?.Invoke("Enter:");
            if (generation != Generation) return;//#
            // A completed handshake clears the refusal state, so a later refusal may try
            // re-registration once more.
            Reregistered = false;//#
            Forbidden = false;//#
            // Both clocks start now: onAnnounce waits for 1.5 seconds without messages, or for 15
            // seconds after this point at most.
            Interlocked.Exchange(ref ReadyTicks, DateTime.Now.Ticks);//#
            Interlocked.Exchange(ref LastDataTicks, DateTime.Now.Ticks);//#
            isOnline = true;//#
            Mqtt?.Subscribe(StringTable.oc(1434054156), 1);//#
            lock (SpanLock)//#
            {//#
                HandshakeTimer?.Dispose();//#
                HandshakeTimer = null;//#
                // On a reconnect after the announce, Refreshed is already true and no poll is
                // armed; incoming messages then update the devices directly.
                if (!Refreshed && AnnounceTimer == null)//#
                {
                    // Polls every half second; onAnnounce disposes this timer once it has
                    // announced.
                    AnnounceTimer = new SOLNOTECTimer(delegate () { onAnnounce(generation); }, 0.5, true, false);//#
                }
            }//#
        }
        //
        // mqttRefused - The broker refused the handshake
        //
        // generation: A snapshot value of Generation
        // reason: The refusal reason
        //
        private void mqttRefused(int generation, string reason)
        {
            onConsole?.Invoke("Enter:" + reason);
            if (generation != Generation) return;//#
            if (reason != "Bad User Name or Password" && reason != "Not Authorized") return;//# Not an auth refusal
            // Re-registration is tried only when a passphrase is known, and only once until
            // mqttReady or a no-answer result clears the flag.
            if (!Reregistered && Passphrase != String.Empty)//# Once, when a passphrase is known
            {
                Reregistered = true;//#
                bool refused;//#
                // This call can block for up to the 10 second HTTP timeout.
                SpanCredentials fresh = register(Address, Passphrase, out refused);//#
                SOLNOTECMqtt client = Mqtt;//#
                // The new pair is written into the existing client, so the next retry logs in with
                // it without building a new client.
                if (fresh != null && generation == Generation && client != null)//#
                {
                    Credentials = fresh;//#
                    MqttPort = fresh.MqttPort > 0 ? fresh.MqttPort : cMqttPort;//#
                    client.username = fresh.Serial;//#
                    client.password = fresh.Password;//#
                    QuickRetry = true;//# The next retry comes soon
                    onCredentials?.Invoke(fresh);//#
                    return;//#
                }
                if (fresh == null && !refused)//# Panel missing or down; back off
                {
                    Reregistered = false;//#
                    onError?.Invoke(Address + " Credentials");//#
                    return;//#
                }
            }
            // Reached when no passphrase is known, a re-registration has already run, the panel
            // refused it, or the link changed during it; scheduleReconnect then only unlinks.
            Forbidden = true;//# Forbid reconnect when permanent auth refusal
            onInvalidLogin?.Invoke();//#
        }
        //
        // scheduleReconnect - Drop the link and retry later unless forbidden
        //
        // generation: A snapshot value of Generation
        //
        private void scheduleReconnect(int generation)
        {
            onConsole?.Invoke(StringTable.oc(1434053066));
            if (generation != Generation) return;//#
            // The transport is unlinked even when Forbidden is set, so a refused session stays
            // closed.
            Transport?.UnLink();//#
            if (Forbidden) return;//#
            // 10 seconds after fresh credentials, otherwise 60; the flag is consumed here, so only
            // one retry is quick.
            int delay = QuickRetry ? 10 : 60;//#
            QuickRetry = false;//#
            lock (SpanLock)//#
            {//#
                // Checked again under the lock because Dispose may have run since the first check.
                if (generation != Generation) return;//#
                ReconnectTimer?.Dispose();//#
                ReconnectTimer = new SOLNOTECTimer(delegate () { relink(generation); }, delay, false, false);//#
            }//#
        }
        //
        // relink - Link the transport again for the same session
        //
        // generation: A snapshot value of Generation
        //
        private void relink(int generation)
        {
            onConsole?.Invoke(StringTable.oc(1434053090));
            SOLNOTECTcp tcp = Transport;//#
            SOLNOTECMqtt client = Mqtt;//#
            if (generation != Generation || ForbidReconnect || tcp == null || client == null) return;//#
            // The client is bound again to the same transport before connecting, so its sends and
            // closes go to the reopened link.
            client.LinkTransport(delegate (byte[] data) { return tcp.TxSend(data); },
                delegate () { tcp.UnLink(); });//#
            tcp.Link(Address, MqttPort, false);//#
        }
        //
        // mqttClosed - The MQTT session terminated
        //
        // generation: A snapshot value of Generation
        // reason: The reason
        //
        private void mqttClosed(int generation, string reason)
        {
            onConsole?.Invoke("Enter:" + reason);
            if (generation != Generation) return;//#
            isOnline = false;//#
            // Only devices already announced change availability; see onlineStatusChanged.
            onlineStatusChanged(false);//# The devices are off-line
        }
        //
        // mqttMessage - A PUBLISH arrived; store it and update the models once announced
        //
        // generation: A snapshot value of Generation
        // topic: The MQTT topic
        // body: The body of the message
        //
        private void mqttMessage(int generation, string topic, string body)
        {
            onConsole?.Invoke("Enter: " + topic + StringTable.oc(1434052953) + body + StringTable.oc(1434052960));
            try
            {
                // Messages outside the root prefix, and any from an older link, are dropped before
                // they touch the cache.
                if (generation != Generation || topic == null || !topic.StartsWith(cRoot)) return;//#
                Interlocked.Exchange(ref LastDataTicks, DateTime.Now.Ticks);//#
                // The root is 7 characters, so a topic of root plus "abc/x" yields parts ["abc",
                // "x"]; parts[0] is the entity id that keys Entities.
                string[] parts = topic.Substring(7).Split('/');//# Strip the root
                JsonSettingsCache entity;//#
                List<SOLNOTECBaseDevice> changed = new List<SOLNOTECBaseDevice>();//#
                List<SOLNOTECBaseDevice> added = new List<SOLNOTECBaseDevice>();//#
                // ConnectLock keeps a message from interleaving with the announce or a refresh
                // tick, and SpanLock guards the maps; this order matches onAnnounce.
                lock (ConnectLock)//#
                {
                    lock (SpanLock)//#
                    {//#
                        // Checked again under the lock, since Link or Dispose may have incremented
                        // Generation while this thread waited.
                        if (generation != Generation) return;//#
                        // An entity is created on its first topic, even when the else branch below
                        // then ignores that topic.
                        if (!Entities.TryGetValue(parts[0], out entity))//#
                        {
                            entity = new JsonSettingsCache(parts[0]);//#
                            Entities[parts[0]] = entity;//#
                        }
                        // Two-part topics carry either the whole entity body or its description.
                        // Three-part topics store one value under a key built from the last two
                        // parts, unless the last part starts with the excluded prefix.
                        if (parts.Length == 2 && parts[1] == StringTable.oc(1434052986))//#
                        {
                            entity.Load(body, onConsole);//#
                        }
                        else if (parts.Length == 2 && parts[1] == StringTable.oc(1434052759))//#
                        {
                            entity.SetDescription(body ?? String.Empty);//#
                        }
                        else if (parts.Length == 3 && !parts[2].StartsWith(StringTable.oc(1434052762)))//#
                        {
                            entity.values[parts[1] + StringTable.oc(1434052770) + parts[2]] = body ?? String.Empty;//#
                        }
                        else return;//#
                        if (!Refreshed) return;//# Not yet announced
                        // After the announce, a message may bring new devices, for example a
                        // circuit whose name has just arrived. Only the changed entity is updated
                        // when it is a circuit; otherwise the panel and all circuits are.
                        registry(added);//#
                        announceCore(changed, parts[0]);//#
                        // New IDs are recorded under the lock, so onlineStatusChanged sees them.
                        foreach (SOLNOTECBaseDevice d in added) AnnouncedIDs.Add(d.ID);//#
                    }//#
                    foreach (SOLNOTECBaseDevice d in added) onAdd?.Invoke(d);//# Outside SpanLock
                    // Newly added sensors are marked sent and kept out of the updates below, so
                    // each device appears once.
                    foreach (SpanSensor s in added.OfType<SpanSensor>()) s.MarkSent();//#
                    // A device changed several times is sent once; sensors that shouldUpdate holds
                    // back stay pending for onRefresh.
                    foreach (SOLNOTECBaseDevice d in changed.Distinct().Where(x => !added.Contains(x) && shouldUpdate(x)))//#
                    {
                        onUpdate?.Invoke(d);//#
                    }
                }
            }
            catch (Exception ex) { onException?.Invoke("Message-9", ex); }
        }
    }
}
