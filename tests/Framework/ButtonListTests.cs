/*
 * Drives the button-list entity and its interlock subclass through the test driver, as the host
 * would. Buttons records each pressed index under a lock and signals Got, so a test can wait for
 * presses that arrive on another thread. Build configures the driver's settings, creates the
 * entity inside the driver's factory, routes onButtonPressed to the device with that button's
 * values, and calls Link once the driver exists. Configuration rows have the form "label|icon".
 * Actions and events are named after the entity's prefix.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using Xunit;

public class ButtonListTests
{
    class Buttons : SOLNOTECListButtonsDevice
    {
        public readonly List<int> Pressed = new List<int>();
        public readonly ManualResetEventSlim Got = new ManualResetEventSlim();
        /// <summary>
        /// The lock and the event matter when a restored selection presses the device off the
        /// test's thread.
        /// </summary>
        public override void setPress(int index, string[] values) { lock (Pressed) Pressed.Add(index); Got.Set(); }
    }

    static (FrameworkDriver driver, T entity, Buttons device) Build<T>(Func<ICPLLCOwner, Buttons, T> make, Action<CPLLCSDKDeviceSettings> more = null) where T : CPLLCSDKDeviceButtonList
    {
        var device = new Buttons { ID = "b1", Name = "Scenes", isAvailable = true };
        T entity = null;
        // The factory runs inside the FrameworkDriver constructor, so entity is set by the time
        // Link is called.
        var driver = new FrameworkDriver(device, s =>
        {
            s.hasEvents = true;
            s.hasClick = true;
            s.iconClose = "star";
            s.uiTitle = "Scenes";
            more?.Invoke(s);
        }, owner =>
        {
            entity = make(owner, device);
            // the driver hands each press to its device
            entity.onButtonPressed = i => device.setPress(i, entity.getValues(i));
            return entity;
        });
        entity.Link();
        return (driver, entity, device);
    }

    [Fact]
    public void APressReachesTheDeviceAndTheSelectionShows()
    {
        var (driver, list, device) = Build((o, d) => new CPLLCSDKDeviceButtonList(o, d, "scene", 3));
        // Configure returns null when no item had an error. The empty third row counts as no
        // button, which leaves two values.
        Assert.Null(driver.Configure(("scene1", "Movie|film"), ("scene2", "Dinner|plate"), ("scene3", ""), (CPLLCSDKDeviceButtonList.SAVE_UI_LABEL, "Evening"), (CPLLCIO.cClick, true)));

        // no selection yet: the saved icon and label
        Assert.Equal("star", driver.Prop<string>(CPLLCSDKDeviceButtonList.PROPERTY_UI_ICON));
        Assert.Equal("Evening", driver.Prop<string>(CPLLCSDKDeviceButtonList.PROPERTY_UI_LABEL));
        // Two values because the empty "scene3" row adds no button.
        Assert.Equal(2, list.Values.Count);
        Assert.Equal(new[] { "Dinner", "plate" }, list.getValues(1));
        Assert.Empty(list.getValues(2));

        // The action index is zero-based, while the raised event "sceneButton2" numbers the button
        // from one.
        Assert.True(driver.Run("scenePress", "index", 1L));
        Assert.Equal(new[] { 1 }, device.Pressed);
        Assert.Equal("sceneButton2", driver.RaisedEvents.Last());

        // the device's current button is the selection, with its icon and label
        device.hasCurrent = true;
        // Selecting index 0 shows the first row's label and icon. The panel keeps the saved label
        // "Evening".
        device.current = 0;
        list.update();
        Assert.Equal("film", driver.Prop<string>(CPLLCSDKDeviceButtonList.PROPERTY_UI_ICON));
        Assert.Equal("Movie", driver.Prop<string>(CPLLCSDKDeviceButtonList.PROPERTY_UI_LABEL));
        Assert.Equal("Movie", driver.Prop<string>(CPLLCSDKDeviceButtonList.PROPERTY_UI_TITLE));
        Assert.Equal("Evening", driver.Prop<string>(CPLLCSDKDeviceButtonList.PROPERTY_UI_PANEL));

        // a click moves to the next button
        driver.Run(CPLLCSDKDeviceButtonList.ASSIGN_CLOSE);
        // The current button was 0, so the click pressed index 1 again.
        Assert.Equal(new[] { 1, 1 }, device.Pressed);

        // A prefix that is only a space is rejected.
        Assert.Throws<ArgumentException>(() => new CPLLCSDKDeviceButtonList(driver, device, " "));
        // a part that fails to build fails the construction; no half-built list comes back
        Assert.Throws<InvalidOperationException>(() => new NoList(driver, device));
    }

    /// <summary>
    /// newList throws, so the base constructor fails while building its parts.
    /// </summary>
    class NoList : CPLLCSDKDeviceButtonList
    {
        public NoList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device) : base(owner, device, "scene") { }
        protected override SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number) => throw new InvalidOperationException("no list");
    }

    [Fact]
    public void TheInterlockSelectsOneAndRestoresItsSavedState()
    {
        (string, object)[] rows = { ("mode1", "Heat|fire"), ("mode2", "Cool|snow") };
        // useSaveState makes the interlock send its selection to the controller.
        var (driver, list, device) = Build((o, d) => new CPLLCSDKDeviceListInterlock(o, d, "mode", 3), s => s.useSaveState = true);
        driver.Configure(rows);

        driver.Run("modePress", "index", 1L);
        Assert.Equal(new[] { 1 }, device.Pressed);
        Assert.Equal("Cool", list.Current);
        Assert.Equal("snow", driver.Prop<string>(CPLLCSDKDeviceButtonList.PROPERTY_UI_ICON));
        // The selection is sent as "mode.current" holding the zero-based index.
        var saved = driver.ConfigurationController.SentValues.SelectMany(b => b).Last(v => v.Key == "mode.current");
        Assert.Equal("1", saved.Value.ToString());

        // setMode matches the label "Heat" from "heat" and selects it without pressing the device,
        // so the press list stays at one entry.
        list.setMode("heat");
        Assert.Equal("Heat", list.Current);
        Assert.Equal("Heat", driver.Prop<string>(CPLLCSDKDeviceButtonList.PROPERTY_UI_LABEL));
        Assert.Single(device.Pressed);

        // a new start with the saved value presses the saved button again
        var (again, restored, device2) = Build((o, d) => new CPLLCSDKDeviceListInterlock(o, d, "mode", 3), s => s.useSaveState = true);
        // The appended saved value gives a second driver index 1 at its start.
        again.Configure(rows.Append(("mode.current", (object)1L)).ToArray());
        // The restored press reaches the device asynchronously, so the test waits on Got for up to
        // eight seconds.
        Assert.True(device2.Got.Wait(TimeSpan.FromSeconds(8)));
        Assert.Equal(new[] { 1 }, device2.Pressed);
        Assert.Equal("Cool", restored.Current);
        restored.Dispose();
        list.Dispose();
    }
}
