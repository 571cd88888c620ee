/*
 * The start the host calls: it creates the panel driver's platform with the host's creation
 * arguments and resources, and hands the host the platform as its configurable entity.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

[assembly: DriverAssemblyEntryPoint(typeof(SOLNOTEC.SDK.Span.EntryPoint))]

namespace SOLNOTEC.SDK.Span
{
	public class EntryPoint : DriverAssemblyEntryPoint
	{
		public override ConfigurableDriverEntity CreateDriverControllerInstance(DriverControllerCreationArgs args, DriverImplementationResources resources)
		{
			Platform.Platform platform = new Platform.Platform(args, resources);
			return new ConfigurableDriverEntity(platform.ControllerId, platform, platform.ConfigurationController);
		}
	}
}
