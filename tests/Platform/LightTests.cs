using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using Xunit;
using Apply = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

// A relay the installer shows as a light: paired as a light while remembered, back as its switch once not.
public class LightTests
{
    [Fact]
    public void ARememberedRelayIsALightUntilAsLightIsTurnedOff()
    {
        using var platform = new TestPlatform();
        platform.Configure(Apply.Apply, null, (CPLLCIO.cLights, "r5"));
        var relay = new TestRelay("r5");
        platform.Report(new CPLLCSDKPairedSwitch(platform, relay), relay);
        var light = Assert.IsType<CPLLCSDKPairedLight>(platform.Paired(relay));
        Assert.Equal(DeviceUxCategory.Light, platform.LastManagedDevices()["r5"].UxCategory);
        var child = platform.Children.Single();
        Assert.Same(light, child.Entity);
        Assert.Null(child.Configure((CPLLCIO.cLight, true)));

        light.onLicenseStateChanged(true);
        Assert.True(light.Run(CPLLCSDKDeviceLight.aOn));
        Assert.Equal(new[] { "close" }, relay.Commands);
        relay.isOn = true;
        light.Update();
        Assert.True(light.Prop<bool>(CPLLCSDKDeviceLight.pOn));

        // the installer turns "As Light" off: the relay is forgotten and comes back as its switch
        Assert.Null(child.Configure((CPLLCIO.cLight, false)));
        Assert.Equal(string.Empty, platform.GetSerialIO().getSaved<string>(CPLLCIO.cLights, null));
        Assert.True(SpinWait.SpinUntil(() => platform.Paired(relay) is CPLLCSDKPairedSwitch, 10000));
        Assert.True(light.isDisposing);
    }
}
