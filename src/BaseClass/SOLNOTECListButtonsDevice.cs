/*
 * Holds the selection and capability flags for a list of stateful buttons and gives drivers a
 * virtual press hook; the flags are plain storage and nothing in the class reads them.
 */
namespace SOLNOTEC.BaseClass
{
	using System;

	// =====================================================================
	// ListButtons
	//
	// A list of stateful buttons. "current" defaults to -1, meaning no
	// button is currently selected.
	// =====================================================================
	public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
	{
		private Boolean _hasActive;
		private Boolean _hasInactive;
		private Boolean _usePress;
		private Boolean _hasCurrent;
		/// <summary>
		/// Nothing here checks current against the list length, so any index a driver stores is
		/// returned as is.
		/// </summary>
		private Int32 _current = -1;

		public SOLNOTECListButtonsDevice()
		{
		}

		public Boolean hasActive { get { return _hasActive; } set { _hasActive = value; } }
		public Boolean hasInactive { get { return _hasInactive; } set { _hasInactive = value; } }
		public Boolean usePress { get { return _usePress; } set { _usePress = value; } }
		public Boolean hasCurrent { get { return _hasCurrent; } set { _hasCurrent = value; } }
		public Int32 current { get { return _current; } set { _current = value; } }

		public virtual void setPress(Int32 index, String[] values)
		{
			// The base only logs the index when a console handler is set; values is ignored until
			// a driver overrides this.
			if (onConsole != null) onConsole(String.Format("{0} setPress {1}", Name, index));
		}
	}
}
