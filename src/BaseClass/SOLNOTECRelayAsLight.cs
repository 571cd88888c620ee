/*
 * Presents a relay as an on/off light. It carries the relay's identity (its ID is the relay's),
 * sync copies the relay's state into it, and on and off are passed to the relay.
 */
namespace SOLNOTEC.BaseClass
{
	public class SOLNOTECRelayAsLight : SOLNOTECBaseDevice
	{
		public SOLNOTECRelayAsLight(SOLNOTECRelayDevice relay)
		{
			Relay = relay;
			sync();
		}

		public SOLNOTECRelayDevice Relay { get; }

		public bool isOn { get; set; }

		public void sync()
		{
			ID = Relay.ID;
			Name = Relay.Name;
			Manufacturer = Relay.Manufacturer;
			Model = Relay.Model;
			SerialNumber = Relay.SerialNumber;
			URL = Relay.URL;
			isAvailable = Relay.isAvailable;
			isInitialized = Relay.isInitialized;
			isOn = Relay.isOn;
		}

		public void setOn()
		{
			Relay.setOn();
		}

		public void setOff()
		{
			Relay.setOff();
		}
	}
}
