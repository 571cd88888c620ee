/*
 * Builds a replacement extension for the same device when a native option changes. A shade paired
 * to a tri-state device is rebuilt directly with the current useNativeShades choice and the
 * device's position support. Otherwise the old extension's remake factory is used when it has one.
 * Failing that, reflection finds a constructor taking something this platform can be assigned to,
 * something the device is an instance of, and a bool, and calls it with the debugging state. It
 * returns null when nothing fits or construction throws; ReplaceNative then keeps the old
 * extension.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
	public partial class CPLLCSDKPlatform : Crestron.DeviceDrivers.SDK.EntityModel.ReflectedAttributeDriverEntity
	{
		protected virtual SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension pairAgain(
			SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension	old,
			SOLNOTEC.BaseClass.SOLNOTECBaseDevice						device
		)
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(pairAgain)} called for {device?.ID}");
			try
			{
				if (old is CPLLCSDKPairedShade && device is SOLNOTECTriStateDevice t)
				{
					return new CPLLCSDKPairedShade(this, t, this.IsDebugging(), this.useNativeShades, t.hasPosition);
				}
				//	first we check if this thing has the remake method...
				if (old is CPLLCSDKPlatformExtension extension && extension.remake != null)
				{
					return extension.remake(this.IsDebugging());
				}
				//	then we fall back on reflection
				var constructors = old.GetType().GetConstructors();
				foreach (var constructor in constructors)
				{
					var parameters = constructor.GetParameters();
					if (parameters.Length == 3 &&
						parameters[0].ParameterType.IsAssignableFrom(this.GetType()) &&
						parameters[1].ParameterType.IsInstanceOfType(device) &&
						parameters[2].ParameterType == typeof(bool))
					{
						return (SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension)constructor.Invoke(new object[]
						{
							this,
							device,
							this.IsDebugging()
						});
					}
				}
			}
			catch (Exception e)
			{
				this.onException("pairAgain in CPLLCSDKPlatform", e);
			}
			return null;
		}
	}
}
