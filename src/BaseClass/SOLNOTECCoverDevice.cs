/*
 * A shade or blind that the control system drives natively. Besides the tri-state controls it can
 * offer a favourite position: favorite gives the SOLNOTECShade to move to it, and the driver
 * overrides saveFavorite and deleteFavorite, which do nothing here.
 */
namespace SOLNOTEC.BaseClass
{
	using System;

	public class SOLNOTECCoverDevice : SOLNOTECTriStateDevice
	{
		public bool hasFavorite { get; set; }
		public bool hasSaveFavorite { get; set; }
		public Func<object> favorite;

		public virtual void saveFavorite() { }

		public virtual void deleteFavorite() { }
	}

	/*
	 * Moves a shade to a position and slat angle, both in percent: the position first, then the
	 * angle where the shade tilts, unless the caller has been cancelled in between.
	 */
	public class SOLNOTECShade
	{
		private readonly SOLNOTECTriStateDevice device;

		public SOLNOTECShade(SOLNOTECTriStateDevice device)
		{
			this.device = device;
		}

		public void setPosition(int position, int angle, Func<bool> isCancelled)
		{
			if (isCancelled?.Invoke() == true) return;
			device.setPosition(position / 100d);
			if (!device.hasTilt || isCancelled?.Invoke() == true) return;
			device.setTiltPosition(angle / 100d);
		}
	}
}
