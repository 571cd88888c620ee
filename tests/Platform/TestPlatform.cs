using Xunit;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;
using Apply = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

/// <summary>
/// A driver's platform as a driver builds one: its configuration (optionally the serial step) and
/// its controller, and the pairing a driver does when its bridged system reports a device.
/// </summary>
class TestPlatform : CPLLCSDKPlatform
{
    public TestPlatform(bool serial = false)
        : base(new DriverControllerCreationArgs { DriverDataDirectoryPath = Path.GetTempPath() }, new DriverImplementationResources { InitLogger = new DriverLogger() },
               new SOLNOTECBaseDevice { Name = "Test Bridge", Manufacturer = "Maker" }, "Test", "TestBridge")
    {
        SetSerialIO(new CPLLCIO(GetAttributes(), GetDataDrivenArgs()));
        if (serial) establishSerial(); else GetSerialIO().addStep("bridge-configuration");
        GetSerialIO().addLM();
        GetSerialIO().addNativeSensors();
        GetSerialIO().addAsLights();
        establishController();
    }

    public readonly List<string> Received = new List<string>();

    /// <summary>Pairs a device as a driver does on its bridge's report: once, then published at the batch's end.</summary>
    public void Report(IPlatformExtension extension, SOLNOTECBaseDevice device, bool endBatch = true)
    {
        if (filterPairedDevice(device)) { onUpdate(device); extension.Dispose(); return; }
        establishPairedDevice(extension, device, extension.UxCategory);
        if (endBatch) onEnd();
    }

    public void EndBatch() => onEnd();
    public IPlatformExtension Paired(SOLNOTECBaseDevice device) => pairedDevice(device);
    public void Updated(SOLNOTECBaseDevice device) => onUpdate(device);
    public bool SerialStep(Apply action, string step) => isSerialStep(action, step);
    public bool SetChannel() => setSerialChannel();
    public bool Send(string payload) => sendSerial(payload);

    protected override void serialReceived(object sender, Crestron.DeviceDrivers.SDK.Events.GenericEventArgs<string> e)
    {
        base.serialReceived(sender, e);
        Received.Add(e.Data);
    }

    public ConfigurationItemErrors Configure(Apply action, string step, params (string id, object value)[] values)
        => ConfigurationController.ApplyValues(action, step, values.ToDictionary(v => v.id, v => FrameworkDriver.Value(v.value)));

    /// <summary>The child entities the host was told to add, in order.</summary>
    public List<ConfigurableDriverEntity> Children => SubControllerUpdates.SelectMany(u => u.Key).ToList();

    public IDictionary<string, SOLNOTEC.SDK.Definitions.PlatformManagedDevice> LastManagedDevices()
    {
        var last = PublishedProperties.SelectMany(b => b).Last(p => p.Key == SOLNOTEC.SDK.Definitions.SDKPlatform.PROP_MANAGED_DEVICES);
        Assert.True(last.Value.Value.TryGetValue(out IDictionary<string, SOLNOTEC.SDK.Definitions.PlatformManagedDevice> devices));
        return devices;
    }

}

static class ChildHost
{
    /// <summary>The host applies a child's configuration, as it does for each child it is handed.</summary>
    public static ConfigurationItemErrors Configure(this ConfigurableDriverEntity child, params (string id, object value)[] values)
        => child.ConfigurationController.ApplyValues(Apply.Apply, null, values.ToDictionary(v => v.id, v => FrameworkDriver.Value(v.value)));

    /// <summary>The host runs a child's action, with one parameter when given.</summary>
    public static bool Run(this CPLLCSDKPlatformExtension child, string action, string parameter = null, object value = null)
    {
        var data = new Dictionary<string, DriverEntityValue>();
        if (parameter != null) data[parameter] = FrameworkDriver.Value(value).Value;
        return child.Actions[action].Execute(null, data);
    }

    public static T Prop<T>(this CPLLCSDKPlatformExtension child, string key) => ((SOLNOTECProperty<T>)child.Properties[key]).Value;
}
