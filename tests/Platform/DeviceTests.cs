/*
 * Pairs shower, sensor, binary sensor and security devices with a TestPlatform. Each test reports
 * the pair to the platform, applies the platform child's Configure, and switches the licence
 * through onLicenseStateChanged. It then runs commands or changes the device and calls Update,
 * checking recorded commands, properties and raised events. Until the licence is on, commands
 * return false and readings stay hidden. Security pairs can be served by a native model or by a
 * page, depending on the flags and on whether the model factory returns one.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using Xunit;
using Apply = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

// The shower, the sensors and the security device as a platform pairs them: their commands reach
// the device and their state shows, once the licence holds (told as the platform tells it).
public class DeviceTests
{
    /// <summary>
    /// The id is used in the name and as the key of the platform's managed-device list.
    /// </summary>
    static SOLNOTECSensorDevice WaterSensor(string id)
    {
        return new SOLNOTECSensorDevice { ID = id, Name = "Leak " + id, isAvailable = true, hasTemperature = true, isCelsius = true };
    }

    [Fact]
    public void TheShowerRunsBehindItsPinAndShowsItsState()
    {
        using var platform = new TestPlatform();
        var device = new TestShower("w1");
        var shower = new CPLLCSDKPairedShower(platform, device);
        // Report registers the pair with the platform and creates the child whose Configure is
        // applied next.
        platform.Report(shower, device);
        Assert.Null(platform.Children.Single().Configure((CPLLCIO.cPin_Code, "4321")));
        shower.onLicenseStateChanged(true);

        // Run returns true, but no command reaches the device until the configured PIN "4321" is
        // entered through the PinCode action.
        Assert.True(shower.Run(CPLLCSDKDeviceShower.aOn, CPLLCSDKDeviceShower.parPreset, 1));
        Assert.Empty(device.Commands);
        shower.Run("PinCode", "code", "4321");
        shower.Run(CPLLCSDKDeviceShower.aOn, CPLLCSDKDeviceShower.parPreset, 1);
        // The requested 130.0 reaches the device as 120, so the target is lowered to 120 on the
        // way.
        shower.Run(CPLLCSDKDeviceShower.aTarget, CPLLCSDKDeviceShower.parTemperature, 130.0);
        shower.Run(CPLLCSDKDeviceShower.aOff);
        Assert.Equal(new[] { "on 1", "target 120", "off" }, device.Commands);

        device.mode = SOLNOTECShowerMode.on;
        // 98.64 is shown as 98.6, rounded to one decimal.
        device.currentTemp = 98.64;
        device.activeName = "Cool";
        shower.Update();
        Assert.True(shower.Prop<bool>(CPLLCSDKDeviceShower.pRunning));
        Assert.Equal(98.6, shower.Prop<double>(CPLLCSDKDeviceShower.pTemperature));
        Assert.Equal("Cool", shower.Prop<string>(CPLLCSDKDeviceShower.pPreset));
        Assert.Equal("Shower On", shower.Prop<string>("CapDisplay"));
        Assert.Contains(CPLLCSDKDeviceShower.ceStarted, shower.RaisedEvents);

        // Once the licence is withdrawn, Run returns false and the recorded command count stays at
        // 3.
        shower.onLicenseStateChanged(false);
        Assert.False(shower.Run(CPLLCSDKDeviceShower.aOff));
        Assert.Equal(3, device.Commands.Count);
    }

    [Fact]
    public void TheNativeWaterSensorShowsWetAndDryAndItsTemperature()
    {
        using var platform = new TestPlatform();
        // the installer chose native sensors
        platform.Configure(Apply.Apply, null, (CPLLCIO.cNativeSensors, true));
        Assert.True(platform.useNativeSensors);
        var device = WaterSensor("l1");
        var sensor = new CPLLCSDKPairedSensor(platform, device, false, SOLNOTECSensorKind.water);
        platform.Report(sensor, device);
        Assert.True(sensor.isNative);
        Assert.Equal(DeviceUxCategory.Sensor, platform.LastManagedDevices()["l1"].UxCategory);
        Assert.Null(platform.Children.Single().Configure());

        device.isOn = true;
        device.temperature = 21.54;
        sensor.Update();
        // unlicensed: nothing shows
        Assert.False(sensor.Properties.ContainsKey(CPLLCSDKDeviceSensorCore.pTemperature));

        // Turning the licence on publishes the readings without another Update.
        sensor.onLicenseStateChanged(true);
        Assert.Equal("Wet", sensor.Prop<string>(CPLLCSDKDeviceSensorCore.pStatus));
        Assert.True(sensor.Prop<bool>(CPLLCSDKDeviceSensorCore.pState));
        // 21.54 is shown as 21.5.
        Assert.Equal(21.5, sensor.Prop<double>(CPLLCSDKDeviceSensorCore.pTemperature));
        device.isOn = false;
        sensor.Update();
        Assert.Equal("Dry", sensor.Prop<string>(CPLLCSDKDeviceSensorCore.pStatus));
    }

    [Fact]
    public void TheWaterSensorAsReadingsShowsWetAndDry()
    {
        using var platform = new TestPlatform();
        var device = WaterSensor("l2");
        // the driver's own text for the wet state, shown on an item it adds
        var sensor = new CPLLCSDKPairedSensor(platform, device, false, SOLNOTECSensorKind.water,
            display: new[] { KeyValuePair.Create("Wet", "Leak") }, addAttributes: s => s.io.addDisplay("paired.on.text", "Wet", "Wet text", ""));
        CPLLCSDKPairedSensor applied = null;
        // onApplied runs during Configure and receives the paired sensor.
        sensor.onApplied = s => applied = s;
        platform.Report(sensor, device);
        Assert.False(sensor.isNative);
        Assert.Null(platform.Children.Single().Configure());
        Assert.Same(sensor, applied);
        // Sent values come in batches, which are flattened here. The last value sent for the item
        // is "Leak", so the display pair replaced its default.
        Assert.Equal("Leak", sensor.ConfigurationController.SentValues.SelectMany(b => b).Last(v => v.Key == "paired.on.text").Value.ToString());

        sensor.onLicenseStateChanged(true);
        device.isOn = true;
        sensor.Update();
        Assert.True(sensor.Prop<bool>(CPLLCSDKDeviceSensorCore.pState));
        // Readings0 still shows "Wet" and "Dry".
        Assert.Equal("Wet", sensor.Prop<string>("Readings0"));
        device.isOn = false;
        sensor.Update();
        Assert.Equal("Dry", sensor.Prop<string>("Readings0"));
    }

    [Fact]
    public void TheBinarySensorsShowTheirKindsState()
    {
        using var panel = new SOLNOTECSpan();
        using var platform = new TestPlatform();
        // as the panel's platform wraps them: the door as a contact, the main relay as occupancy in percent
        var door = new SpanBinarySensor(panel, "b1", "Door", SOLNOTECSpan.cKindDoor);
        var relay = new SpanBinarySensor(panel, "b2", "Main", SOLNOTECSpan.cKindRelay);
        var doorSensor = new CPLLCSDKPairedBinarySensor(platform, door, false);
        // Occupancy with percent1 units gives a level of 100 when the relay is on. The door pair
        // has no level property.
        var relaySensor = new CPLLCSDKPairedBinarySensor(platform, relay, false, SOLNOTECSensorKind.occupancy, SensorUnits.percent1);
        // The first report does not end its batch, and the second report follows it.
        platform.Report(doorSensor, door, endBatch: false);
        platform.Report(relaySensor, relay);
        foreach (var child in platform.Children) Assert.Null(child.Configure());
        doorSensor.onLicenseStateChanged(true);
        relaySensor.onLicenseStateChanged(true);

        door.ApplyReading(true, true);
        relay.ApplyReading(true, true);
        doorSensor.Update();
        relaySensor.Update();
        Assert.Equal("Open", doorSensor.Prop<string>(CPLLCSDKDeviceSensorCore.pStatus));
        Assert.Equal("Occupied", relaySensor.Prop<string>(CPLLCSDKDeviceSensorCore.pStatus));
        Assert.Equal(100L, relaySensor.Prop<long>(CPLLCSDKDeviceSensor.pLevel));
        Assert.False(doorSensor.Properties.ContainsKey(CPLLCSDKDeviceSensor.pLevel));

        // After this reading the door shows "Unavailable" and its licensed flag reads false, even
        // though its licence was turned on earlier.
        door.ApplyReading(false, false);
        doorSensor.Update();
        Assert.Equal("Unavailable", doorSensor.Prop<string>(CPLLCSDKDeviceSensorCore.pStatus));
        Assert.False(doorSensor.Prop<bool>(CPLLCSDKDeviceSensorCore.pLicensed));
    }

    [Fact]
    public void TheSecurityDeviceIsServedByItsPageOrItsModel()
    {
        using var platform = new TestPlatform();
        var armed = new TestRelay("a1");
        Func<ICPLLCOwner, ICPLLCDeviceModel> model = o => new CPLLCSDKDeviceSensor(o, armed, SOLNOTECSensorKind.contactClosure);
        Func<ICPLLCOwner, ICPLLCDevicePage> page = o =>
        {
            // The page factory turns on actions and the open and close commands, and labels closed
            // as "Armed" and open as "Disarmed".
            o.Settings.hasActions = o.Settings.hasClose = o.Settings.hasOpen = true;
            o.Settings.textClose = "Armed";
            o.Settings.textOpen = "Disarmed";
            return new CPLLCSDKDeviceRelay(o, armed);
        };
        var onPage = new CPLLCSDKPairedSecurity(platform, armed, model, page);
        platform.Report(onPage, armed);
        Assert.False(onPage.isNative);
        Assert.Equal(DeviceUxCategory.SecuritySystem, platform.LastManagedDevices()["a1"].UxCategory);
        Assert.Null(platform.Children.Single().Configure());

        // Toggle fails before the licence is on. After it, toggling to true sends "close" to the
        // relay.
        Assert.False(onPage.Run("Toggle", "state", true));
        onPage.onLicenseStateChanged(true);
        Assert.True(onPage.Run("Toggle", "state", true));
        Assert.Equal(new[] { "close" }, armed.Commands);
        armed.isOn = true;
        onPage.Update();
        Assert.Equal("Armed", onPage.Prop<string>("CapDisplay"));

        // the native model, as when the installer chose native security
        var other = new TestRelay("a2");
        // The two trailing flags select the native model, which adds no "UIUserInterface"
        // property. Its state shows only after the licence is turned on.
        var native = new CPLLCSDKPairedSecurity(platform, other, o => new CPLLCSDKDeviceSensor(o, other, SOLNOTECSensorKind.contactClosure), page, false, true);
        platform.Report(native, other);
        Assert.True(native.isNative);
        Assert.Null(platform.Children.Last().Configure());
        Assert.DoesNotContain("UIUserInterface", native.Properties.Keys);
        other.isOn = true;
        native.Update();
        Assert.False(native.Properties.ContainsKey(CPLLCSDKDeviceSensorCore.pState));
        native.onLicenseStateChanged(true);
        Assert.True(native.Prop<bool>(CPLLCSDKDeviceSensorCore.pState));

        // native chosen, but the factory makes no model for this device: its page serves it
        var third = new TestRelay("a3");
        // A model factory that returns null makes the pair fall back to its page, so isNative is
        // false.
        var fallback = new CPLLCSDKPairedSecurity(platform, third, o => null, page, false, true);
        platform.Report(fallback, third);
        Assert.False(fallback.isNative);
        Assert.Null(platform.Children.Last().Configure());
        fallback.onLicenseStateChanged(true);
        // The page lambda captures the first relay, so this toggle adds a second "close" to that
        // relay's commands.
        Assert.True(fallback.Run("Toggle", "state", true));
        // (the page factory here builds its relay on the first device)
        Assert.Equal(new[] { "close", "close" }, armed.Commands);
    }
}
