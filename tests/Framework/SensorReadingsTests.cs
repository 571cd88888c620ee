/*
 * Tests how a sensor entity turns a sensor device's readings into properties, numbered "Readings"
 * lines, a status text and events. Build wires a counting Sensor subclass to a FrameworkDriver
 * through a settings callback and an entity factory, then links the entity. Each test changes the
 * sensor's fields, calls entity.update() or driver.Configure, and reads the results back through
 * driver.Prop and driver.RaisedEvents. The thresholds, the battery lines and the reset-energy
 * button are each driven this way and checked against the unit and availability rules.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using Xunit;

public class SensorReadingsTests
{
    /// <summary>
    /// Counts calls to setResetEnergy, so a test can tell whether a reset went to the sensor itself
    /// or to its power meter's onResetEnergy callback.
    /// </summary>
    class Sensor : SOLNOTECSensorDevice
    {
        public int Resets;
        public override void setResetEnergy() { Resets++; }
    }

    /// <summary>
    /// The entity is assigned inside the factory lambda, so entity.Link() depends on the
    /// FrameworkDriver constructor having called that factory; otherwise entity would still be null
    /// there. kind defaults to none, and more runs after the fixed settings, so it can add to or
    /// override them.
    /// </summary>
    static (FrameworkDriver driver, CPLLCSDKDeviceSensorReadings entity) Build(Sensor sensor, SOLNOTECSensorKind kind = SOLNOTECSensorKind.none, Action<CPLLCSDKDeviceSettings> more = null)
    {
        sensor.ID = "s1";
        sensor.Name = "Hall";
        sensor.isAvailable = true;
        CPLLCSDKDeviceSensorReadings entity = null;
        var driver = new FrameworkDriver(sensor, s =>
        {
            // The cover type and the open and close texts build the "Door Open" and "Door Closed"
            // readings line and the state event's display name that the tests check.
            s.coverType = "Door";
            s.uiTitle = "Hall";
            s.textClose = "Closed";
            s.textOpen = "Open";
            // Events are switched on here, so the state and threshold rules raise events that
            // driver.RaisedEvents records.
            s.hasEvents = true;
            more?.Invoke(s);
        }, owner => entity = new CPLLCSDKDeviceSensorReadings(owner, sensor, kind));
        entity.Link();
        return (driver, entity);
    }

    [Fact]
    public void ReadingsShowAsPropertiesAndStatusLines()
    {
        // 68 with isCelsius false is 68 °F. Pressure is given in kPa, so the test can check its
        // conversion to mbar and to inHg.
        var sensor = new Sensor { hasTemperature = true, temperature = 68, isCelsius = false, hasHumidity = true, humidity = 45, hasPressure = true, pressure = 101.3, pressureUnits = "kPa", lastSeen = DateTime.Now };
        var (driver, entity) = Build(sensor, SOLNOTECSensorKind.contactClosure);
        Assert.Contains(CPLLCSDKDeviceCore.stUnitsTemperature, driver.io.Args.Definition.Items.Select(i => i.Id));
        // Configure returning null is what these tests treat as the setting being accepted.
        Assert.Null(driver.Configure((CPLLCSDKDeviceCore.stUnitsTemperature, CPLLCSDKDeviceCore.pUnitTemperatureCelsius)));

        // Converted to Celsius: (68 − 32) × 5 / 9 = 20.0.
        Assert.Equal(20.0, driver.Prop<double>(CPLLCSDKDeviceSensorCore.pTemperature));
        Assert.Equal(45L, driver.Prop<long>(CPLLCSDKDeviceSensorCore.pHumidity));
        // isOn is still false, so the state line uses textOpen. Readings0 to Readings4 hold, in
        // order, the state, temperature, humidity, pressure and online lines.
        Assert.Equal("Door Open", driver.Prop<string>("Readings0"));
        // The expected texts must match exactly, including the HTML degree entity and the two
        // spaces before each unit.
        Assert.Equal("Temperature: 20.0 &deg;C", driver.Prop<string>("Readings1"));
        Assert.Equal("Humidity: 45  %", driver.Prop<string>("Readings2"));
        // 101.3 kPa × 10 = 1013 mbar.
        Assert.Equal("Pressure: 1013  mbar", driver.Prop<string>("Readings3"));
        // lastSeen was set to now, so the line starts with "seen today" and its time-dependent
        // rest is not compared.
        Assert.StartsWith("Online, seen today, ", driver.Prop<string>("Readings4"));
        // The status joins the state text, temperature and humidity with CRLF. Pressure is not
        // part of it.
        Assert.Equal("Open\r\n20.0 &deg;C\r\n45 %", driver.Prop<string>(CPLLCSDKDeviceSensorCore.pStatus));

        // the state follows the sensor, and so does the state event
        sensor.isOn = true;
        // Sensor field changes show only after update() is called.
        entity.update();
        Assert.True(driver.Prop<bool>(CPLLCSDKDeviceSensorCore.pState));
        Assert.Equal("Door Closed", driver.Prop<string>("Readings0"));
        Assert.Equal(CPLLCSDKDeviceSensorReadings.ceStateOn, driver.RaisedEvents.Last());

        // the Fahrenheit scale: inches of mercury
        driver.Configure((CPLLCSDKDeviceCore.stUnitsTemperature, CPLLCSDKDeviceCore.pUnitTemperatureFahrenheit));
        // On the Fahrenheit scale the device's 68 is shown as it is.
        Assert.Equal(68.0, driver.Prop<double>(CPLLCSDKDeviceSensorCore.pTemperature));
        // 101.3 kPa ÷ 3.38639 ≈ 29.91 inHg.
        Assert.Equal("Pressure: 29.91  inHg", driver.Prop<string>("Readings3"));

        sensor.isAvailable = false;
        // Once the sensor is unavailable, the status is replaced and the readings lines are
        // emptied.
        entity.update();
        Assert.Equal("Sensor Not Available", driver.Prop<string>(CPLLCSDKDeviceSensorCore.pStatus));
        Assert.Equal(string.Empty, driver.Prop<string>("Readings0"));
    }

    [Fact]
    public void AThresholdTurnsItsEventOnAndOff()
    {
        // The reading of 20 starts below the threshold of 25 configured next.
        var sensor = new Sensor { airQuality = new SOLNOTECAirQuality { hasPm2p5 = true, pm2p5 = 20 } };
        var (driver, entity) = Build(sensor);
        // The surrounding spaces in " 25 " are still accepted as the number 25.
        driver.Configure((CPLLCSDKDeviceSensorCore.stPm2p5Index, " 25 "));
        var on = CPLLCSDKDeviceSensorReadings.ioPm25High;
        var off = CPLLCSDKDeviceSensorReadings.cePm25Above;
        // Configuring the threshold raises the off event at once, because 20 is not above 25.
        Assert.Equal(off, driver.RaisedEvents.Last());

        sensor.airQuality.pm2p5 = 26;
        entity.update();
        Assert.Equal(on, driver.RaisedEvents.Last());
        int told = driver.RaisedEvents.Count;
        // A second update with an unchanged reading raises nothing, so events fire only when the
        // rule's state changes.
        entity.update();
        Assert.Equal(told, driver.RaisedEvents.Count);

        // 25 is not above 25, so the comparison is strict and an equal reading turns the rule off.
        sensor.airQuality.pm2p5 = 25;
        entity.update();
        Assert.Equal(off, driver.RaisedEvents.Last());

        // a threshold that is no number sets no rule
        driver.Configure((CPLLCSDKDeviceSensorCore.stPm2p5Index, "25,5"));
        // With the rule gone, a reading of 40 raises nothing.
        told = driver.RaisedEvents.Count;
        sensor.airQuality.pm2p5 = 40;
        entity.update();
        Assert.Equal(told, driver.RaisedEvents.Count);
    }

    [Fact]
    public void EachThresholdRuleRaisesEventsOfItsOwn()
    {
        // 25 °C, 40 %, 100 W and 900 ppm are set against thresholds of 20, 50, 50 and 1000.
        var sensor = new Sensor { hasTemperature = true, isCelsius = true, temperature = 25, hasHumidity = true, humidity = 40,
            powerMeter = new SOLNOTECPowerMeter { hasPower = true, power = 100 }, airQuality = new SOLNOTECAirQuality { hasCarbonDioxide = true, carbonDioxide = 900 } };
        var (driver, entity) = Build(sensor, SOLNOTECSensorKind.contactClosure);
        // The power threshold's key is given as a literal string, while the other keys come from
        // constants.
        driver.Configure((CPLLCSDKDeviceCore.stUnitsTemperature, CPLLCSDKDeviceCore.pUnitTemperatureCelsius), (CPLLCSDKDeviceSensorReadings.stTemperature, "20"),
            (CPLLCSDKDeviceSensorReadings.stHumidity, "50"), ("stSensorPower", "50"), (CPLLCSDKDeviceSensorCore.stCo2Index, "1000"));
        // the state event keeps its own labels
        Assert.Equal("Door Open", driver.Events[CPLLCSDKDeviceSensorReadings.ceStateOff].DisplayName);
        // 25 °C above 20, 40 % below 50, 100 W above 50, 900 ppm not above 1000
        Assert.Subset(driver.RaisedEvents.ToHashSet(), new HashSet<string> { CPLLCSDKDeviceSensorReadings.ceStateOff,
            CPLLCSDKDeviceSensorReadings.ioTemperatureHigh, CPLLCSDKDeviceSensorReadings.ceTemperatureBelow, CPLLCSDKDeviceSensorReadings.ceHumidityAbove,
            CPLLCSDKDeviceSensorReadings.ioHumidityLow, CPLLCSDKDeviceSensorReadings.ioPowerRunning, CPLLCSDKDeviceSensorReadings.ceCo2Above });

        // 1200 ppm goes above the 1000 threshold, which turns the CO2 rule on.
        sensor.airQuality.carbonDioxide = 1200;
        entity.update();
        Assert.Equal(CPLLCSDKDeviceSensorReadings.ioCo2High, driver.RaisedEvents.Last());
        // below 20: the above rule turns off and the below rule on
        sensor.temperature = 15;
        entity.update();
        // The above rule's off event is raised before the below rule's on event.
        Assert.Equal(new[] { CPLLCSDKDeviceSensorReadings.ceTemperatureAbove, CPLLCSDKDeviceSensorReadings.ioTemperatureLow }, driver.RaisedEvents.TakeLast(2));
    }

    [Fact]
    public void BatteryPercentageAndLowBattery()
    {
        var sensor = new Sensor { hasBatteryLevel = true };
        var (driver, entity) = Build(sensor);
        // Configure with no settings still sets up the battery properties read below.
        driver.Configure();
        // The property names come from the string table by number. The test compares them only
        // against the same lookups.
        var percent = StringTable.Get(1434040502);
        var low = StringTable.Get(1434040541);

        // A level of 10 sets the low-battery flag. A level of 80 clears it again, and each change
        // raises a different event.
        sensor.batteryLevel = 10;
        entity.update();
        Assert.Equal(10L, driver.Prop<long>(percent));
        Assert.True(driver.Prop<bool>(low));
        Assert.Equal(StringTable.Get(1434040385), driver.RaisedEvents.Last());
        // the battery line's texts are hidden strings (BatterySyncHandler.cs:58)
        Assert.Contains(driver.Properties.Keys.Where(k => k.StartsWith("Readings")), k => driver.Prop<string>(k).StartsWith(StringTable.Get(1434040672)));

        sensor.batteryLevel = 80;
        entity.update();
        Assert.Equal(80L, driver.Prop<long>(percent));
        Assert.False(driver.Prop<bool>(low));
        Assert.Equal(StringTable.Get(1434040414), driver.RaisedEvents.Last());
    }

    [Fact]
    public void ResetEnergyReachesTheMeterOnlyWhileAvailable()
    {
        int meterResets = 0;
        var sensor = new Sensor { powerMeter = new SOLNOTECPowerMeter { hasPower = true, canResetEnergy = true, power = 1500 } };
        var (driver, entity) = Build(sensor);
        driver.Configure();
        // Which Readings line holds the power is not fixed, so every Readings property is
        // searched.
        Assert.Contains("Watts: 1500  W", driver.Properties.Keys.Where(k => k.StartsWith("Readings")).Select(k => driver.Prop<string>(k)));

        // With no onResetEnergy callback on the meter, the reset goes to the sensor's own
        // setResetEnergy.
        Assert.True(driver.Run("ButtonResetEnergy"));
        Assert.Equal(1, sensor.Resets);
        // Once the meter has a callback, the reset goes to it alone, and the sensor's count stays
        // at 1.
        sensor.powerMeter.onResetEnergy = () => meterResets++;
        driver.Run("ButtonResetEnergy");
        Assert.Equal(1, meterResets);
        Assert.Equal(1, sensor.Resets);

        sensor.isAvailable = false;
        // While the sensor is unavailable, the button is disabled and running it does not reach
        // the meter.
        entity.update();
        Assert.False(driver.Prop<bool>("ButtonResetEnergyEnabled"));
        driver.Run("ButtonResetEnergy");
        Assert.Equal(1, meterResets);
    }
}
