/*
 * Wraps a relay in a light adapter and keeps the platform's light entity in step with it.
 * SetLinked switches between linked and unlinked under a lock. Linking syncs the adapter before
 * linking the light; unlinking strips the matching properties and actions from the platform and
 * announces the new definition. Refresh pushes fresh relay state under the same lock, and only
 * while linked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using Crestron.DeviceDrivers.SDK.EntityModel;

/// <summary>
/// Presents a relay as a light entity on the platform. Linking syncs the relay and links
/// the light; unlinking removes the light's properties and actions from the platform and
/// raises a definition change.
/// </summary>
internal sealed partial class LightSyncController : IDisposable
{
    private readonly CPLLCSDKPlatformExtension platform;
    private readonly SOLNOTECRelayAsLight relayAsLight;
    private readonly CPLLCSDKDeviceLight light;
    private bool linked;
    /// <summary>
    /// Serializes SetLinked and Refresh so a refresh cannot run against a light that is half linked
    /// or half removed.
    /// </summary>
    private readonly object syncLock = new object();

    public LightSyncController(CPLLCSDKPlatformExtension platform, SOLNOTECRelayDevice relay)
    {
        this.platform = platform;
        this.relayAsLight = new SOLNOTECRelayAsLight(relay);
        // The light's constructor changes hasUi on the shared settings; restore it.
        bool hasUi = platform.Settings.hasUi;
        this.light = new CPLLCSDKDeviceLight(platform, this.relayAsLight);
        platform.Settings.hasUi = hasUi;
    }

    public bool IsActive()
    {
        return this.linked;
    }

    private void SetActive(bool value)
    {
        this.linked = value;
    }

    public void SetHandlers(Action<string> onConsole, Action<string, Exception> onException)
    {
        this.light.onConsole = onConsole;
        this.light.onException = onException;
    }

    public void SetLinked(bool link)
    {
        lock (this.syncLock) {
            // Asking for the current state is a no-op, so the cleanup and the definition change
            // event happen only on a real transition.
            if (link == this.IsActive()) {
                return;
            }
            if (link) {
                // The adapter is synced first so the light links with the relay's current state.
                this.relayAsLight.sync();
                this.light.Link();
                this.SetActive(true);
                return;
            }
            this.SetActive(false);
            this.platform.Properties.Remove(StringTable.Get(1434027619));
            // Keys are copied with ToList before removal so the collection is not modified while
            // it is being enumerated; the filter delegates are created on first use and cached in
            // static fields.
            foreach (string key in this.platform.Properties.Keys.Where(FilterPredicateHolder.wherePropertyFilter ?? (FilterPredicateHolder.wherePropertyFilter = FilterPredicateHolder.instance.MatchesPropertyKey)).ToList()) {
                this.platform.Properties.Remove(key);
            }
            foreach (string key in this.platform.Actions.Keys.Where(FilterPredicateHolder.whereActionFilter ?? (FilterPredicateHolder.whereActionFilter = FilterPredicateHolder.instance.MatchesActionKey)).ToList()) {
                this.platform.Actions.Remove(key);
            }
            ((BaseDriverEntity)this.platform.Entity).RaiseDefinitionChangedEvent();
        }
    }

    public void Refresh()
    {
        lock (this.syncLock) {
            if (!this.IsActive()) {
                return;
            }
            this.relayAsLight.sync();
            this.light.Update();
        }
    }

    public void Dispose()
    {
        // Only the light is disposed; the linked flag and the platform entries are not touched
        // here.
        this.light.Dispose();
    }

    [Serializable]
    private sealed partial class FilterPredicateHolder
    {
        public static Func<string, bool> wherePropertyFilter;
        public static Func<string, bool> whereActionFilter;
        public static readonly FilterPredicateHolder instance = new FilterPredicateHolder();
    }
}
