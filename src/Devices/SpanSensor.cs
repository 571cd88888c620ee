/*
 * Represents a read-only meter sensor on the panel and throttles how often its updates are shown.
 * ApplyPower rounds and filters readings into the inherited powerMeter and reports whether
 * anything worth showing changed. The caller then calls TrySend, which lets an update through at
 * most once every cShowEvery seconds unless availability changed. Otherwise TrySend records a held
 * update, which TryFlushPending releases once the interval has passed. MarkSent restarts the
 * interval, and the timer object is the lock shared by these three methods.
 */
namespace SOLNOTEC.Devices
{
	using System;
	using System.Diagnostics;

	using SOLNOTEC.BaseClass;
	using static SOLNOTEC.Devices.SOLNOTECSpan;

	/// <summary>
	/// SPAN sensor: house meter, EV charger, temperature.
	/// </summary>
	public class SpanSensor : SOLNOTECSensorDevice
	{
		/// <summary>
		/// Minimum number of seconds between two shown updates.
		/// </summary>
		public const int				cShowEvery					= 5;
		private SOLNOTECSpan				panel;
		private string					circuit						= String.Empty;
		private readonly Stopwatch		timer						= new Stopwatch();
		/// <summary>
		/// sentOnce becomes true after the first send, so the very first TrySend always passes. held
		/// marks an update held back by the throttle, and showAvailable is the availability at the
		/// last send.
		/// </summary>
		private bool					sentOnce					= false;
		private bool					held						= false;
		private bool					showAvailable				= false;

		/// <summary>
		/// Constructs the device.
		/// </summary>
		/// <param name="panel"></param>
		/// <param name="id"></param>
		/// <param name="name"></param>
		public SpanSensor(SOLNOTECSpan panel, string id, string name)
		{
			setPanel		(panel);
			ID				= id;
			Name			= name;
			Address			= panel.Address;
			Manufacturer	= cManufacturer;
			Model			= cSpanSensor;
			hasStop			= false;
			hasTransition	= false;
			isReadOnly		= true;
			isInitialized	= true;
		}

		public SOLNOTECSpan						Panel					{ get { return panel; } }
		private void							setPanel				(SOLNOTECSpan value)		{ panel = value; }
		public string							Circuit					{ get { return circuit; } }
		internal void							SetCircuit				(string value)		{ circuit = value; }
		internal bool							ApplyPower				(double? power, double? energy, double? amperage)
		{
			onConsole?.Invoke($"{ID}.assign({power}, {energy}, {amperage}).");
			bool							notify		= false;
			// Power: whole watts, reported on first reading, on a change to or from zero, or on a step of 5 W or 1 %.
			if (power != null)
			{
				double							value		= Math.Round(power.Value);
				// Worked example: with 1000 W last reported, the threshold is max(5, 10) = 10 W,
				// so 1008 W is dropped and 1010 W is stored. At 200 W the 5 W floor applies
				// instead.
				if (!powerMeter.powerReported || ((value == 0.0) != (powerMeter.power == 0.0)) || Math.Abs(value - powerMeter.power) >= Math.Max(5.0, Math.Abs(powerMeter.power) * 0.01))
				{
					notify				|= !powerMeter.powerReported || powerMeter.power != value;
					powerMeter.power	= value;
				}
			}
			// Energy: rounded to one decimal, reported on first reading or any change.
			if (energy != null && powerMeter.hasEnergy)
			{
				double							value		= Math.Round(energy.Value, 1);
				if (!powerMeter.energyReported || powerMeter.energy != value)
				{
					notify				= true;
					powerMeter.energy	= value;
				}
			}
			// Amperage: rounded to one decimal, reported on first reading, on a change to or from zero, or on a step of 0.2.
			if (amperage != null && powerMeter.hasAmperage)
			{
				double							value		= Math.Round(amperage.Value, 1);
				// Starting from 1.0 A, a reading of 1.1 A is ignored and 1.2 A is stored. Any move
				// from or to 0.0 A is stored regardless of size. The step is rounded as the values are,
				// since 1.2 - 1.0 comes to just under 0.2 in binary floating point.
				if (!powerMeter.amperageReported || ((value == 0.0) != (powerMeter.amperage == 0.0)) || Math.Round(Math.Abs(value - powerMeter.amperage), 1) >= 0.2)
				{
					notify				= true;
					powerMeter.amperage	= value;
				}
			}
			if (notify)
			{
				lastSeen				= DateTime.Now;
			}
			return notify;
		}

		internal bool							ApplyBattery			(double level)
		{
			onConsole?.Invoke($"{ID}.assign({level}) [unused].");
			// The level is clamped to 0–100 and then rounded to even, so 104.6 becomes 100 and
			// 42.5 becomes 42.
			long							value		= (long)Math.Round(Math.Max(0.0, Math.Min(100.0, level)));
			bool							notify		= !batteryLevelReported || batteryLevel != value;
			batteryLevel					= value;
			return notify;
		}

		internal bool							ApplyAvailability		(bool on)
		{
			onConsole?.Invoke($"{ID}.assign({on}) [unused].");
			bool							notify		= isAvailable != on;
			isAvailable						= on;
			return notify;
		}

		internal bool							TrySend					()
		{
			onConsole?.Invoke("SpanSensor.updated: " + ID);
			lock (timer)
			{
				if (sentOnce && isAvailable == showAvailable)
				{
					if (timer.Elapsed.TotalSeconds < cShowEvery)
					{
						held				= true;
						return false;
					}
				}
				MarkSent				();
				return true;
			}
		}

		internal bool							TryFlushPending			()
		{
			onConsole?.Invoke("SpanSensor.ring: " + ID);
			lock (timer)
			{
				if (!held || timer.Elapsed.TotalSeconds < cShowEvery)
				{
					return false;
				}
				MarkSent				();
				return true;
			}
		}

		internal void							MarkSent				()
		{
			onConsole?.Invoke("SpanSensor.configure: " + ID);
			lock (timer)
			{
				sentOnce				= true;
				held					= false;
				showAvailable			= isAvailable;
				timer.Restart			();
			}
		}
	}
}
