/*
 * Derives a machine-bound license key from a DLL name and the controller's MAC address. MAC reads
 * the address of Ethernet adapter 0. getKey hashes the upper-cased name and MAC through key, then
 * groups the result with format. Any failure yields an empty string rather than an exception.
 */
namespace SOLNOTEC.License
{
	using System;
	using System.Text;

	using SOLNOTEC.Support;

	using Crestron.SimplSharp;

	public static class SOLNOTECLicenseKey
	{
		public static Action<string>						onConsole;
		public static Action<string, Exception>				onException;

		public static string								MAC							()
		{
			onConsole?.Invoke("SOLNOTECLicenseKey.MAC.");
			try
			{
				string											text		= (CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0) ?? String.Empty).Trim().ToUpperInvariant();
				if (text == String.Empty)
				{
					onConsole?.Invoke("SOLNOTECLicenseKey.MAC: empty.");
				}
				return text;
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECLicenseKey.MAC", ex);
			}
			return String.Empty;
		}

		public static string								getKey						(string dll, string mac)
		{
			onConsole?.Invoke("SOLNOTECLicenseKey.getKey: " + dll);
			try
			{
				return format(key(dll, mac));
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECLicenseKey.getKey", ex);
			}
			return String.Empty;
		}

		private static string								key							(string dll, string mac)
		{
			onConsole?.Invoke("SOLNOTECLicenseKey.key: " + dll);
			string											text		= dll.ToUpperInvariant() + "LICENSE_SALT_PLACEHOLDER" + mac.ToUpperInvariant();
			Encoder											encoder		= Encoding.Unicode.GetEncoder();
			// Encoding.Unicode is UTF-16 little-endian with two bytes per char, so a buffer of
			// text.Length * 2 fits exactly.
			byte[]											bytes		= new byte[text.Length * 2];
			encoder.GetBytes							(text.ToCharArray(), 0, text.Length, bytes, 0, true);
			return CPLLCMD5.computeHex(bytes, true);
		}

		private static string								format						(string text)
		{
			onConsole?.Invoke("SOLNOTECLicenseKey.format.");
			StringBuilder									result		= new StringBuilder();
			// Takes the first 28 characters as seven groups of four joined by dashes, so
			// "0123456789ABCDEF..." becomes "0123-4567-89AB-CDEF-...", 34 characters long. A
			// shorter input throws, and getKey then returns an empty string.
			for (int i = 0; i < 28; i += 4)
			{
				int												j			= 0;
				for (j = i; j < 4 + i; j++)
				{
					result.Append						(text[j]);
				}
				if (j == 28)
				{
					break;
				}
				result.Append							('-');
			}
			return result.ToString();
		}
	}
}
