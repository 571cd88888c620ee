/*
 * Switches device families between native and generic extensions, and defers releasing saved
 * settings. Each ApplyNative method reads its option: shades also need
 * SOLNOTECHomeVersion.atLeast(4, 13), and power and security need atLeast(4, 14). The first apply
 * records a baseline, and a later change queues one ReplaceNative pass per family; a pending flag
 * per family collapses repeated changes into one pass. ReplaceNative compares the wanted state
 * with the state the current extensions were built with, and rebuilds the matching ones through
 * pairAgain and ReplaceAll. HoldSaved, ScheduleRelease, ReleaseSaved and StopSaving share a
 * generation counter, so only the latest release timer acts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform.Interfaces;
using SOLNOTEC.Support;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
	public partial class CPLLCSDKPlatform : Crestron.DeviceDrivers.SDK.EntityModel.ReflectedAttributeDriverEntity
	{
		/// <summary>
		/// Native state the current extensions were built with; ReplaceNative compares it with the
		/// wanted state.
		/// </summary>
		private bool appliedShades;
		private bool appliedFans;
		private bool appliedPower;
		private bool appliedSensors;
		private bool appliedSecurity;

		/// <summary>
		/// 1 while a ReplaceNative pass for that family is queued; Interlocked.Exchange lets only
		/// the caller that flips it from 0 queue a pass.
		/// </summary>
		private int shadesPending;
		private int fansPending;
		private int powerPending;
		private int sensorsPending;
		private int securityPending;

		private readonly object savedLock = new object();
		private SOLNOTECTimer releaseTimer;
		/// <summary>
		/// Incremented by every ScheduleRelease and by StopSaving, so only the newest timer's
		/// ReleaseSaved does anything.
		/// </summary>
		private int releaseGeneration;
		private bool savingStopped;

		private void ApplyNativeShades()
		{
			bool requested = this.GetSerialIO().getBool(SDKConfigurationItems.CONFIG_ENHANCED_SHADES);
			bool enabled = requested && SOLNOTEC.License.SOLNOTECHomeVersion.atLeast(4, 13, false);
			// Never true on the first apply; for example, a first apply with true sets
			// appliedShades to true and queues nothing, and a later apply with false queues one
			// pass.
			bool changed = this.shadesConfigured && enabled != this.useNativeShades;
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(ApplyNativeShades)} requested:{requested} enabled:{enabled} changed:{changed}");
			if (!this.shadesConfigured)
			{
				this.appliedShades = enabled;
			}
			this.SetUseNativeShades(enabled);
			this.shadesConfigured = true;
			if (changed && Interlocked.Exchange(ref this.shadesPending, 1) == 0)
			{
				ThreadPool.QueueUserWorkItem(new WaitCallback(this.OnShadesChanged));
			}
		}

		private void ApplyNativeFans()
		{
			bool enabled = this.GetSerialIO().getBool(SDKConfigurationItems.CONFIG_ENHANCED_FANS);
			bool changed = this.fansConfigured && enabled != this.useNativeFans;
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(ApplyNativeFans)} enabled:{enabled} changed:{changed}");
			if (!this.fansConfigured)
			{
				this.appliedFans = enabled;
			}
			this.SetUseNativeFans(enabled);
			this.fansConfigured = true;
			if (changed && Interlocked.Exchange(ref this.fansPending, 1) == 0)
			{
				ThreadPool.QueueUserWorkItem(new WaitCallback(this.OnFansChanged));
			}
		}

		private void ApplyNativeSensors()
		{
			bool enabled = this.GetSerialIO().getBool(SDKConfigurationItems.CONFIG_ENHANCED_SENSORS);
			bool changed = this.sensorsConfigured && enabled != this.useNativeSensors;
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(ApplyNativeSensors)} enabled:{enabled} changed:{changed}");
			if (!this.sensorsConfigured)
			{
				this.appliedSensors = enabled;
			}
			this.SetUseNativeSensors(enabled);
			this.sensorsConfigured = true;
			if (changed && Interlocked.Exchange(ref this.sensorsPending, 1) == 0)
			{
				ThreadPool.QueueUserWorkItem(new WaitCallback(this.OnSensorsChanged));
			}
		}

		private void ApplyNativePower()
		{
			bool requested = this.GetSerialIO().getBool(SDKConfigurationItems.CONFIG_ENHANCED_POWER);
			bool enabled = requested && SOLNOTEC.License.SOLNOTECHomeVersion.atLeast(4, 14, false);
			bool changed = this.powerConfigured && enabled != this.useNativePower;
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(ApplyNativePower)} requested:{requested} enabled:{enabled} changed:{changed}");
			if (!this.powerConfigured)
			{
				this.appliedPower = enabled;
			}
			this.SetUseNativePower(enabled);
			this.powerConfigured = true;
			if (changed && Interlocked.Exchange(ref this.powerPending, 1) == 0)
			{
				ThreadPool.QueueUserWorkItem(new WaitCallback(this.OnPowerChanged));
			}
		}

		private void ApplyNativeSecurity()
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(ApplyNativeSecurity)}");
			bool requested = this.GetSerialIO().getBool(SDKConfigurationItems.CONFIG_ENHANCED_SECURITY);
			bool enabled = requested && SOLNOTEC.License.SOLNOTECHomeVersion.atLeast(4, 14, false);
			bool changed = this.securityConfigured && enabled != this.useNativeSecurity;
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(ApplyNativeSecurity)} requested:{requested} enabled:{enabled} changed:{changed}");
			if (!this.securityConfigured)
			{
				this.appliedSecurity = enabled;
			}
			this.SetUseNativeSecurity(enabled);
			this.securityConfigured = true;
			if (changed && Interlocked.Exchange(ref this.securityPending, 1) == 0)
			{
				ThreadPool.QueueUserWorkItem(new WaitCallback(this.OnSecurityChanged));
			}
		}

		private void ReplaceNative(int family)
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(ReplaceNative)} with {family}");
			try
			{
				lock (this.nativeLock)
				{
					// The pending flag is cleared before any other check, so a change arriving
					// during this pass queues a new one.
					if (family == 0)
					{
						Interlocked.Exchange(ref this.shadesPending, 0);
					}
					else if (family == 1)
					{
						Interlocked.Exchange(ref this.fansPending, 0);
					}
					else if (family == 3)
					{
						Interlocked.Exchange(ref this.sensorsPending, 0);
					}
					else if (family == 4)
					{
						Interlocked.Exchange(ref this.securityPending, 0);
					}
					else
					{
						Interlocked.Exchange(ref this.powerPending, 0);
					}
					if (this.closing)
					{
						return;
					}
					var wanted = false;
					switch (family)
					{
						case 0:
							wanted = this.useNativeShades;
							break;
						case 1:
							wanted = this.useNativeFans;
							break;
						case 3:
							wanted = this.useNativeSensors;
							break;
						case 4:
							wanted = this.useNativeSecurity;
							break;
						default:
							wanted = this.useNativePower;
							break;
					}
					var applied = false;
					switch (family)
					{
						case 0:
							applied = this.appliedShades;
							break;
						case 1:
							applied = this.appliedFans;
							break;
						case 3:
							applied = this.appliedSensors;
							break;
						case 4:
							applied = this.appliedSecurity;
							break;
						default:
							applied = this.appliedPower;
							break;
					}
					// Nothing is rebuilt when the wanted state equals the applied state, for
					// example after an option was turned on and off again before this pass ran.
					if (wanted == applied) return;

					// The applied state is updated before rebuilding, so extensions whose rebuild
					// fails are not retried by a later pass.
					if (family == 0)
					{
						this.appliedShades = wanted;
					}
					else if (family == 1)
					{
						this.appliedFans = wanted;
					}
					else if (family == 3)
					{
						this.appliedSensors = wanted;
					}
					else if (family == 4)
					{
						this.appliedSecurity = wanted;
					}
					else
					{
						this.appliedPower = wanted;
					}
					var pending = new List<PendingPair>();
					List<KeyValuePair<string, IPlatformExtension>> current;
					lock (this.extensionsLock)
					{
						current = this.GetExtensions().ToList();
					}
					foreach (KeyValuePair<string, IPlatformExtension> entry in current)
					{
						CPLLCSDKPlatformExtension extension = entry.Value as CPLLCSDKPlatformExtension;
						if (extension != null && extension.Device != null)
						{
							bool matches;
							switch (family)
							{
								case 0:
									// Shades also cover covers, and power covers relay lists plus
									// models whose UxCategory is PowerController.
									matches = extension is CPLLCSDKPairedShade || extension is CPLLCSDKPairedCover;
									break;
								case 1:
									matches = extension is CPLLCSDKPairedFan;
									break;
								case 3:
									matches = extension is CPLLCSDKPairedSensor;
									break;
								case 4:
									matches = extension is CPLLCSDKPairedSecurity;
									break;
								default:
									matches = extension is CPLLCSDKPairedListRelays ||
											(extension is CPLLCSDKPairedModel model &&
											model.UxCategory == DeviceUxCategory.PowerController);
									break;
							}
							if (matches)
							{
								IPlatformExtension pairedAgain = this.pairAgain(extension, extension.Device);
								this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(ReplaceNative)} {extension.ControllerId}: {(pairedAgain == null ? "recreated incorrectly" : "recreated correctly")}");
								// An extension that pairAgain cannot rebuild is left as it is.
								if (pairedAgain != null)
								{
									pending.Add(new PendingPair
									{
										key			= entry.Key,
										extension	= extension,
										replacement	= pairedAgain
									});
								}
							}
						}
					}
					this.ReplaceAll(pending);
				}
			}
			catch (Exception e)
			{
				this.onException($"{nameof(CPLLCSDKPlatform)}.{nameof(ReplaceNative)}", e);
			}
		}

		/// <summary>
		/// Outlets always count as plain relays, and switches only when isPlain is set.
		/// </summary>
		private static bool IsPlainRelay(IPlatformExtension extension)
		{
			if (extension is CPLLCSDKPairedOutlet)
			{
				return true;
			}
			return (extension as CPLLCSDKPairedSwitch)?.isPlain ?? false;
		}

		/// <summary>
		/// Keyed by relay ID; when the extension has no remake, a factory for a plain outlet on the
		/// same relay is stored.
		/// </summary>
		private void RememberRemake(SOLNOTEC.BaseClass.SOLNOTECRelayDevice relay, IPlatformExtension extension)
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(RememberRemake)} {relay.ID} for {extension}");
			Func<bool, IPlatformExtension> remake = (extension as CPLLCSDKPlatformExtension)?.remake;
			if (remake == null)
			{
				remake = debugging => new CPLLCSDKPairedOutlet(this, relay, debugging);
			}
			lock (this.relayRemakes)
			{
				this.relayRemakes[relay.ID] = remake;
			}
		}

		/// <summary>
		/// The light-created delegate is built once from DelegateCache.Instance and cached in
		/// lightCreator; onApplied comes from a per-light context that holds this platform and the
		/// light.
		/// </summary>
		private CPLLCSDKPairedLight CreatePairedLight(SOLNOTECRelayAsLight light)
		{
			var context = new LightPairingContext()
			{
				platform	= this,
				light		= light
			};
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(CreatePairedLight)} {context.light.ID}");
			return new CPLLCSDKPairedLight(this, context.light, this.IsDebugging(),
				DelegateCache.lightCreator ?? (DelegateCache.lightCreator = DelegateCache.Instance.OnLightCreated))
			{
				onApplied = context.OnApplied
			};
		}

		/// <summary>
		/// Unpairs every extension first, publishes once, pauses, then pairs each replacement under
		/// its recorded category (the default value if none was recorded); each item's errors are
		/// logged so the others still proceed.
		/// </summary>
		private void ReplaceAll(List<PendingPair> pairs)
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(ReplaceAll)} {pairs.Count}");
			if (pairs.Count == 0)
			{
				return;
			}
			foreach (PendingPair pending in pairs)
			{
				this.UnpairDevice(pending.extension, pending.key);
			}
			this.onEnd();
			Thread.Sleep(2000);
			foreach (PendingPair pending in pairs)
			{
				try
				{
					//  don't bother linking if we're closing
					if (this.closing)
					{
						this.DisposeExtension(pending.replacement);
						continue;
					}
					DeviceUxCategory ux;
					lock (this.entitiesLock)
					{
						this.categoriesByDevice.TryGetValue(pending.key, out ux);
					}
					this.NotifyPairedAgain(pending.extension, pending.replacement, pending.extension.Device);
					this.DisposeExtension(pending.extension);
					this.PairDevice(pending.replacement, pending.extension.Device, ux, true);
				}
				catch (Exception e)
				{
					this.onException($"replacing platform extension {pending.extension.ControllerId}", e);
				}
				finally
				{
					//	tell this driver that it can rediscover the device again
					lock (this.extensionsLock)
					{
						this.replacingDevices.Remove(pending.key);
					}
					this.DisposeExtension(pending.extension);
				}
			}
			this.onEnd();
		}

		/// <summary>
		/// Detaches the extension from platform events and tells it that it is disconnected,
		/// withdraws its entity and managed device, reserves the device ID for the swap and removes
		/// it from the map; it does not dispose the extension.
		/// </summary>
		private void UnpairDevice(IPlatformExtension extension, string key)
		{
			string controllerId = ((ReflectedAttributeDriverEntity)extension).ControllerId;
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(UnpairDevice)} {controllerId}");
			this.onPlatformLicense -= extension.onLicenseStateChanged;
			this.onPlatformDebug -= extension.onDebuggingStateChange;
			this.onPlatformDisconnect -= extension.onPlatformDisconnect;
			extension.onPlatformDisconnect();
			lock (this.entitiesLock)
			{
				ConfigurableDriverEntity entity;
				// An entity still in the pending list is simply taken out; otherwise its
				// controller ID goes to removedKeys for the next onEnd.
				if (!(this.entitiesByController.TryGetValue(controllerId, out entity) && this.GetConfigurableEntities().Remove(entity)))
				{
					this.GetRemovedKeys().Add(controllerId);
				}
				this.entitiesByController.Remove(controllerId);
				this.SetManagedDevice(controllerId, null);
			}
			lock (this.extensionsLock)
			{
				this.replacingDevices.Add(key);
				this.GetExtensions().Remove(key);
			}
		}

		/// <summary>
		/// Holds saved values unless saving has stopped, and schedules their release after 300 as a
		/// fallback.
		/// </summary>
		private void HoldSaved()
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(HoldSaved)}");
			lock (this.savedLock)
			{
				if (this.savingStopped)
				{
					return;
				}
				this.GetSerialIO()?.holdSaved();
			}
			this.ScheduleRelease(300);
		}

		/// <summary>
		/// Disposes any earlier timer and captures a new generation in the closure; once saving has
		/// stopped, no timer is created.
		/// </summary>
		private void ScheduleRelease(int delay)
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(ScheduleRelease)} in {delay}");
			lock (this.savedLock)
			{
				this.releaseTimer?.Dispose();
				this.releaseTimer = null;
				int generation = ++this.releaseGeneration;
				if (!this.savingStopped)
				{
					this.releaseTimer = new SOLNOTECTimer(() => this.ReleaseSaved(generation), delay, false, false);
				}
			}
		}

		private void ReleaseSaved(int generation)
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(ReleaseSaved)} {generation}");
			try
			{
				lock (this.savedLock)
				{
					// A timer from an older generation, or one firing after StopSaving, does
					// nothing; releaseSaved itself is called outside the lock.
					if (generation != this.releaseGeneration || this.savingStopped)
					{
						return;
					}
					this.releaseTimer?.Dispose();
					this.releaseTimer = null;
				}
				this.GetSerialIO()?.releaseSaved();
			}
			catch (Exception e)
			{
				this.onException($"{nameof(CPLLCSDKPlatform)}.{nameof(ReleaseSaved)}", e);
			}
		}

		/// <summary>
		/// Stops saving for good: pending timers are cancelled by bumping the generation, and
		/// values still held are released once.
		/// </summary>
		private void StopSaving()
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(StopSaving)}");
			try
			{
				lock (this.savedLock)
				{
					this.savingStopped = true;
					this.releaseGeneration++;
					this.releaseTimer?.Dispose();
					this.releaseTimer = null;
				}
				if (this.GetSerialIO() != null && this.GetSerialIO().isHolding)
				{
					this.GetSerialIO().releaseSaved();
				}
			}
			catch (Exception e)
			{
				this.onException($"{nameof(CPLLCSDKPlatform)}.{nameof(StopSaving)}", e);
			}
		}

		/// <summary>
		/// One extension waiting to be swapped: its map key, the old extension and its replacement
		/// from pairAgain.
		/// </summary>
		private sealed class PendingPair
		{
			public string						key;
			public CPLLCSDKPlatformExtension	extension;
			public IPlatformExtension			replacement;
		}

		private sealed partial class LightPairingContext
		{
			public CPLLCSDKPlatform		platform;
			public SOLNOTECRelayAsLight	light;
		}

		private sealed partial class DelegateCache
		{
			public static readonly DelegateCache Instance = new DelegateCache();
			public static Action<CPLLCSDKPairedLight> lightCreator;
		}
	}
}
