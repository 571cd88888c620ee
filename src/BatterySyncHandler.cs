/*
 * Exposes a relay's battery level to its owner as two properties, a clamped percentage and a
 * low-battery flag, plus an optional change event. RegisterProperties must run before
 * SyncBatteryState has any effect, because SetPropertyValue skips keys that were never declared.
 * ToggleBatteryEvent decides whether SyncBatteryState can raise the event. Each public step logs
 * through GetConsole, does nothing when the relay reports no battery, and sends failures inside
 * its try block to ExceptionSink with the relay name instead of throwing them.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using Crestron.DeviceDrivers.EntityModel.Data;

/// <summary>
/// Battery percentage property, low-battery property and low-battery change event
/// for a relay that reports a battery level.
/// </summary>
internal sealed class BatterySyncHandler
{
    /// <summary>Diagnostic log sink; only handed out while the owner is testing.</summary>
    private Action<string> onConsole;
    /// <summary>Exception sink.</summary>
    public Action<string, Exception> ExceptionSink;
    private readonly ICPLLCOwner owner;
    private readonly SOLNOTECRelayDevice relay;
    /// <summary>The low-battery change event (null until ToggleBatteryEvent declares it).</summary>
    private SOLNOTECChangeEvent changeEvent;

    public BatterySyncHandler(ICPLLCOwner owner, SOLNOTECRelayDevice relay)
    {
        this.owner = owner;
        this.relay = relay;
    }

    public Action<string> GetConsole()
    {
        // When owner is null the fallback is true, so the sink is still handed out; it is withheld
        // only when an owner exists and isTesting is false.
        if (!(this.owner?.isTesting ?? true)) {
            return null;
        }
        return this.onConsole;
    }

    public void SetConsole(Action<string> console)
    {
        this.onConsole = console;
    }

    private bool relayHasBattery()
    {
        return this.relay?.hasBatteryLevel ?? false;
    }

    /// <summary>The reported battery level clamped to 0..100.</summary>
    private long batPct()
    {
        // Out-of-range readings are clamped, so 120 becomes 100 and -5 becomes 0.
        return Math.Max(0L, Math.Min(100L, this.relay.batteryLevel));
    }

    public string DescribeBattery()
    {
        this.GetConsole()?.Invoke(string.Format(StringTable.Get(1434040628), StringTable.Get(1434040652), this.relay?.Name, this.relayHasBattery()));
        if (!this.relayHasBattery()) {
            return null;
        }
        // A relay that has a battery but has not reported a level gets a fixed text instead of a
        // percentage.
        return StringTable.Get(1434040672) + (this.relay.batteryLevelReported ? string.Format(StringTable.Get(1434040696), this.batPct()) : StringTable.Get(1434040689));
    }

    /// <summary>Declares the battery percentage and low-battery properties when they are missing.</summary>
    public void RegisterProperties()
    {
        this.GetConsole()?.Invoke(string.Format(StringTable.Get(1434040461), StringTable.Get(1434040652), this.relay?.Name, this.relayHasBattery()));
        if (!this.relayHasBattery()) {
            return;
        }
        try {
            // Existing entries are left untouched, so calling this again does not reset their
            // values; initial values come from the relay at registration time.
            if (!this.owner.Properties.ContainsKey(StringTable.Get(1434040502))) {
                this.owner.Properties[StringTable.Get(1434040502)] = new SOLNOTECProperty<long>(this.owner, StringTable.Get(1434040502), null, null, null, null, true, false, false, null, null, null, (DriverEntityValueRange)null, StringTable.Get(1434040513)) {Value = this.batPct()};
            }
            if (!this.owner.Properties.ContainsKey(StringTable.Get(1434040541))) {
                this.owner.Properties[StringTable.Get(1434040541)] = new SOLNOTECProperty<bool>(this.owner, StringTable.Get(1434040541), null, null, null, null, true, false, false, null, null, null, (DriverEntityValueRange)null, StringTable.Get(1434040554)) {Value = this.batError()};
            }
        } catch (Exception ex) {
            this.ExceptionSink?.Invoke(StringTable.Get(1434040325) + this.relay?.Name + StringTable.Get(1434039232), ex);
        }
    }

    /// <summary>Removes the low-battery events and, when enabled and the relay has a battery, declares the change event anew.</summary>
    public void ToggleBatteryEvent(bool enabled)
    {
        this.GetConsole()?.Invoke(string.Format(StringTable.Get(1434040344), StringTable.Get(1434040652), this.relay?.Name, this.relayHasBattery(), enabled));
        try {
            // Both events are removed and the field is cleared first, so a disabled toggle or a
            // relay without a battery leaves no event behind, and SyncBatteryState's
            // null-conditional call then raises nothing.
            SOLNOTECEvent.Remove(this.owner, StringTable.Get(1434040385));
            SOLNOTECEvent.Remove(this.owner, StringTable.Get(1434040414));
            this.changeEvent = null;
            if (!this.relayHasBattery() || !enabled) {
                return;
            }
            this.changeEvent = new SOLNOTECChangeEvent(this.owner, StringTable.Get(1434040385), StringTable.Get(1434040426), StringTable.Get(1434040414), StringTable.Get(1434040440));
            // The console sink is copied once here, so a later SetConsole does not reach this
            // event until ToggleBatteryEvent runs again.
            this.changeEvent.onConsole = this.GetConsole();
            this.changeEvent.onException = this.ExceptionSink;
        } catch (Exception ex) {
            this.ExceptionSink?.Invoke(StringTable.Get(1434040325) + this.relay?.Name + StringTable.Get(1434039048), ex);
        }
    }

    /// <summary>True when a level was reported and it is at or below 15 percent.</summary>
    private bool batError()
    {
        // The threshold is inclusive: 15 is low and 16 is not; with no reported level the flag is
        // false whatever batteryLevel holds.
        return this.relay.batteryLevelReported && this.batPct() <= 15L;
    }

    /// <summary>Pushes the current battery values into the properties and, if asked, the change event.</summary>
    public void SyncBatteryState(bool raiseEvent)
    {
        this.GetConsole()?.Invoke(string.Format(StringTable.Get(1434041237), StringTable.Get(1434040652), this.relay?.Name, this.relayHasBattery(), this.relay?.batteryLevelReported, this.relay?.batteryLevel, raiseEvent));
        // Without a reported level the properties keep their previous values rather than being
        // driven to 0.
        if (!this.relayHasBattery() || !this.relay.batteryLevelReported) {
            return;
        }
        try {
            this.SetPropertyValue<long>(StringTable.Get(1434040502), this.batPct());
            this.SetPropertyValue<bool>(StringTable.Get(1434040541), this.batError());
            if (raiseEvent) {
                this.changeEvent?.Update(this.batError());
            }
        } catch (Exception ex) {
            this.ExceptionSink?.Invoke(StringTable.Get(1434040325) + this.relay?.Name + StringTable.Get(1434042133), ex);
        }
    }

    private void SetPropertyValue<T>(string key, T value)
    {
        this.GetConsole()?.Invoke(string.Format(StringTable.Get(1434041277), StringTable.Get(1434040652), this.relay?.Name, key, value));
        // Undeclared keys are skipped silently, which is why RegisterProperties has to run first.
        if (!this.owner.Properties.ContainsKey(key)) {
            return;
        }
        // The cast throws if the stored property has a different value type; the callers catch
        // that in their try blocks.
        SOLNOTECProperty<T> property = (SOLNOTECProperty<T>)this.owner.Properties[key];
        // Assigning only on a real change keeps repeated identical readings from reaching the
        // property setter.
        if (!EqualityComparer<T>.Default.Equals(property.Value, value)) {
            property.Value = value;
        }
    }
}
