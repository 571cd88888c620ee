/*
 * Keeps one web-socket session to a hub that exchanges JSON records separated by cSeparator. Link
 * disposes any previous socket, builds the address with the access token, and derives expires from
 * a claim in that token; Open then starts the connection. When the socket opens, StartSession
 * sends the first record and arms a keep-alive timer, and HandleMessage treats the first reply as
 * the handshake result before it routes invocations, answers pings and aborts on a close record.
 * Every handler takes the socket that raised it and does nothing unless that socket is still the
 * current webSocket and not closed, so events from a replaced socket are dropped; the shared flags
 * change only under sync.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Support
{
    public class SOLNOTECSignalR : IDisposable
    {
        /// <summary>
        /// Record separator (U+001E) that ends every outgoing JSON record and splits incoming
        /// frames into records.
        /// </summary>
        public const char cSeparator = '\u001E';

        #region member variables
        private WebSocketClient webSocket;
        private SOLNOTECTimer keepAliveTimer;
        /// <summary>
        /// ready turns true after the first valid reply; closed marks the current socket as closed
        /// or aborted and blocks all later handling; opened records that StartSession ran, which
        /// HandleError uses to tell a failed connect from a later error.
        /// </summary>
        private bool ready;
        private bool closed;
        private bool opened;
        private readonly object sync = new object();
        /// <summary>
        /// Time of the last non-empty record received; reset when the session starts and read by
        /// CheckSilence.
        /// </summary>
        private DateTime lastReceived = DateTime.UtcNow;
        private DateTime expiresAt = DateTime.MaxValue;
        #endregion

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onReady;
        public Action<string, JArray> onInvocation;
        public Action<string> onClosed;
        /// <summary>
        /// Seconds without any received record before the link is aborted, floored at 10; zero or
        /// less means no keep-alive timer is created.
        /// </summary>
        public int silentSeconds = 60;

        public bool isReady
        {
            get { return ready; }
        }

        public DateTime expires
        {
            get { return expiresAt; }
            private set { expiresAt = value; }
        }

        public void Link(string url, string accessToken)
        {
            // The context pairs this owner with the new socket, so the socket's callbacks can hand
            // that exact socket to the private handlers, which compare it against webSocket.
            LinkContext context = new LinkContext();
            context.Owner = this;
            onConsole?.Invoke(StringTable.oc(1433936748));
            // Closing first disposes the old socket and timer and sets closed, so late events from
            // the old socket are ignored.
            Close();
            string address = (url ?? string.Empty).Replace(StringTable.oc(1433966950), StringTable.oc(1433949789)).Replace(StringTable.oc(1433936761), StringTable.oc(1433936523));
            if (!string.IsNullOrEmpty(accessToken))
            {
                // The token is escaped and appended as a query value, with the joiner chosen by
                // whether the address already contains the first one.
                address = address + (address.Contains(StringTable.oc(1434054989)) ? StringTable.oc(1433936543) : StringTable.oc(1434054989)) + StringTable.oc(1433936551) + Uri.EscapeDataString(accessToken);
            }
            // The claim is read as seconds since 1970 UTC; a null value gives 0.
            long expiry = ((long?)SOLNOTECAzureB2C.claims(accessToken)[StringTable.oc(1433953505)]).GetValueOrDefault();
            context.Socket = new WebSocketClient();
            context.Socket.onConsole = onConsole;
            context.Socket.onException = onException;
            context.Socket.onOpened = context.OnOpened;
            context.Socket.onMessageReceived = context.OnMessage;
            context.Socket.onClosed = context.OnClosed;
            context.Socket.onError = context.OnError;
            context.Socket.Link(address);
            lock (sync)
            {
                // A positive expiry becomes a UTC time; otherwise the link is assumed to last 55
                // minutes, so expiry 0 gives UtcNow plus 55 minutes.
                expires = expiry > 0L ? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(expiry) : DateTime.UtcNow.AddMinutes(55d);
                // The flags are reset as the new socket is published, so it starts as current, not
                // closed and not yet opened.
                ready = false;
                closed = false;
                opened = false;
                webSocket = context.Socket;
            }
        }

        public void Open()
        {
            onConsole?.Invoke(StringTable.oc(1433936563));
            lock (sync)
            {
                // Does nothing if Link has not been called or Close has cleared the socket.
                WebSocketClient socket = webSocket;
                if (socket == null)
                {
                    return;
                }
                socket.Open();
            }
        }

        public void Close()
        {
            onConsole?.Invoke(StringTable.oc(1433936576));
            WebSocketClient socket;
            SOLNOTECTimer timer;
            // Socket and timer are taken and cleared under the lock but disposed after it, so
            // disposal never runs while sync is held.
            lock (sync)
            {
                socket = webSocket;
                timer = keepAliveTimer;
                webSocket = null;
                keepAliveTimer = null;
                ready = false;
                closed = true;
            }
            timer?.Dispose();
            if (socket == null)
            {
                return;
            }
            // Detaching these before disposing keeps a requested close from being reported back
            // through the error and closed callbacks.
            socket.onClosed = null;
            socket.onError = null;
            try
            {
                socket.Dispose();
            }
            catch (Exception ex)
            {
                onException?.Invoke(StringTable.oc(1433936576), ex);
            }
        }

        public void Dispose()
        {
            onConsole?.Invoke(StringTable.oc(1433936604));
            // Clearing onClosed first means no close notification reaches the owner after Dispose.
            onClosed = null;
            Close();
        }

        private void StartSession(WebSocketClient socket)
        {
            TimerContext context = new TimerContext();
            context.Owner = this;
            context.Socket = socket;
            onConsole?.Invoke(StringTable.oc(1433936630));
            SOLNOTECTimer previous = null;
            SOLNOTECTimer timer = null;
            if (silentSeconds > 0)
            {
                // The timer ticks at half the silence limit: for silentSeconds 60 it fires every
                // 30 s and aborts once more than 60 s pass without a record, while silentSeconds 4
                // is raised to 10 and ticks every 5 s.
                timer = new SOLNOTECTimer(new SOLNOTECTimer.onElapsed(context.OnElapsed), Math.Max(silentSeconds, 10) / 2d, true, false);
                timer.onException = onException;
            }
            lock (sync)
            {
                // If Link or Close replaced this socket, or it is already closed, the new timer is
                // the one discarded; otherwise it replaces any earlier timer and the silence clock
                // restarts.
                if (!ReferenceEquals(context.Socket, webSocket) || closed)
                {
                    previous = timer;
                }
                else
                {
                    opened = true;
                    lastReceived = DateTime.UtcNow;
                    previous = keepAliveTimer;
                    keepAliveTimer = timer;
                }
            }
            previous?.Dispose();
            // This first record opens the exchange with the hub; its reply is handled as the
            // handshake result in HandleMessage while ready is false.
            Send(context.Socket, new JObject
            {
                [StringTable.oc(1433936406)] = StringTable.oc(1433936423),
                [StringTable.oc(1433936428)] = 1
            });
        }

        private void CheckSilence(WebSocketClient socket)
        {
            onConsole?.Invoke(StringTable.oc(1433936446));
            DateTime last;
            lock (sync)
            {
                last = lastReceived;
            }
            double silent = (DateTime.UtcNow - last).TotalSeconds;
            onConsole?.Invoke(string.Format(StringTable.oc(1433936458), silent));
            // Uses the same 10-second floor as the timer interval; with silentSeconds 60 and the
            // last record 75 s ago, silent is 75 and the socket is aborted.
            if (silent > Math.Max(silentSeconds, 10))
            {
                Abort(socket, string.Format(StringTable.oc(1433936503), silent));
            }
        }

        private void Send(WebSocketClient socket, JObject message)
        {
            try
            {
                // The compact JSON and the separator are passed to the string-table format; a null
                // socket sends nothing, and failures are reported, not thrown.
                socket?.Send(string.Format(StringTable.oc(1434051626), message.ToString(Formatting.None), cSeparator));
            }
            catch (Exception ex)
            {
                onException?.Invoke(StringTable.oc(1433939345), ex);
            }
        }

        private void HandleError(WebSocketClient socket, string reason)
        {
            onConsole?.Invoke(StringTable.oc(1433939374) + reason);
            bool wasOpened;
            lock (sync)
            {
                wasOpened = opened;
            }
            // An error before the session opened means the connect failed, so the socket is
            // aborted; after opening, an error alone does not end the session.
            if (!wasOpened)
            {
                Abort(socket, StringTable.oc(1433951648) + reason);
            }
        }

        private void Abort(WebSocketClient socket, string reason)
        {
            onConsole?.Invoke(StringTable.oc(1433939385) + reason);
            lock (sync)
            {
                // Only the current socket can be aborted; an event from a replaced socket returns
                // here without touching state.
                if (!ReferenceEquals(socket, webSocket))
                {
                    return;
                }
            }
            // Callbacks are detached and HandleClosed runs before disposal, so the owner gets one
            // close notice carrying this reason.
            socket.onClosed = null;
            socket.onError = null;
            HandleClosed(socket, reason);
            try
            {
                socket.Dispose();
            }
            catch (Exception ex)
            {
                onException?.Invoke(StringTable.oc(1433939412), ex);
            }
        }

        private void HandleClosed(WebSocketClient socket, string reason)
        {
            onConsole?.Invoke(StringTable.oc(1433939425) + reason);
            SOLNOTECTimer timer;
            lock (sync)
            {
                // The closed flag makes this one-shot: the first close of the current socket stops
                // the timer and notifies, and later ones return here.
                if (!ReferenceEquals(socket, webSocket) || closed)
                {
                    return;
                }
                closed = true;
                ready = false;
                timer = keepAliveTimer;
                keepAliveTimer = null;
            }
            timer?.Dispose();
            try
            {
                // Exceptions from the owner's handler are reported rather than passed back to the
                // caller.
                onClosed?.Invoke(reason);
            }
            catch (Exception ex)
            {
                onException?.Invoke(StringTable.oc(1433939451), ex);
            }
        }

        private void HandleMessage(WebSocketClient socket, string data)
        {
            // One frame may hold several records; empty pieces, such as the one after a trailing
            // separator, are skipped.
            foreach (string part in (data ?? string.Empty).Split(cSeparator))
            {
                string text = part.Trim();
                if (text.Length == 0)
                {
                    continue;
                }
                bool wasReady;
                lock (sync)
                {
                    if (!ReferenceEquals(socket, webSocket) || closed)
                    {
                        break;
                    }
                    // Any non-empty record, even text that fails to parse, counts as traffic for
                    // the silence check.
                    lastReceived = DateTime.UtcNow;
                    wasReady = ready;
                }
                JObject message;
                try
                {
                    message = JObject.Parse(text);
                }
                catch
                {
                    onConsole?.Invoke(StringTable.oc(1433939220) + text);
                    continue;
                }
                // The first parsed record while not ready is the handshake reply: a non-empty
                // error field aborts the socket, otherwise the session becomes ready and onReady
                // fires. A reply without a type field is consumed here; one that has it falls
                // through and is dispatched as well.
                if (!wasReady)
                {
                    string error = (string)message[StringTable.oc(1433939243)];
                    if (!string.IsNullOrEmpty(error))
                    {
                        onConsole?.Invoke(StringTable.oc(1433939263) + error);
                        Abort(socket, StringTable.oc(1433939293) + error);
                        return;
                    }
                    // The socket is checked again because Abort or Close may have run since the
                    // first lock.
                    lock (sync)
                    {
                        if (!ReferenceEquals(socket, webSocket) || closed)
                        {
                            break;
                        }
                        ready = true;
                    }
                    onConsole?.Invoke(StringTable.oc(1433939079));
                    try
                    {
                        onReady?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        onException?.Invoke(StringTable.oc(1433939091), ex);
                    }
                    if (message[StringTable.oc(1434056260)] == null)
                    {
                        continue;
                    }
                }
                // A missing type gives 0, which matches no case and is ignored.
                int messageType = ((int?)message[StringTable.oc(1434056260)]).GetValueOrDefault();
                switch (messageType)
                {
                    case 1:
                        try
                        {
                            // A missing target name or argument list becomes an empty string or
                            // empty array, so handlers never receive null.
                            onInvocation?.Invoke((string)message[StringTable.oc(1433939117)] ?? string.Empty, message[StringTable.oc(1433939120)] as JArray ?? new JArray());
                        }
                        catch (Exception ex)
                        {
                            onException?.Invoke(StringTable.oc(1433939136), ex);
                        }
                        break;
                    case 6:
                        // A type 6 record is answered with a bare type 6 record.
                        Send(socket, new JObject { [StringTable.oc(1434056260)] = 6 });
                        break;
                    case 7:
                        // A type 7 record ends the session with its error text in the reason;
                        // returning skips the rest of the frame because the socket is gone.
                        Abort(socket, StringTable.oc(1433939173) + (string)message[StringTable.oc(1433939243)]);
                        return;
                }
            }
        }

        private sealed class LinkContext
        {
            public SOLNOTECSignalR Owner;
            public WebSocketClient Socket;

            public void OnOpened()
            {
                Owner.StartSession(Socket);
            }

            public void OnMessage(string message)
            {
                Owner.HandleMessage(Socket, message);
            }

            // The socket has no reason to give; it is released as after any other end.
            public void OnClosed()
            {
                Owner.Abort(Socket, "socket closed");
            }

            public void OnError(string error)
            {
                Owner.HandleError(Socket, error);
            }
        }

        private sealed class TimerContext
        {
            public SOLNOTECSignalR Owner;
            public WebSocketClient Socket;

            public void OnElapsed()
            {
                Owner.CheckSilence(Socket);
            }
        }
    }
}
