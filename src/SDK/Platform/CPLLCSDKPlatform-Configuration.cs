/*
 * Applies configuration from the SDK's data-driven controller. ApplyConfigurationItems resets the
 * errors and works out resendLive. It ignores token steps and answers transport reconnects by
 * resending the live state. Otherwise it holds saved values, pushes the new values into the IO
 * object, reads the temperature scale and remembered relays, applies each native option the
 * configuration declares, and finally applies the license subset key. Helpers such as
 * invalidOption and noAnswer collect messages per item. handleApplyConfigurationItemsReturn
 * filters and returns those messages and schedules the saved values to be released.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Platform
{
	public partial class CPLLCSDKPlatform : Crestron.DeviceDrivers.SDK.EntityModel.ReflectedAttributeDriverEntity
	{
		/// <summary>
		/// Item IDs marked by noAnswer; replaced with a new set at the start of every apply.
		/// </summary>
		private HashSet<string> hushedErrors = new HashSet<string>();

		protected virtual ConfigurationItemErrors ApplyConfigurationItems(
			Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction		action,
			string																									stepId,
			IDictionary<string, DriverEntityValue?>																	values)
		{
			this.onConsole?.Invoke(nameof(CPLLCSDKPlatform) + " " + nameof(ApplyConfigurationItems) + " for " + stepId + " " + action);
			//	setup the resendLive to be the first thing we do, and everyone else to not be the first thing...
			SOLNOTECPolling.ambient = this;
			// Errors from any earlier apply are dropped, so each apply reports only its own.
			this.SetErrors(new Dictionary<string, string>());
			this.hushedErrors = new HashSet<string>();
			// True only for the first apply, and only if that apply is synchronous; for example, a
			// first synchronous apply of a non-token step sets it true and consumes
			// firstConfiguration, so the next apply sets it false.
			this.resendLive = this.firstConfiguration &&
						 action == Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction.Synchronous;
			// Token steps and reconnects leave firstConfiguration as it is, so the next real step
			// can still count as the first.
			if (action != Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction.TransportReconnected &&
				  stepId != SDKConfigurationSteps.STEP_TOKEN)
			{
				this.firstConfiguration = false;
			}
			//	ignore the token steps
			if (stepId == SDKConfigurationSteps.STEP_TOKEN) return null;
			//	handle reconnects
			if (action == Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction.TransportReconnected)
			{
				this.GetSerialIO()?.resendLive();
				return null;
			}
			//	handle the real thing...
			this.HoldSaved();
			this.GetSerialIO().Update(values);
			if (this.GetAttributes().ContainsKey(SDKConfigurationItems.CONFIG_TEMP_SCALE))
			{
				this.SetTempScale(this.GetSerialIO().getString(SDKConfigurationItems.CONFIG_TEMP_SCALE));
			}
			// Loads the remembered relays only if the item is declared; LoadRememberedRelays
			// itself runs its body once.
			if (this.HasPairedKeysSetting())
			{
				this.LoadRememberedRelays();
			}

			//	forward to the native platforms
			if (this.GetAttributes().ContainsKey(SDKConfigurationItems.CONFIG_ENHANCED_SHADES))
			{
				this.ApplyNativeShades();
			}
			if (this.GetAttributes().ContainsKey(SDKConfigurationItems.CONFIG_ENHANCED_FANS))
			{
				this.ApplyNativeFans();
			}
			if (this.GetAttributes().ContainsKey(SDKConfigurationItems.CONFIG_ENHANCED_SENSORS))
			{
				this.ApplyNativeSensors();
			}
			if (this.GetAttributes().ContainsKey(SDKConfigurationItems.CONFIG_ENHANCED_POWER))
			{
				this.ApplyNativePower();
			}
			if (this.GetAttributes().ContainsKey(SDKConfigurationItems.CONFIG_ENHANCED_SECURITY))
			{
				this.ApplyNativeSecurity();
			}

			var subsetPropertyListed = this.GetAttributes().ContainsKey(SDKConfigurationItems.CONFIG_LICENSE_SUBSET);
			// The stored key is replaced only when the item changed, but applyKey is called on
			// every apply with both flags and the current stored key.
			var subsetPropertyChanged = subsetPropertyListed && this.GetAttributes()[SDKConfigurationItems.CONFIG_LICENSE_SUBSET].Changed;
			if (subsetPropertyChanged)
			{
				this.SetKeyValue(this.GetSerialIO().getString(SDKConfigurationItems.CONFIG_LICENSE_SUBSET));
			}
			this.GetLicense().applyKey(subsetPropertyListed, subsetPropertyChanged, this.GetKeyValue());

			return this.handleApplyConfigurationItemsReturn();
		}

		/// <summary>
		/// Acts only when the switch state differs from the cached one: it routes the switch and IO
		/// console output to toConsole, or cuts it off, then raises onPlatformDebug.
		/// </summary>
		protected virtual void handleDebug()
		{
			var isOn = this.GetDebugSwitch().isOn;
			if (isOn == this.IsDebugging()) return;
			this.SetDebugging(isOn);
			this.GetDebugSwitch().onConsole = isOn ? this.toConsole : null;
			this.onConsole?.Invoke($"'{nameof(CPLLCSDKPlatform)}' declaring debugging '{isOn}'");
			if (this.GetSerialIO() != null) this.GetSerialIO().onConsole = isOn ? this.toConsole : null;
			this.onPlatformDebug?.Invoke(isOn);
		}
		protected virtual void handleDisconnect()
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(handleDisconnect)}");
			this.onPlatformDisconnect?.Invoke();
		}

		/// <summary>
		/// Each of these helpers hands the errors dictionary and the IO object to the matching
		/// CPLLCIO method.
		/// </summary>
		protected void invalidIPAddress()
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}::{nameof(invalidIPAddress)}");
			CPLLCIO.invalidIPAddress(this.GetErrors(), this.GetSerialIO());
		}
		protected void invalidUsernamePassword()
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}::{nameof(invalidUsernamePassword)}");
			CPLLCIO.invalidUsernamePassword(this.GetErrors(), this.GetSerialIO());
		}

		protected void invalidToken()
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}::{nameof(invalidToken)}");
			CPLLCIO.invalidToken(this.GetErrors(), this.GetSerialIO());
		}

		protected void invalidURL()
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}::{nameof(invalidURL)}");
			CPLLCIO.invalidURL(this.GetErrors(), this.GetSerialIO());
		}

		protected void invalidOption(string id, string message)
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}::{nameof(invalidOption)} {id} is invalid: {message}");
			// Appends messages for the same item; for example, "bad port" then "timeout" gives
			// "bad port, timeout".
			this.GetErrors()[id] = this.GetErrors().TryGetValue(id, out var s) ? s + ", " + message : message;
		}
		protected void noAnswer(string id, string message)
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}::{nameof(noAnswer)} {id} is invalid: {message}");
			// Recorded as a normal error and also hushed, so FilterResendErrors can drop it during
			// a resend.
			this.invalidOption(id, message);
			this.hushedErrors.Add(id);
		}

		protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}::{nameof(handleApplyConfigurationItemsReturn)} errors=({this.GetErrors().Count})");
			//  if we're resendLive then we don't need to display errors because
			//  they will have been sent earlier...
			this.FilterResendErrors();
			// Replaces the longer release that HoldSaved scheduled with a shorter one.
			this.ScheduleRelease(5);
			// Returns null when there are no errors; otherwise the summary is the first value in
			// the dictionary's enumeration order.
			if (this.GetErrors().Count <= 0) return null;
			return new ConfigurationItemErrors(this.GetErrors(), this.GetErrors().Values.ToList()[0]);
		}

		/// <summary>
		/// Filters only while resendLive is set and retry polling is active; it then removes items
		/// whose message is "Not Implemented" or whose key is hushed.
		/// </summary>
		private void FilterResendErrors()
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(FilterResendErrors)} resendLive={this.resendLive}");
			if (!this.resendLive) return;
			lock (this.linkLock)
			{
				if (this.linkPolling == null) return;
			}
			// Keys are collected first and removed afterwards, since removing from the dictionary
			// while enumerating it would throw.
			List<string> hushed = (from error in this.GetErrors()
					   where this.IsHushed(error)
					   select error.Key).ToList<string>();
			foreach (string key in hushed)
			{
				this.GetErrors().Remove(key);
			}
			if (hushed.Count > 0)
			{
				this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(FilterResendErrors)} hush hush, {hushed.Count} configuration changes...");
			}
		}
	}
}
