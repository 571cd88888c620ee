/*
 * Decides whether the driver is licensed on this controller. A licence entry (a file name in the
 * licence folders, see SOLNOTECLicenseFiles) licenses the driver when its SKU is the driver's
 * licence ID, the site SKU or a bundle's SKU, and its key is the machine-bound key of that SKU
 * (SOLNOTECLicenseKey.getKey with this controller's MAC).
 * An entered access code that is the machine-bound key of the ID licenses it too, and is kept as
 * an entry. Nothing else does: without a valid entry the driver is unlicensed. The decision is
 * made again every `seconds` and on every applied key, and onLicensed is raised on each change.
 */
namespace SOLNOTEC.License
{
	using System;
	using System.Reflection;

	using SOLNOTEC.Support;

	public class LicenseKey : IDisposable
	{
		private readonly object				locker				= new object();
		private readonly SOLNOTECPolling		polling;
		private string						id					= String.Empty;
		private bool						licensed;
		public Action						onLicensed;

		public LicenseKey(Assembly assembly, int seconds)
		{
			polling							= new SOLNOTECPolling();
			// Its own, not the platform being built: only this key's Dispose ends the re-check.
			polling.scope					= this;
			polling.lowPriority				= true;
			polling.onTimedout				= check;
			polling.onException				= (where, ex) => SOLNOTECLicenseFiles.onException?.Invoke(where, ex);
			polling.Start(seconds);
		}

		public bool							isLicensed			{ get { return licensed; } }

		public void							setID				(string licenseId)
		{
			lock (locker)
			{
				id							= licenseId ?? String.Empty;
			}
			SOLNOTECLicenseFiles.ensureDirs();
			check();
		}

		public void							applyKey			(bool listed, bool changed, string key)
		{
			string							entered				= SOLNOTECLicenseFiles.fileKey(key ?? String.Empty);
			if (listed && changed && entered == machineKey(id))
			{
				SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cRoot, SOLNOTECLicenseFiles.entryName(id, entered));
			}
			check();
		}

		private static string				machineKey			(string sku)
		{
			return SOLNOTECLicenseKey.getKey(sku, SOLNOTECLicenseKey.MAC());
		}

		private bool						covers				(SkuKey entry)
		{
			if (!entry.isEntry)
			{
				return false;
			}
			bool							forID				= entry.sku == id || entry.sku == SOLNOTECLicensePaths.cSiteSku || SOLNOTECLicenseFiles.bundleOfSku(entry.sku) != String.Empty;
			return forID && entry.key != String.Empty && entry.key == machineKey(entry.sku);
		}

		private void						check				()
		{
			bool							now					= false;
			if (id != String.Empty)
			{
				foreach (string folder in new string[] { SOLNOTECLicensePaths.cRoot, SOLNOTECLicensePaths.cExtensions })
				{
					now						= now || SOLNOTECLicenseFiles.list(folder).Exists(covers);
				}
			}
			lock (locker)
			{
				if (now == licensed)
				{
					return;
				}
				licensed					= now;
			}
			onLicensed?.Invoke();
		}

		public void							Dispose				()
		{
			polling.Dispose();
		}
	}
}
