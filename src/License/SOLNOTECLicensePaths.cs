/*
 * Holds the fixed folder paths, file names, key markers and separator shared by the license file
 * helpers.
 */
namespace SOLNOTEC.License
{
	public static class SOLNOTECLicensePaths
	{
		/// <summary>
		/// Lists the valid bundle names; a bundle's SKU is cBundlePrefix followed by the name.
		/// </summary>
		public static readonly string[]				cBundles					= new string[] { cToolkit };
		public const	string						cBundlePrefix				= "SOLNOTEC.SOLNOTEC.";
		public const	string						cToolkit					= "Toolkit";
		public const	string						cRoot						= "/user/Data/ThirdParty/SOLNOTEC";
		public const	string						cExtensions					= "/user/Data/ThirdParty/SOLNOTEC/extensions";
		public const	string						cForce						= "/user/Data/ThirdParty/SOLNOTEC/force";
		public const	string						cDebug						= "/user/Data/ThirdParty/SOLNOTEC/debug";
		public const	string						cDevelopment				= "SOLNOTEC.Development.flag";
		public const	string						cSiteSku					= "SOLNOTEC.SOLNOTEC.Site";
		public const	string						cAll						= "ALL";
		/// <summary>
		/// Separates the fields of a license file name. fileId and fileVersion output can never
		/// contain it, so those fields cannot split apart.
		/// </summary>
		public const	char						cSep						= '~';
		public const	string						cBadKey						= "INVALID-KEY";
		public const	string						cNoKey						= "NO-KEY";
		public const	string						cFreeKey					= "FREE";
	}
}
