/*
 * Logging helpers and the small handlers wired into other objects. onConsole yields the sink only
 * while debugging, so a call written as onConsole?.Invoke skips building its message string
 * entirely when debugging is off. onException always writes to the Crestron error log, and also to
 * the console when debugging. The change handlers map each native option to the ReplaceNative
 * code: 0 for shades, 1 for fans, 2 for power, 3 for sensors and 4 for security.
 */
using System;

namespace SOLNOTEC.SDK.Platform
{
	public partial class CPLLCSDKPlatform : Crestron.DeviceDrivers.SDK.EntityModel.ReflectedAttributeDriverEntity
	{
		/// <summary>
		/// Yields the sink regardless of debugging; handed to the debug switch and IO object when
		/// debugging turns on.
		/// </summary>
		protected System.Action<string> toConsole => this.consoleSink;
		private System.Action<string> consoleSink;
		protected System.Action<string> onConsole => this.IsDebugging() ? this.consoleSink : null;
		protected void onException(string area, Exception ex)
		{
			this.onError($"{area}: {ex.Message}");
			Crestron.SimplSharp.ErrorLog.Error($"{area}: {ex.Message}");
		}

		protected void onError(string message)
		{
			this.onConsole?.Invoke($"//	{this.GetLogName()}");
			this.onConsole?.Invoke($"//	{this.GetLogName()}: {message}");
			this.onConsole?.Invoke($"//	{this.GetLogName()}");
		}
		/// <summary>
		/// Writes through the debug switch, which must already exist.
		/// </summary>
		private void LogToSwitch(string text) => this.GetDebugSwitch().Log(text);
		private void OnDebugChanged(bool isOn)
		{
			this.handleDebug();
		}

		private bool																				IsLoggerDebugEnabled()
		{
			return this.GetResources()?.InitLogger?.DebugEnabled ?? false;
		}

		private void OnDequeued(System.Tuple<string, System.Action> entry) => this.RunQueuedLink(entry.Item1, entry.Item2);

		private void OnLicensed()
		{
			this.onConsole?.Invoke($"__SDKPlatform.{nameof(OnLicensed)} required.[ isLicensed:{this.GetLicense().isLicensed } ]");
			// Raised on every license change, whichever way it goes, before the result is logged.
			this.onPlatformLicense?.Invoke(this.GetLicense().isLicensed);
			if (this.GetLicense().isLicensed)
			{
				this.onConsole?.Invoke($"//	{this.GetLogName()} is licensed");
				return;
			}
			this.onError($"//	{this.GetLogName()} is not licensed");
		}
		private void ExtensionConsole(string text) => this.onConsole?.Invoke(text);
		private void OnShadesChanged(object state) => this.ReplaceNative(0);
		private void OnFansChanged(object state) => this.ReplaceNative(1);
		private void OnSensorsChanged(object state) => this.ReplaceNative(3);
		private void OnPowerChanged(object state) => this.ReplaceNative(2);
		private void OnSecurityChanged(object state) => this.ReplaceNative(4);
		private void OnRememberedRelaysLoaded(object state) => this.ApplyRememberedRelays();

		/// <summary>
		/// An error is hushed when its message is "Not Implemented" or its key was marked by
		/// noAnswer.
		/// </summary>
		private bool IsHushed(System.Collections.Generic.KeyValuePair<string, string> error) => error.Value == "Not Implemented" || this.hushedErrors.Contains(error.Key);
	}
}
