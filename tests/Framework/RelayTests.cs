/*
 * Tests the relay entity through the test driver: toggling, PIN locking, enable and disable,
 * custom device events, read-only display with battery, licensing and polling. Relay records each
 * command it receives and counts polls with Interlocked, because polling runs on a timer thread.
 * Build lets a test set device fields before the driver exists, so the entity is built with them.
 * It then sets a "Gate" cover with Closed and Open texts, creates the entity in the driver's
 * factory and links it. Captions, events and saved values are read from the driver's properties,
 * its raised events and the controller's sent values.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using Xunit;

public class RelayTests
{
    class Relay : SOLNOTECRelayDevice
    {
        public readonly List<string> Commands = new List<string>();
        public override void setClose() { Commands.Add("close"); }
        public override void setOpen() { Commands.Add("open"); }
        public int Polls;
        /// <summary>
        /// Polls is read with Volatile.Read from the test thread while the timer increments it.
        /// </summary>
        public override void pollingUpdate() { Interlocked.Increment(ref Polls); }
    }

    static (FrameworkDriver driver, CPLLCSDKDeviceRelay entity, Relay relay) Build(Action<CPLLCSDKDeviceSettings> more = null, Action<Relay> device = null)
    {
        var relay = new Relay { ID = "r1", Name = "Gate", isAvailable = true };
        // This runs before the driver exists, so the device's initial state is there when the
        // entity is built.
        device?.Invoke(relay);
        CPLLCSDKDeviceRelay entity = null;
        var driver = new FrameworkDriver(relay, s =>
        {
            s.isDevice = true;
            s.hasActions = true;
            s.hasEvents = true;
            s.coverType = "Gate";
            s.textClose = "Closed";
            s.textOpen = "Open";
            s.hasClose = s.hasOpen = true;
            more?.Invoke(s);
        }, owner => entity = new CPLLCSDKDeviceRelay(owner, relay));
        // entity is assigned by the factory during the driver's constructor.
        entity.Link();
        return (driver, entity, relay);
    }

    [Fact]
    public void TheToggleClosesAndOpensTheRelay()
    {
        var (driver, entity, relay) = Build();
        // An apply with no errors is what makes the driver set up actions, events and
        // initialisation.
        Assert.Null(driver.Configure());

        // state true closes the relay and shows "Closed". Without a state, the next run flips it
        // back to open.
        Assert.True(driver.Run("Toggle", "state", true));
        Assert.Equal(new[] { "close" }, relay.Commands);
        Assert.Equal("Closed", driver.Prop<string>("CapDisplay"));
        Assert.Equal("Gate", driver.Prop<string>("CoverType"));
        Assert.True(driver.Run("Toggle"));
        Assert.Equal(new[] { "close", "open" }, relay.Commands);
        Assert.Equal("Open", driver.Prop<string>("CapSplitDisplay"));

        // the device's own state shows without commanding it, and its change is told as an event
        relay.isOn = true;
        // update reads isOn: the caption follows and "ToggleOn" is raised, while the command count
        // stays at two.
        entity.update();
        Assert.Equal("Closed", driver.Prop<string>("CapDisplay"));
        Assert.Equal(2, relay.Commands.Count);
        Assert.Contains("ToggleOn", driver.RaisedEvents);
        Assert.Contains("toggle", driver.Prop<string>("UIUserInterface"));

        // an unavailable relay is not commanded
        relay.isAvailable = false;
        // An unavailable relay gets no command for the toggle.
        driver.Run("Toggle", "state", false);
        Assert.Equal(2, relay.Commands.Count);
    }

    [Fact]
    public void ThePinLockHoldsTheToggleUntilTheCodeIsEntered()
    {
        // promptPin adds the PIN item. Configuring a code sets hasPin and shows the lock.
        var (driver, entity, relay) = Build(s => s.promptPin = true);
        Assert.Contains(CPLLCIO.cPin_Code, driver.io.Args.Definition.Items.Select(i => i.Id));
        driver.Configure((CPLLCIO.cPin_Code, "1234"));
        Assert.True(driver.Settings.hasPin);
        Assert.True(driver.Prop<bool>("PinLocked"));

        driver.Run("Toggle", "state", true);
        Assert.Empty(relay.Commands);

        // A wrong code keeps the lock, and the right code clears hasPin and PinLocked.
        driver.Run("PinCode", "code", "0000");
        Assert.True(driver.Settings.hasPin);
        driver.Run("PinCode", "code", "1234");
        Assert.False(driver.Settings.hasPin);
        Assert.False(driver.Prop<bool>("PinLocked"));
        // After unlocking, the caption shows the relay still open.
        Assert.Equal("Open", driver.Prop<string>("CapSplitDisplay"));
        driver.Run("Toggle", "state", true);
        Assert.Equal(new[] { "close" }, relay.Commands);
    }

    [Fact]
    public void TheSwitchDisablesTheEntity()
    {
        var (driver, entity, relay) = Build(s => { s.hasEnableDisable = true; s.deviceEvents = new List<string> { "Gate #2" }; });
        driver.Configure();
        var page = driver.Prop<string>("UIUserInterface");

        // Disabling publishes the page and all three captions in a single batch.
        Assert.True(driver.Run("EnableDisableSet", "enabled", false));
        // the page and its captions change in one batch
        Assert.Subset(driver.PublishedProperties.Last().Select(p => p.Key).ToHashSet(), new HashSet<string> { "UIUserInterface", "CapType", "CapDisplay", "CapSplitDisplay" });
        Assert.Equal("Disabled", driver.Prop<string>("CapType"));
        Assert.Equal("Device Disabled", driver.Prop<string>("CapDisplay"));
        Assert.DoesNotContain("toggle", driver.Prop<string>("UIUserInterface"));
        // Device events are refused while the entity is disabled.
        Assert.False(entity.deviceEvent("Gate #2"));
        Assert.Contains("EnableDisableDisabled", driver.RaisedEvents);
        // the host's action no longer reaches the relay
        driver.Run("Toggle", "state", true);
        Assert.Empty(relay.Commands);
        // the switch is kept as a saved value
        Assert.Contains(driver.ConfigurationController.SentValues.SelectMany(b => b), v => v.Key == "EnableDisable.enabled" && v.Value.ToString() == "False");

        // Without a parameter the switch turns back on, clears CapType and restores the page
        // captured before disabling.
        driver.Run("EnableDisableSet");
        Assert.Equal(string.Empty, driver.Prop<string>("CapType"));
        Assert.Equal(page, driver.Prop<string>("UIUserInterface"));
        Assert.True(entity.deviceEvent("Gate #2"));
        driver.Run("Toggle", "state", true);
        Assert.Equal(new[] { "close" }, relay.Commands);
    }

    [Fact]
    public void DeviceEventsAreRegisteredAndTriggered()
    {
        // Traced: "Gate #2" becomes "EventGate2", "!!" leaves no name and registers nothing, and
        // "Door Open" and "Door-Open" both map to "EventDoorOpen", which keeps the display name
        // "Door Open".
        var (driver, entity, _) = Build(s => s.deviceEvents = new List<string> { "Gate #2", "!!", "Door Open", "Door-Open" });
        driver.Configure();
        Assert.Contains("EventGate2", driver.Events.Keys);
        Assert.Contains("EventDoorOpen", driver.Events.Keys);
        Assert.DoesNotContain("Event", driver.Events.Keys);
        Assert.Equal("Door Open", driver.Events["EventDoorOpen"].DisplayName);

        Assert.True(entity.deviceEvent("Gate #2"));
        Assert.Equal("EventGate2", driver.RaisedEvents.Last());
        // A name that was never registered is not triggered.
        Assert.False(entity.deviceEvent("Garage"));

        // without events the custom events go away
        driver.Settings.hasEvents = false;
        // Rerunning establishEvents after clearing hasEvents removes the custom events.
        entity.establishEvents();
        Assert.DoesNotContain("EventGate2", driver.Events.Keys);
        Assert.False(entity.deviceEvent("Gate #2"));
    }

    [Fact]
    public void ReadOnlyModeShowsStatusAndBatteryLines()
    {
        // Without actions there is no Toggle. The battery and the closed state are set on the
        // device before the driver is built.
        var (driver, entity, relay) = Build(s => { s.hasActions = false; s.eatClick = true; }, r => { r.hasBatteryLevel = true; r.isOn = true; });
        driver.Configure();
        Assert.DoesNotContain("Toggle", driver.Actions.Keys);

        relay.batteryLevel = 10;
        entity.update();
        // The status line joins the cover type and the state text. The battery line follows it.
        Assert.Equal("Gate Closed", driver.Prop<string>("DeviceClick0"));
        // the battery line's texts are hidden strings (BatterySyncHandler.cs:58): it is there, after the state
        Assert.StartsWith(StringTable.Get(1434040672), driver.Prop<string>("DeviceClick1"));
        Assert.Equal(10L, driver.Prop<long>(StringTable.Get(1434040502)));
        Assert.True(driver.Prop<bool>(StringTable.Get(1434040541)));
        Assert.Contains(StringTable.Get(1434040385), driver.RaisedEvents);

        relay.batteryLevel = 120;
        entity.update();
        // A level of 120 is shown as 100, and the boolean battery property turns false.
        Assert.Equal(100L, driver.Prop<long>(StringTable.Get(1434040502)));
        Assert.False(driver.Prop<bool>(StringTable.Get(1434040541)));
        Assert.Contains(StringTable.Get(1434040414), driver.RaisedEvents);

        relay.isAvailable = false;
        entity.update();
        // Once unavailable, the status line says so, the battery line is emptied and
        // EntityIsLicensed reads false.
        Assert.Equal("Entity: Unavailable", driver.Prop<string>("DeviceClick0"));
        Assert.Equal(string.Empty, driver.Prop<string>("DeviceClick1"));
        Assert.False(driver.Prop<bool>("EntityIsLicensed"));
    }

    [Fact]
    public void NothingRunsWhileUnlicensed()
    {
        var (driver, entity, relay) = Build(s => s.deviceEvents = new List<string> { "Gate #2" });
        driver.Configure();
        driver.isLicensed = false;
        // Both the driver and the entity are told the licence is off.
        entity.licenseStateChanged(false);
        Assert.False(driver.Prop<bool>("EntityIsLicensed"));

        Assert.False(driver.Run("Toggle", "state", true));
        Assert.Empty(relay.Commands);
        Assert.False(entity.deviceEvent("Gate #2"));
        relay.isOn = true;
        entity.update();
        // update does not refresh the caption while unlicensed, so it stays "Open" although the
        // relay reports on.
        Assert.Equal("Open", driver.Prop<string>("CapDisplay"));

        driver.isLicensed = true;
        entity.licenseStateChanged(true);
        // After licensing returns, the next update shows "Closed".
        entity.update();
        Assert.True(driver.Prop<bool>("EntityIsLicensed"));
        Assert.Equal("Closed", driver.Prop<string>("CapDisplay"));
    }

    [Fact]
    public void PollingRunsFromInitialisationUntilDisposed()
    {
        // The device allows 1 to 60 seconds and asks for 1.
        var (driver, entity, relay) = Build(s => s.promptPolling = true, r => { r.hasPolling = true; r.pollingSeconds = 1; r.pollingMin = 1; r.pollingMax = 60; });
        driver.Configure((CPLLCIO.cPolling, true), (CPLLCIO.cPollingSeconds, 1));
        // The test polls every 50 ms for up to four seconds for the first poll.
        var until = DateTime.UtcNow.AddSeconds(4);
        while (Volatile.Read(ref relay.Polls) == 0 && DateTime.UtcNow < until) Thread.Sleep(50);
        Assert.True(relay.Polls > 0);

        entity.Dispose();
        int polls = Volatile.Read(ref relay.Polls);
        // 1.5 s is longer than the 1 s interval, so an unchanged count shows that Dispose stopped
        // polling.
        Thread.Sleep(1500);
        Assert.Equal(polls, Volatile.Read(ref relay.Polls));
    }
}
