/*
 * Decides whether debug logging is on for one driver assembly. It combines the start-up setting,
 * two SOLNOTECFileFlag watchers on the debug folder (one for the assembly's name, one for cAll)
 * and an optional caller-supplied alsoOn check run through SOLNOTECPolling. Every source converges
 * on showChanged, which recomputes the combined state under a lock, prints the change, starts the
 * logger when turning on and raises onChanged. alsoOn and the callbacks must be set before Start,
 * which creates the watchers and polling; Dispose stops them.
 */
namespace SOLNOTEC.License
{
	using System;
	using System.Reflection;

	using Crestron.SimplSharp;

	using SOLNOTEC.Support;

	public class SOLNOTECDebugSwitch : IDisposable
	{
		private bool					debugging				= false;
		private SOLNOTECLogger				logger					= new SOLNOTECLogger();
		private Assembly				assembly				= null;
		private string					driver					= null;
		private string					version					= "[unknown version]";
		private bool					atStart					= false;
		private SOLNOTECFileFlag			flagSKU					= null;
		private SOLNOTECFileFlag			flagAll					= null;
		private SOLNOTECPolling			polling					= null;
		private bool					flagAlsoOn				= false;
		private bool					disposed				= false;
		private object					locker					= new object();
		public Action<bool>				onChanged;
		public Action<string, Exception>
										onException;
		public Action<string>			onConsole;
		public Func<bool>				alsoOn;

		public SOLNOTECDebugSwitch			(Assembly assembly, string module, bool atStart)
		{
			this.assembly			= assembly;
			driver					= module;
			this.atStart			= atStart;
			// This only sets the state. The flag watchers are not created until Start, so with
			// atStart false debugging stays off until then.
			setOn					(atStart);
			if (isOn)
			{
				startLogging		();
			}
		}

		public SOLNOTECLogger							Logger						{ get { return logger; } }
		private void								setLogger					(SOLNOTECLogger value)		{ logger = value; }
		public bool									isOn						{ get { return debugging; } }
		private void								setOn						(bool value)		{ debugging = value; }
		public string								driverVersion				{ get { return version; } }
		private void								setDriverVersion			(string value)		{ version = value; }
		public void									Dispose						()
		{
			onConsole?.Invoke("SOLNOTECDebugSwitch.Dispose.");
			disposed			= true;
			polling?.Dispose		();
			flagSKU?.Dispose		();
			flagAll?.Dispose		();
			Logger?.Stop			();
			return;
		}

		public void									Start						()
		{
			string							dllName		= assembly.GetName().Name;
			setDriverVersion		(SOLNOTECLicenseFiles.driverVersion(assembly));
			// driverVersion returns an empty string when the resource holds no version, so the
			// default text is put back for console messages.
			if (driverVersion == String.Empty)
			{
				setDriverVersion	("[unknown version]");
			}
			onConsole?.Invoke("SOLNOTECDebugSwitch.Start: " + dllName);
			if (atStart)
			{
				CrestronConsole.PrintLine(driver + ": " + driverVersion + " debugging");
			}
			flagSKU					= new SOLNOTECFileFlag(SOLNOTECLicensePaths.cDebug, dllName);
			flagAll					= new SOLNOTECFileFlag(SOLNOTECLicensePaths.cDebug, SOLNOTECLicensePaths.cAll);
			foreach (SOLNOTECFileFlag flag in new SOLNOTECFileFlag[] { flagSKU, flagAll })
			{
				flag.onException			= flagException;
				flag.onChanged				= flagChanged;
				flag.Start					();
			}
			// Without an alsoOn callback no polling is created, and later changes come only from
			// the flag files.
			if (alsoOn == null)
			{
				return;
			}
			polling				= new SOLNOTECPolling();
			polling.lowPriority	= false;
			polling.onException	= pollingException;
			polling.onTimedout	= showAlsoOn;
			polling.Start(30);
			// Runs once right away so the extra check applies without waiting for the first poll.
			showAlsoOn			();
		}

		public void									Log							(string message)
		{
			Logger.Log(message);
		}

		private void								showAlsoOn					()
		{
			if (disposed)
			{
				return;
			}
			bool							alsoOnFlag		= false;
			try
			{
				// An exception from alsoOn is reported and treated as false, which can switch
				// debugging off.
				alsoOnFlag		= alsoOn?.Invoke() ?? false;
			}
			catch (Exception e)
			{
				onException?.Invoke("showAlsoOn checking extra flags", e);
			}
			if (alsoOnFlag == flagAlsoOn)
			{
				return;
			}
			flagAlsoOn						= alsoOnFlag;
			showChanged						();
		}

		private void								showChanged					()
		{
			onConsole?.Invoke("SOLNOTECDebugSwitch.showChanged.");
			if (disposed)
			{
				return;
			}
			bool							on;
			lock (locker)
			{
				// atStart keeps debugging on permanently. Otherwise any one source is enough; for
				// example, the all-drivers flag file alone turns it on.
				on							= atStart || flagAlsoOn || (flagSKU?.isSet ?? false) || (flagAll?.isSet ?? false);
				if (on == isOn)
				{
					return;
				}
				CrestronConsole.PrintLine(driver + ": " + driverVersion + " debugging " + (on ? "ON" : "OFF"));
				setOn					(on);
				// Turning off only flips the flag and leaves the logger running.
				if (on)
				{
					startLogging		();
				}
			}
			// Raised after the lock is released, and only when the state actually changed.
			onChanged?.Invoke(on);
		}

		private void								startLogging				()
		{
			Logger.Start();
			// An existing displayMessage handler is kept; otherwise messages go to the console
			// prefixed with the driver name.
			if (Logger.displayMessage == null)
			{
				Logger.displayMessage = showMessage;
			}
		}

		private void								flagException				(string message, Exception ex)
		{
			onException?.Invoke(message, ex);
		}

		private void								flagChanged					(bool target)
		{
			showChanged						();
		}

		private void								pollingException			(string key, Exception ex)
		{
			onException?.Invoke(key, ex);
		}

		private void								showMessage					(string text)
		{
			CrestronConsole.PrintLine(driver + ": " + text);
		}
	}
}
