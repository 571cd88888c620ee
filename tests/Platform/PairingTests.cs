/*
 * Pairs two panel circuits in one batch. Nothing reaches the host until EndBatch, and then a
 * single sub-controller update adds both children in report order, each with its wrapper and that
 * wrapper's configuration controller. The managed-devices property lists both circuits with
 * category, name, manufacturer, model and serial number. Reporting an already paired device
 * disposes the new wrapper and leaves both counts unchanged, and disposing the platform disposes
 * the paired wrapper.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform;
using Xunit;

// Pairing: each device once, a repeat refused, one publication of entities and managed devices per batch.
public class PairingTests
{
    [Fact]
    public void DevicesArePairedOncePublishedPerBatchAndARepeatIsRefused()
    {
        using var panel = new SOLNOTECSpan();
        using var platform = new TestPlatform();
        var kitchen = new SpanCircuit(panel, "c1", "Kitchen") { SerialNumber = "s-1" };
        var garage = new SpanCircuit(panel, "c2", "Garage");
        var first = new CPLLCSDKPairedSwitch(platform, kitchen);
        platform.Report(first, kitchen, endBatch: false);
        platform.Report(new CPLLCSDKPairedSwitch(platform, garage), garage, endBatch: false);
        // With endBatch set to false, publication is held back.
        Assert.Empty(platform.SubControllerUpdates);
        platform.EndBatch();

        Assert.Single(platform.SubControllerUpdates);
        Assert.Equal(new[] { "c1", "c2" }, platform.Children.Select(c => c.ControllerId));
        Assert.Same(first, platform.Children[0].Entity);
        Assert.Same(first.ConfigurationController, platform.Children[0].ConfigurationController);
        var managed = platform.LastManagedDevices();
        // The keys are sorted before comparing, so the test does not depend on dictionary order.
        Assert.Equal(new[] { "c1", "c2" }, managed.Keys.OrderBy(k => k));
        var entry = managed["c1"];
        Assert.Equal((DeviceUxCategory.Switch, "Kitchen", SOLNOTECSpan.cManufacturer, SOLNOTECSpan.cSpanCircuit, "s-1"), (entry.UxCategory, entry.Name, entry.Manufacturer, entry.Model, entry.SerialNumber));

        // the panel reports the circuit again: it is not paired twice, the spare wrapper goes
        var again = new CPLLCSDKPairedSwitch(platform, kitchen);
        // Report takes its filter path here: it runs an update for the known device instead of
        // pairing it.
        platform.Report(again, kitchen);
        Assert.True(again.isDisposing);
        Assert.False(first.isDisposing);
        Assert.Equal(2, platform.Children.Count);
        Assert.Equal(2, platform.LastManagedDevices().Count);

        platform.Dispose();
        Assert.True(first.isDisposing);
    }
}
