using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Platform;
using Apply = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;
using SpanPlatform = SOLNOTEC.SDK.Span.Platform.Platform;

/// <summary>
/// The host's part in a test: the driver started through the entry class its assembly names, its
/// configuration applied as the host applies it. The panel's own device data can't arrive (the
/// client subscribes to a hidden topic, src/Devices/SOLNOTECSpan.Mqtt.cs:214), so a test hands the
/// devices on through the callbacks the platform gave the panel client, as its announce does.
/// </summary>
static class Host
{
    public static ConfigurableDriverEntity Start()
    {
        var entryType = Assembly.Load("SpanDriver").GetCustomAttribute<DriverAssemblyEntryPointAttribute>().EntryPointType;
        var entry = (DriverAssemblyEntryPoint)Activator.CreateInstance(entryType);
        var root = entry.CreateDriverControllerInstance(new DriverControllerCreationArgs { DriverDataDirectoryPath = Path.GetTempPath() }, new DriverImplementationResources { InitLogger = new DriverLogger() });
        // A link waits a second, not twenty, for an announce that the hidden topic keeps away.
        root.Panel().announceWait = 1;
        return root;
    }

    public static SpanPlatform Platform(this ConfigurableDriverEntity root) => (SpanPlatform)root.Entity;

    public static SOLNOTECSpan Panel(this ConfigurableDriverEntity root)
        => (SOLNOTECSpan)typeof(SpanPlatform).GetField("_span", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(root.Entity);

    public static ConfigurationItemErrors Apply(this ConfigurableDriverEntity root, Apply action, string step, params (string id, object value)[] values)
        => root.ConfigurationController.ApplyValues(action, step, values.ToDictionary(v => v.id, v => FrameworkDriver.Value(v.value)));

    /// <summary>One batch of devices, as the panel client announces them.</summary>
    public static void Announce(this ConfigurableDriverEntity root, params SOLNOTECBaseDevice[] devices)
    {
        var panel = root.Panel();
        panel.onBegin();
        foreach (var device in devices) panel.onAdd(device);
        panel.onEnd();
    }

    /// <summary>The child the host was last handed for a device.</summary>
    public static ConfigurableDriverEntity Handed(this ConfigurableDriverEntity root, string id)
        => root.Platform().SubControllerUpdates.SelectMany(u => u.Key).Last(c => c.ControllerId == id);

    public static CPLLCSDKPlatformExtension Child(this ConfigurableDriverEntity root, string id) => (CPLLCSDKPlatformExtension)root.Handed(id).Entity;

    public static string Saved(int mqttPort) => new SpanCredentials { Serial = PanelBroker.Serial, Password = PanelBroker.Password, MqttPort = mqttPort }.ToString();

    public static int ClosedPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
