/*
 * The maker of the drivers built on this platform, as their log lines name it.
 */
namespace SOLNOTEC.SDK.Platform
{
	public static class Driver
	{
		public const string vendor = "SOLNOTEC";
	}
}
