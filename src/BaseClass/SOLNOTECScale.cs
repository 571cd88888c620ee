/*
 * Maps between a device's native min..max and a standard 0..1 value in both directions, clamping
 * at both ends.
 */
namespace SOLNOTEC.BaseClass
{
	using System;

	// =====================================================================
	// Scale — converts between native device units and a standard 0..1 value.
	// =====================================================================
	public class SOLNOTECScale
	{
		// native device units (default 0–100)
		private Double _deviceMin;
		private Double _deviceMax = 100;

		public SOLNOTECScale()
		{
		}

		public Double deviceMin { get { return _deviceMin; } set { _deviceMin = value; } }

		public Double deviceMax { get { return _deviceMax; } set { _deviceMax = value; } }

		// DEVICE → STANDARD (clamped to 0..1)
		public Double fromDevice(Double raw)
		{
			// Equal bounds would divide by zero, so 0 is returned instead.
			if (deviceMax == deviceMin) { return 0; }

			Double pct = (raw - deviceMin) / (deviceMax - deviceMin);
			if (pct < 0) { return 0; }
			if (pct > 1) { return 1; }
			return pct;
		}

		// STANDARD (0..1) → DEVICE, rounded away from zero
		public Int64 toDevice(Double value)
		{
			if (value < 0) { value = 0; }
			if (value > 1) { value = 1; }
			// Example with deviceMin 0 and deviceMax 255: toDevice(0.5) gives 127.5, which rounds
			// to 128, and fromDevice(128) gives about 0.502.
			return (Int64)Math.Round(deviceMin + (value * (deviceMax - deviceMin)), MidpointRounding.AwayFromZero);
		}
	}
}
