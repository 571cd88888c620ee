/*
 * Reads the Crestron Home firmware version by running the control system's uptime command, and
 * caches the result in static fields. Both public methods take the lock and call capture. capture
 * returns at once when a version is already known. Otherwise it retries on every call for three
 * attempts, then at most once a minute.
 */
namespace SOLNOTEC.License
{
	using System;
	using System.Text.RegularExpressions;

	using Crestron.SimplSharp;

	public static class SOLNOTECHomeVersion
	{
		private static readonly object		locker			= new object();
		private static string				Version			= String.Empty;
		private static int					major			= 0;
		private static int					minor			= 0;
		private static int					tries			= 0;
		private static int					lastTry			= 0;
		public static Action<string>		onConsole;
		public static Action<string, Exception>
											onException;

		/// <summary>
		/// Gets the Crestron Home firmware version.
		/// </summary>
		/// <returns>The version, for instance: "1.2.99"; empty string if unavailable.</returns>
		public static string			version					()
		{
			onConsole?.Invoke("SOLNOTECHomeVersion.version.");
			lock (locker)
			{
				capture					();
				return Version;
			}
		}

		/// <summary>
		/// Decides if the Crestron Home firmware version is major.minor or higher.
		/// </summary>
		/// <param name="major"></param>
		/// <param name="minor"></param>
		/// <param name="unknown">The outcome when the firmware version could not be determined.</param>
		/// <returns></returns>
		public static bool				atLeast					(int major, int minor, bool unknown = false)
		{
			onConsole?.Invoke($"SOLNOTECHomeVersion.atLeast({major},{minor}).");
			lock (locker)
			{
				capture					();
				if (Version == String.Empty)
				{
					return unknown;
				}
				// Compares major first, then minor. With firmware 2.3.x, atLeast(2, 3) and
				// atLeast(1, 9) are true and atLeast(2, 4) is false.
				return (SOLNOTECHomeVersion.major > major || (SOLNOTECHomeVersion.major == major && SOLNOTECHomeVersion.minor >= minor));
			}
		}

		private static void				capture					()
		{
			if (Version != String.Empty)
			{
				return;
			}
			// The TickCount difference stays correct across its wraparound because int subtraction
			// wraps too.
			if ((tries >= 3) && ((Environment.TickCount - lastTry) < 60000))
			{
				return;
			}
			tries++;
			lastTry				= Environment.TickCount;
			onConsole?.Invoke($"SOLNOTECHomeVersion.capture (try={tries}).");
			try
			{
				string				reply			= String.Empty;
				bool				sent			= CrestronConsole.SendControlSystemCommand("uptime", ref reply);
				Match				match			= capture(reply);
				onConsole?.Invoke($"SOLNOTECHomeVersion.capture: command sent: {sent}, recognized: {match.Success}.");
				if (!match.Success)
				{
					return;
				}
				major				= Int32.Parse(match.Groups[2].Value);
				minor				= Int32.Parse(match.Groups[3].Value);
				Version				= match.Groups[1].Value;
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECHomeVersion.uptime", ex);
			}
		}

		private static Match			capture					(string text)
		{
			onConsole?.Invoke("SOLNOTECHomeVersion.capture.");
			Match							match		= Match.Empty;
			foreach (string pattern in new string[] { @"\s*Control Subsystem Version\s*:\s*", @"\s*OS Version\s*:\s*" })
			{
				// The Control Subsystem Version label is tried before OS Version. Group 1 holds
				// the full three-part version and groups 2 and 3 hold its major and minor parts,
				// so "1.2.99" yields 1 and 2.
				match			= Regex.Match(text ?? String.Empty, pattern + @"((\d+)\.(\d+)\.\d+)");
				if (match.Success)
				{
					break;
				}
			}
			return match;
		}
	}
}
