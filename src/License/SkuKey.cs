/*
 * One licence entry as parsed from its file name: the SKU, key, ID, version and bundle fields, and
 * whether the name was an entry at all.
 */
namespace SOLNOTEC.License
{
	public class SkuKey
	{
		public string sku;
		public string key;
		public string id;
		public string version;
		public string bundle;
		public bool isEntry;
	}
}
