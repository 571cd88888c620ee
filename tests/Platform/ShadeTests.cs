/*
 * Drives CPLLCSDKPairedShade over a recording TestShade in two forms. The tri-state form is
 * checked for its Shade category and stop item, and for refusing commands while unlicensed. It is
 * also checked for scaling 0–100 values to the device's 0–1 range, reading state and position back
 * on Update, and ignoring an unavailable device. The native form, built without position, is
 * checked for recalling, saving and deleting its favourite, and for keeping its last state once
 * unlicensed.
 */
using SOLNOTEC.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using Xunit;

// Shades: the tri-state page and the native cover; their commands reach the device and their state shows.
public class ShadeTests
{
    [Fact]
    public void TheTriStateShadeCommandsTheDeviceAndShowsItsState()
    {
        using var platform = new TestPlatform();
        var device = new TestShade("s1");
        var shade = new CPLLCSDKPairedShade(platform, device);
        platform.Report(shade, device);
        Assert.Equal(DeviceUxCategory.Shade, platform.LastManagedDevices()["s1"].UxCategory);
        var child = platform.Children.Single();
        Assert.Contains(CPLLCIO.cStop, child.ConfigurationController.Args.Definition.Items.Select(i => i.Id));
        // Applying stop as true succeeds and returns null errors.
        Assert.Null(child.Configure((CPLLCIO.cStop, true)));

        // unlicensed: no command reaches the shade
        Assert.False(shade.Run(CPLLCSDKDeviceTriState.aOpen));
        shade.onLicenseStateChanged(true);
        // The licence is given to the wrapper directly, not through the platform's licence.
        Assert.True(shade.Run(CPLLCSDKDeviceTriState.aOpen));
        shade.Run(CPLLCSDKDeviceTriState.aStop);
        // Worked values: position 40 reaches the device as 0.4, and tilt 150 arrives as 1, so tilt
        // is held to the device's range.
        shade.Run(CPLLCSDKDeviceTriState.aPosition, CPLLCSDKDeviceTriState.parPosition, 40);
        shade.Run(CPLLCSDKDeviceTriState.aTilt, CPLLCSDKDeviceTriState.parTilt, 150);
        shade.Run(CPLLCSDKDeviceTriState.aClose);
        Assert.Equal(new[] { "open", "stop", "position 0.4", "tilt 1", "close" }, device.Commands);

        device.state = SOLNOTECMoveState.cOpen;
        device.position = 0.25;
        shade.Update();
        Assert.Equal("OPEN", shade.Prop<string>(CPLLCSDKDeviceTriState.pState));
        // The device's 0.25 reads back as 25 on the 0–100 scale.
        Assert.Equal(25L, shade.Prop<long>(CPLLCSDKDeviceTriState.pPosition));
        Assert.Equal("Shade OPEN", shade.Prop<string>("CapDisplay"));

        // an unavailable shade takes no command
        device.isAvailable = false;
        shade.Run(CPLLCSDKDeviceTriState.aOpen);
        // The list still holds the five earlier commands, so the open was dropped.
        Assert.Equal(5, device.Commands.Count);
    }

    [Fact]
    public void TheNativeCoverCommandsTheDeviceRecallsItsFavouriteAndShowsItsState()
    {
        using var platform = new TestPlatform();
        var device = new TestShade("s2") { hasFavorite = true, hasSaveFavorite = true };
        device.favorite = () => new SOLNOTECShade(device);
        var shade = new CPLLCSDKPairedShade(platform, device, native: true, position: false);
        platform.Report(shade, device);
        Assert.Null(platform.Children.Single().Configure());
        Assert.DoesNotContain("UIUserInterface", shade.Properties.Keys);
        // the wrapper asked for no position: none is offered
        Assert.DoesNotContain(CPLLCSDKDeviceTriState.aPosition, shade.Actions.Keys);

        shade.onLicenseStateChanged(true);
        shade.Run(CPLLCSDKDeviceTriState.aClose);
        // Without recall values this sends nothing; the explicit Execute below passes 70 and 20,
        // which arrive as position 0.7 and tilt 0.2.
        shade.Run("shade.favorite.set", null, null);
        var recall = new Dictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue>
        {
            ["FAVORITE_POSITION"] = new(70L),
            ["FAVORITE_ANGLE"] = new(20L),
        };
        Assert.True(shade.Actions["shade.favorite.set"].Execute(null, recall));
        // The boolean chooses between save (true) and delete (false).
        shade.Run("shade.favorite.save", "FAVORITE_SAVE/DELETE", true);
        shade.Run("shade.favorite.save", "FAVORITE_SAVE/DELETE", false);
        Assert.Equal(new[] { "close", "position 0.7", "tilt 0.2", "save", "delete" }, device.Commands);

        device.state = SOLNOTECMoveState.cClosed;
        shade.Update();
        // The native form shows the state as "Closed", whereas the tri-state form showed "OPEN".
        Assert.Equal("Closed", shade.Prop<string>(CPLLCSDKDeviceTriState.pState));

        // unlicensed, the platform's state no longer shows
        shade.onLicenseStateChanged(false);
        device.state = SOLNOTECMoveState.cOpen;
        shade.Update();
        Assert.Equal("Closed", shade.Prop<string>(CPLLCSDKDeviceTriState.pState));
        // The wrapper's licensed property also reads false.
        Assert.False(shade.Prop<bool>(CPLLCSDKDeviceSensorCore.pLicensed));
    }
}
