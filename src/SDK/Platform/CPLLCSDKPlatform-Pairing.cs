/*
 * Pairs devices as child entities and keeps relays shown as lights in step with the remembered
 * list. PairDevice is the single pairing path. It refuses duplicates, turns remembered relays into
 * lights, creates the HVAC overview on demand and subscribes platform events. It then registers
 * the entity for the next onEnd, links the extension and records it; any failure rolls all of this
 * back and rethrows. The remembered list is stored as sorted IDs joined by pipes, and each change
 * restarts a delay timer for ApplyRememberedRelays. That method uses ReplaceRelay to swap a device
 * between outlet and light: unpair, publish, wait, then pair again with replacing set.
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
		/// Restarted on every change in SetRelayRemembered, so a burst of changes leads to one
		/// ApplyRememberedRelays run after the last one; guarded by the rememberedRelays lock.
		/// </summary>
		private SOLNOTECTimer relayTimer;

		/// <summary>
		/// Entry point for a newly found device; replacing is false, so IDs waiting for a swap are
		/// refused.
		/// </summary>
		protected void establishPairedDevice(
			SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension	paired
		,	SOLNOTEC.BaseClass.SOLNOTECBaseDevice						device
		,	SOLNOTEC.SDK.Definitions.DeviceUxCategory				ux)
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(establishPairedDevice)} with {device.ID} as {ux}");
			//	just a single device...
			this.PairDevice(paired, device, ux, false);
		}

		private void PairDevice(
			SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension	paired
		,	SOLNOTEC.BaseClass.SOLNOTECBaseDevice						device
		,	SOLNOTEC.SDK.Definitions.DeviceUxCategory				ux
		,	bool												replacing)
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(PairDevice)} {device.ID} as {ux} replacing:{replacing}");
			IPlatformExtension existing;
			bool skip;
			lock (this.extensionsLock)
			{
				skip = this.GetExtensions().TryGetValue(device.ID, out existing);
				// Skips when the ID is already paired, the platform is closing, the same ID is
				// already being paired, or it is reserved for a swap and this is not the swapping
				// call.
				skip = skip || this.closing || this.pairingDevices.Contains(device.ID) || !replacing && this.replacingDevices.Contains(device.ID);
				if (!skip)
				{
					this.pairingDevices.Add(device.ID);
				}
			}
			if (skip)
			{
				this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(PairDevice)} {device.ID} (" + device.Name + ") is already paired");
				// An unused instance is disposed unless it is the very extension already stored,
				// so a repeated call with the same object leaves the live one intact.
				if (existing != paired)
				{
					this.DisposeExtension(paired);
				}
				return;
			}
			bool subscribed = false;
			ConfigurableDriverEntity configurable = null;
			string controllerId = null;
			try
			{
				SOLNOTECRelayDevice relay = device as SOLNOTECRelayDevice;
				// A plain relay on the remembered list is paired as a light instead: the outlet's
				// remake is kept for a later swap back, the category becomes Light, and the outlet
				// instance is disposed.
				if (IsPlainRelay(paired) && relay != null && this.IsRelayRemembered(relay))
				{
					IPlatformExtension outlet = paired;
					this.RememberRemake(relay, outlet);
					SOLNOTECRelayAsLight light = new SOLNOTECRelayAsLight(relay);
					paired = this.CreatePairedLight(light);
					ux = DeviceUxCategory.Light;
					this.DisposeExtension(outlet);
				}
				CPLLCHVACDevice hvac = device as CPLLCHVACDevice;
				// The overview is created at most once under hvacLock; CreateHvacOverview pairs it
				// through this same method, and that nested call is what sets hvacOverview.
				if (hvac != null && this.useHVACOverview)
				{
					lock (this.hvacLock)
					{
						if (this.hvacOverview == null && !this.hvacOverviewFailed)
						{
							try
							{
								this.CreateHvacOverview();
							}
							catch (Exception ex)
							{
								this.onException("creating the HVAC overview", ex);
							}
							if (this.hvacOverview == null)
							{
								this.hvacOverviewFailed = true;
							}
						}
					}
				}
				// Subscribed before anything else that can throw, so the catch block knows from
				// subscribed whether to unsubscribe.
				this.onPlatformLicense += paired.onLicenseStateChanged;
				this.onPlatformDebug += paired.onDebuggingStateChange;
				this.onPlatformDisconnect += paired.onPlatformDisconnect;
				subscribed = true;
				// These casts throw if the extension is not both a ReflectedAttributeDriverEntity
				// and an IPlatformDevice, and the catch block then rolls back.
				ReflectedAttributeDriverEntity driverEntity = (ReflectedAttributeDriverEntity)paired;
				IPlatformDevice platformDevice = (IPlatformDevice)paired;
				configurable = new ConfigurableDriverEntity(driverEntity.ControllerId, driverEntity, platformDevice.ConfigurationController);
				controllerId = driverEntity.ControllerId;
				// The entity waits in the pending list until the next onEnd publishes it along
				// with the managed device entry.
				lock (this.entitiesLock)
				{
					this.GetConfigurableEntities().Add(configurable);
					this.entitiesByController[controllerId] = configurable;
					this.categoriesByDevice[device.ID] = ux;
					this.SetManagedDevice(controllerId, new PlatformManagedDevice(ux, device.Name, device.Manufacturer, device.Model, device.SerialNumber));
				}
				paired.onExtensionConsole += this.ExtensionConsole;
				paired.onExtensionException += this.onException;
				paired.isTesting = this.IsDebugging();
				paired.isLicensed = this.GetLicense().isLicensed;
				// Link runs before the extension is stored in the map; when unlicensed it is told
				// so at once, since onPlatformLicense fires only on later changes.
				paired.Link();
				if (!this.GetLicense().isLicensed)
				{
					paired.onLicenseStateChanged(false);
				}
				CPLLCSDKPairedHVACOverview overview = paired as CPLLCSDKPairedHVACOverview;
				List<CPLLCHVACDevice> hvacDevices = new List<CPLLCHVACDevice>();
				Dictionary<string, string> names = new Dictionary<string, string>();
				bool closed;
				CPLLCSDKPairedHVACOverview currentOverview;
				// Registration and the closing check share one lock with Dispose's snapshot, so a
				// late extension is either seen by Dispose or disposed here.
				lock (this.extensionsLock)
				{
					this.pairingDevices.Remove(device.ID);
					closed = this.closing;
					if (!closed)
					{
						this.GetExtensions()[device.ID] = paired;
					}
					// When the overview itself is being paired, the HVAC devices and names already
					// known are copied under the lock and added to it outside the lock.
					if (overview != null && !closed)
					{
						this.SetHvacOverview(overview);
						foreach (IPlatformExtension extension in this.GetExtensions().Values)
						{
							CPLLCHVACDevice known = (extension as CPLLCSDKPlatformExtension)?.Device as CPLLCHVACDevice;
							if (known != null)
							{
								hvacDevices.Add(known);
							}
						}
						foreach (KeyValuePair<string, string> name in this.deviceNames)
						{
							names[name.Key] = name.Value;
						}
					}
					currentOverview = this.hvacOverview;
				}
				if (closed)
				{
					this.DisposeExtension(paired);
					return;
				}
				foreach (CPLLCHVACDevice known in hvacDevices)
				{
					overview.addDevice(known);
					string name;
					if (names.TryGetValue(known.ID, out name))
					{
						overview.setName(known, name);
					}
				}
				// An HVAC device being paired is added to whichever overview exists now, including
				// one created earlier in this same call.
				if (hvac != null)
				{
					currentOverview?.addDevice(hvac);
				}
			}
			catch (Exception)
			{
				// Rollback: the pairing mark is cleared and the map entry removed only if it still
				// holds this extension; an entity already drained by onEnd is withdrawn through
				// removedKeys instead.
				lock (this.extensionsLock)
				{
					this.pairingDevices.Remove(device.ID);
					if (this.GetExtensions().TryGetValue(device.ID, out existing) && existing == paired)
					{
						this.GetExtensions().Remove(device.ID);
					}
				}
				if (subscribed)
				{
					this.onPlatformLicense -= paired.onLicenseStateChanged;
					this.onPlatformDebug -= paired.onDebuggingStateChange;
					this.onPlatformDisconnect -= paired.onPlatformDisconnect;
				}
				if (controllerId != null)
				{
					lock (this.entitiesLock)
					{
						if (!this.GetConfigurableEntities().Remove(configurable))
						{
							this.GetRemovedKeys().Add(controllerId);
						}
						this.entitiesByController.Remove(controllerId);
						this.SetManagedDevice(controllerId, null);
					}
				}
				this.DisposeExtension(paired);
				// The exception is rethrown after cleanup, so callers such as ReplaceAll see it.
				throw;
			}
		}

		/// <summary>
		/// Copies the map, changes the copy and swaps it in, so a map already taken by onEnd is
		/// never mutated; callers hold entitiesLock.
		/// </summary>
		private void SetManagedDevice(string controllerId, PlatformManagedDevice managed)
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(SetManagedDevice)} {controllerId} present:{managed != null}");
			Dictionary<string, PlatformManagedDevice> devices = new Dictionary<string, PlatformManagedDevice>(this.ManagedDevices);
			if (managed == null)
			{
				devices.Remove(controllerId);
			}
			else
			{
				devices[controllerId] = managed;
			}
			this.ManagedDevices = devices;
		}

		/// <summary>
		/// Accepts null and logs dispose errors instead of throwing, so cleanup paths can keep
		/// going.
		/// </summary>
		private void DisposeExtension(IPlatformExtension extension)
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(DisposeExtension)} {extension}");
			try
			{
				extension?.Dispose();
			}
			catch (Exception e)
			{
				this.onException($"{nameof(CPLLCSDKPlatform)}.{nameof(DisposeExtension)}", e);
			}
		}

		/// <summary>
		/// True means the device must not be paired now: the platform is closing, or the ID is
		/// paired, being paired or reserved for a swap.
		/// </summary>
		protected bool filterPairedDevice(SOLNOTEC.BaseClass.SOLNOTECBaseDevice device)
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(filterPairedDevice)} with {device.ID}");
			lock (this.extensionsLock)
			{
				//	while we are closing, every device is filtered
				if (this.closing) return true;
				if (this.GetExtensions().ContainsKey(device.ID)) return true;
				if (this.pairingDevices.Contains(device.ID)) return true;
				return this.replacingDevices.Contains(device.ID);
			}
		}

		private void LoadRememberedRelays()
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(LoadRememberedRelays)}");
			bool anyRemembered = false;
			lock (this.GetRememberedRelays())
			{
				if (this.relaysLoaded)
				{
					return;
				}
				this.relaysLoaded = true;
				// The saved value holds IDs separated by pipes; entries are trimmed and blanks
				// dropped, so "a| b||c" gives a, b and c.
				string[] ids = (this.GetSerialIO().getSaved<string>(SDKConfigurationItems.CONFIG_PAIRED_LIGHT_REMEMBER, string.Empty) ?? string.Empty).Split(new char[]
				{
					'|'
				});
				for (int i = 0; i < ids.Length; i++)
				{
					string id = ids[i];
					if (id.Trim().Length > 0)
					{
						this.GetRememberedRelays().Add(id.Trim());
					}
				}
				anyRemembered = (this.GetRememberedRelays().Count > 0);
			}
			// The swap pass is queued to the thread pool outside the lock, and only when something
			// was remembered.
			if (anyRemembered)
			{
				ThreadPool.QueueUserWorkItem(new WaitCallback(this.OnRememberedRelaysLoaded));
			}
		}

		private bool IsRelayRemembered(SOLNOTEC.BaseClass.SOLNOTECRelayDevice relay)
		{
			lock (this.GetRememberedRelays())
			{
				return this.GetRememberedRelays().Contains(relay.ID ?? string.Empty);
			}
		}

		internal void SetRelayRemembered(
			SOLNOTEC.BaseClass.SOLNOTECRelayDevice	relay
		,	bool								asLight)
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(SetRelayRemembered)} {relay?.ID} ({asLight})");
			// Ignored for a null or blank relay ID, or when the configuration does not declare the
			// remembering item.
			if (relay == null || string.IsNullOrEmpty(relay.ID) || !this.HasPairedKeysSetting())
			{
				return;
			}
			try
			{
				lock (this.GetRememberedRelays())
				{
					// Add or Remove returning false means nothing changed, so nothing is stored
					// and no timer is started.
					if (!(asLight ? this.GetRememberedRelays().Add(relay.ID) : this.GetRememberedRelays().Remove(relay.ID)))
					{
						return;
					}
					// Sorted before joining, so the same set always stores the same string; for
					// example, b and a give "a|b".
					this.GetSerialIO().storeSaved<string>(SDKConfigurationItems.CONFIG_PAIRED_LIGHT_REMEMBER, string.Join("|", (from u in this.GetRememberedRelays()
																								   orderby u
																								   select u).ToArray<string>()), null);
				}
			}
			catch (Exception ex)
			{
				this.onException("setRelayDeviceRemembered error", ex);
			}
			// The timer is restarted even if storing failed, but never once closing is set.
			lock (this.GetRememberedRelays())
			{
				if (this.closing)
				{
					return;
				}
				this.relayTimer?.Dispose();
				this.relayTimer = new SOLNOTECTimer(this.ApplyRememberedRelays, 5000.0, false, true);
			}
		}

		/// <summary>
		/// Under nativeLock, it walks a snapshot of the extensions: a light whose relay is no
		/// longer remembered goes back to an outlet, and a plain relay that is remembered becomes a
		/// light.
		/// </summary>
		private void ApplyRememberedRelays()
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(ApplyRememberedRelays)}");
			try
			{
				lock (this.nativeLock)
				{
					List<KeyValuePair<string, IPlatformExtension>> current;
					lock (this.extensionsLock)
					{
						current = this.GetExtensions().ToList();
					}
					foreach (KeyValuePair<string, IPlatformExtension> keyValuePair in current)
					{
						SOLNOTECBaseDevice baseDevice = (keyValuePair.Value as CPLLCSDKPlatformExtension)?.Device;
						SOLNOTECRelayAsLight aslight = baseDevice as SOLNOTECRelayAsLight;
						SOLNOTECRelayDevice device = (IsPlainRelay(keyValuePair.Value) ? (baseDevice as SOLNOTECRelayDevice) : null);
						if (aslight != null && !this.IsRelayRemembered(aslight.Relay))
						{
							this.ReplaceRelay(keyValuePair.Key, aslight.Relay, false);
						}
						else if (device != null && this.IsRelayRemembered(device))
						{
							this.ReplaceRelay(keyValuePair.Key, device, true);
						}
					}
				}
			}
			catch (Exception e)
			{
				this.onException($"{nameof(CPLLCSDKPlatform)}.{nameof(ApplyRememberedRelays)}", e);
			}
		}

		/// <summary>
		/// Swaps one relay's extension: asLight true turns it into a light, false restores the
		/// remembered outlet factory, or a plain outlet when none was stored.
		/// </summary>
		private void ReplaceRelay(
			string					key,
			SOLNOTECRelayDevice		relay,
			bool					asLight)
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(ReplaceRelay)} {key} {relay.Name} {asLight}");
			IPlatformExtension previous;
			lock (this.extensionsLock)
			{
				this.GetExtensions().TryGetValue(key, out previous);
			}
			//  check to see if we're done here
			if (previous == null || this.closing) return;

			if (asLight)
			{
				this.RememberRemake(relay, previous);
			}

			// Unpairing reserves the ID and onEnd publishes the removal before the pause, so the
			// new entity is published as a separate change.
			this.UnpairDevice(previous, key);
			this.onEnd();
			Thread.Sleep(2000);
			//  and re-add as either a new light or a new outlet...
			try
			{
				//  check again
				if (this.closing) return;
				IPlatformExtension pairedExtension;
				SOLNOTECBaseDevice pairedBaseDevice;
				DeviceUxCategory ux;
				if (asLight)
				{
					SOLNOTECRelayAsLight newDevice = new SOLNOTECRelayAsLight(relay);
					pairedExtension		= this.CreatePairedLight(newDevice);
					pairedBaseDevice	= newDevice;
					ux					= DeviceUxCategory.Light;
				}
				else
				{
					//	let's look in our dictionaries...
					Func<bool, IPlatformExtension> remake;
					lock (this.relayRemakes)
					{
						this.relayRemakes.TryGetValue(key, out remake);
					}
					if (remake == null)
					{
						pairedExtension		= new CPLLCSDKPairedOutlet(this, relay, this.IsDebugging());
					}
					else
					{
						pairedExtension		= remake(this.IsDebugging());
					}
					pairedBaseDevice		= relay;
					ux						= pairedExtension.UxCategory;
				}
				// The old extension is disposed before the new one is paired, and replacing is
				// true because UnpairDevice reserved the ID.
				this.NotifyPairedAgain(previous, pairedExtension, pairedBaseDevice);
				this.DisposeExtension(previous);
				this.PairDevice(pairedExtension, pairedBaseDevice, ux, true);
			}
			finally
			{
				// Even if re-pairing throws or closing stops it, the ID is released for discovery
				// and the old extension disposed before the final onEnd.
				lock (this.extensionsLock)
				{
					this.replacingDevices.Remove(key);
				}
				this.DisposeExtension(previous);
			}
			this.onEnd();
		}
		/// <summary>
		/// Forwards device updates to its extension, and HVAC updates to the overview, only while
		/// licensed; errors are logged, not thrown.
		/// </summary>
		protected void onUpdate(SOLNOTEC.BaseClass.SOLNOTECBaseDevice device)
		{
			try
			{
				this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(onUpdate)} licensed:{this.GetLicense().isLicensed} device:{device.ID}");
				IPlatformExtension paired;
				lock (this.extensionsLock)
				{
					this.GetExtensions().TryGetValue(device.ID, out paired);
				}
				if (this.GetLicense().isLicensed && paired != null)
				{
					paired.Update();
				}
				//	we also use this to update the HVAC overview, only if we are licensed
				if (this.GetLicense().isLicensed && device is CPLLCHVACDevice) this.hvacOverview?.update(device);
			}
			catch (Exception e)
			{
				this.onException($"f24", e);
			}
		}

		/// <summary>
		/// Builds the overview's device with a constant ID, the configured overview name and the
		/// manufacturer of Device, then pairs it through establishPairedDevice in the Hvac
		/// category.
		/// </summary>
		private void CreateHvacOverview()
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(CreateHvacOverview)} " + this.hvacOverviewName);
			const string id = @"9999994100BC4267A29857AE7195C178";
			var device = new SOLNOTEC.BaseClass.SOLNOTECBaseDevice() {
				ID = id,
				Name = this.hvacOverviewName,
				Manufacturer = this.Device?.Manufacturer ?? string.Empty,
				Model = @"HVAC Overview"
			};
			this.establishPairedDevice(new CPLLCSDKPairedHVACOverview(this, device, 20, this.IsDebugging()), device,
				DeviceUxCategory.Hvac);
		}
	}
}
