using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Extension;
using Apply = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

/// <summary>
/// A driver's extension holding one device entity, as the platform's paired wrappers hold theirs:
/// the entity declares its configuration and properties when built, and each apply without errors
/// retrieves the configuration and sets up its actions, events and initialisation.
/// </summary>
class FrameworkDriver : CPLLCSDKExtensionBase
{
    public readonly ICPLLCDeviceExtension Entity;

    public FrameworkDriver(SOLNOTECBaseDevice device, Action<CPLLCSDKDeviceSettings> configure, Func<ICPLLCOwner, ICPLLCDeviceExtension> make)
        : base(new DriverControllerCreationArgs(), new DriverImplementationResources(), "device-1")
    {
        Device = device;
        isLicensed = true;
        isEnabled = true;
        configure(Settings);
        Entity = make(this);
        Entity.establishAttributes(ApplyConfigurationItems);
        Entity.establishProperties();
    }

    protected override ConfigurationItemErrors ApplyConfigurationItems(Apply action, string stepId, IDictionary<string, DriverEntityValue?> values)
    {
        base.ApplyConfigurationItems(action, stepId, values);
        if (eDict.Count == 0)
        {
            Entity.RetrieveAttributes();
            Entity.establishActions();
            Entity.establishEvents();
            Entity.handleInitialization();
        }
        return handleApplyConfigurationItemsReturn();
    }

    /// <summary>The host applies the installer's values.</summary>
    public ConfigurationItemErrors Configure(params (string id, object value)[] values)
    {
        return ConfigurationController.ApplyValues(Apply.Apply, null, values.ToDictionary(v => v.id, v => Value(v.value)));
    }

    /// <summary>The host runs an action, with one parameter when given.</summary>
    public bool Run(string action, string parameter = null, object value = null)
    {
        var data = new Dictionary<string, DriverEntityValue>();
        if (parameter != null) data[parameter] = Value(value).Value;
        return Actions[action].Execute(null, data);
    }

    public T Prop<T>(string key) => ((SOLNOTECProperty<T>)Properties[key]).Value;

    public static DriverEntityValue? Value(object value) => value switch
    {
        null => null,
        string s => new DriverEntityValue(s),
        bool b => new DriverEntityValue(b),
        int i => new DriverEntityValue((long)i),
        long l => new DriverEntityValue(l),
        double d => new DriverEntityValue(d),
        _ => throw new ArgumentException("value"),
    };
}
