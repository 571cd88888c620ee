/*
 * MD5 of a byte array as hexadecimal text, upper- or lowercase.
 */
namespace SOLNOTEC.Support
{
	using System;
	using System.Security.Cryptography;

	public static class CPLLCMD5
	{
		public static string computeHex(byte[] data, bool upper)
		{
			var hex = Convert.ToHexString(MD5.HashData(data));
			return upper ? hex : hex.ToLowerInvariant();
		}
	}
}
