/*
 * Models a switchable panel circuit as a relay device. Commands go out through the panel: setClose
 * passes true and setOpen passes false to PublishSwitchState. Incoming status reaches ApplyStatus,
 * which updates state, availability and name and reports whether the displayed text changed.
 */
namespace SOLNOTEC.Devices
{
	using System;

	using SOLNOTEC.BaseClass;
	using static SOLNOTEC.Devices.SOLNOTECSpan;

	/// <summary>
	/// SPAN circuit.
	/// </summary>
	public class SpanCircuit : SOLNOTECRelayDevice
	{
		private SOLNOTECSpan				panel;

		/// <summary>
		/// Constructs the device.
		/// </summary>
		/// <param name="panel"></param>
		/// <param name="id"></param>
		/// <param name="name"></param>
		public SpanCircuit(SOLNOTECSpan panel, string id, string name)
		{
			setPanel		(panel);
			ID				= id;
			Name			= name;
			Address			= panel.Address;
			Manufacturer	= cManufacturer;
			Model			= cSpanCircuit;
			hasStop			= false;
			hasTransition	= false;
			isInitialized	= true;
		}

		public SOLNOTECSpan						Panel					{ get { return panel; } }
		private void							setPanel				(SOLNOTECSpan value)		{ panel = value; }
		public override string					ToString				()
		{
			return $"\"{Name}\" {(isOn ? "ON" : "OFF")} available={isAvailable}";
		}

		internal bool							ApplyStatus				(bool? on, bool available, string name)
		{
			onConsole?.Invoke($"{ID}.assign({on}, {available}, \"{name}\").");
			string							text		= ToString();
			// A null on keeps the last known on state but forces the circuit unavailable below.
			// For example, (null, true, "") leaves isOn alone and sets isAvailable to false.
			if (on != null)
			{
				isOn		= on.Value;
				state		= isOn ? SOLNOTECMoveState.cOpen : SOLNOTECMoveState.cClosed;
			}
			isAvailable		= available && on != null;
			// An empty or null name keeps the current one, so partial updates don't blank the
			// label.
			if (!String.IsNullOrEmpty(name))
			{
				Name		= name;
			}
			return text != ToString();
		}

		public override void					setClose				()
		{
			onConsole?.Invoke("SpanCircuit.setClose: " + ID);
			Panel.PublishSwitchState(ID, true);
		}

		public override void					setOpen					()
		{
			onConsole?.Invoke("SpanCircuit.setOpen: " + ID);
			Panel.PublishSwitchState(ID, false);
		}
	}
}
