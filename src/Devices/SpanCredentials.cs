/*
 * Holds the panel serial, password and MQTT port, and parses them from one pipe-separated string.
 * The port defaults to 8883 and is replaced only by a positive integer in the third field.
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
		private int						port			= 8883;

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
			// The expected layout is serial|password|port, with the port optional. "ABC|secret"
			// gives port 8883, "ABC|secret|1883" gives 1883, and "ABC|secret|0" keeps 8883.
			string[]						fields		= text.Split('|');
			if (fields.Length < 2)
			{
				return null;
			}
			int								port;
			SpanCredentials					credentials	= new SpanCredentials(){ Serial = fields[0], Password = fields[1] };
			if (fields.Length > 2 && Int32.TryParse(fields[2], out port) && port > 0)
			{
				credentials.MqttPort		= port;
			}
			// When the serial or password field is empty, as in "|secret", null is returned rather
			// than a partly filled object.
			return credentials.isValid ? credentials : null;
		}
	}
}
