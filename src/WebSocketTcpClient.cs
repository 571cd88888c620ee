/*
 * Implements the transport contract directly over a socket. Connect opens a TcpClient, wraps it in
 * TLS if needed, sends the HTTP upgrade and checks the server's accept key; after that the state
 * reads as open. The send paths build masked frames through SendFrame, which serializes writes
 * with sendLock. Receive pulls frames until a message ends, answering pings and the close
 * handshake along the way. State is a volatile string compared against StringTable values, and
 * Abort may run on another thread when the connect token is cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using SOLNOTEC.Support;

/// <summary>
/// WebSocket client speaking RFC 6455 directly over a TcpClient (wrapped in SslStream
/// for secure endpoints): the HTTP upgrade handshake, client-side masked framing, and a
/// blocking receive loop that reassembles fragmented messages and answers pings.
/// </summary>
internal sealed class WebSocketTcpClient : IWebSocketTransport, IDisposable
{
    private readonly Action<string> log;
    private TcpClient tcpClient;
    private Stream stream;
    private readonly object sendLock = new object();
    private readonly RandomNumberGenerator random = RandomNumberGenerator.Create();
    /// <summary>
    /// IsOpen and CloseGracefully compare the state by string value, so every assignment must use
    /// the same table entries.
    /// </summary>
    private volatile string state = StringTable.Get(1434043213);
    private long lastActivityMs = Clock.ElapsedMilliseconds();

    public WebSocketTcpClient(Action<string> log)
    {
        this.log = log;
    }

    public bool IsOpen { get { return this.state == StringTable.Get(1434041865); } }
    public string StateName { get { return this.state; } }
    public long LastActivityMs { get { return Interlocked.Read(ref this.lastActivityMs); } }

    public void SendPing(int timeoutSeconds)
    {
        this.log?.Invoke(StringTable.Get(1433931762));
        if (!this.IsOpen) {
            return;
        }
        this.SendFrame(9, new byte[0], timeoutSeconds);
    }

    public void Connect(Uri uri, Dictionary<string, string> headers, string subProtocol, int timeoutSeconds, CancellationToken ct)
    {
        this.log?.Invoke(string.Format(StringTable.Get(1433931539), uri, subProtocol));
        this.state = StringTable.Get(1433931584);
        Stream connection;
        bool secure = uri.Scheme == StringTable.Get(1433928022);
        // An explicit port wins; otherwise secure connections use 443 and plain ones use 80.
        int port = uri.IsDefaultPort ? (secure ? 443 : 80) : uri.Port;
        // Cancelling ct calls Abort, which closes the stream and socket and so breaks off a
        // connect, TLS or handshake read in progress; the registration ends with this block.
        using (ct.Register(this.Abort)) {
            this.tcpClient = new TcpClient();
            this.tcpClient.NoDelay = true;
            // Wait is bounded by timeoutSeconds but does not observe ct itself; a timed-out
            // connect throws an IOException naming the host, port and timeout.
            if (!this.tcpClient.ConnectAsync(uri.Host, port).Wait(TimeSpan.FromSeconds(timeoutSeconds))) {
                throw new IOException(string.Format(StringTable.Get(1433931615), uri.Host, port, timeoutSeconds));
            }
            connection = this.tcpClient.GetStream();
            // These timeouts bound the TLS and HTTP handshake; afterwards the read timeout is
            // lifted so Receive can wait for frames indefinitely, while the write timeout stays.
            connection.ReadTimeout = timeoutSeconds * 1000;
            connection.WriteTimeout = timeoutSeconds * 1000;
            if (secure) {
                SslStream ssl = new SslStream(connection, false, CertificateCallbackHolder.RemoteCertificateCallback ?? (CertificateCallbackHolder.RemoteCertificateCallback = CertificateCallbackHolder.instance.ValidateServerCertificate));
                SslProtocols protocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
                // TLS 1.3 is added to the allowed protocols only when the runtime's core assembly
                // has one particular name.
                if (typeof(object).Assembly.GetName().Name == StringTable.Get(1433952189)) {
                    protocols |= SslProtocols.Tls13;
                }
                ssl.AuthenticateAsClient(uri.Host, null, protocols, false);
                connection = ssl;
            }
            this.stream = connection;
            this.PerformHandshake(uri, port, secure, headers, subProtocol);
            this.stream.ReadTimeout = Timeout.Infinite;
            this.state = StringTable.Get(1434041865);
        }
        // If ct fired during the handshake, Abort has already torn the connection down, and this
        // turns the outcome into a cancellation exception.
        ct.ThrowIfCancellationRequested();
    }

    private void PerformHandshake(Uri uri, int port, bool secure, Dictionary<string, string> headers, string subProtocol)
    {
        this.log?.Invoke(StringTable.Get(1433931396) + uri.PathAndQuery);
        byte[] keyBytes = new byte[16];
        // A fresh random 16-byte key per handshake is what the server must hash back.
        this.random.GetBytes(keyBytes);
        string key = Convert.ToBase64String(keyBytes);
        string host = uri.IsDefaultPort ? uri.Host : string.Format(StringTable.Get(1434051386), uri.Host, port);
        StringBuilder request = new StringBuilder();
        request.Append(StringTable.Get(1433931439) + uri.PathAndQuery + StringTable.Get(1433931444));
        request.Append(StringTable.Get(1433931458) + host + StringTable.Get(1433983914));
        request.Append(StringTable.Get(1433931477));
        request.Append(StringTable.Get(1433931498));
        request.Append(StringTable.Get(1433931278) + key + StringTable.Get(1433983914));
        request.Append(StringTable.Get(1433931300));
        if (!string.IsNullOrEmpty(subProtocol)) {
            request.Append(StringTable.Get(1433931330) + subProtocol + StringTable.Get(1433983914));
        }
        foreach (KeyValuePair<string, string> header in headers) {
            request.Append(header.Key + StringTable.Get(1434053843) + header.Value + StringTable.Get(1433983914));
        }
        request.Append(StringTable.Get(1433983914));
        byte[] requestBytes = Encoding.ASCII.GetBytes(request.ToString());
        this.stream.Write(requestBytes, 0, requestBytes.Length);
        this.stream.Flush();

        // Lines are split with empty entries dropped, so the blank terminator disappears and
        // lines[0] is the status line.
        string[] lines = this.ReadHttpHeader().Split(new string[] { StringTable.Get(1433983914) }, StringSplitOptions.RemoveEmptyEntries);
        string statusLine = lines.Length != 0 ? lines[0] : string.Empty;
        if (!statusLine.StartsWith(StringTable.Get(1433931363)) && !statusLine.StartsWith(StringTable.Get(1433931376))) {
            throw new WebSocketException(StringTable.Get(1433930125) + statusLine + StringTable.Get(1434052960));
        }
        string accept = null;
        foreach (string line in lines) {
            int colon = line.IndexOf(':');
            // Header names are matched case-insensitively; if the header appears more than once,
            // the last value wins.
            if (colon > 0 && line.Substring(0, colon).Trim().Equals(StringTable.Get(1433930146), StringComparison.OrdinalIgnoreCase)) {
                accept = line.Substring(colon + 1).Trim();
            }
        }
        // The expected value is the base64 SHA-1 of the key followed by a constant suffix; a
        // missing header leaves accept null, which also fails the comparison.
        string expected = Convert.ToBase64String(CPLLCSHA1.compute(Encoding.ASCII.GetBytes(key + StringTable.Get(1433930183))));
        if (accept != expected) {
            throw new WebSocketException(StringTable.Get(1433930220) + accept + StringTable.Get(1433929999) + expected + StringTable.Get(1434052960));
        }
    }

    private string ReadHttpHeader()
    {
        this.log?.Invoke(StringTable.Get(1433930014));
        StringBuilder builder = new StringBuilder();
        // Reading one byte at a time consumes nothing past the header terminator, so the first
        // frame stays in the stream for Receive.
        while (!builder.ToString().EndsWith(StringTable.Get(1433929867))) {
            int value = this.stream.ReadByte();
            if (value < 0) {
                throw new IOException(StringTable.Get(1433930040));
            }
            builder.Append((char)value);
            // A response that passes 16384 characters without a terminator is rejected rather than
            // buffered further.
            if (builder.Length > 16384) {
                throw new IOException(StringTable.Get(1433930091));
            }
        }
        return builder.ToString();
    }

    public void SendText(byte[] data, int timeoutSeconds, CancellationToken ct)
    {
        this.log?.Invoke(string.Format(StringTable.Get(1433929872), data.Length));
        if (!this.IsOpen) {
            throw new WebSocketException(StringTable.Get(1433929913));
        }
        this.SendFrame(1, data, timeoutSeconds);
    }

    public void SendBinary(byte[] data, int timeoutSeconds, CancellationToken ct)
    {
        this.log?.Invoke(string.Format(StringTable.Get(1433929930), data.Length));
        if (!this.IsOpen) {
            throw new WebSocketException(StringTable.Get(1433929913));
        }
        this.SendFrame(2, data, timeoutSeconds);
    }

    public bool Receive(MemoryStream responseMs, CancellationToken ct, out string closeDescription)
    {
        this.log?.Invoke(StringTable.Get(1433929969));
        closeDescription = null;
        while (true) {
            // Cancellation is checked only between frames; a read already blocked in ReadExactly
            // is not interrupted by ct.
            ct.ThrowIfCancellationRequested();
            byte[] header = this.ReadExactly(2);
            // Every frame, control frames included, is evidence that the socket is alive.
            Interlocked.Exchange(ref this.lastActivityMs, Clock.ElapsedMilliseconds());
            bool final = (header[0] & 0x80) != 0;
            int opcode = header[0] & 0x0F;
            bool masked = (header[1] & 0x80) != 0;
            // A 7-bit length of 126 means a 16-bit length follows, and 127 means a 64-bit one,
            // both big-endian; for example, 126 followed by bytes 0x01 0x00 gives 256.
            long length = header[1] & 0x7F;
            if (length == 126L) {
                byte[] extended = this.ReadExactly(2);
                length = extended[0] << 8 | extended[1];
            } else if (length == 127L) {
                byte[] extended = this.ReadExactly(8);
                length = 0L;
                for (int index = 0; index < 8; index++) {
                    length = length << 8 | extended[index];
                }
            }
            // A 64-bit length with its top bit set reads as negative, so it is rejected along with
            // anything above 64 MiB, before the payload is allocated.
            if (length < 0L || length > 67108864L) {
                throw new IOException(string.Format(StringTable.Get(1433929759), length));
            }
            byte[] mask = masked ? this.ReadExactly(4) : null;
            byte[] payload = this.ReadExactly((int)length);
            if (mask != null) {
                for (int index = 0; index < payload.Length; index++) {
                    payload[index] ^= mask[index % 4];
                }
            }
            switch (opcode) {
            case 0:
            case 1:
            case 2:
                // Continuation, text and binary payloads are appended alike; the method returns
                // only when a frame with the final bit arrives.
                responseMs.Write(payload, 0, payload.Length);
                if (final) {
                    return true;
                }
                break;
            case 8:
                // The close code is the first two payload bytes big-endian, or 1005 when the
                // payload is shorter; any remaining bytes are the UTF-8 reason.
                int code = payload.Length >= 2 ? payload[0] << 8 | payload[1] : 1005;
                string reason = payload.Length > 2 ? Encoding.UTF8.GetString(payload, 2, payload.Length - 2) : string.Empty;
                closeDescription = string.Format(StringTable.Get(1434033823), code, reason);
                this.state = StringTable.Get(1433929785);
                // The state is set first so CloseGracefully accepts it and sends the reply close
                // frame before the method returns false.
                this.CloseGracefully();
                return false;
            case 9:
                // A ping's payload is echoed back as a pong; a timeout of 0 keeps the current
                // write timeout.
                this.SendFrame(10, payload, 0);
                break;
            case 10:
                break;
            default:
                throw new IOException(string.Format(StringTable.Get(1433929813), opcode));
            }
        }
    }

    private byte[] ReadExactly(int count)
    {
        byte[] buffer = new byte[count];
        int offset = 0;
        while (offset < count) {
            // Stream.Read may return fewer bytes than asked, so it loops until the buffer is full;
            // end of stream changes the state and throws.
            int read = this.stream.Read(buffer, offset, count - offset);
            if (read <= 0) {
                this.state = StringTable.Get(1434041862);
                throw new IOException(StringTable.Get(1433929846));
            }
            offset += read;
        }
        return buffer;
    }

    private void SendFrame(int opcode, byte[] payload, int timeoutSeconds)
    {
        this.log?.Invoke(string.Format(StringTable.Get(1433930655), opcode, payload.Length));
        byte[] mask = new byte[4];
        this.random.GetBytes(mask);
        int length = payload.Length;
        // Example: a 300-byte payload needs the 16-bit form, so frame[1] is 254 (mask bit plus
        // 126), frame[2] and frame[3] are 0x01 and 0x2C, and the frame is 4 + 4 + 300 = 308 bytes.
        int headerLength = length < 126 ? 2 : length <= 65535 ? 4 : 10;
        byte[] frame = new byte[headerLength + 4 + length];
        frame[0] = (byte)(0x80 | opcode);
        if (length < 126) {
            frame[1] = (byte)(0x80 | length);
        } else if (length <= 65535) {
            frame[1] = 254;
            frame[2] = (byte)(length >> 8);
            frame[3] = (byte)length;
        } else {
            frame[1] = 255;
            for (int index = 0; index < 8; index++) {
                frame[2 + index] = (byte)((long)length >> 8 * (7 - index));
            }
        }
        // Client frames carry a fresh random mask after the header, and the payload is XORed with
        // it byte by byte; the final bit is set on every frame, so sends are never fragmented.
        Array.Copy(mask, 0, frame, headerLength, 4);
        for (int index = 0; index < length; index++) {
            frame[headerLength + 4 + index] = (byte)(payload[index] ^ mask[index % 4]);
        }
        // The lock keeps a pong sent from the receive loop from interleaving with a send on
        // another thread.
        lock (this.sendLock) {
            try {
                if (timeoutSeconds > 0) {
                    this.stream.WriteTimeout = timeoutSeconds * 1000;
                }
                this.stream.Write(frame, 0, frame.Length);
                this.stream.Flush();
            } catch {
                // A failed write aborts the connection before rethrowing, since a partly written
                // frame leaves the stream unusable.
                this.Abort();
                throw;
            }
        }
    }

    public void CloseGracefully()
    {
        this.log?.Invoke(StringTable.Get(1433930690) + this.state);
        try {
            if (this.stream == null || this.state != StringTable.Get(1434041865) && this.state != StringTable.Get(1433929785)) {
                return;
            }
            // Leaving the open state moves to a separate value; answering a received close moves
            // to the same value ReadExactly sets when the stream ends.
            this.state = this.state == StringTable.Get(1434041865) ? StringTable.Get(1433930731) : StringTable.Get(1434041862);
            // The payload bytes 3 and 232 encode close code 1000 big-endian (3 × 256 + 232).
            this.SendFrame(8, new byte[] { 3, 232 }, 0);
        } catch {
        }
    }

    public void Abort()
    {
        this.log?.Invoke(StringTable.Get(1433930747));
        // Abort may run on the cancellation callback's thread while another call is blocked on the
        // stream; closing the stream and client ends that call with an exception, and errors here
        // are swallowed.
        this.state = StringTable.Get(1433930523);
        try {
            this.stream?.Dispose();
        } catch {
        }
        try {
            this.tcpClient?.Close();
        } catch {
        }
    }

    public void Dispose()
    {
        this.log?.Invoke(StringTable.Get(1433930541));
        // Abort runs first so the socket is closed before the random generator used for masks is
        // disposed.
        this.Abort();
        try {
            this.random.Dispose();
        } catch {
        }
    }

    [Serializable]
    private sealed class CertificateCallbackHolder
    {
        /// <summary>
        /// The validation delegate is created once, cached in this static field and reused for
        /// every secure connection.
        /// </summary>
        public static RemoteCertificateValidationCallback RemoteCertificateCallback;
        public static readonly CertificateCallbackHolder instance = new CertificateCallbackHolder();

        // The server's certificate must chain to a trusted root and name the host.
        public bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }
    }
}
