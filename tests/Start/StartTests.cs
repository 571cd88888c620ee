using System.Reflection;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform;
using Xunit;
using Apply = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;
using SpanPlatform = SOLNOTEC.SDK.Span.Platform.Platform;

// The panel's driver as the host starts it: its two configuration steps, an address that is blank
// or silent, a link with saved credentials to the panel's broker and a link again on a change.
public class StartTests : IClassFixture<PanelBroker>
{
    private readonly PanelBroker broker;

    public StartTests(PanelBroker broker)
    {
        this.broker = broker;
    }

    [Fact]
    public void TheTwoStepsAskForThePanelAndABlankOrSilentAddressIsReportedOnIt()
    {
        var root = Host.Start();
        using var platform = root.Platform();
        Assert.Equal(SDKPlatform.ENTITY_ID, root.ControllerId);
        Assert.False(platform.GetLicense().isLicensed);
        var definition = root.ConfigurationController.Args.Definition;
        Assert.Equal("ip-configuration", definition.FirstStep);
        var first = definition.Steps.Single(s => s.StepId == "ip-configuration");
        Assert.Equal(new[] { SpanPlatform.ipAddress, SpanPlatform.port, SpanPlatform.regURL }, first.Items);
        var second = definition.Steps.Single(s => s.StepId == first.NextStep);
        Assert.Equal("Add Span Panel", second.StepId);
        Assert.Subset(second.Items.ToHashSet(), new HashSet<string> { secrets.ACCESS_CODE, CPLLCIO.cNativeSensors, CPLLCIO.cLights, SpanPlatform.savedToken, SpanPlatform.savedAddress });

        // the first step alone links nothing; the panel step with a blank address is refused on it
        Assert.Null(root.Apply(Apply.NextStep, first.StepId, (SpanPlatform.ipAddress, ""), (SpanPlatform.port, 80)));
        var blank = root.Apply(Apply.NextStep, second.StepId, (CPLLCIO.cNativeSensors, false));
        Assert.Equal(new[] { SpanPlatform.ipAddress }, blank.ErrorsByItemId.Keys);

        // a panel that does not answer: the offline error, and a retry in the background
        var silent = root.Apply(Apply.Apply, null, (SpanPlatform.ipAddress, "127.0.0.1"), (SpanPlatform.port, Host.ClosedPort()));
        Assert.Equal(new[] { SpanPlatform.ipAddress }, silent.ErrorsByItemId.Keys);
        Assert.Equal("The Span Panel may be offline or may not be connected to the network.", silent.Summary);
        Assert.NotNull(typeof(CPLLCSDKPlatform).GetField("linkPolling", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(platform));
        Assert.Empty(platform.SubControllerUpdates);
    }

    [Fact]
    public void SavedCredentialsLinkThePanelItsDevicesArePublishedAndAChangeLinksAgain()
    {
        var root = Host.Start();
        using var platform = root.Platform();
        int connects() => broker.Printed.Count(l => l.StartsWith("CONNECT ") && l.EndsWith(" user:" + PanelBroker.Serial + " -> Success"));
        int before = connects();
        (string, object)[] values = { (SpanPlatform.ipAddress, "127.0.0.1"), (SpanPlatform.port, Host.ClosedPort()), (SpanPlatform.regURL, ""), (SpanPlatform.savedToken, Host.Saved(broker.Port)), (SpanPlatform.savedAddress, "127.0.0.1") };
        Assert.Null(root.Apply(Apply.Apply, null, values));
        Assert.True(SpinWait.SpinUntil(() => root.Panel().isOnline, 5000));
        Assert.Equal(before + 1, connects());

        // what the panel reports (past the hidden topic, handed on as its announce does): one batch
        var panel = root.Panel();
        root.Announce(new SpanCircuit(panel, "c1", "Kitchen"), new SpanSensor(panel, "s1", "Power"), new SpanBinarySensor(panel, "b1", "Door", SOLNOTECSpan.cKindDoor));
        var batch = Assert.Single(platform.SubControllerUpdates);
        Assert.Equal(new[] { typeof(CPLLCSDKPairedSwitch), typeof(CPLLCSDKPairedSensor), typeof(CPLLCSDKPairedBinarySensor) }, batch.Key.Select(c => c.Entity.GetType()));
        Assert.Equal(new[] { "b1", "c1", "s1" }, platform.ManagedDevices.Keys.OrderBy(k => k));
        Assert.Contains(platform.PublishedProperties.SelectMany(b => b), p => p.Key == SDKPlatform.PROP_MANAGED_DEVICES);

        // the same values again: no new link; another passphrase, then another address: a link each
        Assert.Null(root.Apply(Apply.Apply, null, values));
        values[2] = (SpanPlatform.regURL, "new words");
        Assert.Null(root.Apply(Apply.Apply, null, values));
        Assert.True(SpinWait.SpinUntil(() => connects() == before + 2, 5000));
        values[0] = (SpanPlatform.ipAddress, "localhost");
        Assert.Null(root.Apply(Apply.Apply, null, values));
        Assert.True(SpinWait.SpinUntil(() => connects() == before + 3, 5000));
        Assert.Equal(before + 3, connects());
    }
}
