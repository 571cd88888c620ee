/*
 * Holds the panel serial, password and MQTT port, and parses them back from the string ToString
 * writes. The port defaults to 8883 and is replaced only by a positive integer.
 */
namespace SOLNOTEC.Devices
{
	using System;

	/// <summary>
	/// Panel serial & password.
	/// </summary>
	public class SpanCredentials
	{
		private string					serial			= String.Empty;
		private string					password		= String.Empty;
		private int						port			= SOLNOTECSpan.cMqttPort;

		/// <summary>
		/// Constructs the object.
		/// </summary>
		public SpanCredentials			()
		{
		}

		public string							Serial					{ get { return serial; } set { serial = value; } }
		public string							Password				{ get { return password; } set { password = value; } }
		public int								MqttPort				{ get { return port; } set { port = value; } }
		public bool								isValid					{ get { return !String.IsNullOrEmpty(Serial) && !String.IsNullOrEmpty(Password); } }
		public override string					ToString				()
		{
			return $"serial={Serial} password={Password} mqttPort={MqttPort}";
		}

		public static SpanCredentials			parse					(string text, Action<string> console = null)
		{
			console?.Invoke("SpanCredentials.parse: " + (String.IsNullOrEmpty(text) ? "empty" : $"{text.Length} characters"));
			if (String.IsNullOrEmpty(text))
			{
				return null;
			}
			// The expected layout is the one ToString writes, with the port optional.
			// "serial=ABC password=secret" gives port 8883, "serial=ABC password=secret mqttPort=1883"
			// gives 1883, and "serial=ABC password=secret mqttPort=0" keeps 8883.
			int								at			= text.IndexOf(" password=");
			int								end			= text.LastIndexOf(" mqttPort=");
			if (!text.StartsWith("serial=") || at < 0)
			{
				return null;
			}
			int								port;
			SpanCredentials					credentials	= new SpanCredentials(){ Serial = text.Substring(7, at - 7), Password = end > at ? text.Substring(at + 10, end - at - 10) : text.Substring(at + 10) };
			if (end > at && Int32.TryParse(text.Substring(end + 10), out port) && port > 0)
			{
				credentials.MqttPort		= port;
			}
			// When the serial or password field is empty, as in "serial= password=secret", null is
			// returned rather than a partly filled object.
			return credentials.isValid ? credentials : null;
		}
	}
}
