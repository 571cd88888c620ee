/*
 * The platform's fixed names: its own controller id and managed-device property, the ids of the
 * configuration items it acts on (each the id of the CPLLCIO item that declares it, so the value
 * the IO object stores is the one the platform reads), its step ids, the categories a paired
 * device is published under and the entry the host reads for each managed device.
 */
namespace SOLNOTEC.SDK.Definitions
{
	/// <summary>The category under which the host shows a paired device.</summary>
	public enum DeviceUxCategory { Other, Light, Outlet, Switch, Sensor, Shade, Fan, Hvac, PowerController, SecuritySystem }

	/// <summary>One entry of the platform's managed devices.</summary>
	public class PlatformManagedDevice
	{
		public PlatformManagedDevice(DeviceUxCategory ux, string name, string manufacturer, string model, string serialNumber)
		{
			UxCategory		= ux;
			Name			= name;
			Manufacturer	= manufacturer;
			Model			= model;
			SerialNumber	= serialNumber;
		}

		public DeviceUxCategory		UxCategory		{ get; }
		public string				Name			{ get; }
		public string				Manufacturer	{ get; }
		public string				Model			{ get; }
		public string				SerialNumber	{ get; }
	}

	public static class SDKConfigurationItems
	{
		/// <summary>The temperature scale the platform hands its showers.</summary>
		public const string CONFIG_TEMP_SCALE				= CPLLCIO.cTempScale;
		public const string CONFIG_PAIRED_LIGHT_REMEMBER	= CPLLCIO.cLights;
		public const string CONFIG_ENHANCED_SHADES			= CPLLCIO.cNativeShades;
		public const string CONFIG_ENHANCED_FANS			= CPLLCIO.cNativeFans;
		public const string CONFIG_ENHANCED_SENSORS			= CPLLCIO.cNativeSensors;
		public const string CONFIG_ENHANCED_POWER			= CPLLCIO.cNativePower;
		public const string CONFIG_ENHANCED_SECURITY		= CPLLCIO.cNativeSecurity;
		/// <summary>The access code entered for the licence (addLM).</summary>
		public const string CONFIG_LICENSE_SUBSET			= secrets.ACCESS_CODE;
		public const string CONFIG_SERIAL_CHANNEL			= CPLLCIO.cDevice;
	}

	public static class SDKConfigurationSteps
	{
		/// <summary>A step that only hands over a token; the platform applies nothing for it.</summary>
		public const string STEP_TOKEN						= "token-configuration";
	}

	public static class SDKPlatform
	{
		public const string ENTITY_ID						= "platform";
		public const string PROP_MANAGED_DEVICES			= "platform:managedDevices";
		public const string DEFAULT_HVAC_NAME				= "HVAC Overview";
	}

	public static class DriverConfigStep
	{
		/// <summary>The serial step that CPLLCIO.establishSerial opens.</summary>
		public const string CommunicationSettings			= "com-configuration";
	}
}
