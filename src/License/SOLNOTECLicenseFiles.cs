/*
 * Builds and parses the names of license and flag files, and handles the files in the license
 * folders. A name joins a key, a SKU and optionally an id, version and bundle with cSep. Each part
 * is cleaned by fileKey, fileId or fileVersion, and parse splits such a name back into a SkuKey.
 * The other helpers create, list and delete files through SOLNOTECFile, read the driver version
 * and license requirement from an embedded resource, and test for force and flag files. Every file
 * operation reports exceptions through onException instead of throwing.
 */
namespace SOLNOTEC.License
{
	using System;
	using System.Text.RegularExpressions;
	using System.Collections.Generic;
	using System.IO;
	using System.Reflection;

	using SOLNOTEC.Support;

	public static class SOLNOTECLicenseFiles
	{
		public static Action<string>					onConsole;
		public static Action<string, Exception>			onException;

		public static void								ensureDirs					()
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.ensureDirs.");
			try
			{
				SOLNOTECFile.EnsureDirectory				(SOLNOTECLicensePaths.cRoot);
				SOLNOTECFile.EnsureDirectory				(SOLNOTECLicensePaths.cExtensions);
				SOLNOTECFile.EnsureDirectory				(SOLNOTECLicensePaths.cDebug);
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECLicenseFiles.ensureDirs", ex);
			}
		}

		public static void								clearFolder					(string folder)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.clearFolder: " + folder);
			try
			{
				// Each listed name is deleted separately. A failed delete is reported inside
				// delete and the loop continues, while a failure to list ends the whole clear.
				foreach (string name in SOLNOTECFile.List(folder, "*.*"))
				{
					delete							(folder, name);
				}
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECLicenseFiles.clearFolder", ex);
			}
		}

		public static string							entryName					(string sku, string key, string id = "", string version = "", string bundle = "")
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.entryName: " + sku + ", " + id + ", " + version + ", " + bundle);
			return composeName(fileKey(key), sku, id, version, bundle);
		}

		private static string							composeName					(string key, string sku, string id, string version, string bundle)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.composeName: " + sku + ", " + id + ", " + version + ", " + bundle);
			string											name			= String.Format("{0}{1}{2}", key, SOLNOTECLicensePaths.cSep, sku);
			string											fileId			= SOLNOTECLicenseFiles.fileId(id);
			string											entryVersion	= SOLNOTECLicenseFiles.fileVersion(version);
			// An unknown bundle name is dropped rather than written into the name.
			string											wantedBundle	= isBundle(bundle) ? bundle : String.Empty;
			// Fields are only added in order, so a later field forces the earlier ones in even
			// when they are empty. For example, key "AB12", sku "S", no id and version "1.0" give
			// AB12~S~~1.0.
			if (wantedBundle != String.Empty)
			{
				return $"{name}{SOLNOTECLicensePaths.cSep}{fileId}{SOLNOTECLicensePaths.cSep}{entryVersion}{SOLNOTECLicensePaths.cSep}{wantedBundle}";
			}
			if (entryVersion != String.Empty)
			{
				return $"{name}{SOLNOTECLicensePaths.cSep}{fileId}{SOLNOTECLicensePaths.cSep}{entryVersion}";
			}
			if (fileId != String.Empty)
			{
				return $"{name}{SOLNOTECLicensePaths.cSep}{fileId}";
			}
			return name;
		}

		public static string							fileVersion					(string version)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.fileVersion.");
			string											result			= String.Empty;
			// Keeps only digits and dots, up to 16 characters, so " v1.2-beta3 " becomes "1.23".
			string											text			= (version ?? String.Empty).Trim();
			for (int index = 0;index < text.Length;index++)
			{
				char											character		= text[index];
				if (result.Length == 16)
				{
					break;
				}
				if (character == '.' || (character >= '0' && character <= '9'))
				{
					result				+= character.ToString();
				}
			}
			return result;
		}

		public static string							fileId						(string id)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.fileId.");
			string											result			= String.Empty;
			// Keeps only ASCII letters and digits, at most 32, so "my-id_01" becomes "myid01" and
			// cSep can never appear in an id.
			string											text			= (id ?? String.Empty).Trim();
			for (int index = 0;index < text.Length;index++)
			{
				char											character		= text[index];
				if (result.Length == 32)
				{
					break;
				}
				if ((character >= '0' && character <= '9') || (character >= 'A' && character <= 'Z') || (character >= 'a' && character <= 'z'))
				{
					result				+= character.ToString();
				}
			}
			return result;
		}

		public static string							fileKey						(string key)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.fileKey.");
			// The key is trimmed and upper-cased first, so lower-case hex is accepted and " ab-12
			// " becomes "AB-12". An empty key maps to cNoKey. Anything over 64 characters, or
			// holding a character other than 0-9, A-F or '-', maps to cBadKey.
			string											result			= (key ?? String.Empty).Trim().ToUpper();
			if (result == String.Empty)
			{
				return SOLNOTECLicensePaths.cNoKey;
			}
			if (result.Length > 64)
			{
				return SOLNOTECLicensePaths.cBadKey;
			}
			foreach (char c in result)
			{
				if (c == '-')
				{
					continue;
				}
				if (c >= '0' && c <= '9')
				{
					continue;
				}
				if (c >= 'A' && c <= 'F')
				{
					continue;
				}
				return SOLNOTECLicensePaths.cBadKey;
			}
			return result;
		}

		public static string							freeName					(string sku, string id = "", string version = "")
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.freeName: " + sku + ", " + id + ", " + version);
			return composeName(SOLNOTECLicensePaths.cFreeKey, sku, id, version, String.Empty);
		}

		public static bool								isFree						(SkuKey sk)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.isFree: " + sk.sku);
			// The comparison is ordinal, so only the exact cFreeKey string in the key field
			// counts.
			return sk.isEntry && String.Equals(sk.key, SOLNOTECLicensePaths.cFreeKey, StringComparison.Ordinal);
		}

		public static string							siteName					(string key)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.siteName.");
			return entryName(SOLNOTECLicensePaths.cSiteSku, key);
		}

		public static bool								isBundle					(string bundle)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.isBundle: " + bundle);
			if (String.IsNullOrEmpty(bundle))
			{
				return false;
			}
			// Uses an exact, case-sensitive match against cBundles.
			return Array.IndexOf(SOLNOTECLicensePaths.cBundles, bundle) >= 0;
		}

		public static string							bundleSku					(string bundle)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.bundleSku: " + bundle);
			if (!isBundle(bundle))
			{
				return String.Empty;
			}
			return SOLNOTECLicensePaths.cBundlePrefix + bundle;
		}

		/// <summary>
		/// The bundle whose SKU is the given one, or String.Empty when there is none.
		/// </summary>
		/// <param name="sku"></param>
		/// <returns></returns>
		public static string							bundleOfSku					(string sku)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.bundleOfSku: " + sku);
			// Inverse of bundleSku: "SOLNOTEC.SOLNOTEC.Toolkit" gives "Toolkit", and any other SKU
			// gives an empty string.
			foreach (string name in SOLNOTECLicensePaths.cBundles)
			{
				if (String.Equals(sku, SOLNOTECLicensePaths.cBundlePrefix + name, StringComparison.Ordinal))
				{
					return name;
				}
			}
			return String.Empty;
		}

		public static string							bundleName					(string bundle, string key)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.bundleName: " + bundle);
			return entryName(bundleSku(bundle), key);
		}

		public static void								writeFlag					(string folder, string name)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.writeFlag: " + folder + ", " + name);
			touch(folder, name);
		}

		private static void								touch						(string folder, string name)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.touch: " + folder + ", " + name);
			try
			{
				// An existing file is left untouched, so writing the same flag twice is harmless
				// and keeps its contents.
				if (SOLNOTECFile.Exists(folder, name))
				{
					return;
				}
				SOLNOTECFile.WriteAtomic						(folder, name, string.Empty);
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECLicenseFiles.touch", ex);
				return;
			}
		}

		public static void								delete						(string folder, string name)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.delete: " + folder + ", " + name);
			try
			{
				SOLNOTECFile.Delete						(folder, name);
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECLicenseFiles.delete", ex);
				return;
			}
		}

		public static SkuKey							parse						(string name)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.parse: " + name);
			// Two to five fields make an entry; anything else is kept whole as the SKU with
			// isEntry false. The cNoKey marker turns back into an empty key, so "NO-KEY~S~ID"
			// parses to sku S, an empty key and id ID.
			string[]										fields		= (name ?? String.Empty).Split(SOLNOTECLicensePaths.cSep);
			bool											entry		= fields.Length >= 2 && fields.Length <= 5;
			return new SkuKey
			{
				sku			= entry ? fields[1] : (name ?? String.Empty),
				key			= entry && fields[0] != SOLNOTECLicensePaths.cNoKey ? fields[0] : String.Empty,
				id			= entry && fields.Length >= 3 ? fields[2] : String.Empty,
				version		= entry && fields.Length >= 4 ? fields[3] : String.Empty,
				bundle		= entry && fields.Length == 5 ? fields[4] : String.Empty,
				isEntry		= entry
			};
		}

		public static List<SkuKey>						list						(string folder)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.list: " + folder);
			List<SkuKey>									entries		= new List<SkuKey>();
			try
			{
				foreach (string name in SOLNOTECFile.List(folder, "*.*"))
				{
					// Every file becomes an entry, including names that aren't license names;
					// parse leaves those with isEntry false.
					entries.Add							(parse(name));
				}
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECLicenseFiles.list", ex);
			}
			return entries;
		}

		public static string							driverVersion				(Assembly assembly)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.driverVersion.");
			// The resource text must hold PRODUCT_VERSION, whitespace, FILEVERSION, whitespace and
			// a number starting with a digit. The run of digits and dots after it is returned.
			Match											match		= Regex.Match(module(assembly), @"PRODUCT_VERSION\s+FILEVERSION\s+(\d[\d.]*)");
			if (!match.Success)
			{
				return String.Empty;
			}
			return match.Groups[1].Value;
		}

		public static bool?								licenseRequired				(Assembly assembly)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.licenseRequired.");
			// Matches True or False in any case. Null means the line was absent or the resource
			// could not be read.
			Match											match		= Regex.Match(module(assembly), @"LICENSE_REQUIRED\s+(True|False)", RegexOptions.IgnoreCase);
			if (!match.Success)
			{
				return null;
			}
			return String.Equals(match.Groups[1].Value, bool.TrueString, StringComparison.OrdinalIgnoreCase);
		}

		private static string							module						(Assembly assembly)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.module.");
			try
			{
				// The first manifest resource whose name ends with the assembly name plus .rc, in
				// any case, is read whole. If none is found or the read fails, the result is an
				// empty string.
				string											name		= assembly.GetName().Name + ".rc";
				foreach (string resource in assembly.GetManifestResourceNames())
				{
					if (!resource.EndsWith(name, StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}
					using (Stream s = assembly.GetManifestResourceStream(resource))
					using (StreamReader reader = new StreamReader(s))
					{
						return reader.ReadToEnd();
					}
				}
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECLicenseFiles.module", ex);
			}
			return String.Empty;
		}

		public static bool								isDevelopment				()
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.isDevelopment.");
			try
			{
				// Development mode is signalled only by the cDevelopment file in the cForce
				// folder, and errors count as the file being absent.
				return SOLNOTECFile.Exists					(SOLNOTECLicensePaths.cForce, SOLNOTECLicensePaths.cDevelopment);
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECLicenseFiles.isDevelopment", ex);
			}
			return false;
		}

		public static bool								flagExists					(string folder, string sku)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.flagExists: " + folder + ", " + sku);
			try
			{
				// A flag file named after the SKU counts, and so does a shared cAll file.
				if (SOLNOTECFile.Exists					(folder, sku))
				{
					return true;
				}
				if (SOLNOTECFile.Exists					(folder, SOLNOTECLicensePaths.cAll))
				{
					return true;
				}
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECLicenseFiles.flagExists", ex);
			}
			return false;
		}
	}
}
