using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Platform;
using Xunit;

// A panel circuit paired as a switch: its toggle reaches the panel client (and the panel's broker),
// nothing while unlicensed.
public class SwitchTests : IClassFixture<PanelBroker>
{
    private readonly PanelBroker broker;

    public SwitchTests(PanelBroker broker)
    {
        this.broker = broker;
    }

    [Fact]
    public void TheCircuitSwitchesOnAndOffOnlyWhileLicensed()
    {
        var panel = new SOLNOTECSpan { announceWait = 1 };
        try
        {
            panel.Link("127.0.0.1", SpanCredentials.parse(new SpanCredentials { Serial = PanelBroker.Serial, Password = PanelBroker.Password, MqttPort = broker.Port }.ToString()), "");
            Assert.True(SpinWait.SpinUntil(() => panel.isOnline, 5000));
            using var platform = new TestPlatform();
            var circuit = new SpanCircuit(panel, "c9", "Pump");
            circuit.ApplyStatus(false, true, null);
            var pump = new CPLLCSDKPairedSwitch(platform, circuit);
            platform.Report(pump, circuit);
            Assert.Null(platform.Children.Single().Configure());
            string topic = SOLNOTECSpan.cRoot + "c9";
            Func<string, bool> published = l => l.StartsWith("PUBLISH ") && l.Contains(" " + topic);

            // the platform is unlicensed, and told the switch so: the toggle is refused
            Assert.False(pump.Run("Toggle", "state", true));
            Assert.False(pump.Prop<bool>("EntityIsLicensed"));

            // the licence holds (as the platform tells it): on and off reach the panel
            pump.onLicenseStateChanged(true);
            Assert.True(pump.Prop<bool>("EntityIsLicensed"));
            Assert.True(pump.Run("Toggle", "state", true));
            Assert.True(broker.Saw(l => published(l) && l.EndsWith(" " + StringTable.oc(1434055807))));
            Assert.True(pump.Run("Toggle", "state", false));
            Assert.True(broker.Saw(l => published(l) && l.EndsWith(" " + StringTable.oc(1434055711))));

            // the panel's report shows on the switch
            circuit.ApplyStatus(true, true, null);
            pump.Update();
            Assert.Equal("On", pump.Prop<string>("CapDisplay"));

            pump.onLicenseStateChanged(false);
            int seen = broker.Printed.Count(published);
            Assert.False(pump.Run("Toggle", "state", false));
            Assert.Equal(seen, broker.Printed.Count(published));
        }
        finally
        {
            panel.Dispose();
        }
    }
}
