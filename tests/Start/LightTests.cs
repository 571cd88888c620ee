using SOLNOTEC.Devices;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using Xunit;
using Apply = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;
using SpanPlatform = SOLNOTEC.SDK.Span.Platform.Platform;

// Circuits the installer shows as lights, from the start: a remembered one paired as a light that
// switches the panel's circuit, then one swapped back to its switch and another to a light.
public class LightTests : IClassFixture<PanelBroker>
{
    private readonly PanelBroker broker;

    public LightTests(PanelBroker broker)
    {
        this.broker = broker;
    }

    [Fact]
    public void ARememberedCircuitIsALightAndAsLightSwapsCircuitsBothWays()
    {
        var root = Host.Start();
        using var platform = root.Platform();
        // the host replays the saved configuration: the panel's credentials and the remembered circuit
        Assert.Null(root.Apply(Apply.Apply, null, (SpanPlatform.ipAddress, "127.0.0.1"), (SpanPlatform.port, Host.ClosedPort()),
            (SpanPlatform.savedToken, Host.Saved(broker.Port)), (SpanPlatform.savedAddress, "127.0.0.1"), (CPLLCIO.cLights, "c5")));
        Assert.True(SpinWait.SpinUntil(() => root.Panel().isOnline, 5000));
        var panel = root.Panel();
        var pump = new SpanCircuit(panel, "c5", "Pump");
        pump.ApplyStatus(false, true, null);
        root.Announce(pump, new SpanCircuit(panel, "c6", "Porch"));
        var light = Assert.IsType<CPLLCSDKPairedLight>(root.Child("c5"));
        var porch = Assert.IsType<CPLLCSDKPairedSwitch>(root.Child("c6"));
        Assert.Equal(DeviceUxCategory.Light, platform.ManagedDevices["c5"].UxCategory);

        // the light switches the circuit through the panel's broker, and shows the circuit's state
        light.onLicenseStateChanged(true);
        Assert.True(light.Run(CPLLCSDKDeviceLight.aOn));
        Assert.True(broker.Saw(l => l.StartsWith("PUBLISH ") && l.Contains(" " + SOLNOTECSpan.cRoot + "c5") && l.EndsWith(" " + StringTable.oc(1434055807))));
        pump.ApplyStatus(true, true, null);
        light.Update();
        Assert.True(light.Prop<bool>(CPLLCSDKDeviceLight.pOn));

        // the installer turns "As Light" off on the light and on on the porch's switch: remembered, then swapped
        Assert.Null(root.Handed("c5").Configure((CPLLCIO.cLight, false)));
        Assert.Null(root.Handed("c6").Configure((CPLLCIO.cLight, true)));
        Assert.Equal("c6", platform.GetSerialIO().getSaved<string>(CPLLCIO.cLights, null));
        Assert.True(SpinWait.SpinUntil(() => root.Child("c5") is CPLLCSDKPairedSwitch && root.Child("c6") is CPLLCSDKPairedLight, 12000));
        Assert.Equal(DeviceUxCategory.Switch, platform.ManagedDevices["c5"].UxCategory);
        Assert.Equal(DeviceUxCategory.Light, platform.ManagedDevices["c6"].UxCategory);
        Assert.True(light.isDisposing && porch.isDisposing);
        Assert.Contains(root.ConfigurationController.SentValues.SelectMany(b => b), v => v.Key == CPLLCIO.cLights && v.Value.ToString() == "c6");
    }
}
