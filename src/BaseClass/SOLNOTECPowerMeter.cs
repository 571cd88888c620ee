/*
 * Holds the latest electrical readings for a device, pairing each reading with a has flag set by
 * the driver and a reported flag set by the value's own setter. The first write of a value, even
 * 0, marks it reported, and nothing here clears the flag, so readers can tell a real zero from one
 * never received.
 */
namespace SOLNOTEC.BaseClass
{
	using System;

	// =====================================================================
	// PowerMeter
	//
	// Scalar power readings; each value has a hasX flag and an xReported
	// flag that is set once the value has been written.
	// =====================================================================
	public class SOLNOTECPowerMeter
	{
		private Double _voltage;
		private Boolean _voltageReported;
		private Boolean _amperageReported;
		private Boolean _powerReported;
		private Boolean _energyReported;
		private Boolean _frequencyReported;

		public SOLNOTECPowerMeter()
		{
		}

		public Boolean hasVoltage { get; set; }
		/// <summary>
		/// Writing through the property is the only way the flag is set; the private mark methods
		/// are called only with true.
		/// </summary>
		public Double voltage { get { return _voltage; } set { _voltage = value; markVoltageReported(true); } }
		public Boolean voltageReported { get { return _voltageReported; } }
		private void markVoltageReported(Boolean reported) { _voltageReported = reported; }
		public Boolean hasAmperage { get; set; }
		private Double _amperage;
		public Double amperage { get { return _amperage; } set { _amperage = value; markAmperageReported(true); } }
		public Boolean amperageReported { get { return _amperageReported; } }
		private void markAmperageReported(Boolean reported) { _amperageReported = reported; }
		public Boolean hasPower { get; set; }
		private Double _power;
		public Double power { get { return _power; } set { _power = value; markPowerReported(true); } }
		public Boolean powerReported { get { return _powerReported; } }
		private void markPowerReported(Boolean reported) { _powerReported = reported; }
		public Boolean hasEnergy { get; set; }
		private Double _energy;
		public Double energy { get { return _energy; } set { _energy = value; markEnergyReported(true); } }
		public Boolean energyReported { get { return _energyReported; } }
		private void markEnergyReported(Boolean reported) { _energyReported = reported; }
		public Boolean hasFrequency { get; set; }
		private Double _frequency;
		public Double frequency { get { return _frequency; } set { _frequency = value; markFrequencyReported(true); } }
		public Boolean frequencyReported { get { return _frequencyReported; } }
		private void markFrequencyReported(Boolean reported) { _frequencyReported = reported; }
		public Boolean canResetEnergy { get; set; }

		/// <summary>
		/// A public delegate field that this class never invokes; it is null until assigned, and
		/// whoever handles energy reset assigns and calls it.
		/// </summary>
		public System.Action onResetEnergy;

		/// <summary>
		/// Depends only on the has flags, not on whether any value has been reported yet.
		/// </summary>
		public Boolean isPresent { get { return hasVoltage || hasAmperage || hasPower || hasEnergy || hasFrequency; } }
	}
}
