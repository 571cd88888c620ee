/*
 * The base of a gateway that links to an address and reports the devices behind it: the callbacks
 * it raises to its owner (trace, faults, an address or login that fails, the devices it adds and
 * updates, the begin and end of an announce), the address, whether it is linked and on-line, and
 * the identity it reads from the gateway. The derived class links, and Dispose ends its session.
 */
namespace SOLNOTEC.BaseClass
{
	using System;

	public abstract class SOLNOTECBaseActions : IDisposable
	{
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public Action<string> onError;
		public Action onInvalidIP;
		public Action onInvalidLogin;
		public Action<SOLNOTECBaseDevice> onAdd;
		public Action<SOLNOTECBaseDevice> onUpdate;
		public Action onBegin;
		public Action onEnd;

		public string Address { get; set; } = String.Empty;
		// Written by the link thread and read by the owner's threads.
		private volatile bool linked;
		private volatile bool online;
		public bool isLinked { get { return linked; } set { linked = value; } }
		public bool isOnline { get { return online; } set { online = value; } }

		public string Model { get; set; } = String.Empty;
		public string SerialNumber { get; set; } = String.Empty;
		public string FirmwareVersion { get; set; } = String.Empty;

		public abstract void Dispose();
	}
}
