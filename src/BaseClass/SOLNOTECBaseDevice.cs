/*
 * The base of every device model: its identity (ID, name, maker, model, serial number, manual URL,
 * address), its availability, polling hints and the console callback its log lines go to.
 */
namespace SOLNOTEC.BaseClass
{
	using System;

	public class SOLNOTECBaseDevice
	{
		public SOLNOTECBaseDevice()
		{
		}

		public string ID { get; set; }
		public string Name { get; set; }
		public string Manufacturer { get; set; }
		public string Model { get; set; }
		public string SerialNumber { get; set; }
		public string URL { get; set; }
		public string Address { get; set; }
		public bool isAvailable { get; set; }
		public bool isInitialized { get; set; }
		public Action<string> onConsole;

		// Polling: a device that reports hasPolling is asked for its state through pollingUpdate
		// every pollingSeconds, kept within pollingMin..pollingMax by its owner.
		public bool hasPolling { get; set; }
		public int pollingSeconds { get; set; }
		public int pollingMin { get; set; }
		public int pollingMax { get; set; }

		public virtual void pollingUpdate()
		{
		}
	}
}
