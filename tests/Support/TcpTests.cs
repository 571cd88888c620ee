/*
 * Tests SOLNOTECTcp against loopback peers: a plain link that survives its peer going away, and
 * TLS links to a trusted and an untrusted server. Echo serves both kinds of peer and returns
 * upper-cased text, so replies can be told apart from what was sent. A module initializer builds a
 * throwaway CA and points SSL_CERT_FILE at it before any test runs. TlsServer accepts one client
 * on a fresh port and runs the TLS handshake with whichever certificate it is given.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SOLNOTEC.Support;
using Xunit;

public class TcpTests
{
    // Echoes each read back, upper-cased, until the peer closes or the test closes the client.
    static void Echo(Stream s)
    {
        var buf = new byte[1024];
        // Reads may split "hello\r" across chunks; upper-casing each chunk alone still joins to
        // the same text. Any exception, such as the stream closing, ends the loop quietly so the
        // echo task never faults.
        try { for (int n; (n = s.Read(buf, 0, buf.Length)) > 0;) { var t = Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(buf, 0, n).ToUpperInvariant()); s.Write(t, 0, t.Length); } }
        catch { }
    }

    [Fact]
    public void PlainLinkCarriesDataBothWaysAndReconnectsWhenThePeerReturns()
    {
        // Port 0 lets the OS choose a free port. The port is kept so the peer can come back on the
        // same one later.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var events = new List<string>();
        var rx = new StringBuilder();
        void Add(string e) { lock (events) events.Add(e); }
        using var tcp = new SOLNOTECTcp { autoReconnect = true, reconnectDelay = 1, connectTimeout = 2 };
        tcp.onConnected = () => Add("connected");
        tcp.onDisconnected = () => Add("disconnected");
        tcp.onReconnecting = () => Add("reconnecting");
        tcp.onReconnected = () => Add("reconnected");
        // The echo returns "HELLO\r", while rx is expected to hold "HELLO", so this callback gets
        // text with the trailing carriage return removed.
        tcp.onRxTrim = s => { lock (rx) rx.Append(s); };
        // The accept is started before Link so the connection is taken as soon as the client
        // connects.
        var accept = listener.AcceptTcpClientAsync();
        Assert.True(tcp.Link("127.0.0.1", port));
        using (var peer = accept.Result)
        {
            var echo = Task.Run(() => Echo(peer.GetStream()));
            Assert.True(tcp.TxSend("hello\r"));
            Assert.True(Peer.Until(() => { lock (rx) return rx.ToString() == "HELLO"; }));
            Assert.True(tcp.isConnected);
            // Stopping the listener before the peer is disposed means reconnect attempts are
            // refused until a new listener starts.
            listener.Stop();
        }
        Assert.True(Peer.Until(() => { lock (events) return events.Contains("reconnecting"); }));
        Assert.False(tcp.isConnected);
        // Sends fail while the link is down; they are not queued for later.
        Assert.False(tcp.TxSend("lost\r"));

        // The same port is reused because the client keeps retrying the address it linked to.
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        var second = listener.AcceptTcpClientAsync();
        Assert.True(Peer.Until(() => { lock (events) return events.Contains("reconnected"); }));
        Assert.True(tcp.TxSend("again\r"));
        second.Result.Dispose();
        // Only the first three events are checked in order. The number of "reconnecting" entries
        // before "reconnected" depends on timing.
        lock (events) Assert.Equal(new[] { "connected", "disconnected", "reconnecting" }, events.Take(3));
        tcp.UnLink();
        listener.Stop();
        Assert.False(tcp.isLinked);
    }

    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);

    static readonly string caFile = Path.Combine(Peer.TempDir(), "ca.pem");
    /// <summary>
    /// The static initializers run in textual order, so caFile already holds its path when
    /// MakeServerCert runs.
    /// </summary>
    static readonly X509Certificate2 serverCert = MakeServerCert();

    // The trust store is read once a process, at the first chain built, so it is set before any test runs.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void TrustTestAuthority() => _ = serverCert;

    // A throwaway certificate authority, trusted for this process through SSL_CERT_FILE (set in the
    // native environment, where OpenSSL reads it), and a server certificate it signs for 127.0.0.1.
    static X509Certificate2 MakeServerCert()
    {
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caReq = new CertificateRequest("CN=Span Test CA", caKey, HashAlgorithmName.SHA256);
        // Marks the certificate as a CA with no path length limit, as a critical extension.
        caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        // Valid from a day ago to two days ahead, which covers clock skew and the leaf's one-day
        // span.
        using var ca = caReq.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(2));
        File.WriteAllText(caFile, ca.ExportCertificatePem());
        setenv("SSL_CERT_FILE", caFile, 1);
        // The managed copy is set as well, so .NET code that reads the variable sees the same
        // file.
        Environment.SetEnvironmentVariable("SSL_CERT_FILE", caFile);
        return Issue(ca, "CN=127.0.0.1");
    }

    /// <summary>
    /// With a null issuer the certificate is self-signed and so outside the trusted CA; the
    /// untrusted test uses this.
    /// </summary>
    static X509Certificate2 Issue(X509Certificate2 issuer, string subject)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        // The serial is the first 8 bytes of a new GUID. Create returns a certificate without a
        // private key, so CopyWithPrivateKey attaches it.
        using var cert = issuer == null ? req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1))
            : req.Create(issuer, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1), Guid.NewGuid().ToByteArray()[..8]).CopyWithPrivateKey(key);
        // The PFX round trip gives an independent certificate with its key, so disposing cert at
        // the end of the using does not affect the returned copy.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    /// <summary>
    /// Serves exactly one connection, stopping the listener once it has accepted. A failed
    /// handshake, as in the untrusted case, just ends the task.
    /// </summary>
    static int TlsServer(X509Certificate2 cert)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task.Run(() =>
        {
            using var c = listener.AcceptTcpClient();
            listener.Stop();
            using var ssl = new SslStream(c.GetStream());
            // No client certificate is requested and no revocation check is made; only TLS 1.2 and
            // 1.3 are allowed.
            try { ssl.AuthenticateAsServer(cert, false, System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13, false); }
            catch { return; }
            Echo(ssl);
        });
        // The port is returned at once while the accept waits in the background.
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    [Fact]
    public void TlsLinkToATrustedServerCarriesDataAndAnUntrustedOneFails()
    {
        int port = TlsServer(serverCert);
        var rx = new StringBuilder();
        var console = new StringBuilder();
        using (var tcp = new SOLNOTECTcp { useTls = true, connectTimeout = 3 })
        {
            tcp.onConsole = s => { lock (console) console.AppendLine(s); };
            tcp.onRxTrim = s => { lock (rx) rx.Append(s); };
            Assert.True(tcp.Link("127.0.0.1", port), console.ToString());
            // The certificate the client saw is compared by thumbprint with the one the server
            // presented.
            Assert.Equal(serverCert.Thumbprint, new X509Certificate2(tcp.tlsRemoteCertificate).Thumbprint);
            Assert.True(tcp.TxSend("secure\r"));
            Assert.True(Peer.Until(() => { lock (rx) return rx.ToString() == "SECURE"; }));
            tcp.UnLink();
        }

        Exception failed = null;
        using var untrusted = new SOLNOTECTcp { useTls = true, connectTimeout = 3 };
        untrusted.onTlsFailed = e => failed = e;
        // The self-signed leaf does not chain to the trusted CA, so Link is expected to return
        // false and hand the exception to onTlsFailed.
        Assert.False(untrusted.Link("127.0.0.1", TlsServer(Issue(null, "CN=127.0.0.1"))));
        Assert.NotNull(failed);
        Assert.False(untrusted.isConnected);
    }
}
