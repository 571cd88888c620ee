/*
 * Models a door lock for drivers: capability flags say which optional features exist, each feature
 * keeps its setting in a field or a SOLNOTECRange, and the virtual action methods are empty or
 * failing stubs that a driver overrides to reach the hardware. Users are kept in a list of
 * SOLNOTECLockUser, each of which may carry a SOLNOTECLockSchedule of days and a minute window. No
 * method here enforces the hasX flags, the ranges or maxUsers; the stored values are only what a
 * driver or caller writes.
 */
namespace SOLNOTEC.BaseClass
{
	using System;
	using System.Collections.Generic;

	// =====================================================================
	// Lock
	//
	// Lock/unlock plus optional capabilities (auto lock, privacy mode,
	// volume, pin codes, users), each gated by its hasX flag.
	// =====================================================================
	public class SOLNOTECLockDevice : SOLNOTECTriStateDevice
	{
		private Boolean _hasAutoLock;
		private Boolean _hasPrivacyMode;
		private Boolean _hasVolume;
		private Boolean _hasTracking;
		private Boolean _hasPinCodes;
		private Boolean _hasDoorbell;
		private Boolean _hasOverride;
		private Boolean _isJammed;
		/// <summary>
		/// Created empty so users is not null until a caller assigns null; the getter hands out the
		/// live list, so changes made through it are seen by every reader.
		/// </summary>
		private List<SOLNOTECLockUser> _users = new List<SOLNOTECLockUser>();
		/// <summary>
		/// Default allowed PIN length is 4 to 8 in steps of one, with 4 as the current value;
		/// nothing here checks a PIN against it.
		/// </summary>
		private SOLNOTECRange _pinLength = new SOLNOTECRange { min = 4, max = 8, step = 1, value = 4 };
		private Int64 _maxUsers = 10;
		/// <summary>
		/// Starts as a one-element array whose single entry is the enum's default value, not as an
		/// empty array.
		/// </summary>
		private SOLNOTECLockAccess[] _scheduleTypes = new SOLNOTECLockAccess[1];

		// optional-capability fields
		private Boolean _autoLockEnabled;
		/// <summary>
		/// Delay range 0 to 10 in steps of 1, value 0; setAutoLockDelay takes seconds, but the base
		/// does not update this field.
		/// </summary>
		private SOLNOTECRange _autoLockDelay = new SOLNOTECRange() { min = 0, max = 10, step = 1, value = 0 };
		private Boolean _privacyModeEnabled;
		private SOLNOTECRange _wrongPinCodeLimit = new SOLNOTECRange() { min = 0, max = 10, step = 1, value = 0 };
		private SOLNOTECRange _volume = new SOLNOTECRange() { min = 0, max = 100, step = 1, value = 0 };

		public SOLNOTECLockDevice()
		{
		}

		// =====================================================================
		// STATE
		// =====================================================================
		public Boolean hasAutoLock { get { return _hasAutoLock; } set { _hasAutoLock = value; } }

		public Boolean hasPrivacyMode { get { return _hasPrivacyMode; } set { _hasPrivacyMode = value; } }

		public Boolean hasVolume { get { return _hasVolume; } set { _hasVolume = value; } }

		public Boolean hasTracking { get { return _hasTracking; } set { _hasTracking = value; } }

		public Boolean hasPinCodes { get { return _hasPinCodes; } set { _hasPinCodes = value; } }

		public Boolean hasDoorbell { get { return _hasDoorbell; } set { _hasDoorbell = value; } }

		public Boolean hasOverride { get { return _hasOverride; } set { _hasOverride = value; } }

		public Boolean isJammed { get { return _isJammed; } set { _isJammed = value; } }

		// The driver's full user list
		public List<SOLNOTECLockUser> users { get { return _users; } set { _users = value; } }

		public SOLNOTECRange pinLength { get { return _pinLength; } set { _pinLength = value; } }

		public Int64 maxUsers { get { return _maxUsers; } set { _maxUsers = value; } }

		public SOLNOTECLockAccess[] scheduleTypes { get { return _scheduleTypes; } set { _scheduleTypes = value; } }

		public Boolean autoLockEnabled { get { return _autoLockEnabled; } set { _autoLockEnabled = value; } }
		public SOLNOTECRange autoLockDelay { get { return _autoLockDelay; } set { _autoLockDelay = value; } }

		public Boolean privacyModeEnabled { get { return _privacyModeEnabled; } set { _privacyModeEnabled = value; } }

		public SOLNOTECRange wrongPinCodeLimit { get { return _wrongPinCodeLimit; } set { _wrongPinCodeLimit = value; } }

		public SOLNOTECRange volume { get { return _volume; } set { _volume = value; } }

		// =====================================================================
		// ACTIONS — base stubs, overridden by drivers
		// =====================================================================
		public virtual void setLock() { }

		public virtual void setUnlock() { }

		public virtual void setAutoLock(Boolean enable) { }

		public virtual void setAutoLockDelay(Int64 seconds) { }

		public virtual void setPrivacyMode(Boolean enable) { }

		public virtual void setWrongPinCodeLimit(Int64 limit) { }

		public virtual void setVolume(Int64 level) { }

		/// <summary>
		/// User stubs return SOLNOTECLockError.other, so a driver that does not override them
		/// reports that result; the base never touches the users list.
		/// </summary>
		public virtual SOLNOTECLockError addUser(SOLNOTECLockUser user, String pin) { return SOLNOTECLockError.other; }

		public virtual SOLNOTECLockError removeUser(String id) { return SOLNOTECLockError.other; }

		/// <summary>
		/// Every argument is ignored in the base; enabled is nullable so a caller can pass null,
		/// and what null means is left to the override.
		/// </summary>
		public virtual SOLNOTECLockError modifyUser(String id, String name, String pin, SOLNOTECLockSchedule schedule, Boolean? enabled) { return SOLNOTECLockError.other; }
	}

	// =====================================================================
	// LockSchedule — access type, days of the week and the time range
	// (minutes since midnight).
	// =====================================================================
	public class SOLNOTECLockSchedule
	{
		private SOLNOTECLockAccess _access;
		private List<DayOfWeek> _days = new List<DayOfWeek>();
		private Int64 _startMinutes;
		/// <summary>
		/// With startMinutes at 0 and stopMinutes at 1440, a new schedule spans the whole day,
		/// 00:00 to 24:00; days starts empty.
		/// </summary>
		private Int64 _stopMinutes = 1440;

		/// <summary>
		/// The start and stop strings are stored apart from the minute fields, and nothing here
		/// keeps the two in step.
		/// </summary>
		private String _start = String.Empty;
		private String _stop = String.Empty;

		public SOLNOTECLockSchedule()
		{
		}

		public SOLNOTECLockAccess access { get { return _access; } set { _access = value; } }
		public List<DayOfWeek> days { get { return _days; } set { _days = value; } }
		public Int64 startMinutes { get { return _startMinutes; } set { _startMinutes = value; } }   // minutes since midnight (0..1440)
		public Int64 stopMinutes { get { return _stopMinutes; } set { _stopMinutes = value; } }
		public String start { get { return _start; } set { _start = value; } }
		public String stop { get { return _stop; } set { _stop = value; } }
	}

	// =====================================================================
	// LockUser — one user in the driver's user database.
	// =====================================================================
	public class SOLNOTECLockUser
	{
		/// <summary>
		/// Null until assigned, so readers must handle a user with no schedule.
		/// </summary>
		private SOLNOTECLockSchedule _schedule;
		private String _id = String.Empty;
		private String _name = String.Empty;
		/// <summary>
		/// New users start enabled.
		/// </summary>
		private Boolean _enabled = true;

		public SOLNOTECLockUser()
		{
		}

		public String id { get { return _id; } set { _id = value; } }
		public String name { get { return _name; } set { _name = value; } }
		public Boolean enabled { get { return _enabled; } set { _enabled = value; } }
		public SOLNOTECLockSchedule schedule { get { return _schedule; } set { _schedule = value; } }

		public override String ToString()
		{
			return id + " (" + name + ")";
		}
	}
}
