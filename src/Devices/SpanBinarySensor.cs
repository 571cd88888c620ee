/*
 * Models a read-only two-state sensor on the panel as a relay device whose state cannot be
 * commanded. The constructor copies the panel's address and marks the device initialized. Readings
 * arrive through ApplyReading, which tells the caller whether the visible text changed.
 */
namespace SOLNOTEC.Devices
{
	using SOLNOTEC.BaseClass;
	using static SOLNOTEC.Devices.SOLNOTECSpan;

	/// <summary>
	/// SPAN binary sensor: laundry room door, closet door.
	/// </summary>
	public class SpanBinarySensor : SOLNOTECRelayDevice
	{
		private SOLNOTECSpan				panel;
		private string					kind;

		/// <summary>
		/// Constructs the device.
		/// </summary>
		/// <param name="panel"></param>
		/// <param name="id"></param>
		/// <param name="name"></param>
		/// <param name="kind"></param>
		public SpanBinarySensor(SOLNOTECSpan panel, string id, string name, string kind)
		{
			setPanel		(panel);
			ID				= id;
			Name			= name;
			setKind			(kind);
			Address			= panel.Address;
			Manufacturer	= cManufacturer;
			// A kind equal to cKindRelay selects the relay-sensor model; any other kind,
			// including null, selects the binary-sensor model.
			Model			= kind == cKindRelay ? cSpanRelaySensor : cSpanBinarySensor;
			hasStop			= false;
			hasTransition	= false;
			isReadOnly		= true;
			isInitialized	= true;
		}

		public SOLNOTECSpan						Panel					{ get { return panel; } }
		private void							setPanel				(SOLNOTECSpan value)		{ panel = value; }
		public string							Kind					{ get { return kind; } }
		private void							setKind					(string value)		{ kind = value; }
		public override string					ToString				()
		{
			return $"\"{Name}\" {(isOn ? "ON" : "OFF")} available={isAvailable}";
		}

		internal bool							ApplyReading			(bool on, bool available)
		{
			onConsole?.Invoke($"{ID}.assign({on}, {available}).");
			// The text is captured before the update and compared afterwards, so the method
			// returns true only when the on state or availability actually changed.
			string							text		= ToString();
			isOn			= on;
			state			= isOn ? SOLNOTECMoveState.cOpen : SOLNOTECMoveState.cClosed;
			isAvailable		= available;
			return text != ToString();
		}
	}
}
