/*
 * Extends the relay device with three light targets, each created at construction so none is null
 * until replaced, and empty on, off and level stubs that take the target to act on.
 */
namespace SOLNOTEC.BaseClass
{
	using System;

	// =====================================================================
	// RelayLights essentials
	//
	// A relay device with optional light, up-light and down-light targets.
	// =====================================================================
	public class SOLNOTECRelayLightsDevice : SOLNOTECRelayDevice
	{
		private SOLNOTECSubLight _light = new SOLNOTECSubLight();
		private SOLNOTECSubLight _upLight = new SOLNOTECSubLight();
		private SOLNOTECSubLight _downLight = new SOLNOTECSubLight();

		public SOLNOTECRelayLightsDevice()
		{
		}

		public SOLNOTECSubLight light { get { return _light; } set { _light = value; } }

		public SOLNOTECSubLight upLight { get { return _upLight; } set { _upLight = value; } }

		public SOLNOTECSubLight downLight { get { return _downLight; } set { _downLight = value; } }

		// ACTIONS — base stubs, overridden by drivers
		public virtual void setLightOn(SOLNOTECSubLight target)
		{
		}

		public virtual void setLightOff(SOLNOTECSubLight target)
		{
		}

		/// <summary>
		/// The base ignores target and level, and checks neither the range of level nor that target
		/// is one of the three properties.
		/// </summary>
		public virtual void setLightLevel(SOLNOTECSubLight target, Double level)
		{
		}
	}
}
