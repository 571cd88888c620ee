/*
 * Tests CPLLCIO, the configuration declarer and store, as a driver uses it against the platform's
 * data-driven controller. Build creates the IO over an attribute dictionary, runs the
 * declarations, then creates a controller whose apply callback passes the values to io.Update, and
 * assigns it last. Panel declares a typical set of pages: IP, a named step with login, sensor,
 * light and hidden saved items, and serial. The tests cover the declared definition, how applied
 * values are converted, saved values sent back to the controller, live values, validation messages
 * and option readers.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK;
using Xunit;
using Apply = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

public class ConfigurationTests
{
    // CPLLCIO as the platform builds it, with a controller as a driver hands it over
    static (CPLLCIO io, Dictionary<string, ICPLLCAttribute> attrs, DelegateDataDrivenConfigurationController ctl) Build(Action<CPLLCIO> declare)
    {
        var attrs = new Dictionary<string, ICPLLCAttribute>();
        var args = DataDrivenConfigurationControllerArgs.FromResources(new DriverControllerCreationArgs(), new DriverImplementationResources(), "root");
        var io = new CPLLCIO(attrs, args);
        declare(io);
        // The callback returns null, which reports no item errors for the apply.
        var ctl = new DelegateDataDrivenConfigurationController(io.Args, (a, s, v) => { io.Update(v); return null; });
        io.ConfigurationController = ctl;
        return (io, attrs, ctl);
    }

    static void Panel(CPLLCIO io)
    {
        // establishIP opens the first page, so the passphrase declared next also lands on it.
        io.establishIP("", 80);
        io.addString("passphrase", "Passphrase", "Panel Link", "", false);
        io.addStep("Add Panel");
        io.addLM();
        // addLM is declared twice, yet its items appear once each in the step and the ids stay
        // distinct.
        io.addLM();
        io.addNativeSensors();
        io.addAsLights();
        io.addSaved<string>("tag", string.Empty);
        io.addSaved<string>("address", string.Empty);
        io.establishSerial();
    }

    /// <summary>
    /// Tuples become platform values, and a null value stays null.
    /// </summary>
    static Dictionary<string, DriverEntityValue?> Values(params (string id, object value)[] values) => values.ToDictionary(v => v.id, v => FrameworkDriver.Value(v.value));

    [Fact]
    public void DeclaresStepsAndItemsAsADriverDoes()
    {
        var (io, attrs, _) = Build(Panel);
        var def = io.Args.Definition;

        Assert.Equal("ip-configuration", def.FirstStep);
        Assert.Equal(new[] { "ip-configuration", "Add Panel", "com-configuration" }, def.Steps.Select(s => s.StepId));
        Assert.Equal("Add Panel", def.Steps[0].NextStep);
        Assert.Equal(new[] { "ipaddress", "ip-port", "passphrase" }, def.Steps[0].Items);
        // The two addLM calls contribute a single device key and access code.
        Assert.Equal(new[] { keys.SOLNOTEC_SOLNOTEC_DEVICE, secrets.ACCESS_CODE, CPLLCIO.cNativeSensors, CPLLCIO.cLights, "tag", "address" }, def.Steps[1].Items);
        Assert.Equal(def.Items.Count, def.Items.Select(i => i.Id).Distinct().Count());

        var port = def.Items.Single(i => i.Id == "ip-port");
        Assert.Equal(1, port.MinValue);
        Assert.Equal(65535, port.MaxValue);
        // The port default of 80 is stored as a long attribute.
        Assert.Equal(80L, ((SOLNOTECAttribute<long>)attrs["ip-port"]).Value);
        Assert.IsType<SOLNOTECAttribute<bool>>(attrs[CPLLCIO.cNativeSensors]);
        Assert.IsType<SOLNOTECAttribute<string>>(attrs["tag"]);

        // hidden saved items: no title, never required
        var tag = def.Items.Single(i => i.Id == "tag");
        Assert.Equal(string.Empty, tag.Title);
        Assert.False(tag.Required);

        // the serial page: only Device is required and kept; the rest offer fixed choices, read only
        var device = def.Items.Single(i => i.Id == CPLLCIO.cDevice);
        Assert.True(device.Required && device.Persistent && !device.ReadOnly);
        var baud = def.Items.Single(i => i.Id == CPLLCIO.cBaud);
        Assert.True(baud.ReadOnly && !baud.Required);
        // Baud offers 15 fixed choices with the port's integer type, while Device holds text.
        Assert.Equal(15, baud.AvailableValues.Length);
        Assert.Equal(port.ValueType, baud.ValueType);
        Assert.NotEqual(port.ValueType, device.ValueType);
        Assert.IsType<SOLNOTECAttribute<long>>(attrs[CPLLCIO.cBaud]);
    }

    [Fact]
    public void UpdateTakesInTheInstallersValues()
    {
        var (io, attrs, ctl) = Build(Panel);
        // The number is declared after the controller is assigned and is still taken in on apply.
        io.addNumber("seconds", "Seconds", "", 5);

        // "8080" is converted to a number, null gives an empty string, 2.5 is read back as 2, and
        // "unknown" is ignored because nothing declares it.
        ctl.ApplyValues(Apply.Apply, null, Values(("ipaddress", "10.0.0.5"), ("ip-port", "8080"), (CPLLCIO.cNativeSensors, true), ("tag", null), ("seconds", 2.5), ("unknown", "x")));

        // isRestored turns true with the first apply.
        Assert.True(io.isRestored);
        Assert.Equal("10.0.0.5", io.getString("ipaddress"));
        Assert.Equal(8080, io.getLong("ip-port"));
        Assert.True(io.getBool(CPLLCIO.cNativeSensors));
        Assert.Equal(string.Empty, io.getString("tag"));
        Assert.Equal(2, io.getLong("seconds"));
        Assert.True(io.wasReceived("ip-port"));
        Assert.False(io.wasReceived("unknown"));

        // Changed tells only what this update changed
        ctl.ApplyValues(Apply.Apply, null, Values(("ipaddress", "10.0.0.5"), ("ip-port", 8080.0)));
        Assert.False(attrs["ipaddress"].Changed);
        Assert.False(attrs["ip-port"].Changed);
        ctl.ApplyValues(Apply.Apply, null, Values(("ipaddress", "10.0.0.6")));
        Assert.True(attrs["ipaddress"].Changed);
        // An item missing from an update is not marked changed.
        Assert.False(attrs[CPLLCIO.cNativeSensors].Changed);

        // text that is no number leaves the number as it was
        ctl.ApplyValues(Apply.Apply, null, Values(("ip-port", "eighty")));
        Assert.Equal(8080, io.getLong("ip-port"));
    }

    [Fact]
    public void SavedValuesAreHeldAndReleasedThroughTheController()
    {
        var (io, _, ctl) = Build(Panel);

        // before the first update only the attribute changes
        io.storeSaved("tag", "tok0");
        // Nothing is sent before the first apply.
        Assert.Empty(ctl.SentValues);
        Assert.Equal("tok0", io.getSaved("tag", ""));

        ctl.ApplyValues(Apply.Apply, null, Values(("tag", "tok0")));
        io.storeSaved("tag", "tok1");
        // Storing the same value twice sends it once.
        io.storeSaved("tag", "tok1");
        Assert.Single(ctl.SentValues);
        Assert.Equal("tag=tok1", string.Join(";", ctl.SentValues[0].Select(v => v.Key + "=" + v.Value)));

        // While holding, stores are batched instead of sent, and the later "tok3" replaces "tok2".
        io.holdSaved();
        io.storeSaved("tag", "tok2");
        io.storeSaved("address", "10.0.0.9");
        io.storeSaved("tag", "tok3");
        Assert.Single(ctl.SentValues);
        // a held key is not overwritten by the host's values
        ctl.ApplyValues(Apply.Apply, null, Values(("tag", "old"), ("address", "old")));
        // The held key keeps "tok3" despite the host's "old".
        Assert.Equal("tok3", io.getString("tag"));

        io.releaseSaved();
        Assert.Equal(2, ctl.SentValues.Count);
        // Release sends one batch with the latest value of each held key. The entries are sorted
        // so the check does not depend on their order.
        Assert.Equal("address=10.0.0.9;tag=tok3", string.Join(";", ctl.SentValues[1].Select(v => v.Key + "=" + v.Value).OrderBy(s => s)));
        Assert.False(io.isHolding);
    }

    [Fact]
    public void LiveValuesReachTheController()
    {
        // The controller is assigned only after setLive, so earlier live values wait and go out as
        // one batch when it arrives.
        var attrs = new Dictionary<string, ICPLLCAttribute>();
        var io = new CPLLCIO(attrs, DataDrivenConfigurationControllerArgs.FromResources(new DriverControllerCreationArgs(), new DriverImplementationResources(), "root"));
        io.addStep("status");
        io.addDisplay("state", "State", "Panel state", "starting");
        io.setLive("unknown", "x");
        io.setLive("state", "linking");

        var ctl = new DelegateDataDrivenConfigurationController(io.Args, (a, s, v) => null);
        io.ConfigurationController = ctl;
        var first = Assert.Single(ctl.SentValues);
        // The undeclared key is not sent, and "state" goes out under both its live key and its own
        // id.
        Assert.Equal(new[] { CPLLCIO.liveKey("state") + "=linking", "state=linking" }, first.Select(v => v.Key + "=" + v.Value));

        // An unchanged live value is not sent again.
        io.setLive("state", "linking");
        Assert.Single(ctl.SentValues);
        io.setLive("state", "online");
        Assert.Equal("state=online", ctl.SentValues[1].Select(v => v.Key + "=" + v.Value).Last());

        using var again = new ManualResetEventSlim();
        ctl.ValuesChanged += _ => again.Set();
        // resendLive sends asynchronously, so the test waits on ValuesChanged for up to four
        // seconds.
        io.resendLive();
        Assert.True(again.Wait(TimeSpan.FromSeconds(4)));
        Assert.Equal("state=online", ctl.SentValues[2].Select(v => v.Key + "=" + v.Value).Last());
    }

    [Fact]
    public void ValidationErrorsLandOnTheirItems()
    {
        var (io, _, _) = Build(i => { i.establishIP("", 80, "", "", true); i.addLogin(); });
        var errors = new Dictionary<string, string>();
        CPLLCIO.invalidIPAddress(errors, io);
        CPLLCIO.invalidUsernamePassword(errors, io);
        // The IP message differs from the login one. The login message is also stored under "User
        // Name" and "Pass Word".
        Assert.Equal(new[] { "ipaddress", "username", "token", "User Name", "Pass Word" }, errors.Keys);
        Assert.Equal(errors["username"], errors["Pass Word"]);
        Assert.NotEqual(errors["ipaddress"], errors["username"]);
        // the login's password shows masked
        Assert.True(io.Args.Definition.Items.Single(i => i.Id == "token").Masked);

        // the first message for a key wins; without targets the kind is the key
        var other = new Dictionary<string, string> { ["ipaddress"] = "mine" };
        CPLLCIO.invalidIPAddress(other, io);
        // Without the IO the error goes under the key "username-or-token".
        CPLLCIO.invalidUsernamePassword(other);
        Assert.Equal("mine", other["ipaddress"]);
        Assert.True(other.ContainsKey("username-or-token"));
    }

    [Fact]
    public void OptionRulesReadBackTheInstallersChoices()
    {
        var (io, _, ctl) = Build(i =>
        {
            i.addStep("options");
            i.addPolling(10, 5, 300, false);
            i.addParameters("row", "Row", new[] { "Label", "Icon" }, "Movie|film");
        });
        // Polling reads 0 seconds until the installer turns it on.
        Assert.Equal(0, io.getPollingSeconds());
        ctl.ApplyValues(Apply.Apply, null, Values((CPLLCIO.cPolling, true), (CPLLCIO.cPollingSeconds, 30), ("row", "a| b|c")));
        Assert.Equal(30, io.getPollingSeconds());
        // With two parts the first is "a" and the rest "b|c", trimmed. With four parts the text
        // splits at every '|' and is padded with "".
        Assert.Equal(new[] { "a", "b|c" }, io.getParameters("row", 2));
        Assert.Equal(new[] { "a", "b", "c", "" }, io.getParameters("row", 4));
    }
}
