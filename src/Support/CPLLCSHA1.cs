/*
 * SHA-1 of a byte array.
 */
namespace SOLNOTEC.Support
{
	using System.Security.Cryptography;

	public static class CPLLCSHA1
	{
		public static byte[] compute(byte[] data)
		{
			return SHA1.HashData(data);
		}
	}
}
