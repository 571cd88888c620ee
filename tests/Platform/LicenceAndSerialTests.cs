/*
 * Tests of licensing and the serial transport on a TestPlatform. With no licence entry, each
 * paired wrapper is told of expiry once at pairing and again on each licence event. Updates are
 * withheld from it, and neither a wrong key nor a free flag for the driver's ID licenses anything.
 * The serial test checks which action and step pairs count as the serial step, and that sending
 * fails until a channel is configured. It then follows the trimmed channel to the transport, data
 * in both directions, and failure once the transport is gone.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Xunit;
using Apply = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

// The licence as the platform applies it (no entry is made: the driver stays unlicensed), and the
// serial transport a serial driver's platform sets up.
public class LicenceAndSerialTests
{
    /// <summary>
    /// Counts calls to Update and onLicenseExpired while still running the base behaviour, so a
    /// test can see how often the platform reaches a wrapper.
    /// </summary>
    class CountingSwitch : CPLLCSDKPairedSwitch
    {
        public int Updates, Expired;
        public CountingSwitch(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device) : base(owner, device) { }
        public override void Update() { Updates++; base.Update(); }
        public override void onLicenseExpired() { Expired++; base.onLicenseExpired(); }
    }

    [Fact]
    public void UnlicensedDevicesAreToldAndGetNoUpdatesAndAWrongKeyChangesNothing()
    {
        using var platform = new TestPlatform();
        Assert.False(platform.GetLicense().isLicensed);
        var devices = new[] { new TestRelay("r1"), new TestRelay("r2") };
        var switches = devices.Select(d => new CountingSwitch(platform, d)).ToArray();
        for (int i = 0; i < devices.Length; i++) platform.Report(switches[i], devices[i]);
        // Pairing told each switch once: one expiry, not licensed, and its published
        // EntityIsLicensed property is false.
        Assert.All(switches, s => Assert.Equal((false, 1, false), (s.isLicensed, s.Expired, s.Prop<bool>("EntityIsLicensed"))));

        // a change of licence is told to every paired device, still unlicensed
        platform.GetLicense().onLicensed();
        // Raising onLicensed decides the licence again, and since nothing is licensed every
        // wrapper gets a second expiry.
        Assert.All(switches, s => Assert.Equal(2, s.Expired));

        platform.Updated(devices[0]);
        // An update of the device is not passed on to an unlicensed wrapper, so the count stays at
        // 0.
        Assert.Equal(0, switches[0].Updates);

        // the installer enters a key that is not this controller's: nothing is kept, nothing licensed
        string wrong = "0123-4567-89AB-CDEF-0123-4567-89AB";
        // A null error result means the apply succeeded, and the key is still stored as the
        // configured value even though it licenses nothing.
        Assert.Null(platform.Configure(Apply.Apply, null, (secrets.ACCESS_CODE, wrong)));
        Assert.Equal(wrong, platform.GetKeyValue());
        Assert.False(platform.GetLicense().isLicensed);
        // The licence files under cRoot gain no entry for that key.
        Assert.DoesNotContain(SOLNOTECLicenseFiles.list(SOLNOTECLicensePaths.cRoot), e => e.key == wrong);
        Assert.All(switches, s => Assert.False(s.isLicensed));
    }

    [Fact]
    public void AFreeEntryForTheDriversIdLicensesNothing()
    {
        using var platform = new TestPlatform();
        var license = platform.GetLicense();
        int raised = 0;
        var told = license.onLicensed;
        // Counts raises of onLicensed while still calling the handler that was there before.
        license.onLicensed = () => { raised++; told(); };
        string free = SOLNOTECLicenseFiles.freeName(platform.GetLicenseId());
        // The flag is named from the driver's own licence ID, and the finally block removes it so
        // that it does not outlast the test.
        SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cRoot, free);
        try
        {
            // every apply decides the licence again
            Assert.Null(platform.Configure(Apply.Apply, null));
            Assert.False(license.isLicensed);
            // The apply decides again, but a free entry is not enough: there is no raise and no
            // licence.
            Assert.Equal(0, raised);
        }
        finally
        {
            SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cRoot, free);
        }
    }

    [Fact]
    public void TheSerialStepSetsTheChannelAndCarriesDataBothWays()
    {
        using var platform = new TestPlatform(serial: true);
        var definition = platform.ConfigurationController.Args.Definition;
        // With serial set to true, the communication step comes first and the serial channel item
        // is in the definition.
        Assert.Equal(DriverConfigStep.CommunicationSettings, definition.FirstStep);
        Assert.Contains(SDKConfigurationItems.CONFIG_SERIAL_CHANNEL, definition.Items.Select(i => i.Id));
        // In the cases shown, a synchronous apply counts as serial even with a null step, an
        // asynchronous one only for the communication step, and a full Apply does not.
        Assert.True(platform.SerialStep(Apply.Synchronous, null));
        Assert.True(platform.SerialStep(Apply.Asynchronous, DriverConfigStep.CommunicationSettings));
        Assert.False(platform.SerialStep(Apply.Asynchronous, "bridge-configuration"));
        Assert.False(platform.SerialStep(Apply.Apply, DriverConfigStep.CommunicationSettings));

        var sent = new List<(string channel, string data)>();
        ((DelegateDataDrivenConfigurationController)platform.ConfigurationController).ConnectTransport((channel, data) => sent.Add((channel, data)));
        // Before a channel is configured, both sending and setting the channel fail.
        Assert.False(platform.Send("PING"));
        Assert.False(platform.SetChannel());

        // The device value is trimmed, so " 2 " becomes channel "2".
        Assert.Null(platform.Configure(Apply.Apply, DriverConfigStep.CommunicationSettings, (CPLLCIO.cDevice, " 2 ")));
        Assert.True(platform.SetChannel());
        Assert.Equal("2", platform.Transport.ChannelId);
        Assert.True(platform.Send("PING\r"));
        Assert.Equal(new[] { ("2", "PING\r") }, sent);

        // Incoming data passes through serialReceived, which TestPlatform also records.
        platform.Transport.Receive("PONG\r");
        Assert.Equal(new[] { "PONG\r" }, platform.Received);

        // the host takes its transport away: sending fails without throwing
        ((DelegateDataDrivenConfigurationController)platform.ConfigurationController).DisconnectTransport();
        Assert.False(platform.Send("PING\r"));
        // sent still holds only the first PING.
        Assert.Single(sent);
    }
}
