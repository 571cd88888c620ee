using System.Net;
using System.Net.Sockets;
using System.Reflection;
using SOLNOTEC.Devices;
using Xunit;

// The panel client: its HTTP probes, its link to the panel's stand-in broker, a relay command
// before the session is ready, and its teardown.
public class SpanTests : IClassFixture<PanelBroker>
{
    private readonly PanelBroker broker;

    public SpanTests(PanelBroker broker)
    {
        this.broker = broker;
    }

    private static int freePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static SpanCredentials saved(int port)
    {
        // What Platform saves, read back as Platform reads it.
        return SpanCredentials.parse(new SpanCredentials { Serial = PanelBroker.Serial, Password = PanelBroker.Password, MqttPort = port }.ToString());
    }

    [Fact]
    public void CheckAddressAndRegisterGiveNothingWithoutAnAnswer()
    {
        List<string> console = new List<string>();
        List<Exception> faults = new List<Exception>();
        SOLNOTECSpan span = new SOLNOTECSpan { HttpPort = freePort() };
        span.setConsole(l => { lock (console) console.Add(l); });
        span.onException = (where, ex) => faults.Add(ex);
        bool refused;
        Assert.Null(span.checkAddress("  "));
        Assert.Null(span.register(" ", "secret", out refused));
        Assert.False(refused);
        Assert.Null(span.checkAddress("127.0.0.1"));
        Assert.Null(span.register("127.0.0.1", "secret", out refused));
        Assert.False(refused);
        // The no-answer branch, which Link reports as an invalid address, not a refused login.
        Assert.Contains(console, l => l.StartsWith("Enter: host:127.0.0.1 Mute - "));
        Assert.Empty(faults);
    }

    [Fact]
    public void LinkWithSavedCredentialsBecomesReadyAndDisposeEndsIt()
    {
        SOLNOTECSpan span = new SOLNOTECSpan { announceWait = 1 };
        List<string> events = new List<string>();
        span.onCredentials = c => events.Add("credentials");
        span.onInvalidIP = () => events.Add("ip");
        span.onInvalidLogin = () => events.Add("login");
        span.onError = e => events.Add(e);
        try
        {
            span.Link("127.0.0.1", saved(broker.Port), "");
            Assert.True(span.isLinked);
            Assert.True(SpinWait.SpinUntil(() => span.isOnline, 5000));
            Assert.True(broker.Saw(l => l.StartsWith("CONNECT this") && l.EndsWith(" user:" + PanelBroker.Serial + " -> Success")));
            Assert.Empty(events);
        }
        finally
        {
            span.Dispose();
        }
        Assert.False(span.isOnline);
        Assert.False(span.isLinked);
        // The session ends; whether the broker reads the DISCONNECT before the socket closes is a race.
        Assert.True(broker.Saw(l => l.StartsWith("DISCONNECT this")));
    }

    [Fact]
    public void SwitchCommandBeforeTheSessionIsReadyFails()
    {
        MethodInfo publish = typeof(SOLNOTECSpan).GetMethod("PublishSwitchState", BindingFlags.Instance | BindingFlags.NonPublic);
        List<string> errors = new List<string>();
        SOLNOTECSpan span = new SOLNOTECSpan { announceWait = 1 };
        span.onError = errors.Add;
        SpanCircuit circuit = new SpanCircuit(span, "c7", "Kitchen");
        // Never linked.
        circuit.setClose();
        Assert.Equal(new[] { " MQTT" }, errors);
        try
        {
            // Linked to a port nothing answers, so the session never becomes ready.
            span.Link("127.0.0.1", saved(freePort()), "");
            Assert.False((bool)publish.Invoke(span, new object[] { "c7", true }));
            Assert.Equal(new[] { " MQTT", "127.0.0.1 MQTT" }, errors);
        }
        finally
        {
            span.Dispose();
        }
    }
}
