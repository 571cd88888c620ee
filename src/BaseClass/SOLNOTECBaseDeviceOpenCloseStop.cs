/*
 * The base of devices that open, close and stop (relays, shades): on/off, the move state and the
 * stop and transition capabilities. The open, close and stop actions are declared by the derived
 * classes.
 */
namespace SOLNOTEC.BaseClass
{
	public class SOLNOTECBaseDeviceOpenCloseStop : SOLNOTECBaseDevice
	{
		public bool isOn { get; set; }
		public SOLNOTECMoveState state { get; set; }
		public bool hasStop { get; set; }
		public bool hasTransition { get; set; }
	}

	public enum SOLNOTECMoveState { cUnknown, cOpen, cClosed }
}
