/*
 * Drives the MQTT client in two ways. Two tests connect it through the TLS transport to a broker
 * fixture that xUnit shares across the class, and check what the broker logs. Two others link it
 * to delegates that capture every sent packet and feed it raw bytes through transportReceived, so
 * framing, acknowledgements and keep-alive timing can be checked without a socket. Callbacks are
 * set before the transport connects, so no event is missed.
 */
using System.Collections.Concurrent;
using System.Text;
using SOLNOTEC.Support;
using Xunit;

// The MQTT client over the TLS transport, against the panel's stand-in broker.
public class MqttClientTests : IClassFixture<PanelBroker>
{
    private readonly PanelBroker broker;

    public MqttClientTests(PanelBroker broker)
    {
        this.broker = broker;
    }

    // Joined as SOLNOTECSpan joins them: the transport's connect starts the session, its reads feed the client.
    private static SOLNOTECMqtt open(PanelBroker broker, string id, string password, int keepAlive, out SOLNOTECTcp tcp)
    {
        SOLNOTECMqtt client = new SOLNOTECMqtt { clientId = id, username = PanelBroker.Serial, password = password, keepAlive = keepAlive };
        // With auto-reconnect off, a refused or closed session stays closed for the assertions.
        SOLNOTECTcp transport = new SOLNOTECTcp { useTls = true, tlsHost = "127.0.0.1", autoReconnect = false };
        transport.onConnected = client.transportOpened;
        transport.onRx = client.transportReceived;
        // Sending goes through the transport's TxSend, and closing through its UnLink.
        client.LinkTransport(data => transport.TxSend(data), transport.UnLink);
        tcp = transport;
        return client;
    }

    [Fact]
    public void SessionSubscribesReceivesRetainedPublishesKeepsAliveAndCloses()
    {
        SOLNOTECTcp tcp;
        // A one-second keep-alive makes pings happen within the test's three-second pause.
        SOLNOTECMqtt client = open(broker, "session-a", PanelBroker.Password, 1, out tcp);
        ManualResetEventSlim ready = new ManualResetEventSlim();
        BlockingCollection<string> messages = new BlockingCollection<string>();
        string closed = null;
        client.onReady = ready.Set;
        client.onMessage = (topic, body) => messages.Add(topic + "=" + body);
        client.onClosed = reason => closed = reason;
        try
        {
            // Link starts the connect. The client sends its CONNECT from the transport's connected
            // callback.
            tcp.Link("127.0.0.1", broker.Port, false);
            Assert.True(ready.Wait(5000));
            Assert.True(client.isReady);
            // QoS 1 returns once the broker's PUBACK has come back.
            Assert.True(client.Publish("ebus/5/panel/state", "{\"door\":\"open\"}", 1, true));
            Assert.True(broker.Saw(l => l == "PUBLISH session-a ebus/5/panel/state {\"door\":\"open\"}"));
            // The broker hands the retained value to the new subscription.
            Assert.True(client.Subscribe("ebus/5/#", 1));
            string got;
            Assert.True(messages.TryTake(out got, 5000));
            Assert.Equal("ebus/5/panel/state={\"door\":\"open\"}", got);
            // The broker drops a client silent for 1.5 keep-alive periods; pings keep this one.
            Thread.Sleep(3000);
            Assert.True(client.isReady);
            // The QoS 0 publish of a non-ASCII character checks that the text reaches the broker
            // intact.
            Assert.True(client.Publish("ebus/5/panel/ping", "ü", 0, false));
            Assert.True(broker.Saw(l => l == "PUBLISH session-a ebus/5/panel/ping ü"));
            Assert.DoesNotContain(broker.Printed, l => l.StartsWith("DISCONNECT session-a"));
            // Close clears isReady, reports "Closed", and causes the broker to log a clean
            // disconnect. Any later Publish returns false.
            client.Close();
            Assert.False(client.isReady);
            Assert.Equal("Closed", closed);
            Assert.True(broker.Saw(l => l == "DISCONNECT session-a Clean"));
            Assert.False(client.Publish("ebus/5/panel/state", "x", 1, false));
        }
        finally
        {
            // Both objects are disposed even when an assertion fails.
            client.Dispose();
            tcp.Dispose();
        }
    }

    [Fact]
    public void WrongPasswordIsRefused()
    {
        SOLNOTECTcp tcp;
        SOLNOTECMqtt client = open(broker, "session-b", "wrong", 60, out tcp);
        BlockingCollection<string> refused = new BlockingCollection<string>();
        bool readied = false;
        // The refusal reason is the MQTT 3.1.1 connect return-code text, delivered through
        // onRefused.
        client.onRefused = refused.Add;
        client.onReady = () => readied = true;
        try
        {
            tcp.Link("127.0.0.1", broker.Port, false);
            string reason;
            Assert.True(refused.TryTake(out reason, 5000));
            Assert.Equal("Bad User Name or Password", reason);
            Assert.False(readied);
            Assert.False(client.isReady);
            // Publishing before the session is ready returns false.
            Assert.False(client.Publish("ebus/5/x", "y", 0, false));
        }
        finally
        {
            client.Dispose();
            tcp.Dispose();
        }
    }

    /// <summary>
    /// Spaces are removed so the tests can group bytes. Convert.FromHexString throws on an odd
    /// number of digits or on non-hex characters.
    /// </summary>
    private static byte[] hex(string s)
    {
        return Convert.FromHexString(s.Replace(" ", ""));
    }

    [Fact]
    public void PacketsAreReassembledAcrossReadsAndQos1IsAcknowledged()
    {
        List<byte[]> sent = new List<byte[]>();
        List<string> messages = new List<string>();
        // A keep-alive of 0 means no pings are scheduled during this test.
        SOLNOTECMqtt client = new SOLNOTECMqtt { clientId = "c", username = "u", password = "p", keepAlive = 0 };
        // The send delegate records each packet and reports success, and the close delegate does
        // nothing.
        client.LinkTransport(data => { lock (sent) sent.Add(data); return true; }, () => { });
        client.onMessage = (topic, body) => messages.Add(topic + "=" + body);
        // The CONNECT is captured at once, so it is sent synchronously from transportOpened.
        client.transportOpened();
        // CONNECT: protocol MQTT level 4, clean session with user name and password, keep-alive 0.
        Assert.Equal(hex("10 13 0004 4D515454 04 C2 0000 0001 63 0001 75 0001 70"), sent[0]);
        // CONNACK, then a QoS 1 PUBLISH split over two reads, the second read also holding a QoS 0 PUBLISH.
        client.transportReceived(hex("20 02 00 00 32 0A 00 03 61 2F 62 00 07"));
        // The client becomes ready as soon as the CONNACK is parsed, while the incomplete PUBLISH
        // that follows is held back.
        Assert.True(client.isReady);
        Assert.Empty(messages);
        client.transportReceived(hex("68 69 21 30 05 00 01 63 6F 6B"));
        // Both messages are delivered only once the second read completes the first packet.
        Assert.Equal(new[] { "a/b=hi!", "c=ok" }, messages);
        // The acknowledgement for the QoS 1 message is the second packet sent.
        Assert.Equal(hex("40 02 00 07"), sent[1]);
        // A body of 200 bytes takes two length bytes.
        string payload = new string('x', 197);
        // The header and topic arrive in one read and the payload in two more. The message is
        // delivered only after the last read.
        client.transportReceived(hex("30 C8 01 00 01 74"));
        client.transportReceived(Encoding.ASCII.GetBytes(payload.Substring(0, 100)));
        client.transportReceived(Encoding.ASCII.GetBytes(payload.Substring(100)));
        Assert.Equal("t=" + payload, messages[2]);
    }

    [Fact]
    public void UnansweredPingEndsTheSession()
    {
        // With a one-second keep-alive and no handler for the ping, the client gives up within the
        // four-second wait.
        SOLNOTECMqtt client = new SOLNOTECMqtt { clientId = "c", keepAlive = 1 };
        List<byte[]> sent = new List<byte[]>();
        ManualResetEventSlim error = new ManualResetEventSlim();
        string reason = null;
        client.LinkTransport(data => { lock (sent) sent.Add(data); return true; }, () => { });
        client.onError = r => { reason = r; error.Set(); };
        // The connection is opened and accepted, and then nothing more is fed in, so the ping is
        // never answered.
        client.transportOpened();
        client.transportReceived(hex("20 02 00 00"));
        Assert.True(client.isReady);
        Assert.True(error.Wait(4000));
        // The error handler runs after isReady has been cleared.
        Assert.False(client.isReady);
        Assert.Equal("No answer to the keep-alive ping", reason);
        lock (sent) Assert.Contains(sent, p => p.SequenceEqual(hex("C0 00")));
        client.Dispose();
    }
}
