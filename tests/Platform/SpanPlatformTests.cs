using System.Net;
using System.Net.Sockets;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Definitions;
using Xunit;
using Apply = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;
using SpanPlatform = SOLNOTEC.SDK.Span.Platform.Platform;

// The panel's platform as the host creates it: its configuration, an apply that can't link, and
// one that links with saved credentials to the panel's broker.
public class SpanPlatformTests : IClassFixture<PanelBroker>
{
    private readonly PanelBroker broker;

    public SpanPlatformTests(PanelBroker broker)
    {
        this.broker = broker;
    }

    static SpanPlatform Create() => new SpanPlatform(new DriverControllerCreationArgs { DriverDataDirectoryPath = Path.GetTempPath() }, new DriverImplementationResources { InitLogger = new DriverLogger() });

    static int ClosedPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public void TheAddressIsAskedForAndAPanelThatDoesNotAnswerIsReportedOnIt()
    {
        using var platform = Create();
        Assert.Equal(SDKPlatform.ENTITY_ID, platform.ControllerId);
        Assert.False(platform.GetLicense().isLicensed);
        var definition = platform.ConfigurationController.Args.Definition;
        Assert.Equal("ip-configuration", definition.FirstStep);
        Assert.Subset(definition.Items.Select(i => i.Id).ToHashSet(), new HashSet<string> { SpanPlatform.ipAddress, SpanPlatform.port, SpanPlatform.regURL, secrets.ACCESS_CODE, CPLLCIO.cNativeSensors, SpanPlatform.tag, SpanPlatform.address });

        var blank = platform.ConfigurationController.ApplyValues(Apply.Apply, null, new Dictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?>
        {
            [SpanPlatform.ipAddress] = new(""),
        });
        Assert.Equal(new[] { SpanPlatform.ipAddress }, blank.ErrorsByItemId.Keys);

        var silent = platform.ConfigurationController.ApplyValues(Apply.Apply, null, new Dictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?>
        {
            [SpanPlatform.ipAddress] = new("127.0.0.1"),
            [SpanPlatform.port] = new((long)ClosedPort()),
        });
        Assert.Equal(new[] { SpanPlatform.ipAddress }, silent.ErrorsByItemId.Keys);
        Assert.Empty(platform.SubControllerUpdates);
    }

    [Fact]
    public void SavedCredentialsLinkThePanel()
    {
        using var platform = Create();
        string saved = new SpanCredentials { Serial = PanelBroker.Serial, Password = PanelBroker.Password, MqttPort = broker.Port }.ToString();
        var errors = platform.ConfigurationController.ApplyValues(Apply.Apply, null, new Dictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?>
        {
            [SpanPlatform.ipAddress] = new("127.0.0.1"),
            [SpanPlatform.port] = new((long)ClosedPort()),
            [SpanPlatform.tag] = new(saved),
            [SpanPlatform.address] = new("127.0.0.1"),
        });
        Assert.Null(errors);
        Assert.True(broker.Saw(l => l.StartsWith("CONNECT ") && l.Contains(" user:" + PanelBroker.Serial + " -> Success")));
    }
}
