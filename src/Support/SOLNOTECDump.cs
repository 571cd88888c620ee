/*
 * Shows data for a log line: the prefix, then each character's code as two or more hex digits.
 */
namespace SOLNOTEC.Support
{
	using System.Text;

	public static class SOLNOTECDump
	{
		public static string Hex(string prefix, string data)
		{
			StringBuilder text = new StringBuilder(prefix ?? string.Empty);
			foreach (char c in data ?? string.Empty)
			{
				if (text.Length > 0) text.Append(' ');
				text.Append(((int)c).ToString("X2"));
			}
			return text.ToString();
		}
	}
}
