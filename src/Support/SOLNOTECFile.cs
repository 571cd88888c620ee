/*
 * Small file operations on a folder and a bare file name. They throw on failure; callers report.
 */
namespace SOLNOTEC.Support
{
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;

	public static class SOLNOTECFile
	{
		public static void EnsureDirectory(string path)
		{
			Directory.CreateDirectory(path);
		}

		// The bare names of the files in folder that match pattern.
		public static IEnumerable<string> List(string folder, string pattern)
		{
			return Directory.GetFiles(folder, pattern).Select(Path.GetFileName).ToList();
		}

		public static bool Exists(string folder, string name)
		{
			return File.Exists(Path.Combine(folder, name));
		}

		// Writes to a temporary file beside the target and moves it into place.
		public static void WriteAtomic(string folder, string name, string text)
		{
			var target = Path.Combine(folder, name);
			var temporary = target + ".tmp";
			File.WriteAllText(temporary, text);
			File.Move(temporary, target, true);
		}

		public static void Delete(string folder, string name)
		{
			File.Delete(Path.Combine(folder, name));
		}
	}

	/*
	 * Watches whether one file exists. Start reports the present state through onChanged when the
	 * file is there, and every change after that, checked once a second.
	 */
	public class SOLNOTECFileFlag : System.IDisposable
	{
		public System.Action<string, System.Exception> onException;
		public System.Action<bool> onChanged;

		private readonly string folder;
		private readonly string name;
		private System.Threading.Timer timer;
		private volatile bool set;

		public SOLNOTECFileFlag(string folder, string name)
		{
			this.folder = folder;
			this.name = name;
		}

		public bool isSet { get { return set; } }

		public void Start()
		{
			Check(null);
			timer = new System.Threading.Timer(Check, null, 1000, 1000);
		}

		private void Check(object state)
		{
			bool now;
			try
			{
				now = SOLNOTECFile.Exists(folder, name);
			}
			catch (System.Exception ex)
			{
				onException?.Invoke("SOLNOTECFileFlag " + name, ex);
				return;
			}
			lock (this)
			{
				if (now == set) return;
				set = now;
			}
			onChanged?.Invoke(now);
		}

		public void Dispose()
		{
			timer?.Dispose();
		}
	}
}
