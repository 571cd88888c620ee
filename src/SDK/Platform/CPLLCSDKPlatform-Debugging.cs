/*
 * Hooks the debug switch's exception, console and change callbacks, adds the logger's debug flag
 * as a further on condition, and starts the switch.
 */
namespace SOLNOTEC.SDK.Platform
{
	public partial class CPLLCSDKPlatform : Crestron.DeviceDrivers.SDK.EntityModel.ReflectedAttributeDriverEntity
	{
		protected void establishDebugging()
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}::{nameof(establishDebugging)}");
			this.GetDebugSwitch().onException	= this.onException;
			this.GetDebugSwitch().onConsole	= this.IsDebugging() ? this.toConsole : null;
			this.GetDebugSwitch().onChanged	= this.OnDebugChanged;
			this.GetDebugSwitch().alsoOn		= this.IsLoggerDebugEnabled;
			this.GetDebugSwitch().Start();
		}
	}
}
