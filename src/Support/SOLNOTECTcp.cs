/*
 * Keeps one background connection to a device alive and carries bytes both ways. Link starts a
 * worker thread tagged with a generation number. The worker loops: connect (TCP, then an optional
 * TLS handshake), run the receive loop until the link drops, close the connection, then wait
 * reconnectDelay and try again while autoReconnect is on. tcpClient and stream are shared with
 * caller threads under connectionLock. Each Link and stopLink bumps linkGeneration, so a worker
 * that has been superseded stops acting and cannot close a newer connection. Handlers must be
 * registered before Link because the worker raises them from its own thread.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// SOLNOTEC Tcp client. Plain TCP, or TLS-encrypted if <see cref="useTls"/>
    /// is enabled. TLS connections can present a client certificate by
    /// setting <see cref="tlsCertificate"/>.
    /// </summary>
    public class SOLNOTECTcp : IDisposable
    {
        #region Events
        /// <summary>General console/diagnostic trace.</summary>
        public Action<string> onConsole;
        /// <summary>Non-fatal exception with context.</summary>
        public Action<string, Exception> onException;
        /// <summary>Host name could not be resolved.</summary>
        public Action<Exception> onInvalidAddress;
        /// <summary>Raw, unmodified bytes received from the device.</summary>
        public Action<byte[]> onRx;
        /// <summary>Received data decoded as UTF-8 and trimmed, one string
        /// per receive. Use this for text devices.</summary>
        public Action<string> onRxTrim;
        /// <summary>Successful connection established.</summary>
        public Action onConnected;
        /// <summary>Connection lost, or a connect attempt failed without
        /// auto-reconnect.</summary>
        public Action onDisconnected;
        /// <summary>Waiting to attempt a reconnect.</summary>
        public Action onReconnecting;
        /// <summary>Reconnected after the connection had been lost.</summary>
        public Action onReconnected;
        /// <summary>Fired after <see cref="heartbeatInterval"/> seconds of RX
        /// silence. Typically sends a keep-alive/heartbeat query.</summary>
        public Action onHeartbeat;
        /// <summary>TLS handshake failed (e.g. client certificate required but
        /// none was configured/accepted, or the endpoint is not TLS).</summary>
        public Action<Exception> onTlsFailed;
        #endregion

        #region Fields
        /// <summary>
        /// Guards the tcpClient/stream pair so it is always published, read and cleared together;
        /// it is held only for these swaps and closes, never during a blocking read or write.
        /// </summary>
        private readonly object connectionLock = new object();
        /// <summary>
        /// Serializes writes from different caller threads so the bytes of two commands cannot
        /// interleave; it is kept apart from connectionLock so a write that blocks for up to
        /// writeTimeout does not hold up destroyConnection.
        /// </summary>
        private readonly object sendLock = new object();
        /// <summary>
        /// Set by stopLink and reset by Link; it wakes the worker out of the connect wait and the
        /// reconnect delay at once.
        /// </summary>
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
        /// <summary>
        /// Released after the first connect attempt, or when the worker exits; Link waits on it
        /// when waitForFirstAttempt is true.
        /// </summary>
        private readonly ManualResetEvent firstAttemptEvent = new ManualResetEvent(false);

        private string ip;
        private int port;

        private TcpClient tcpClient;
        private Stream stream;           // NetworkStream or SslStream
        private Thread workerThread;

        /// <summary>
        /// Volatile because the worker and caller threads read it without taking a lock.
        /// </summary>
        private volatile bool linked;    // desired state: should we be connected
        /// <summary>
        /// Incremented by every Link and stopLink, and each worker keeps the value it was started
        /// with; for example Link gives 1, UnLink gives 2 and a second Link gives 3, so the first
        /// worker sees 3 and exits without touching the third generation's connection.
        /// </summary>
        private int linkGeneration;
        private volatile bool disposed;

        // TLS
        private bool tlsEnabled;
        private string tlsHostName;      // SNI / validation host, defaults to ip
        private X509Certificate2 clientCertificate;
        /// <summary>
        /// Written only by saveRemoteCertificate after a handshake and never cleared by
        /// destroyConnection.
        /// </summary>
        private X509Certificate remoteCertificate;

        // reconnect / keep-alive
        private bool autoReconnectEnabled;
        /// <summary>
        /// Held in seconds; setKeepAlive multiplies it by 1000 where the socket needs milliseconds.
        /// </summary>
        private int keepAliveStartSeconds = 10;
        private int keepAliveRepeatSeconds = 10;
        /// <summary>
        /// Bounds the TCP connect wait and the TLS handshake read, and sets how long Link waits for
        /// the first attempt.
        /// </summary>
        private int connectTimeoutSeconds = 10;
        private int reconnectDelaySeconds = 5;
        private int writeTimeoutSeconds = 10;
        /// <summary>
        /// Read on each idle pass of the receive loop, so a change takes effect on the running
        /// connection.
        /// </summary>
        private int heartbeatIntervalSeconds = 0;   // 0 = disabled
        private int heartbeatTimeoutSeconds = 15;
        private bool traceRxEnabled = true;
        #endregion

        public SOLNOTECTcp()
        {
        }

        #region Properties

        /// <summary>TCP keep-alive start time, in seconds of idle before
        /// probing begins (default: 10).</summary>
        public int keepAliveStart
        {
            // Applied only when a connection is made or enableKeepAlive is called, not to an
            // already open socket by the setter itself.
            get { return keepAliveStartSeconds; }
            set { keepAliveStartSeconds = value; }
        }

        /// <summary>TCP keep-alive repeat interval, in seconds
        /// (default: 10).</summary>
        public int keepAliveRepeat
        {
            get { return keepAliveRepeatSeconds; }
            set { keepAliveRepeatSeconds = value; }
        }

        /// <summary>Connect / TLS handshake timeout in seconds
        /// (default: 10).</summary>
        public int connectTimeout
        {
            // Read fresh on every connect attempt.
            get { return connectTimeoutSeconds; }
            set { connectTimeoutSeconds = value; }
        }

        /// <summary>Seconds between reconnect attempts (default: 5).</summary>
        public int reconnectDelay
        {
            // Read on every pass of the worker loop, so a change applies to the next wait.
            get { return reconnectDelaySeconds; }
            set { reconnectDelaySeconds = value; }
        }

        /// <summary>Socket write timeout, in seconds (default: 10).</summary>
        public int writeTimeout
        {
            // Copied into NetworkStream.WriteTimeout in milliseconds when a connection is made, so
            // a change applies from the next connect.
            get { return writeTimeoutSeconds; }
            set { writeTimeoutSeconds = value; }
        }

        /// <summary>Seconds of RX silence before firing <see cref="onHeartbeat"/>
        /// (default: 0 = disabled).</summary>
        public int heartbeatInterval
        {
            get { return heartbeatIntervalSeconds; }
            set { heartbeatIntervalSeconds = value; }
        }

        /// <summary>Additional seconds allowed to respond after a heartbeat
        /// probe before the connection is presumed dead (default: 15).
        /// Only meaningful if <see cref="heartbeatInterval"/> > 0.</summary>
        public int heartbeatTimeout
        {
            get { return heartbeatTimeoutSeconds; }
            set { heartbeatTimeoutSeconds = value; }
        }

        /// <summary>Log every RX chunk (default: true).</summary>
        public bool traceRx
        {
            get { return traceRxEnabled; }
            set { traceRxEnabled = value; }
        }
        /// <summary>Use a TLS (SslStream) connection to the device.
        /// Default false = plain TCP.</summary>
        public bool useTls
        {
            // Read when connecting and on every pass of the receive loop, where it picks between
            // socket polling and a pending async read.
            get { return tlsEnabled; }
            set { tlsEnabled = value; }
        }

        /// <summary>Host to validate against in the TLS certificate and to
        /// send as the SNI server name. Defaults to the address passed to
        /// <see cref="Link"/>.</summary>
        public string tlsHost
        {
            get { return tlsHostName; }
            set { tlsHostName = value; }
        }

        /// <summary>Optional client certificate presented to the device for
        /// mutual-TLS authentication.</summary>
        public X509Certificate2 tlsCertificate
        {
            // createConnection copies this into a local at connect time, so the certificate used
            // by a handshake is the one set when that attempt began.
            get { return clientCertificate; }
            set { clientCertificate = value; }
        }

        /// <summary>The server certificate presented/accepted during the
        /// last successful TLS handshake (null for plain TCP or before any
        /// connection has been made).</summary>
        public X509Certificate tlsRemoteCertificate
        {
            get { return remoteCertificate; }
        }

        /// <summary>Saves the server certificate presented during the TLS
        /// handshake.</summary>
        private void saveRemoteCertificate(X509Certificate cert)
        {
            remoteCertificate = cert;
        }

        /// <summary>Reconnect automatically when the connection drops.</summary>
        public bool autoReconnect
        {
            get { return autoReconnectEnabled; }
            set { autoReconnectEnabled = value; }
        }
        /// <summary>True while a Link is active (attempting to keep the
        /// connection up).</summary>
        public bool isLinked
        {
            get { return linked; }
        }

        /// <summary>True while an open connection exists.</summary>
        public bool isConnected
        {
            get
            {
                // Taking the lock ensures both fields belong to the same connection.
                // TcpClient.Connected reflects the last socket operation, so this can stay true
                // until a read or write notices the drop.
                lock (connectionLock)
                {
                    try
                    {
                        if (tcpClient == null || stream == null) return false;
                        return tcpClient.Connected;
                    }
                    catch
                    {
                        // Any exception from reading Connected, for example on a client closed by
                        // another thread, counts as not connected.
                        return false;
                    }
                }
            }
        }
        #endregion

        #region Public API
        /// <summary>
        /// Start the link in the background. Reconnects automatically (if
        /// <see cref="autoReconnect"/> is true) until <see cref="UnLink"/> or
        /// <see cref="Dispose"/> is called.
        /// </summary>
        /// <param name="ipAddress">Host name or IP address.</param>
        /// <param name="ipPort">TCP port.</param>
        /// <param name="waitForFirstAttempt">When true, blocks for up to
        /// <see cref="connectTimeout"/> (doubled when <see cref="useTls"/>) seconds
        /// for the initial connection attempt. Pass false for fire-and-forget
        /// usage — always register events before linking.</param>
        /// <returns>True if the first connection attempt succeeded.</returns>
        public bool Link(string ipAddress, int ipPort, bool waitForFirstAttempt = true)
        {
            onConsole?.Invoke("[SOLNOTECTcp] Link " + ipAddress + ":" + ipPort);

            // Checked before stopLink because Dispose may already have closed the wait handles.
            if (disposed)
            {
                onException?.Invoke("[SOLNOTECTcp] Link on disposed instance", new ObjectDisposedException(nameof(SOLNOTECTcp)));
                return false;
            }

            // Stops any earlier worker first, waiting up to 3 s for it to finish, so calling Link
            // again moves the link to a new address or port.
            stopLink();

            // This check runs after stopLink, so a blank address still leaves any previous link
            // stopped.
            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                onInvalidAddress?.Invoke(new ArgumentException("ipAddress"));
                return false;
            }

            ip = ipAddress.Trim();
            port = ipPort;

            // The events are reset only after stopLink has set stopEvent; resetting them earlier
            // would let that Set stop the new worker at once.
            stopEvent.Reset();
            firstAttemptEvent.Reset();
            linked = true;
            // The worker closure captures this value; stopLink already incremented the counter
            // once, so Link bumps it a second time.
            int generation = Interlocked.Increment(ref linkGeneration);

            workerThread = new Thread(() => linkWorker(generation));
            workerThread.IsBackground = true;
            workerThread.Name = "SOLNOTECTcp " + ip + ":" + port;
            workerThread.Start();

            // Without waiting the result is unknown, so true here only means the worker was
            // started.
            if (!waitForFirstAttempt) return true;

            // Waits connectTimeout plus 2 s, with connectTimeout doubled for TLS so the handshake
            // fits too; with connectTimeout 10 that is 12 s for plain TCP and 22 s for TLS. The
            // result comes from isConnected, so a timeout and a failed attempt both return false.
            firstAttemptEvent.WaitOne(TimeSpan.FromSeconds((useTls ? connectTimeout * 2 : connectTimeout) + 2));
            return isConnected;
        }

        private bool isCurrentLink(int generation)
        {
            // Both checks are needed: linked goes false on stop, and the generation check catches
            // a newer Link that set linked back to true.
            return linked && generation == Volatile.Read(ref linkGeneration);
        }

        /// <summary>
        /// Keeps a throwing handler from ending the worker loop; the exception goes to onException,
        /// which is not wrapped itself.
        /// </summary>
        private void safeInvoke(Action action, string what)
        {
            try
            {
                if (action != null) action();
            }
            catch (Exception ex)
            {
                onException?.Invoke("[SOLNOTECTcp] Handler error: " + what, ex);
            }
        }
        #endregion

        #region Link lifecycle
        /// <summary>
        /// Runs on the background thread for one generation. Each pass makes one attempt, runs the
        /// receive loop while connected, then decides whether to retry.
        /// </summary>
        private void linkWorker(int generation)
        {
            bool firstAttempt = true;
            bool everConnected = false;
            int failedAttempts = 0;

            try
            {
                while (isCurrentLink(generation))
                {
                    // firstAttempt limits the HostNotFound report to the first try, so retries do
                    // not raise onInvalidAddress each time.
                    bool attemptSucceeded = createConnection(firstAttempt, generation);
                    if (firstAttempt)
                    {
                        firstAttempt = false;
                        // Only a current worker releases the event, because it is shared with any
                        // newer Link that may be waiting on it.
                        if (isCurrentLink(generation)) firstAttemptEvent.Set();
                    }

                    if (attemptSucceeded)
                    {
                        failedAttempts = 0;
                        // onReconnected fires only after an earlier success; onConnected has
                        // already been raised inside createConnection on every success.
                        if (everConnected) safeInvoke(onReconnected, "onReconnected");
                        everConnected = true;

                        // Blocks until the remote side closes, a read fails, the heartbeat times
                        // out or the link is stopped.
                        tcpClient_RxData(generation);
                        // Guarded by generation, so a superseded worker does not close a
                        // connection that a newer Link now owns.
                        destroyConnection(generation);

                        // An intentional stop leaves without raising onDisconnected.
                        if (!isCurrentLink(generation)) break;
                        onConsole?.Invoke("[SOLNOTECTcp] Connection to " + ip + ":" + port + " lost");
                        safeInvoke(onDisconnected, "onDisconnected");
                    }
                    else if (!autoReconnect && isCurrentLink(generation))
                    {
                        // Initial connect failed with no retries
                        safeInvoke(onDisconnected, "onDisconnected");
                    }

                    // autoReconnect is read on every pass, so turning it off ends the loop after
                    // the current connection.
                    if (!autoReconnect || !isCurrentLink(generation)) break;

                    // Counts attempts since the last success; after a drop from a working
                    // connection the first retry is reported as attempt 1.
                    failedAttempts++;
                    onConsole?.Invoke("[SOLNOTECTcp] Reconnecting to " + ip + ":" + port
                        + " (attempt " + failedAttempts + ") in " + reconnectDelay + "s");
                    safeInvoke(onReconnecting, "onReconnecting");

                    // WaitOne returns true when stopLink sets stopEvent, ending the delay early
                    // instead of sleeping the full reconnectDelay.
                    if (stopEvent.WaitOne(TimeSpan.FromSeconds(reconnectDelay))) break;
                }
            }
            catch (ThreadAbortException)
            {
                // ignore
            }
            catch (Exception ex)
            {
                onException?.Invoke("[SOLNOTECTcp] Link worker error", ex);
            }
            finally
            {
                // Cleanup runs only if no newer Link or stop has taken over; otherwise stopLink
                // already closed the connection and linked belongs to the newer generation.
                if (generation == Volatile.Read(ref linkGeneration))
                {
                    linked = false;
                    destroyConnection(generation);
                    // Always release a Link() that is still waiting — the
                    // worker can exit without ever attempting a connection.
                    firstAttemptEvent.Set();
                }
                // Logged for every worker exit, including superseded ones.
                onConsole?.Invoke("[SOLNOTECTcp] Link to " + ip + ":" + port + " stopped");
            }
        }

        /// <summary>
        /// Performs one connect attempt (TCP, then TLS handshake if enabled).
        /// Returns false on failure — this does not throw.
        /// </summary>
        private bool createConnection(bool reportFirstAttemptErrors, int generation)
        {
            // Never throws: every failure path closes the half-made client and returns false, and
            // only the generation check decides whether a successful client is published.
            onConsole?.Invoke("[SOLNOTECTcp] Connecting to " + ip + ":" + port);
            // Clears any leftover connection of this generation before a new one is built.
            destroyConnection(generation);

            TcpClient newClient = null;
            try
            {
                newClient = new TcpClient();

                // async connect so we can honor connectTimeout and unblock
                // promptly on link stop.
                IAsyncResult ar = newClient.BeginConnect(ip, port, null, null);
                // WaitAny returns 0 when the connect finishes or fails, 1 when stopEvent is set,
                // and WaitHandle.WaitTimeout after connectTimeout.
                int waitResult = WaitHandle.WaitAny(new WaitHandle[] { ar.AsyncWaitHandle, stopEvent },
                    TimeSpan.FromSeconds(connectTimeout));

                if (waitResult != 0)
                {
                    onConsole?.Invoke(waitResult == 1 ? "[SOLNOTECTcp] Connect stopped" : "[SOLNOTECTcp] Connect timed out");
                    // Closing the client abandons the pending BeginConnect.
                    try { newClient.Close(); } catch { }
                    return false;
                }

                // EndConnect raises the connect failure, such as refusal or an unknown host, as a
                // SocketException handled below.
                newClient.EndConnect(ar);
                // Disables Nagle buffering so short commands go out without delay.
                newClient.NoDelay = true;
                applyKeepAlive(newClient);

                NetworkStream netStream = newClient.GetStream();
                Stream activeStream = netStream;

                netStream.WriteTimeout = writeTimeout * 1000;

                if (useTls)
                {
                    netStream.ReadTimeout = connectTimeout * 1000;
                    X509Certificate2 selectedCertificate = tlsCertificate;

                    SslStream ssl = new SslStream(netStream, false,
                        new RemoteCertificateValidationCallback(delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
                        {
                            // The server certificate is accepted only with no policy errors at
                            // all; returning false makes AuthenticationAsClient throw, which the
                            // AuthenticationException handler below catches.
                            if (errors != SslPolicyErrors.None)
                            {
                                onConsole?.Invoke("[SOLNOTECTcp] TLS policy errors: " + errors);
                                return false;
                            }
                            return true;
                        }),
                        new LocalCertificateSelectionCallback(delegate(object sender, string targetHost,
                            X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
                        {
                            // Returns the captured certificate whatever issuers the server lists;
                            // when it is null, no client certificate is presented.
                            return selectedCertificate;
                        }));

                    X509CertificateCollection clientCertificates = null;
                    if (tlsCertificate != null)
                    {
                        clientCertificates = new X509CertificateCollection();
                        clientCertificates.Add(tlsCertificate);
                    }

                    SslProtocols protocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
                    // The extra protocol flag is added only when the assembly that defines object
                    // carries this name.
                    if (typeof(object).Assembly.GetName().Name == "SimplSharpHelperInterface")
                    {
                        // TLS 1.3
                        protocols |= SslProtocols.Tls13;
                    }

                    // Uses tlsHost when it is not blank, otherwise the link address, as both the
                    // SNI name and the name checked in the certificate; the last argument turns
                    // off revocation checking.
                    ssl.AuthenticateAsClient(string.IsNullOrWhiteSpace(tlsHost) ? ip : tlsHost, clientCertificates, protocols, false);

                    // Copying from the raw bytes gives a certificate object that does not depend
                    // on the SslStream, which is closed when the connection drops.
                    if (ssl.RemoteCertificate != null)
                    {
                        // Copy so the handle survives beyond SslStream's lifetime
                        saveRemoteCertificate(new X509Certificate(ssl.RemoteCertificate.GetRawCertData()));
                    }

                    onConsole?.Invoke("[SOLNOTECTcp] TLS handshake complete (" + ssl.SslProtocol + ", " + ssl.CipherAlgorithm + ")");
                    activeStream = ssl;
                }

                // Reads are polled with a 1 s wait in tcpClient_RxData, so the stream itself must
                // not time out.
                netStream.ReadTimeout = System.Threading.Timeout.Infinite; // reads are polled by the RxData loop

                lock (connectionLock)
                {
                    // If stopLink or a new Link ran during the connect, the new client is closed
                    // here rather than published, so a stopped link cannot leave an open socket
                    // behind.
                    if (!isCurrentLink(generation))
                    {
                        try { newClient.Close(); } catch { }
                        return false;
                    }
                    tcpClient = newClient;
                    stream = activeStream;
                }

                onConsole?.Invoke("[SOLNOTECTcp] Connected to " + ip + ":" + port);
                // Raised on the worker thread after every successful connect, including
                // reconnects.
                safeInvoke(onConnected, "onConnected");
                return true;
            }
            catch (SocketException ex)
            {
                try { if (newClient != null) newClient.Close(); } catch { }
                onConsole?.Invoke("[SOLNOTECTcp] Connect failed " + ip + ":" + port + " — " + ex.SocketErrorCode);
                // Only an unknown host on the first attempt is reported as an invalid address;
                // other socket errors are only logged.
                if (reportFirstAttemptErrors && ex.SocketErrorCode == SocketError.HostNotFound)
                    onInvalidAddress?.Invoke(ex);
                return false;
            }
            catch (ObjectDisposedException)
            {
                // Seen when the client is closed underneath the connect, for example by a stop.
                try { if (newClient != null) newClient.Close(); } catch { }
                return false;
            }
            catch (Exception ex) when (ex is AuthenticationException || ex is IOException)
            {
                try { if (newClient != null) newClient.Close(); } catch { }
                onConsole?.Invoke("[SOLNOTECTcp] TLS handshake failed " + ip + ":" + port + " — " + ex.Message);
                if (useTls) { try { onTlsFailed?.Invoke(ex); } catch (Exception ex2) { onException?.Invoke("[SOLNOTECTcp] TLS failure handler error", ex2); } }
                return false;
            }
            catch (Exception ex)
            {
                try { if (newClient != null) newClient.Close(); } catch { }
                onException?.Invoke("[SOLNOTECTcp] Connect failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Releases the link and connection, then waits (bounded) for the
        /// worker thread to stop.
        /// </summary>
        public void Dispose()
        {
            // Marks the instance as disposed first, so Link and UnLink turn into no-ops from here
            // on.
            if (disposed) return;
            disposed = true;

            onConsole?.Invoke("[SOLNOTECTcp] Dispose");
            // If the worker could not be confirmed stopped (Dispose called from the worker itself,
            // or the join timed out), the events stay open because that thread may still wait on
            // or set them.
            if (!stopLink()) return;

            try { stopEvent.Close(); } catch { }
            try { firstAttemptEvent.Close(); } catch { }
        }

        /// <summary>Stops the link and disconnects, but the instance can be
        /// re-linked afterwards with <see cref="Link"/>.</summary>
        public void UnLink()
        {
            // After Dispose this does nothing.
            if (disposed) return;
            onConsole?.Invoke("[SOLNOTECTcp] UnLink");
            stopLink();
        }

        /// <summary>
        /// Returns true when no worker remains: none was running, or it ended within 3 s. Returns
        /// false when called on the worker thread or when the join timed out.
        /// </summary>
        private bool stopLink()
        {
            // The order matters: the flag and generation make the worker see it is stale,
            // stopEvent wakes its waits, and closing the connection breaks any blocking read or
            // poll.
            linked = false;
            Interlocked.Increment(ref linkGeneration);

            stopEvent.Set();
            destroyConnection();

            // The field is cleared before the join so a later Link starts with no worker recorded.
            Thread thread = workerThread;
            workerThread = null;

            if (thread == null) return true;

            // Never join our own worker thread (e.g. from inside an
            // event handler that calls UnLink/Dispose).
            if (thread == Thread.CurrentThread) return false;

            // Give the worker a bounded time to finish its current
            // iteration; the closes above unblock any pending read.
            try
            {
                if (thread.Join(TimeSpan.FromSeconds(3)))
                    return true;

                onConsole?.Invoke("[SOLNOTECTcp] Worker did not stop cleanly");
            }
            catch (Exception ex)
            {
                onException?.Invoke("[SOLNOTECTcp] Worker shutdown error", ex);
            }
            return false;
        }

        /// <summary>
        /// Closes whatever connection is current, with no generation check; only stopLink uses it.
        /// </summary>
        private void destroyConnection()
        {
            lock (connectionLock)
            {
                try { if (stream != null) stream.Close(); } catch { }
                try { if (tcpClient != null) tcpClient.Close(); } catch { }

                stream = null;
                tcpClient = null;
            }
        }

        /// <summary>
        /// Does nothing unless the caller's generation is still current, so a stale worker cannot
        /// close a newer link's connection.
        /// </summary>
        private void destroyConnection(int generation)
        {
            lock (connectionLock)
            {
                if (generation != Volatile.Read(ref linkGeneration)) return;

                try { if (stream != null) stream.Close(); } catch { }
                try { if (tcpClient != null) tcpClient.Close(); } catch { }

                stream = null;
                tcpClient = null;
            }
        }

        /// <summary>
        /// Closes the connection only if the given stream is still the current one, so a failed
        /// send on an old stream cannot close a newer connection.
        /// </summary>
        private void destroyConnection(Stream owner)
        {
            lock (connectionLock)
            {
                if (owner == null || stream != owner) return;

                try { if (stream != null) stream.Close(); } catch { }
                try { if (tcpClient != null) tcpClient.Close(); } catch { }

                stream = null;
                tcpClient = null;
            }
        }

        /// <summary>Disables TCP keep-alive on the current connection.</summary>
        public void disableKeepAlive()
        {
            // Affects only the open connection; the next connect turns keep-alive on again through
            // applyKeepAlive.
            lock (connectionLock)
            {
                setKeepAlive(tcpClient, 0);
            }
        }

        /// <summary>Sets TCP KeepAlive options using the values from
        /// <see cref="keepAliveStart"/>/<see cref="keepAliveRepeat"/>. Errors
        /// are logged, not thrown.</summary>
        public void enableKeepAlive()
        {
            // Does nothing when there is no open connection, because setKeepAlive returns early on
            // a null client.
            lock (connectionLock)
            {
                setKeepAlive(tcpClient, 1);
            }
        }

        /// <summary>
        /// Turns on the basic socket keep-alive flag, then applies the idle and repeat timings from
        /// setKeepAlive.
        /// </summary>
        private void applyKeepAlive(TcpClient client)
        {
            try
            {
                if (client == null || client.Client == null) return;
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                setKeepAlive(client, 1);
            }
            catch (Exception ex)
            {
                onConsole?.Invoke("[WARNING] KEEP-ALIVE ENABLE ERROR => " + ex.Message);
            }
        }

        private void setKeepAlive(TcpClient client, int value)
        {
            try
            {
                if (client == null || client.Client == null) return;

                onConsole?.Invoke("[SOLNOTECTcp] setKeepAlive " + value + " start=" + keepAliveStart + " repeat=" + keepAliveRepeat);

                // On this branch the three values are packed as unsigned integers (on/off, idle
                // ms, interval ms); with keepAliveStart 10 the idle field holds 10000.
                if (typeof(object).Assembly.GetName().Name != "SimplSharpHelperInterface")
                {
                    // keep-alive structure: on/off, idle time (ms), interval (ms)
                    int fieldSize = Marshal.SizeOf(typeof(uint));
                    byte[] keepAliveValues = new byte[fieldSize * 3];

                    Buffer.BlockCopy(BitConverter.GetBytes((uint)value), 0, keepAliveValues, 0, fieldSize);
                    Buffer.BlockCopy(BitConverter.GetBytes((uint)(keepAliveStart * 1000)), 0, keepAliveValues, fieldSize, fieldSize);
                    Buffer.BlockCopy(BitConverter.GetBytes((uint)(keepAliveRepeat * 1000)), 0, keepAliveValues, fieldSize * 2, fieldSize);

                    client.Client.IOControl(IOControlCode.KeepAliveValues, keepAliveValues, null);
                }
                else
                {
                    // A value of 0 switches keep-alive off and returns before any timing options
                    // are set.
                    client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, value != 0);
                    if (value == 0) return;

                    client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, keepAliveStart);
                    client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, keepAliveRepeat);
                }
            }
            catch (Exception ex)
            {
                onConsole?.Invoke("[WARNING] KEEP-ALIVE SET ERROR => " + ex.Message);
            }
        }
        #endregion

        #region Receive
        /// <summary>
        /// Runs on the worker thread for one connection and returns when that connection should be
        /// dropped; the caller then closes it.
        /// </summary>
        private void tcpClient_RxData(int generation)
        {
            onConsole?.Invoke("[SOLNOTECTcp] RxData thread started" + (useTls ? " (TLS)" : string.Empty));

            // chars is sized with GetMaxCharCount for the whole buffer, so decoding one full read
            // can never overflow it.
            byte[] buffer = new byte[16384];
            int numBytes;
            // The Decoder keeps an incomplete multibyte UTF-8 sequence between reads, so a
            // character split across two reads still decodes correctly, and a read holding only
            // the first bytes yields no characters.
            Decoder decoder = Encoding.UTF8.GetDecoder();
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];

            DateTime lastActivityUtc = DateTime.UtcNow;
            bool heartbeatSent = false;
            // A TLS read cannot be cancelled, so one BeginRead stays pending across passes until
            // it completes; asyncStream makes sure it belongs to the current stream.
            IAsyncResult asyncRead = null;
            Stream asyncStream = null;

            while (isCurrentLink(generation))
            {
                Socket socket;
                Stream active;
                lock (connectionLock)
                {
                    if (generation != Volatile.Read(ref linkGeneration)) break;
                    socket = tcpClient != null ? tcpClient.Client : null;
                    active = stream;
                }
                // The connection was torn down, by a stop or a failed send, so the loop ends.
                if (socket == null || active == null) return;

                try
                {
                    bool dataAvailable;
                    if (useTls)
                    {
                        // SslStream has no Poll()/DataAvailable — use a 1s
                        // async read as a poll equivalent.
                        if (asyncRead == null || asyncStream != active)
                        {
                            asyncRead = active.BeginRead(buffer, 0, buffer.Length, null, null);
                            asyncStream = active;
                        }
                        dataAvailable = asyncRead.AsyncWaitHandle.WaitOne(1000);
                    }
                    else
                    {
                        // Poll also returns true when the peer has closed, in which case the
                        // following Read returns 0.
                        dataAvailable = socket.Poll(1000000, SelectMode.SelectRead); // 1s
                    }

                    if (!dataAvailable)
                    {
                        // no new data in the last poll period
                        if (heartbeatInterval > 0 && onHeartbeat != null)
                        {
                            double silentSeconds = (DateTime.UtcNow - lastActivityUtc).TotalSeconds;

                            if (!heartbeatSent && silentSeconds >= heartbeatInterval)
                            {
                                heartbeatSent = true;
                                onConsole?.Invoke("[SOLNOTECTcp] Heartbeat — no RX for " + silentSeconds + "s");
                                try { onHeartbeat.Invoke(); }
                                catch (Exception ex) { onException?.Invoke("[SOLNOTECTcp] onHeartbeat handler error", ex); }
                            }
                            else if (heartbeatSent && silentSeconds >= (heartbeatInterval + heartbeatTimeout))
                            {
                                onConsole?.Invoke("[SOLNOTECTcp] Heartbeat response timed out (" + heartbeatTimeout + "s) — dropping connection");
                                break;
                            }
                        }

                        continue;
                    }

                    if (useTls)
                    {
                        // asyncRead is cleared before EndRead so the next pass starts a fresh read
                        // even if EndRead throws.
                        IAsyncResult completedRead = asyncRead;
                        asyncRead = null;
                        numBytes = active.EndRead(completedRead);
                    }
                    else
                    {
                        // Poll reported data or a close, so this Read returns without waiting.
                        numBytes = active.Read(buffer, 0, buffer.Length);
                    }
                }
                catch (ObjectDisposedException)
                {
                    // Link was intentionally stopped
                    break;
                }
                catch (IOException ex)
                {
                    onConsole?.Invoke("[SOLNOTECTcp] RxData IO error — " + ex.Message);
                    break;
                }
                catch (SocketException ex)
                {
                    onConsole?.Invoke("[SOLNOTECTcp] RxData socket error — " + ex.SocketErrorCode);
                    break;
                }
                catch (AuthenticationException ex)
                {
                    onConsole?.Invoke("[SOLNOTECTcp] RxData TLS error — " + ex.Message);
                    break;
                }
                catch (System.InvalidOperationException ex)
                {
                    // SslStream disposed underneath a concurrent read
                    onConsole?.Invoke("[SOLNOTECTcp] RxData stream error — " + ex.Message);
                    break;
                }

                // A 0-byte read means the peer closed the connection in an orderly way.
                if (numBytes == 0)
                {
                    // remote closed the connection
                    onConsole?.Invoke("[SOLNOTECTcp] Remote endpoint closed the connection");
                    return;
                }

                lastActivityUtc = DateTime.UtcNow;
                heartbeatSent = false;

                if (traceRx)
                {
                    onConsole?.Invoke("[SOLNOTECTcp] RX ["
                        + numBytes + "] " + BitConverter.ToString(buffer, 0, numBytes).Replace('-', ' '));
                }

                try
                {
                    // A copy is handed out because buffer is reused on the next read.
                    byte[] rxBytes = new byte[numBytes];
                    Buffer.BlockCopy(buffer, 0, rxBytes, 0, numBytes);
                    onRx?.Invoke(rxBytes);

                    int charCount = decoder.GetChars(buffer, 0, numBytes, chars, 0);
                    if (charCount > 0)
                    {
                        // Trim removes surrounding whitespace such as CR and LF. Strings follow
                        // read boundaries, not lines, so one line can arrive in two pieces or two
                        // lines in one.
                        string rxString = new string(chars, 0, charCount).Trim();
                        onRxTrim?.Invoke(rxString);
                    }
                }
                catch (Exception ex)
                {
                    onException?.Invoke("[SOLNOTECTcp] RxData consumer error", ex);
                }
            }
        }
        #endregion

        /// <summary>
        /// Sends a string followed by <paramref name="append"/>.
        /// </summary>
        public void TxAppend(string data, string append = "\r")
        {
            // The default terminator is a carriage return.
            onConsole?.Invoke("[SOLNOTECTcp] Tx Append " + data);
            Tx(data + append);
        }

        /// <summary>Sends a string (converted to UTF-8 bytes). No-op if the
        /// connection is not open.</summary>
        public void Tx(string data)
        {
            // Drops TxSend's result; callers who need to know whether the bytes were sent should
            // call TxSend directly.
            TxSend(data);
        }
        /// <summary>Sends raw bytes. No-op if the connection is not open.</summary>
        public void Tx(byte[] data)
        {
            TxSend(data);
        }

        /// <summary>
        /// Send a string to the wire (converted to UTF-8 bytes).
        /// </summary>
        /// <returns>True if the bytes were written to an open connection.</returns>
        public bool TxSend(string data)
        {
            onConsole?.Invoke("[SOLNOTECTcp] Sending string " + data + " on lineEnd");
            // A null string is sent as empty, which returns true whenever a connection is open.
            return TxSend(Encoding.UTF8.GetBytes(data ?? string.Empty));
        }

        /// <summary>
        /// Send raw bytes to the device.
        /// </summary>
        /// <returns>True if the bytes were written to an open connection.</returns>
        public bool TxSend(byte[] data)
        {
            onConsole?.Invoke("[SOLNOTECTcp] Sending " + (data != null ? data.Length : 0) + " bytes");
            Stream activeStream;

            lock (connectionLock)
            {
                // The stream reference is taken under the lock, but the write happens outside it
                // so closes are not blocked by a slow write.
                activeStream = stream;
            }
            if (!linked || activeStream == null)
            {
                onConsole?.Invoke("[SOLNOTECTcp] Send ignored — no open connection - " + BitConverter.ToString(data ?? new byte[0]).Replace('-', ' ') + " on lineEnd");
                return false;
            }

            // Empty data writes nothing, yet still reports success when a connection is open.
            if (data == null || data.Length == 0) return true;

            try
            {
                lock (sendLock)
                {
                    // On plain TCP a stalled write throws after writeTimeout and is handled as a
                    // dropped connection below.
                    activeStream.Write(data, 0, data.Length);
                    activeStream.Flush();
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
            {
                // Connection dropped under the reader thread — let RxData /
                // reconnect logic sort it out rather than surfacing an exception
                onConsole?.Invoke("[SOLNOTECTcp] Send failed — " + ex.Message + " (waiting for reconnect)");
                // Closing the failed stream makes the receive loop exit, and the worker's
                // reconnect logic takes over.
                destroyConnection(activeStream);
                return false;
            }
            catch (Exception ex)
            {
                // Any other exception is reported, but the connection is left open.
                onException?.Invoke("[SOLNOTECTcp] Send failed", ex);
                return false;
            }
        }
    }
}
