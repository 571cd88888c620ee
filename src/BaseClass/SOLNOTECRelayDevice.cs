/*
 * Adds a read-only flag, a battery level with a reported flag, and open/close stubs to a relay
 * device. setOn and setOff route to setClose and setOpen, so a driver that overrides only the open
 * and close methods gets working on and off commands.
 */
namespace SOLNOTEC.BaseClass
{
	using System;

	// =====================================================================
	// Relay device essentials — open/close relay with optional battery
	// level; on closes the relay, off opens it.
	// =====================================================================
	public class SOLNOTECRelayDevice : SOLNOTECBaseDeviceOpenCloseStop
	{
		// battery level (percent)
		private Int64 _batteryLevel;

		private Boolean _isReadOnly;

		private Boolean _hasBatteryLevel;
		private Boolean _batteryLevelReported;

		public SOLNOTECRelayDevice()
		{
		}

		public virtual Boolean isReadOnly { get { return _isReadOnly; } set { _isReadOnly = value; } }

		// =====================================================================
		// BATTERY
		// =====================================================================
		public Boolean hasBatteryLevel { get { return _hasBatteryLevel; } set { _hasBatteryLevel = value; } }

		/// <summary>
		/// Any write, including 0, marks the level reported, and nothing here clears it.
		/// </summary>
		public Int64 batteryLevel { get { return _batteryLevel; } set { _batteryLevel = value; markBatteryLevelReported(true); } }

		public Boolean batteryLevelReported { get { return _batteryLevelReported; } }

		private void markBatteryLevelReported(Boolean reported) { _batteryLevelReported = reported; }
		// =====================================================================
		// ACTIONS — base stubs, overridden by drivers
		// =====================================================================
		public virtual void setOpen()
		{
		}

		public virtual void setClose()
		{
		}

		public virtual void setOn()
		{
			// Logs first when a console handler is set, then closes; an override of setOn that
			// does not call the base skips both.
			if (onConsole != null) onConsole(Name + " on");
			setClose();
		}

		public virtual void setOff()
		{
			if (onConsole != null) onConsole(Name + " off");
			setOpen();
		}
	}
}
