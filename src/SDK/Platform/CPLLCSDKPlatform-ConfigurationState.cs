/*
 * Holds the configuration attributes, the constructor's creation arguments and resources, the
 * data-driven arguments built from them, the IO object, and the configuration errors of the
 * current apply. All of it is reached through internal getters and setters used by the other parts
 * of this class.
 */
namespace SOLNOTEC.SDK.Platform
{
	public partial class CPLLCSDKPlatform : Crestron.DeviceDrivers.SDK.EntityModel.ReflectedAttributeDriverEntity
	{
		//  the configuration attributes...
		internal System.Collections.Generic.Dictionary<string, ICPLLCAttribute>	GetAttributes() => attributes;
		/// <summary>
		/// Keyed by configuration item ID; ApplyConfigurationItems and HasPairedKeysSetting apply
		/// an option only when its key is present here.
		/// </summary>
		internal void															SetAttributes(System.Collections.Generic.Dictionary<string, ICPLLCAttribute> b) => attributes = b;
		private System.Collections.Generic.Dictionary<string, ICPLLCAttribute> attributes = new System.Collections.Generic.Dictionary<string, ICPLLCAttribute>();
		//  these are some arguments that we passed in on constructor...
		internal Crestron.DeviceDrivers.EntityModel.DriverControllerCreationArgs	GetControllerArgs() => controllerArgs;
		internal void																SetControllerArgs(Crestron.DeviceDrivers.EntityModel.DriverControllerCreationArgs b) => controllerArgs = b;
		private Crestron.DeviceDrivers.EntityModel.DriverControllerCreationArgs controllerArgs;
		//  the resources that we were given...
		internal Crestron.DeviceDrivers.SDK.DriverImplementationResources		GetResources() => resources;
		internal void															SetResources(Crestron.DeviceDrivers.SDK.DriverImplementationResources b) => resources = b;
		/// <summary>
		/// IsLoggerDebugEnabled reads InitLogger from these resources and treats missing resources
		/// as false.
		/// </summary>
		private Crestron.DeviceDrivers.SDK.DriverImplementationResources		resources;
		//  more arguments, built from the constructor arguments...
		internal Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationControllerArgs	GetDataDrivenArgs() => dataDrivenArgs;
		internal void																			SetDataDrivenArgs(Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationControllerArgs b) => dataDrivenArgs = b;
		private Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationControllerArgs	dataDrivenArgs;
		//  a reference to our IO object...
		internal CPLLCIO						GetSerialIO() => serialIO;
		internal void							SetSerialIO(CPLLCIO b) => serialIO = b;
		/// <summary>
		/// Many methods dereference this without a null check, so it must be set before
		/// establishController, establishSerial or a configuration apply runs.
		/// </summary>
		private							CPLLCIO	serialIO;
		//  the configuration errors, keyed by item...
		internal System.Collections.Generic.Dictionary<string, string>	GetErrors() => errors;
		internal void													SetErrors(System.Collections.Generic.Dictionary<string, string> b) => errors = b;
		/// <summary>
		/// Replaced with a new dictionary at the start of every apply; the invalid helpers and
		/// FilterResendErrors all work on the current one.
		/// </summary>
		private System.Collections.Generic.Dictionary<string, string> errors = new System.Collections.Generic.Dictionary<string, string>();
	}
}
