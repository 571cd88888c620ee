// Stand-in for the home control system's SDK: what the host looks for in a driver assembly to start
// it. The assembly names its entry class with DriverAssemblyEntryPointAttribute; the host creates
// that class and asks it for the driver's root entity, handing it the creation arguments and its
// resources (the logger whose DebugEnabled is the installer's debug switch).
using System;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.SDK
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class DriverAssemblyEntryPointAttribute : Attribute
    {
        public DriverAssemblyEntryPointAttribute(Type entryPointType) { EntryPointType = entryPointType; }
        public Type EntryPointType { get; }
    }

    /// <summary>The class a driver assembly names as its start.</summary>
    public abstract class DriverAssemblyEntryPoint
    {
        public abstract ConfigurableDriverEntity CreateDriverControllerInstance(DriverControllerCreationArgs args, DriverImplementationResources resources);
    }
}
