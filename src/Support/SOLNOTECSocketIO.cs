/*
 * Runs one Socket.IO session over a WebSocketClient. Link builds the endpoint url and a fresh
 * socket whose callbacks each carry that socket; Open starts it. Every callback first checks that
 * its socket is still the current _ws, so events from a replaced or closed socket fall away.
 * Incoming frames pass through _wsMessageReceived for the Engine.IO layer (handshake, ping, pong,
 * close), then through _wsMessageData, which splits out the Socket.IO type, namespace, ack id and
 * JSON body and dispatches them to the hooks. Readiness, the two timers and the pending acks are
 * shared by caller, receive and timer threads under _sync. Every end of a connection funnels
 * through _wsShutdown and _wsClosed, which fire onClosed once, while Close and Dispose tear down
 * silently.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;


namespace SOLNOTEC.Support
{
    /// <summary>
    /// A SimplSharp Socket.IO client, built on WebSocketClient, for two Engine.IO versions:
    ///   engineIO = 4 (default): Engine.IO v4, as socket.io v3/v4 -> the url gets EIO=4&transport=websocket
    ///     and the connect frame (with the auth token, if any) is sent after the Engine.IO open packet
    ///   engineIO = 3: Engine.IO v3, as socket.io v1/v2 -> the url gets EIO=3&transport=websocket, no
    ///     connect frame, and the client pings the server at the handshake's pingInterval
    /// Heartbeats (Engine.IO ping / pong) are handled here, never passed to onEvent.
    /// Usage: set the callbacks, Link(url, token) then Open(); onReady fires on connect.
    /// </summary>
    public class SOLNOTECSocketIO : IDisposable
    {
        // Engine.IO packet types
        const char EIO_open = '0';                        // handshake {"sid":,"upgrades":[],"pingInterval":,"pingTimeout":,"maxPayload":}
        const char EIO_close = '1';                       // session ended
        const char EIO_ping = '2';                        // ping
        const char EIO_pong = '3';                        // pong
        const char EIO_message = '4';                     // data {'0'=connect '1'=disconnect '2'=event '3'=ack '4'=connect error}

        /// <summary>
        /// Observe hooks: logging, faults, events, lifecycle.
        /// </summary>
        public Action<string> onConsole;                          // detail logging
        public Action<string, Exception> onException;            // faults
        public Action onReady;                                    // connected to the default namespace (Engine.IO open + socket.io connect)
        public Action<string, JArray> onEvent;                    // fired on the DEFAULT namespace: an incoming message - event name + its args (a JArray)
        public Action<string, string, JArray> onNamespaceEvent;   // fired on a JOINED namespace (see Join) - namespace + event name + its args (a JArray)
        public Action<string> onJoined;                           // joined that namespace
        public Action<string> onRefused;                          // a namespace was refused (connect_error) - the connection is then closed
        public Action<string> onClosed;                           // connection ended (reason text)

        readonly object _sync = new object();                                                           // guards the connection state (the receive threads and the timers touch it)
        readonly Dictionary<int, Action<JArray>> _pendingAcks = new Dictionary<int, Action<JArray>>();  // an outstanding emit's ack callbacks, by ack id

        WebSocketClient _ws = null;        // the current connection (null when closed / closing)
        SOLNOTECTimer _timer = null;          // the heartbeat timeout timer: no traffic from the server in time -> disconnect
        SOLNOTECTimer _pingTimer = null;      // the ping timer (Engine.IO v3): the client pings at the handshake's pingInterval
        string _token = string.Empty;      // the auth token, sent as a request header and with the connect
        double _heartbeatTimeout = 45;     // secs to wait for server traffic (updated from the handshake's pingInterval + pingTimeout)
        /// <summary>
        /// Copied from engineIO when Link runs, so changing engineIO afterwards only takes effect
        /// at the next Link.
        /// </summary>
        int _eio = 4;                      // the Engine.IO version of the current link, 3 or 4
        /// <summary>
        /// Ack ids count up from 0 on each link, so the -1 that an unparsable received id becomes
        /// never matches a pending entry.
        /// </summary>
        int _ackNext = 0;                  // the next ack id to use
        bool _isReady = false;             // Engine.IO open + socket.io connect: ready to emit and join
        bool _isClosing = false;           // closed / closing - ignore everything that comes after
        bool _isOpened = false;            // the socket opened - errors after this no longer close it here
        int _engineIO = 4;                 // the Engine.IO version: 4 = socket.io v3/v4 (the default), 3 = socket.io v1/v2

        /// <summary>
        /// The Engine.IO version: 4 = socket.io v3/v4 (the default), 3 = socket.io v1/v2.
        /// </summary>
        public int engineIO
        {
            get { return this._engineIO; }
            set { this._engineIO = value; }
        }

        /// <summary>
        /// Whether ready: the Engine.IO open handshake arrived and the socket.io connect succeeded - safe to emit / join.
        /// </summary>
        public bool isReady
        {
            get { return this._isReady; }
        }

        /// <summary>
        /// Prepares a link to an endpoint and keeps the token, then call Open to connect. The ws / wss scheme is
        /// mapped to http / https, "/socket.io" is added if missing and EIO={4|3}&transport=websocket is appended, per engineIO.
        /// </summary>
        public void Link(string url, string token = "")
        {
            if (this.onConsole != null) this.onConsole("SocketIO Link url = " + url + ", engineIO = " + this.engineIO);

            // Any previous connection is torn down first and silently, so Link can be called again
            // to reconnect; Close leaves _isClosing true, and the reset below clears it.
            this.Close();

            lock (this._sync)
            {
                string u = (url ?? string.Empty).Replace("wss://", "https://").Replace("ws://", "http://").TrimEnd('/');
                if (!u.Contains("/socket.io")) u += "/socket.io";
                // v4: EIO=4&transport=websocket, v3: EIO=3&transport=websocket
                u += (u.Contains("?") ? "&" : "/?") + "EIO=" + (this.engineIO == 3 ? 3 : 4) + "&transport=websocket";

                // Every per-connection value is reset, so a relink starts with no readiness and no
                // pending acks, and uses the default 45 s heartbeat until a handshake arrives.
                this._token = token ?? string.Empty;
                this._isReady = false;
                this._isClosing = false;
                this._isOpened = false;
                this._heartbeatTimeout = 45;
                this._eio = this.engineIO == 3 ? 3 : 4;
                this._ackNext = 0;
                this._pendingAcks.Clear();

                var ws = new WebSocketClient();
                // The new socket gets the onConsole and onException values current at this moment;
                // hooks assigned on this object after Link are not passed to it.
                ws.onConsole = this.onConsole;
                ws.onException = this.onException;
                ws.onOpened = () => this._wsOpened(ws);                // socket upgraded and open - wait for the Engine.IO open packet
                ws.onMessageReceived = m => this._wsMessageReceived(ws, m);
                ws.onClosed = () => this._wsClosedBySocket(ws);
                ws.onError = e => this._wsError(ws, e);

                if (this._token.Length > 0) ws.SetRequestHeader("Authorization", "Bearer " + this._token);    // sent with the handshake + upgrade

                ws.Link(u);
                this._ws = ws;
            }
        }

        /// <summary>
        /// Stages a request header for the handshake + upgrade (before Open).
        /// </summary>
        public void SetRequestHeader(string name, string value)
        {
            if (this.onConsole != null) this.onConsole("SocketIO SetRequestHeader name = " + name);

            lock (this._sync)
            {
                // Headers only reach the socket built by the last Link; before any Link, or after
                // Close, there is no socket and the call does nothing.
                var ws = this._ws;
                if (ws != null) ws.SetRequestHeader(name, value);
            }
        }

        /// <summary>
        /// Opens the connection (and upgrades, which calls the callbacks).
        /// </summary>
        public void Open()
        {
            if (this.onConsole != null) this.onConsole("SocketIO Open");

            lock (this._sync)
            {
                // Does nothing before Link or after Close; the outcome arrives later through
                // _wsOpened, _wsError or _wsClosedBySocket.
                var ws = this._ws;
                if (ws != null) ws.Open();
            }
        }

        /// <summary>
        /// Closes the connection, if open or upgrading, without an onClosed notice.
        /// </summary>
        public void Close()
        {
            if (this.onConsole != null) this.onConsole("SocketIO Close");

            WebSocketClient ws;
            SOLNOTECTimer timer, pingTimer;
            // State is detached under the lock and the timers and socket are disposed after the
            // lock is released; _isClosing makes any callback still in flight return without
            // effect.
            lock (this._sync)
            {
                ws = this._ws;
                timer = this._timer;
                pingTimer = this._pingTimer;
                this._ws = null;
                this._timer = null;
                this._pingTimer = null;
                this._isReady = false;
                this._isClosing = true;
                this._pendingAcks.Clear();
            }
            if (timer != null) timer.Dispose();
            if (pingTimer != null) pingTimer.Dispose();
            if (ws == null) return;
            // The socket's close and error handlers are unhooked before disposal, so this
            // deliberate close never reaches _wsShutdown or onClosed.
            ws.onClosed = null;
            ws.onError = null;
            try { ws.Dispose(); } catch (Exception e) { if (this.onException != null) this.onException("SocketIO Close", e); }
        }

        /// <summary>
        /// Closes the connection and stops - nothing more is done until the next Link.
        /// </summary>
        public void Dispose()
        {
            if (this.onConsole != null) this.onConsole("SocketIO Dispose");

            // onClosed is cleared first, so neither the Close below nor a shutdown racing with it
            // reports anything; a later Link still works, but onClosed must be set again.
            this.onClosed = null;

            this.Close();
        }

        /// <summary>
        /// Sends an event on the DEFAULT namespace: {42["name",...args]} (an argument of null goes as a JSON null).
        /// Returns false if not ready (see isReady). For other namespaces, see EmitTo and Join.
        /// </summary>
        public bool Emit(string name, params object[] args)
        {
            if (this.onConsole != null) this.onConsole("Emit name = " + name);

            return this.EmitTo("/", name, null, args);
        }

        /// <summary>
        /// Sends an event to a namespace with an optional ack (data) callback: Emit is EmitTo("/" + no ack).
        /// Returns false if not ready or the send fails.
        /// </summary>
        public bool EmitTo(string nsp, string name, Action<JArray> ack, params object[] args)
        {
            if (this.onConsole != null) this.onConsole("SocketIO EmitTo nsp = " + nsp + ", name = " + name + ", ack = " + (ack != null));

            try
            {
                WebSocketClient ws;
                int ackID = -1;
                lock (this._sync)
                {
                    // The ack id is taken and registered under the lock before the send, so a
                    // reply that races the send still finds its callback.
                    ws = this._isReady ? this._ws : null;
                    if (ws != null && ack != null)
                    {
                        ackID = this._ackNext++;
                        this._pendingAcks[ackID] = ack;
                    }
                }
                if (ws == null) return false;

                var data = new JArray();
                data.Add(name);
                if (args != null)
                {
                    // Each argument goes through JToken.FromObject, so values, collections and
                    // objects serialise the way Newtonsoft does; a null is added explicitly as a
                    // JSON null.
                    foreach (var a in args) data.Add(a == null ? new JValue((object)null) : JToken.FromObject(a));
                }

                // Example: EmitTo("chat", "msg", cb, 1) as the first acked emit sends
                // 42/chat,0["msg",1], and Emit("hello") sends 42["hello"].
                ws.Send("42" + nspString(nsp) + (ackID >= 0 ? ackID.ToString() : string.Empty) + (data.ToString(Formatting.None)));    // EVENT = "42" on / or "42/nsp," unacked, "42/nsp,{ackID}" acked
                return true;
            }
            catch (Exception e) { if (this.onException != null) this.onException("SocketIO EmitTo", e); return false; }
        }

        /// <summary>
        /// Joins a namespace: sends its CONNECT; on success onJoined fires and its events arrive as onNamespaceEvent,
        /// a refusal fires onRefused. Returns false if not ready (see isReady) or if the namespace is the default "/" or empty.
        /// </summary>
        public bool Join(string nsp)
        {
            if (this.onConsole != null) this.onConsole("Join nsp = " + nsp);

            WebSocketClient ws;
            // Uses the same readiness check as EmitTo; the namespace's success or refusal arrives
            // later as a '0' or '4' packet in _wsMessageData.
            lock (this._sync) { ws = this._isReady ? this._ws : null; }
            if (ws == null || string.IsNullOrEmpty(nsp) || nsp == "/") return false;

            // For "chat" or "/chat" this sends 40/chat, alike.
            this._wsSend(ws, "40" + nspString(nsp));    // CONNECT + ns
            return true;
        }

        /// <summary>
        /// The namespace prefix of an event packet's body: "" for the default "/", else "{nsp},"
        /// </summary>
        static string nspString(string nsp)
        {
            // A leading slash is added when it is missing, so "chat" and "/chat" both give
            // "/chat,"; the comma separates the namespace from the ack id or JSON that follows.
            if (string.IsNullOrEmpty(nsp) || nsp == "/") return string.Empty;
            return (nsp.StartsWith("/") ? string.Empty : "/") + nsp + ",";
        }

        // helpers =============================================================

        void _wsSend(WebSocketClient ws, string data)
        {
            // the shared send path: ws.Send may throw
            try { if (ws != null) ws.Send(data); }
            catch (Exception e) { if (this.onException != null) this.onException("Send", e); }
        }

        /// <summary>
        /// The timeout is replaced, not reset: each call builds a new timer for the current
        /// _heartbeatTimeout and disposes the previous one outside the lock, so only the latest can
        /// fire.
        /// </summary>
        void _wsScheduleTimer(WebSocketClient ws)
        {
            // the heartbeat timeout: (re)started on any server heartbeat - if it fires first the server went silent: close (-> onClosed)
            var timer = new SOLNOTECTimer(() => this._wsShutdown(ws, "no response from server at the heartbeat (no pong in time)"), this._heartbeatTimeout, false, false);
            timer.onException = this.onException;
            SOLNOTECTimer old;
            lock (this._sync)            // install it unless this connection has since gone away
            {
                // If the connection was replaced or is closing, the timer just built is the one
                // disposed, so no stray timer outlives its socket.
                if (!object.ReferenceEquals(ws, this._ws) || this._isClosing) old = timer;
                else { old = this._timer; this._timer = timer; }
            }
            if (old != null) old.Dispose();
        }

        /// <summary>
        /// Drives the Engine.IO v3 ping; the server's pongs restart the heartbeat timeout through
        /// _wsScheduleTimer.
        /// </summary>
        void _wsSchedulePing(WebSocketClient ws, double secs)
        {
            // the ping timer: pings the server every secs until disposed or replaced
            if (this.onConsole != null) this.onConsole("SocketIO heartbeat trigger elapsedSecs = " + secs);

            var timer = new SOLNOTECTimer(() => this._wsPing(ws), secs, true, false);
            timer.onException = this.onException;
            SOLNOTECTimer old;
            lock (this._sync)            // install it unless this connection has since gone away
            {
                if (!object.ReferenceEquals(ws, this._ws) || this._isClosing) old = timer;
                else { old = this._pingTimer; this._pingTimer = timer; }
            }
            if (old != null) old.Dispose();
        }

        void _wsPing(WebSocketClient ws)
        {
            // A tick from a timer whose connection has ended sends nothing.
            lock (this._sync) { if (!object.ReferenceEquals(ws, this._ws) || this._isClosing) return; }

            // Adding "" turns the char into the one-character string "2".
            this._wsSend(ws, EIO_ping + "");
        }

        void _wsOpened(WebSocketClient ws)
        {
            // the socket opened - the Engine.IO open packet must follow before the heartbeat timeout
            if (this.onConsole != null) this.onConsole("SocketIO opened");

            lock (this._sync)
            {
                // A late open from a replaced socket is ignored; once _isOpened is set, _wsError
                // no longer closes the connection.
                if (!object.ReferenceEquals(ws, this._ws)) return;
                this._isOpened = true;
            }
            // The heartbeat timeout starts with the 45 s set by Link, so a server that never sends
            // the open handshake is dropped.
            this._wsScheduleTimer(ws);
        }

        void _wsError(WebSocketClient ws, string error)
        {
            // an error before the socket opened ends the connection
            if (this.onConsole != null) this.onConsole("SocketIO error " + error);

            bool isOpened;
            lock (this._sync) { isOpened = this._isOpened; }
            // After the open, errors are only logged; the connection then ends through the
            // socket's close or the heartbeat timeout.
            if (!isOpened) this._wsShutdown(ws, "the url was unreachable, errored or was undiscovered: " + error);
        }

        void _wsClosedBySocket(WebSocketClient ws)
        {
            if (this.onConsole != null) this.onConsole("SocketIO socket closed");

            this._wsShutdown(ws, "the url was reset, closed or no longer valid");
        }

        void _wsShutdown(WebSocketClient ws, string reason)
        {
            // the connection is gone - report it and release the socket
            if (this.onConsole != null) this.onConsole("SocketIO shutdown " + reason);

            // Only the current socket is shut down; a shutdown request from a replaced socket is
            // dropped.
            lock (this._sync) { if (!object.ReferenceEquals(ws, this._ws)) return; }

            // Unhooking before Dispose keeps the disposal from re-entering this path through
            // onClosed.
            ws.onClosed = null;
            ws.onError = null;
            // _wsClosed runs before the socket is disposed, and its _isClosing guard makes
            // onClosed fire at most once when a timeout, a close packet and a socket close arrive
            // together.
            this._wsClosed(ws, reason);
            try { ws.Dispose(); } catch (Exception e) { if (this.onException != null) this.onException("Closed", e); }
        }

        void _wsClosed(WebSocketClient ws, string reason)
        {
            if (this.onConsole != null) this.onConsole("SocketIO _wsClosed " + reason);

            SOLNOTECTimer timer, pingTimer;
            lock (this._sync)            // tear-down - once, and not for a ws already replaced
            {
                if (!object.ReferenceEquals(ws, this._ws) || this._isClosing) return;
                this._isClosing = true;
                this._isReady = false;
                timer = this._timer;
                pingTimer = this._pingTimer;
                this._timer = null;
                this._pingTimer = null;
                this._pendingAcks.Clear();
            }
            if (timer != null) timer.Dispose();
            if (pingTimer != null) pingTimer.Dispose();
            // onClosed runs outside the lock, and its exceptions go to onException, so a failing
            // handler cannot break the receive or timer thread that got here.
            try { if (this.onClosed != null) this.onClosed(reason); }
            catch (Exception e) { if (this.onException != null) this.onException("onClosed", e); }
        }

        void _wsMessageReceived(WebSocketClient ws, string data)
        {
            // one packet - the Engine.IO type (the first char) + the data after
            try
            {
                lock (this._sync) { if (!object.ReferenceEquals(ws, this._ws) || this._isClosing) return; }   // a packet after the end, or from a replaced connection - nothing
                if (string.IsNullOrEmpty(data)) return;

                // Packet types other than the five handled below fall through the switch and are
                // ignored.
                char pkt = data[0];
                switch (pkt)
                {
                    case EIO_open:                    // handshake - heartbeat settings + connect
                        // The handshake JSON follows the '0'; a missing pingInterval or
                        // pingTimeout falls back to 25000 or 20000 ms. Example: 25000 + 20000
                        // gives a 45 s heartbeat timeout, and in v3 a ping every 25 s, never under
                        // 1 s.
                        JObject hs = JObject.Parse(data.Substring(1));
                        long pingInterval = ((long?)hs["pingInterval"]) ?? 25000;
                        long pingTimeout = ((long?)hs["pingTimeout"]) ?? 20000;
                        this._heartbeatTimeout = (pingInterval + pingTimeout) / 1000.0;
                        if (this.onConsole != null) this.onConsole("SocketIO heartbeat pingTimeout = " + this._heartbeatTimeout);
                        // In v3 no connect frame is sent here, so readiness waits on a CONNECT
                        // packet from the server in _wsMessageData.
                        if (this._eio == 3)
                        {
                            this._wsSchedulePing(ws, Math.Max(1, pingInterval / 1000.0));        // v3: the client pings every pingInterval
                        }
                        else
                        {
                            // With a token the frame is 40{"token":"..."}; without one it is a
                            // bare 40.
                            var auth = this._token.Length > 0 ? new JObject() { ["token"] = this._token }.ToString(Formatting.None) : string.Empty;
                            this._wsSend(ws, EIO_message + "0" + auth);    // socket.io connect, with the token as {"token":...}
                        }
                        // This replaces the timeout started when the socket opened with one using
                        // the handshake's value.
                        this._wsScheduleTimer(ws);
                        break;

                    case EIO_close:                   // session ended
                        this._wsShutdown(ws, "SocketIO Closed disconnect");
                        break;

                    case EIO_ping:                    // engine ping - reply with the engine pong, restart the heartbeat timeout
                        this._wsSend(ws, EIO_pong + "");
                        this._wsScheduleTimer(ws);
                        break;

                    case EIO_pong:                    // engine pong - restart the heartbeat timeout
                        this._wsScheduleTimer(ws);
                        break;

                    case EIO_message:                 // socket.io data
                        this._wsMessageData(ws, data.Substring(1));
                        break;
                }
            }
            catch (Exception e) { if (this.onException != null) this.onException("Received", e); }
        }

        void _wsMessageData(WebSocketClient ws, string data)
        {
            // data is the text after the Engine.IO '4'. Example: 2/chat,5["a",1] gives type '2',
            // ns /chat, id 5 and body ["a",1], while 2["a"] keeps ns "/" and id -1.
            if (data.Length == 0) return;

            char type = data[0];
            string rest = data.Substring(1);

            string ns = "/";                                    // "{type}{ns}{id}{json}"
            if (rest.StartsWith("/"))
            {
                int comma = rest.IndexOf(',');
                // A namespace with no comma takes the whole rest and leaves no id and no body.
                ns = comma < 0 ? rest : rest.Substring(0, comma);
                rest = comma < 0 ? string.Empty : rest.Substring(comma + 1);
            }

            int i = 0;                                          // id (digits) + json body
            while (i < rest.Length && char.IsDigit(rest[i])) i++;
            // Only 1 to 9 digits are read as an id, which keeps int.Parse in range; no digits, or
            // more than 9, give -1.
            int id = (i > 0 && i < 10) ? int.Parse(rest.Substring(0, i)) : -1;
            string body = rest.Substring(i);

            switch (type)
            {
                case '0':                 // CONNECT ack - the default namespace makes the client ready; another is reported as joined
                    if (ns != "/")
                    {
                        if (this.onConsole != null) this.onConsole("SocketIO Joined nsp = " + ns);
                        try { if (this.onJoined != null) this.onJoined(ns); }
                        catch (Exception e) { if (this.onException != null) this.onException("onJoined", e); }
                        break;
                    }
                    // Readiness is set only for the current, still-open connection; EmitTo and
                    // Join refuse until this point.
                    lock (this._sync) { if (!object.ReferenceEquals(ws, this._ws) || this._isClosing) return; this._isReady = true; }
                    if (this.onConsole != null) this.onConsole("SocketIO CONNECT OK");
                    try { if (this.onReady != null) this.onReady(); }
                    catch (Exception e) { if (this.onException != null) this.onException("onReady", e); }
                    break;

                case '1':                 // DISCONNECT - on any namespace the connection is closed (-> onClosed)
                    // A DISCONNECT, even for a joined namespace, ends the whole connection, not
                    // just that namespace.
                    this._wsShutdown(ws, ns == "/" ? "socket.io closed by the server" : "namespace " + ns + " closed by the server");
                    break;

                case '2':                 // EVENT - on its namespace: the default -> onEvent  /  joined -> onNamespaceEvent
                    // Bodies that are not a JSON array, and empty arrays, are dropped without
                    // calling a hook.
                    if (!body.StartsWith("[")) break;
                    var arr = JArray.Parse(body);
                    if (arr.Count == 0) break;
                    // The first element is the event name, and a non-string name is passed as its
                    // compact JSON text; the remaining elements become the args.
                    string evt = arr[0].Type == JTokenType.String ? (string)arr[0] : arr[0].ToString(Formatting.None);
                    arr.RemoveAt(0);
                    try
                    {
                        if (ns == "/") { if (this.onEvent != null) this.onEvent(evt, arr); }
                        else { if (this.onNamespaceEvent != null) this.onNamespaceEvent(ns, evt, arr); }
                    }
                    catch (Exception e) { if (this.onException != null) this.onException("onEvent(" + ns + "/" + evt, e); }
                    break;

                case '3':                 // ACK - the response, to an emit sent with an ack callback id (on any namespace)
                    Action<JArray> ack;
                    // The callback is taken out under the lock and run outside it, so each ack
                    // fires at most once and an unknown id is ignored; a body that is not an array
                    // gives the callback an empty JArray.
                    lock (this._sync) { if (!this._pendingAcks.TryGetValue(id, out ack)) break; this._pendingAcks.Remove(id); }
                    var ackData = body.StartsWith("[") ? JArray.Parse(body) : new JArray();
                    try { ack(ackData); }
                    catch (Exception e) { if (this.onException != null) this.onException("ack(" + id + ")", e); }
                    break;

                case '4':                 // CONNECT_ERROR - the namespace is refused (-> onRefused), then the connection is closed
                    string refused = body;
                    try
                    {
                        var tk = JToken.Parse(body);
                        // Example: {"message":"Not authorized"} yields Not authorized, and a JSON
                        // string yields its text; anything else, or unparsable text, keeps the raw
                        // body.
                        refused = tk.Type == JTokenType.Object ? (string)tk["message"] ?? body : (tk.Type == JTokenType.String ? (string)tk : body);
                    }
                    catch { }
                    if (this.onConsole != null) this.onConsole("SocketIO namespace " + ns + " CONNECT_ERROR = " + refused);
                    try { if (this.onRefused != null) this.onRefused(refused); }
                    catch (Exception e) { if (this.onException != null) this.onException("onRefused", e); }
                    // A refusal of any namespace closes the whole connection.
                    this._wsShutdown(ws, "namespace refused = " + refused);
                    break;
            }
        }
    }
}
