/*
 * Holds the shared state of the platform entity, which pairs devices of the bridged system as
 * child driver entities, and sets it up at construction. The constructor records the creation
 * arguments and builds the debug switch and console sink. It then hooks licensing and debugging,
 * so those steps can already log. Separate locks guard separate groups of state: extensionsLock
 * covers paired extensions and the pairing and replacing sets, entitiesLock covers child entities
 * waiting to be published, and notifyLock covers publishing the managed device map. onEnd drains
 * the pending entity changes and pushes them and the managed device map to the SDK.
 */
using System.Linq;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform.Interfaces;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
	public partial class CPLLCSDKPlatform : Crestron.DeviceDrivers.SDK.EntityModel.ReflectedAttributeDriverEntity
	,	SOLNOTEC.SDK.Platform.Interfaces.IPlatform
	,	ICPLLCConfigurable
	{
		/// <summary>
		/// Raised by OnLicensed; PairDevice subscribes each extension's onLicenseStateChanged and
		/// UnpairDevice unsubscribes it.
		/// </summary>
		public event sendBool onPlatformLicense;
		/// <summary>
		/// Raised by handleDebug only when the debug state actually flips, so extensions follow the
		/// platform's debugging.
		/// </summary>
		public event sendBool onPlatformDebug;
		/// <summary>
		/// Raised by handleDisconnect; UnpairDevice also calls an extension's handler directly
		/// after unsubscribing it.
		/// </summary>
		public event sendNothing onPlatformDisconnect;

		/// <summary>
		/// establishLicense, run from the constructor, sets the license ID and hooks OnLicensed on
		/// this object.
		/// </summary>
		private SOLNOTEC.License.LicenseKey  license = new SOLNOTEC.License.LicenseKey(System.Reflection.Assembly.GetExecutingAssembly(), 7200);
		internal SOLNOTEC.License.LicenseKey  GetLicense() => license;
		internal void  SetLicense(SOLNOTEC.License.LicenseKey b) => license = b;
		/// <summary>
		/// Set only by the constructor; GetLogger, LogToSwitch and establishDebugging all
		/// dereference it.
		/// </summary>
		private SOLNOTEC.License.SOLNOTECDebugSwitch  debugSwitch;
		internal SOLNOTEC.License.SOLNOTECDebugSwitch  GetDebugSwitch() => debugSwitch;
		internal void  SetDebugSwitch(SOLNOTEC.License.SOLNOTECDebugSwitch b) => debugSwitch = b;
		internal SOLNOTEC.Support.SOLNOTECLogger  GetLogger() => GetDebugSwitch().Logger;
		/// <summary>
		/// Cached debug state: onConsole yields null while this is false, and handleDebug compares
		/// the switch against it to detect a flip.
		/// </summary>
		private bool  debugging;
		internal bool  IsDebugging() => debugging;
		internal void  SetDebugging(bool b) => debugging = b;

		/// <summary>
		/// Child entities paired since the last onEnd; onEnd copies and clears this under
		/// entitiesLock before handing the copy to UpdateSubControllers.
		/// </summary>
		private System.Collections.Generic.List<ConfigurableDriverEntity>  configurableEntities = new System.Collections.Generic.List<ConfigurableDriverEntity>();
		internal System.Collections.Generic.List<ConfigurableDriverEntity>  GetConfigurableEntities() => configurableEntities;
		internal void  SetConfigurableEntities(System.Collections.Generic.List<ConfigurableDriverEntity> b) => configurableEntities = b;
		/// <summary>
		/// Controller IDs to withdraw whose entity had already left the pending list, so it is
		/// withdrawn on the next onEnd instead.
		/// </summary>
		private System.Collections.Generic.List<string>  removedKeys = new System.Collections.Generic.List<string>();
		internal System.Collections.Generic.List<string>  GetRemovedKeys() => removedKeys;
		internal void  SetRemovedKeys(System.Collections.Generic.List<string> b) => removedKeys = b;
		/// <summary>
		/// Paired extensions keyed by device ID under extensionsLock; an entry here means the
		/// device counts as paired.
		/// </summary>
		private System.Collections.Generic.Dictionary<string, SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension>  extensions = new System.Collections.Generic.Dictionary<string, SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension>();
		internal System.Collections.Generic.Dictionary<string, SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension>  GetExtensions() => extensions;
		internal void  SetExtensions(System.Collections.Generic.Dictionary<string, SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension> b) => extensions = b;
		/// <summary>
		/// Lets UnpairDevice find the entity of a controller ID and take it out of the pending list
		/// when it has not been published yet.
		/// </summary>
		private System.Collections.Generic.Dictionary<string, ConfigurableDriverEntity>  entitiesByController = new System.Collections.Generic.Dictionary<string, ConfigurableDriverEntity>();
		/// <summary>
		/// UX category each device was paired with, keyed by device ID; ReplaceAll reads it to
		/// re-pair a rebuilt extension in the same category.
		/// </summary>
		private System.Collections.Generic.Dictionary<string, SOLNOTEC.SDK.Definitions.DeviceUxCategory>  categoriesByDevice = new System.Collections.Generic.Dictionary<string, SOLNOTEC.SDK.Definitions.DeviceUxCategory>();
		/// <summary>
		/// Device IDs between the start of PairDevice and their registration, so a second
		/// concurrent pairing of the same ID is skipped.
		/// </summary>
		private System.Collections.Generic.HashSet<string>  pairingDevices = new System.Collections.Generic.HashSet<string>();
		/// <summary>
		/// Device IDs that UnpairDevice took out for a swap; filterPairedDevice reports them as
		/// taken, and only a PairDevice call with replacing set may pair them.
		/// </summary>
		private System.Collections.Generic.HashSet<string>  replacingDevices = new System.Collections.Generic.HashSet<string>();
		/// <summary>
		/// Last name given to each device through SetDeviceName; replayed onto the HVAC overview
		/// when the overview itself gets paired.
		/// </summary>
		private System.Collections.Generic.Dictionary<string, string>  deviceNames = new System.Collections.Generic.Dictionary<string, string>();
		/// <summary>
		/// Held by ReplaceNative and ApplyRememberedRelays so two rebuild passes never interleave
		/// their unpair and re-pair steps.
		/// </summary>
		private readonly object  nativeLock = new object();
		private readonly object  hvacLock = new object();
		/// <summary>
		/// Once the overview fails to be created it stays true, so later HVAC devices do not retry
		/// creating it.
		/// </summary>
		private bool  hvacOverviewFailed;
		/// <summary>
		/// Serialises publishing the managed device map in onEnd.
		/// </summary>
		private readonly object  notifyLock = new object();
		private readonly object  extensionsLock = new object();
		private readonly object  entitiesLock = new object();

		public DataDrivenConfigurationController  ConfigurationController{
			get => configurationController;
			set => configurationController = value;
		}
		private DataDrivenConfigurationController  configurationController;
		internal string  GetLogName() => logName;
		internal void  SetLogName(string b) => logName = b;
		private string  logName;
		internal string  GetLicenseId() => licenseId;
		internal void  SetLicenseId(string b) => licenseId = b;
		private string  licenseId;
		internal string  GetKeyValue() => keyValue;
		internal void  SetKeyValue(string b) => keyValue = b;
		private string  keyValue;

		public SOLNOTEC.BaseClass.SOLNOTECBaseDevice  Device{
			get => device;
			set => device = value;
		}
		private SOLNOTEC.BaseClass.SOLNOTECBaseDevice  device;
		public string  Directory{
			get => directory;
			set => directory = value;
		}
		private string  directory;
		private DriverEntityTransportTxChannel  transport;
		public DriverEntityTransportTxChannel  Transport => transport;
		private void  SetTransport(DriverEntityTransportTxChannel b) => transport = b;
		public string  tempScale => temperatureScale;
		private void  SetTempScale(string b) => temperatureScale = b;
		/// <summary>
		/// Channel last handed to the transport; empty means none, and sendSerial then refuses to
		/// send.
		/// </summary>
		private string  serialChannel = string.Empty;
		/// <summary>
		/// Filled in ApplyConfigurationItems from the value of CONFIG_TEMP_SCALE when that item is
		/// declared.
		/// </summary>
		private string  temperatureScale = string.Empty;
		/// <summary>
		/// Current native choices written by the ApplyNative methods; pairAgain passes
		/// useNativeShades to a rebuilt shade.
		/// </summary>
		public bool  useNativeShades => nativeShades;
		private void  SetUseNativeShades(bool b) => nativeShades = b;
		private bool  nativeShades;
		public bool  useNativeFans => nativeFans;
		private void  SetUseNativeFans(bool b) => nativeFans = b;
		private bool  nativeFans;
		public bool  useNativeSensors => nativeSensors;
		private void  SetUseNativeSensors(bool b) => nativeSensors = b;
		private bool  nativeSensors;
		public bool  useNativePower => nativePower;
		private void  SetUseNativePower(bool b) => nativePower = b;
		private bool  nativePower;
		public bool  useNativeSecurity => nativeSecurity;
		private void  SetUseNativeSecurity(bool b) => nativeSecurity = b;
		private bool  nativeSecurity;
		/// <summary>
		/// False until the matching ApplyNative method first runs, so the first apply records a
		/// baseline without scheduling a rebuild.
		/// </summary>
		private bool  powerConfigured;
		private bool  securityConfigured;
		private bool  shadesConfigured;
		private bool  fansConfigured;
		private bool  sensorsConfigured;
		/// <summary>
		/// When true, pairing an HVAC device creates the shared HVAC overview on first need.
		/// </summary>
		protected bool  useHVACOverview{
			get => hvacOverviewEnabled;
			set => hvacOverviewEnabled = value;
		}
		private bool  hvacOverviewEnabled;
		/// <summary>
		/// Makes LoadRememberedRelays read the saved list only once per instance.
		/// </summary>
		private bool  relaysLoaded;
		protected string  hvacOverviewName{
			get => hvacName;
			set => hvacName = value;
		}
		/// <summary>
		/// Used as the Name of the HVAC overview device built in CreateHvacOverview.
		/// </summary>
		private string  hvacName = SDKPlatform.DEFAULT_HVAC_NAME;
		private System.Collections.Generic.HashSet<string>  GetRememberedRelays() => rememberedRelays;
		private void  SetRememberedRelays(System.Collections.Generic.HashSet<string> b) => rememberedRelays = b;
		/// <summary>
		/// IDs of relays shown as lights, compared ordinally; the set is also the lock object for
		/// itself, relaysLoaded and relayTimer.
		/// </summary>
		private System.Collections.Generic.HashSet<string>  rememberedRelays = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
		/// <summary>
		/// Remembering relays works only when the configuration declares this item; otherwise
		/// SetRelayRemembered does nothing.
		/// </summary>
		internal bool  HasPairedKeysSetting() => GetAttributes().ContainsKey(SDKConfigurationItems.CONFIG_PAIRED_LIGHT_REMEMBER);
		protected CPLLCSDKPairedHVACOverview  hvacOverview => hvacOverviewExtension;
		private void  SetHvacOverview(CPLLCSDKPairedHVACOverview b) => hvacOverviewExtension = b;
		private CPLLCSDKPairedHVACOverview  hvacOverviewExtension;

		/// <summary>
		/// Per relay device ID, a factory that rebuilds the original outlet-style extension when
		/// the relay stops being a light; locked on the dictionary itself.
		/// </summary>
		private System.Collections.Generic.Dictionary<string, System.Func<bool, SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension>>  relayRemakes = new System.Collections.Generic.Dictionary<string, System.Func<bool, SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension>>();
		/// <summary>
		/// Published to the SDK in onEnd; SetManagedDevice always swaps in a new dictionary, so a
		/// reference onEnd has taken is not mutated afterwards.
		/// </summary>
		[Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute(Id = SDKPlatform.PROP_MANAGED_DEVICES)]
		public System.Collections.Generic.IDictionary<string, SOLNOTEC.SDK.Definitions.PlatformManagedDevice>  ManagedDevices{
			get => managedDevices;
			set => managedDevices = value;
		}
		private System.Collections.Generic.IDictionary<string, SOLNOTEC.SDK.Definitions.PlatformManagedDevice>  managedDevices = new System.Collections.Generic.Dictionary<string, SOLNOTEC.SDK.Definitions.PlatformManagedDevice>();

		/// <summary>
		/// Drives ResendOnline on a timer for as long as the platform lives; Dispose stops it.
		/// </summary>
		private SOLNOTEC.Support.SOLNOTECTimer  onlineTimer;

		public CPLLCSDKPlatform(
			Crestron.DeviceDrivers.EntityModel.DriverControllerCreationArgs args
		,	Crestron.DeviceDrivers.SDK.DriverImplementationResources resources
		,	SOLNOTEC.BaseClass.SOLNOTECBaseDevice device
		,	string module
		,	string licenseID
		) : base(SDKPlatform.ENTITY_ID)
		{
			// Registers this platform as the polling ambient; Dispose pairs this with
			// SOLNOTECPolling.release(this).
			SOLNOTEC.Support.SOLNOTECPolling.ambient = this;
			this.SetControllerArgs(args);
			this.SetResources(resources);
			this.Device = device;
			this.SetLogName(module);
			this.SetLicenseId(licenseID);
			// The switch must exist before consoleSink is set, because LogToSwitch writes through
			// it.
			this.SetDebugSwitch(new SOLNOTEC.License.SOLNOTECDebugSwitch(System.Reflection.Assembly.GetExecutingAssembly(), module, CPLLCIO.isTesting()));
			this.consoleSink = this.LogToSwitch;
			// Seeds the cached debug state, so the following console line is written only if the
			// switch is already on.
			this.SetDebugging(this.GetDebugSwitch().isOn);
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(CPLLCSDKPlatform)} console to here is {this.IsDebugging()}");
			// Licensing and debugging are hooked only after the sink and debug state exist, since
			// both log through onConsole.
			this.establishLicense();
			this.establishDebugging();
			this.SetDataDrivenArgs(DataDrivenConfigurationControllerArgs.FromResources(this.GetControllerArgs(), this.GetResources(), this.ControllerId));
			this.Directory = args.DriverDataDirectoryPath;
			// The timer is created last, after all state it touches has been set up.
			this.onlineTimer = new SOLNOTEC.Support.SOLNOTECTimer(this.ResendOnline, 60, true, false);
		}

		/// <summary>
		/// Takes a snapshot of the extensions under the lock and calls them outside it, so an
		/// extension calling back into the platform cannot deadlock; extensions not derived from
		/// CPLLCSDKExtensionBase are skipped, and errors are logged, not thrown.
		/// </summary>
		private void ResendOnline()
		{
			try
			{
				System.Collections.Generic.List<SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension> current;
				lock (this.extensionsLock)
				{
					current = this.GetExtensions().Values.ToList();
				}
				foreach (SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension extension in current)
				{
					(extension as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionBase)?.resendOnline();
				}
			}
			catch (System.Exception e)
			{
				this.onException($"{nameof(CPLLCSDKPlatform)}.{nameof(ResendOnline)}", e);
			}
		}

		internal bool UsesHvacOverview() => this.useHVACOverview;

		/// <summary>
		/// Stores the name under extensionsLock so an overview paired later receives it, then
		/// forwards it to the current overview outside the lock; a null name is stored as empty but
		/// forwarded as given.
		/// </summary>
		internal void SetDeviceName(
			SOLNOTEC.BaseClass.SOLNOTECBaseDevice	device
		,	string							name)
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(SetDeviceName)} renaming {device?.ID} as {name}");
			CPLLCSDKPairedHVACOverview overview;
			lock (this.extensionsLock)
			{
				if (device != null)
				{
					this.deviceNames[device.ID] = name ?? string.Empty;
				}
				overview = this.hvacOverview;
			}
			overview?.setName(device, name);
		}
		/// <summary>
		/// Publishes pending child entity changes: it drains both lists under entitiesLock, then
		/// calls UpdateSubControllers and notifies the managed device map.
		/// </summary>
		protected void onEnd()
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(onEnd)}");
			//	get our subcontrollers and update the driver... we don't want the UpdateSubControllers method's process to
			//	be executed while we are holding the lock
			System.Collections.Generic.List<ConfigurableDriverEntity> entities;
			System.Collections.Generic.List<string> removed;
			lock (this.entitiesLock)
			{
				entities = this.GetConfigurableEntities().ToList();
				removed = this.GetRemovedKeys().ToList();
				this.GetConfigurableEntities().Clear();
				this.GetRemovedKeys().Clear();
			}
			// While closing, the drained lists are dropped and nothing is published.
			if (this.closing) return;
			this.UpdateSubControllers(entities, removed);
			lock (this.notifyLock)
			{
				this.NotifyPropertyChanged(
					SDKPlatform.PROP_MANAGED_DEVICES,
					this.CreateValueForEntries(this.ManagedDevices)
				);
			}
		}
	}
}
