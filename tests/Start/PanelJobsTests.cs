/*
 * Drives the panel driver through a simulated host and checks three jobs on its paired devices:
 * rebuilding sensors when the native-sensors option changes, passing the debug flag file to every
 * child, and going quiet after disposal. Each test starts a fresh root, announces panel devices
 * with root.Announce, and then watches the platform's recorded SubControllerUpdates and
 * PublishedProperties and the configuration controller's SentValues. The driver does its work in
 * the background, so the tests poll with SpinWait instead of asserting at once. The broker fixture
 * is shared by the class, so the dispose test counts its printed disconnects relative to a count
 * taken just before.
 */
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Platform;
using Xunit;
using SpanPlatform = SOLNOTEC.SDK.Span.Platform.Platform;
using Apply = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

// The panel driver's jobs on the devices it paired, run from the start: native sensors switched by
// configuration, debugging switched, and its disposal.
public class PanelJobsTests : IClassFixture<PanelBroker>
{
    /// <summary>
    /// Shared by every test in the class; only the dispose test reads its printed log.
    /// </summary>
    private readonly PanelBroker broker;

    public PanelJobsTests(PanelBroker broker)
    {
        this.broker = broker;
    }

    [Fact]
    public void SwitchingNativeSensorsRebuildsTheSensorsOnce()
    {
        var root = Host.Start();
        using var platform = root.Platform();
        // Native sensors are turned off before the announce, so the sensors are built non-native
        // and the isNative check below starts from false.
        root.Apply(Apply.Apply, null, (CPLLCIO.cNativeSensors, false));
        var panel = root.Panel();
        root.Announce(new SpanCircuit(panel, "c1", "Kitchen"), new SpanSensor(panel, "s1", "Power"), new SpanSensor(panel, "s2", "Solar"));
        var readings = (CPLLCSDKPairedSensor)root.Child("s1");
        Assert.False(readings.isNative);

        // turned on, and applied once more unchanged: one pass withdraws both sensors and brings them back native
        root.Apply(Apply.Apply, null, (CPLLCIO.cNativeSensors, true));
        // The second, identical apply must not start another rebuild; if it did, the update count
        // would go past 3.
        root.Apply(Apply.Apply, null, (CPLLCIO.cNativeSensors, true));
        // Index 0 is the announce batch, index 1 withdraws s1 and s2 (its Value lists their ids),
        // and index 2 brings them back (its Key holds the new controllers).
        Assert.True(SpinWait.SpinUntil(() => platform.SubControllerUpdates.Count == 3, 6000));
        Assert.Equal(new[] { "s1", "s2" }, platform.SubControllerUpdates[1].Value);
        Assert.Equal(new[] { "s1", "s2" }, platform.SubControllerUpdates[2].Key.Select(c => c.ControllerId));
        // The child is looked up again because the rebuild replaces the controller; the earlier
        // reference is the one left disposing.
        Assert.True(((CPLLCSDKPairedSensor)root.Child("s1")).isNative);
        Assert.True(readings.isDisposing);
        // The pause gives a second rebuild time to appear before the count is checked again.
        Thread.Sleep(500);
        Assert.Equal(3, platform.SubControllerUpdates.Count);
    }

    [Fact]
    public void DebuggingSwitchedOnAndOffReachesEveryPairedDevice()
    {
        var root = Host.Start();
        using var platform = root.Platform();
        var panel = root.Panel();
        root.Announce(new SpanCircuit(panel, "c1", "Kitchen"), new SpanSensor(panel, "s1", "Power"), new SpanBinarySensor(panel, "b1", "Door", SOLNOTECSpan.cKindDoor));
        var children = new[] { "c1", "s1", "b1" }.Select(root.Child).ToList();
        Assert.All(children, c => Assert.False(c.isTesting));
        // the driver's debug flag file, which the control system's console sets
        Directory.CreateDirectory(SOLNOTECLicensePaths.cDebug);
        // The file's presence turns isTesting on for all three children; deleting it in finally
        // clears it even when the wait fails, and the wait after that checks they all turn back
        // off.
        string flag = Path.Combine(SOLNOTECLicensePaths.cDebug, "SpanDriver");
        File.WriteAllText(flag, "");
        try
        {
            Assert.True(SpinWait.SpinUntil(() => children.All(c => c.isTesting), 4000));
        }
        finally
        {
            File.Delete(flag);
        }
        Assert.True(SpinWait.SpinUntil(() => children.All(c => !c.isTesting), 4000));
    }

    [Fact]
    public void AfterDisposeNothingIsPublishedAndLateWorkStops()
    {
        var root = Host.Start();
        var platform = root.Platform();
        Assert.Null(root.Apply(Apply.Apply, null, (SpanPlatform.ipAddress, "127.0.0.1"), (SpanPlatform.port, Host.ClosedPort()),
            (SpanPlatform.savedToken, Host.Saved(broker.Port)), (SpanPlatform.savedAddress, "127.0.0.1"), (CPLLCIO.cNativeSensors, false)));
        Assert.True(SpinWait.SpinUntil(() => root.Panel().isOnline, 5000));
        var panel = root.Panel();
        root.Announce(new SpanCircuit(panel, "c1", "Kitchen"), new SpanSensor(panel, "s1", "Power"));
        var circuit = root.Child("c1");
        var sensor = root.Child("s1");

        // late work under way: the sensor withdrawn for its rebuild, waiting to come back native
        root.Apply(Apply.Apply, null, (CPLLCIO.cNativeSensors, true));
        // Two updates: the announce batch and the withdrawal of s1, with the native rebuild still
        // pending when dispose runs.
        Assert.True(SpinWait.SpinUntil(() => platform.SubControllerUpdates.Count == 2, 3000));
        int disconnects() => broker.Printed.Count(l => l.StartsWith("DISCONNECT this"));
        int before = disconnects();
        platform.Dispose();
        // These counters are taken right after dispose; the late announce and the end of the
        // rebuild's pause must leave all three unchanged.
        int updates = platform.SubControllerUpdates.Count, published = platform.PublishedProperties.Count, saved = root.ConfigurationController.SentValues.Count;
        Assert.True(circuit.isDisposing);
        Assert.True(SpinWait.SpinUntil(() => disconnects() == before + 1, 3000));

        // a late report from the panel, and the rebuild's pause running out: nothing reaches the host
        root.Announce(new SpanCircuit(panel, "c2", "Porch"));
        // The 2.5 second wait is long enough for the pending rebuild's pause to run out, so
        // anything it would publish would show in the counts.
        Thread.Sleep(2500);
        Assert.Equal(updates, platform.SubControllerUpdates.Count);
        Assert.Equal(published, platform.PublishedProperties.Count);
        Assert.Equal(saved, root.ConfigurationController.SentValues.Count);
        Assert.True(sensor.isDisposing);
    }
}
