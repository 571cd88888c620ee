/*
 * A plain holder for a numeric range with a step and a current raw value, used by the other
 * devices for limits and settings.
 */
namespace SOLNOTEC.BaseClass
{
	using System;

	// =====================================================================
	// Range — an inclusive min/max with a step and a raw value.
	// =====================================================================
	public class SOLNOTECRange
	{
		private Double _min;
		private Double _max = 100;
		private Double _step = 1;
		private Double _value;

		public SOLNOTECRange()
		{
		}

		// inclusive min, default 0

		public Double min { get { return _min; } set { _min = value; } }

		// inclusive max, default 100

		public Double max { get { return _max; } set { _max = value; } }

		// step, default 1

		public Double step { get { return _step; } set { _step = value; } }

		/// <summary>
		/// Not clamped to min..max or snapped to step here; the value is stored exactly as given.
		/// </summary>
		public Double value { get { return _value; } set { _value = value; } }

		public override String ToString()
		{
			return String.Format("{0}–{1} step {2} · {3}", min, max, step, value);
		}
	}
}
