/*
 * Describes a positioning mount for drivers: capability flags, elevation and azimuth ranges, a
 * units label and a preset count. It also has empty virtual methods for jogging, stopping, homing,
 * positioning and presets, which a driver overrides. The base never reads the flags or ranges, so
 * callers check them before calling.
 */
namespace SOLNOTEC.BaseClass
{
	using System;

	// =====================================================================
	// Mount
	//
	// A positioning mount: elevation and azimuth ranges plus jog, stop,
	// home and preset commands.
	// =====================================================================
	public class SOLNOTECMountDevice : SOLNOTECBaseDevice
	{
		private Boolean _hasPosition;
		/// <summary>
		/// Both ranges start at the SOLNOTECRange defaults of 0 to 100, step 1, until a driver sets
		/// the real limits.
		/// </summary>
		private SOLNOTECRange _elevation = new SOLNOTECRange();
		private SOLNOTECRange _azimuth = new SOLNOTECRange();
		private String _positionUnits = String.Empty;
		private Boolean _hasJog;
		private Boolean _hasStop;
		private Boolean _hasHome;
		private Int32 _presets;
		private Boolean _hasPresetSave;

		public SOLNOTECMountDevice()
		{
		}

		public Boolean hasPosition { get { return _hasPosition; } set { _hasPosition = value; } }

		public SOLNOTECRange elevation { get { return _elevation; } set { _elevation = value; } }

		public SOLNOTECRange azimuth { get { return _azimuth; } set { _azimuth = value; } }

		public String positionUnits { get { return _positionUnits; } set { _positionUnits = value; } }

		public Boolean hasJog { get { return _hasJog; } set { _hasJog = value; } }

		public Boolean hasStop { get { return _hasStop; } set { _hasStop = value; } }

		public Boolean hasHome { get { return _hasHome; } set { _hasHome = value; } }

		public Int32 presets { get { return _presets; } set { _presets = value; } }   // count (reported by the driver)

		public Boolean hasPresetSave { get { return _hasPresetSave; } set { _hasPresetSave = value; } }

		// =====================================================================
		// ACTIONS — base stubs, overridden by drivers
		// =====================================================================
		public virtual void setJogUp()
		{
		}

		public virtual void setJogDown()
		{
		}

		public virtual void setJogLeft()
		{
		}

		public virtual void setJogRight()
		{
		}

		public virtual void setStop()
		{
		}

		public virtual void setHome()
		{
		}

		/// <summary>
		/// Does nothing in the base; elev and azim are not clamped to the elevation and azimuth
		/// ranges here, so any clamping is left to the override.
		/// </summary>
		public virtual void setPosition(Double elev, Double azim)
		{
		}

		/// <summary>
		/// Preset indexes are not checked against presets here, and the base does nothing with
		/// them.
		/// </summary>
		public virtual void setPresetRecall(Int32 preset)
		{
		}

		public virtual void setPresetSave(Int32 preset)
		{
		}
	}
}
