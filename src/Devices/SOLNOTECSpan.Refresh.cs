/*
 * Turns the cached entities into devices and keeps them current. onAnnounce, polled every half
 * second after the handshake, waits for the retained data to settle. registry then creates the
 * panel, battery, relay, door and per-circuit devices, announceCore applies their readings, the
 * new devices go out through onAdd, and Link is released. After that, onRefresh runs every second
 * to send sensor updates that shouldUpdate held back, while mqttMessage calls the same registry
 * and announceCore for each message. registry, announceCore, panel and findEntity read the maps
 * without locking, so they must run under SpanLock, as every caller here does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    //
    // SOLNOTECSpan - The announce, the periodic refresh, and the device models built from the retained entities
    //
    public partial class SOLNOTECSpan
    {
        //
        // shouldUpdate - TRUE when a device update may be sent now
        //
        // device: The device
        // Returns: TRUE unless a sensor holds it back
        //
        private static bool shouldUpdate(SOLNOTECBaseDevice device)
        {
            SpanSensor sensor = device as SpanSensor;
            // Devices that are not sensors always pass; for a sensor, TrySend decides, and a
            // sensor held back is found later by onRefresh through TryFlushPending.
            return sensor == null || sensor.TrySend();
        }
        //
        // onRefresh - Periodic to publish the pending sensor updates
        //
        // generation: A snapshot value of Generation
        //
        private void onRefresh(int generation)
        {
            onConsole?.Invoke(StringTable.oc(1434052801));
            // Skips the tick rather than waiting when a message or the announce holds ConnectLock;
            // the next tick, a second later, tries again.
            if (!Monitor.TryEnter(ConnectLock)) return;//#
            try
            {
                if (generation != Generation) return;//#
                List<SpanSensor> sensors;//#
                lock (SpanLock)//#
                {
                    // Copied under SpanLock, so the updates run without holding it.
                    sensors = SensorMap.Values.ToList();//#
                }
                // TryFlushPending passes a held update once its interval is over and marks it sent.
                foreach (SpanSensor s in sensors.Where(x => x.TryFlushPending()))//#
                {
                    onUpdate?.Invoke(s);//#
                }
            }
            catch (Exception ex) { onException?.Invoke(StringTable.oc(1434052801), ex); }
            finally { Monitor.Exit(ConnectLock); }
        }
        //
        // onAnnounce - Periodic to announce the devices once the retained data settles
        //
        // generation: A snapshot value of Generation
        //
        private void onAnnounce(int generation)
        {
            onConsole?.Invoke(String.Format(StringTable.oc(1434052837), Refreshed));
            long now = DateTime.Now.Ticks;
            bool settled = TimeSpan.FromTicks(now - Interlocked.Read(ref LastDataTicks)).TotalSeconds >= 1.5;//# Quiet since the latest message
            bool expired = TimeSpan.FromTicks(now - Interlocked.Read(ref ReadyTicks)).TotalSeconds >= 15.0;//# Waited long enough
            JsonSettingsCache pl;
            lock (SpanLock)
            {
                pl = panel();
            }
            // Announces once 15 seconds have passed since ready, or earlier once 1.5 seconds pass
            // without messages and the panel entity is loaded. For example, with ready at 0 s, the
            // last message at 3.2 s and the panel loaded, it announces on the first poll at or
            // after 4.7 s.
            if (Refreshed || generation != Generation || !expired && (!settled || pl == null || !pl.IsLoaded())) return;
            onConsole?.Invoke(StringTable.oc(1434052608));
            List<SOLNOTECBaseDevice> added = new List<SOLNOTECBaseDevice>();//#
            List<SOLNOTECBaseDevice> changed = new List<SOLNOTECBaseDevice>();//#
            lock (ConnectLock)//#
            {
                lock (SpanLock)//#
                {//#
                    // Checked again inside the locks, since a concurrent tick or a new Link may
                    // have acted between the unlocked test and here.
                    if (Refreshed || generation != Generation) return;//#
                    Refreshed = true;//#
                    AnnounceTimer?.Dispose();//# No more ticks
                    AnnounceTimer = null;//#
                    RefreshTimer?.Dispose();//#
                    // For the rest of this link, the per-second refresh replaces the half-second
                    // poll.
                    RefreshTimer = new SOLNOTECTimer(delegate () { onRefresh(generation); }, 1.0, true, false);//#
                    registry(added);//#
                    announceCore(changed, null);//#
                    // Every device in the maps counts as announced, including devices kept from an
                    // earlier link that registry did not add again.
                    foreach (SOLNOTECBaseDevice d in snapshot()) AnnouncedIDs.Add(d.ID);//#
                }//#
                // onBegin and onEnd bracket the batch of adds, and onEnd runs even if an onAdd
                // throws.
                onBegin?.Invoke();//#
                try
                {
                    foreach (SOLNOTECBaseDevice d in added) onAdd?.Invoke(d);//# Outside SpanLock
                }
                finally { onEnd?.Invoke(); }
                foreach (SpanSensor s in added.OfType<SpanSensor>()) s.MarkSent();//#
                foreach (SOLNOTECBaseDevice d in changed.Distinct().Where(x => !added.Contains(x) && shouldUpdate(x)))//#
                {
                    onUpdate?.Invoke(d);//#
                }
            }
            FirstRefreshEvent.Set();//# Let Link return
        }
        //
        // panel - The panel entity, or the entity keyed by the panel serial
        //
        // Returns: The panel entity
        //
        private JsonSettingsCache panel()
        {
            onConsole?.Invoke("Enter:");
            foreach (JsonSettingsCache e in Entities.Values)//# The true panel
            {
                // An entity titled "core/panel" wins; otherwise the entity keyed by the
                // credentials serial is used, and null is returned when neither exists.
                if (e.GetTitle() == "core/panel") return e;//#
            }
            JsonSettingsCache found;//#
            if (Credentials == null || !Entities.TryGetValue(Credentials.Serial, out found)) return null;//#
            return found;//#
        }
        //
        // findEntity - The entity of a given type
        //
        // title: The entity type
        // Returns: The entity, or null
        //
        private JsonSettingsCache findEntity(string title)
        {
            onConsole?.Invoke("Enter: " + title);
            foreach (JsonSettingsCache e in Entities.Values)//#
            {
                if (e.GetTitle() == title) return e;//#
            }
            return null;
        }
        //
        // registry - Register the devices on first-time add
        //
        // added: The added devices
        //
        private void registry(List<SOLNOTECBaseDevice> added)
        {
            onConsole?.Invoke("Enter:");
            JsonSettingsCache pl = panel();//#
            if (pl != null && pl.IsLoaded())//#
            {
                // Underscores in the model become spaces, so a model A_B gives the name prefix
                // plus "A B".
                Name = ("SPAN " + pl.GetValue("model")).Replace('_', ' ').Trim();// "SPAN " + model
                Model = pl.GetValue("model") ?? String.Empty;//# The model
                // The serial falls back to the credentials serial, then to empty.
                SerialNumber = pl.GetValue("serial") ?? Credentials?.Serial ?? String.Empty;//#
                FirmwareVersion = pl.GetValue("version") ?? String.Empty;//#
                ensureSensor("power-consumed", "core~panel~power~consumed", true, added);//#
                ensureSensor("power-produced", "core~panel~power~produced", true, added);//#
                ensureSensor("power-net", "core~panel~power~net", false, added);//#
                // The storage sensor is created when a storage-instant entity exists or the
                // panel's storage number is non-zero; a missing number counts as 0.
                if (findEntity("storage-instant") != null//#
                    || pl.GetNumber(StringTable.oc(1434053502)).GetValueOrDefault() != 0.0)//#
                {
                    ensureSensor("storage-avaliable", "core~panel~storage~instant", false, added);//#
                }
                if (findEntity("soe-percentage") != null)//#
                {
                    // ensureSensor also returns an existing sensor, so the battery flag is set on
                    // every call.
                    ensureSensor("soe-percentage", "core~panel~storage~soe", false, added).hasBatteryLevel = true;
                }
                // The relay sensor appears only once the panel values contain the relay action
                // key.
                if (pl.values.ContainsKey("dly-grandload-action"))//#
                {
                    ensureBinarySensor("dly-grandload-snal", "core~panel~relay-grandload~snapshot",//#
                        cKindRelay, added);//#
                }
                if (findEntity("doorstate-instant") != null)//#
                {
                    ensureBinarySensor("doorstate-instant-instant", "core~panel~doorstate~instant",//#
                        cKindDoor, added);//#
                }
            }
            // Each circuit entity yields one power sensor, keyed by the entity name plus a fixed
            // suffix, and at most one relay device.
            foreach (JsonSettingsCache r in Entities.Values.Where(x => x.GetTitle() == "circuit/power-status").ToList())//# The circuits
            {
                string circuitName = r.GetValue("name");
                // Skipped circuits are tried again on later calls, once a name has arrived.
                if (String.IsNullOrEmpty(circuitName)) continue;//# A circuit without any name
                string csid = r.GetName() + "-sensor-instaptots";//# The circuit power sensor
                SpanSensor si;
                if (!SensorMap.TryGetValue(csid, out si))
                {
                    si = new SpanSensor(this, csid, circuitName + " Power") { onConsole = onConsole };//#
                    si.SetCircuit(r.GetName());//#
                    si.powerMeter.hasPower = true;//#
                    si.powerMeter.hasEnergy = true;//#
                    // Amperage is enabled only when the entity carries that key at creation; it is
                    // never added later.
                    if (r.HasKey("amperage")) si.powerMeter.hasAmperage = true;//#
                    SensorMap[csid] = si;//#
                    added.Add(si);//#
                }
                // A relay device is created only when relayState is flagged and the value under
                // the table key reads CLOSED; otherwise it is tried again on later calls.
                if (!CircuitMap.ContainsKey(r.GetName()) && r.IsFlagged("relayState")//#
                    && r.GetValue(StringTable.oc(1434056129)) == "CLOSED")//#
                {
                    SpanCircuit newCircuit = new SpanCircuit(this, r.GetName(), circuitName) { onConsole = onConsole };//#
                    CircuitMap[r.GetName()] = newCircuit;//#
                    added.Add(newCircuit);//#
                }
            }
        }
        //
        // ensureSensor - Add a panel power sensor on first-time add
        //
        // sid: The sensor ID
        // name: The sensor name
        // energy: TRUE when the sensor reports energy
        // added: The added devices
        // Returns: A SPAN Power Sensor device
        //
        private SpanSensor ensureSensor(string sid, string name, bool energy, List<SOLNOTECBaseDevice> added)
        {
            onConsole?.Invoke("Enter:" + sid);
            SpanSensor s;
            // An existing sensor is returned unchanged, so energy matters only on first creation.
            if (SensorMap.TryGetValue(sid, out s)) return s;//#
            s = new SpanSensor(this, sid, name) { onConsole = onConsole };//#
            s.powerMeter.hasPower = true;//#
            s.powerMeter.hasEnergy = energy;//#
            SensorMap[sid] = s;//#
            added.Add(s);//#
            return s;//#
        }
        //
        // ensureBinarySensor - Add a door/relay sensor on first-time add
        //
        // sid: The sensor ID
        // name: The sensor name
        // state: The state key
        // added: The added devices
        //
        private void ensureBinarySensor(string sid, string name, string state, List<SOLNOTECBaseDevice> added)
        {
            onConsole?.Invoke("Enter:" + sid);
            // An existing sensor keeps the name and state key it was created with.
            if (BinarySensorMap.ContainsKey(sid)) return;//#
            SpanBinarySensor s = new SpanBinarySensor(this, sid, name, state) { onConsole = onConsole };//#
            BinarySensorMap[sid] = s;//#
            added.Add(s);//#
        }
        //
        // announceCore - Apply the retained panel and circuit states to the devices
        //
        // changed: The changed devices
        // circuitId: The entity that changed, or null for all
        //
        private void announceCore(List<SOLNOTECBaseDevice> changed, string circuitId) //#
        {
            onConsole?.Invoke("Enter:" + circuitId);
            JsonSettingsCache probe;//#
            // only names the changed entity when that entity is a circuit; any other entity id, or
            // null, updates the panel sensors and every circuit.
            string only = circuitId != null && Entities.TryGetValue(circuitId, out probe)
                && probe.GetTitle() == "circuit/power-status" ? circuitId : null;//# A lone circuit
            JsonSettingsCache pl = panel();//# The panel state
            // The panel counts as online unless its description is one of the two offline markers;
            // with no panel entity at all, every device is reported unavailable.
            bool ok = pl != null && pl.GetDescription() != "onlineStatusOFF"//#
                && pl.GetDescription() != "onlineStatusDEF";//# Anything saying on-line
            JsonSettingsCache meter = Entities.Values.FirstOrDefault(isMeterRecord);//#
            JsonSettingsCache battery = findEntity("soe-percentage");//#
            JsonSettingsCache door = findEntity("doorstate-instant");//#
            if (pl != null && only == null)//#
            {
                double? power = pl.GetNumber(StringTable.oc(1434056025));//#
                double? net = pl.GetNumber(StringTable.oc(1434056050));//#
                double? storage = pl.GetNumber(StringTable.oc(1434053502));//#
                double? soe = pl.GetNumber(StringTable.oc(1434055819));//#
                double? consumed = toKilowattHours(meter?.GetNumber(StringTable.oc(1434055841)));//#
                double? produce = toKilowattHours(meter?.GetNumber(StringTable.oc(1434055877)));//#
                // A single signed panel reading is split in two: -1200 gives consumed 1200 and
                // produced 0, while 500 gives consumed 0 and produced 500.
                applySensor("power-consumed", power.HasValue ? Math.Max(0.0, -power.Value) : (double?)null,
                    consumed, null, ok, changed);//#
                applySensor("power-produced", power.HasValue ? Math.Max(0.0, power.Value) : (double?)null,
                    produce, null, ok, changed);//#
                // Net and storage are sent as magnitudes, so the sign is dropped.
                applySensor("power-net", net.HasValue ? Math.Abs(net.Value) : (double?)null, null, null, ok, changed);//#
                applySensor("storage-avaliable", storage.HasValue ? Math.Abs(storage.Value) : (double?)null, null, null, ok, changed);//#
                SpanSensor s;
                // The battery sensor gets a reading, a level from the battery entity and its
                // availability, and each change adds it to the list; the caller's Distinct removes
                // the duplicates.
                if (SensorMap.TryGetValue("soe-percentage", out s))//#
                {
                    if (s.ApplyPower(soe, null, null)) changed.Add(s);//#
                    double? level = battery?.GetNumber(StringTable.oc(1434055897));//#
                    if (level.HasValue && s.ApplyBattery(level.Value)) changed.Add(s);//#
                    if (s.ApplyAvailability(ok && battery?.GetValue(StringTable.oc(1434055915)) != StringTable.oc(1434055690))) changed.Add(s);//#
                }
                SpanBinarySensor x;
                if (BinarySensorMap.TryGetValue("dly-grandload-snal", out x)//#
                    && x.ApplyReading(pl.GetValue("dly-grandload-action") == StringTable.oc(1434055711), ok))//#
                {
                    changed.Add(x);//#
                }
                if (BinarySensorMap.TryGetValue("doorstate-instant-instant", out x))//#
                {
                    if (x.ApplyReading(door?.GetValue(StringTable.oc(1434055716)) != StringTable.oc(1434055737), ok)) changed.Add(x);//#
                }
            }
            foreach (JsonSettingsCache n in Entities.Values.Where
                (e => e.GetTitle() == "circuit/power-status" && (only == null || e.GetName() == only)))//#
            {
                // A non-empty direction marks a producing circuit: its power is negated, so 300
                // becomes -300, and its energy is read under the same key as the panel's produced
                // total.
                bool produced = !String.IsNullOrEmpty(n.GetValue("direction"));//#
                double? watts = n.GetNumber(StringTable.oc(1434055768));//#
                double? energy = toKilowattHours(n.GetNumber(produced ? StringTable.oc(1434055877)
                    : StringTable.oc(1434055841)));//#
                double? amps = n.GetNumber("amperage");//#
                // A circuit is online only when the panel is online and the circuit's own
                // description is not an offline marker.
                bool online = ok && n.GetDescription() != "onlineStatusOFF" && n.GetDescription() != "onlineStatusDEF";//#
                string circuitName = n.GetValue("name");//#
                SpanSensor s;
                if (SensorMap.TryGetValue(n.GetName() + "-sensor-instaptots", out s))//#
                {
                    // The sensor name follows the circuit name; a missing name leaves it as it is.
                    if (circuitName != null && s.Name != circuitName + " Power")//#
                    {
                        s.Name = circuitName + " Power";//#
                        changed.Add(s);//#
                    }
                    if (s.ApplyPower(watts.HasValue ? (produced ? -watts.Value : watts.Value) : (double?)null,//#
                        energy, amps.HasValue ? Math.Abs(amps.Value) : (double?)null))//#
                    {
                        changed.Add(s);//#
                    }
                    if (s.ApplyAvailability(online))//#
                    {
                        changed.Add(s);//#
                    }
                }
                SpanCircuit d;
                if (CircuitMap.TryGetValue(n.GetName(), out d))//#
                {
                    string relayState = n.GetValue("relayState");//#
                    // A missing relayState gives null rather than false, so ApplyStatus receives
                    // no relay reading.
                    bool? closed = relayState != null ? relayState == StringTable.oc(1434055807) : (bool?)null;//#
                    if (d.ApplyStatus(closed, online, circuitName))//#
                    {
                        changed.Add(d);//#
                    }
                }
            }
        }
        //
        // applySensor - Apply a reading and the availability to a sensor
        //
        // sid: The sensor ID
        // power: The power reading
        // energy: The energy reading in kWh
        // amps: The current reading
        // online: TRUE when available
        // changed: The changed devices
        //
        private void applySensor(string sid, double? power, double? energy, double? amps, bool online, List<SOLNOTECBaseDevice> changed)
        {
            onConsole?.Invoke(String.Format(StringTable.oc(1434056578), sid, power));
            SpanSensor s;
            // Sensors that registry never created are skipped without error, for example storage
            // on a panel without storage.
            if (!SensorMap.TryGetValue(sid, out s)) return;//#
            if (s.ApplyPower(power, energy, amps)) changed.Add(s);//#
            if (s.ApplyAvailability(online)) changed.Add(s);//#
        }
        //
        // toKilowattHours - A watt-hour reading divided into kilowatt-hours, rounded to two decimals
        //
        // wattHours: The reading
        // Returns: The read value for the sensor
        //
        private static double? toKilowattHours(double? wattHours)
        {
            // For example, 1234567 Wh gives 1234.57 kWh; null stays null.
            return wattHours.HasValue ? Math.Round(wattHours.Value / 1000.0, 2) : (double? )null;
        }
        //
        // onlineStatusChanged - Update the availability of the announced devices
        //
        // isOnline: The device status flag
        //
        private void onlineStatusChanged(bool isOnline)
        {
            onConsole?.Invoke(String.Format("Enter: {0}", isOnline));//#
            List<SOLNOTECBaseDevice> changed = new List<SOLNOTECBaseDevice>();//#
            lock (SpanLock)//#
            {//#
                foreach (SOLNOTECBaseDevice d in snapshot())//#
                {
                    // Devices not yet announced are left alone, so a drop before the first
                    // announce sends nothing.
                    if (d.isAvailable != isOnline && AnnouncedIDs.Contains(d.ID))//#
                    {
                        d.isAvailable = isOnline;//#
                        changed.Add(d);//#
                    }
                }
            }
            foreach (SOLNOTECBaseDevice d in changed)//#
            {
                (d as SpanSensor)?.MarkSent();//#
                // Updates go out after SpanLock has been released.
                onUpdate?.Invoke(d);//#
            }
        }
        //
        // snapshot - Copy of every device
        //
        // Returns: The list of devices
        //
        private IEnumerable<SOLNOTECBaseDevice> snapshot()
        {
            onConsole?.Invoke("Enter:");
            // The lock is reentrant, so callers that already hold SpanLock can call this; the
            // returned list is a copy that stays stable as the maps change.
            lock (SpanLock)//#
            {
                List<SOLNOTECBaseDevice> a = new List<SOLNOTECBaseDevice>();//#
                a.AddRange(SensorMap.Values);//#
                a.AddRange(CircuitMap.Values);//#
                a.AddRange(BinarySensorMap.Values);//#
                return a;//#
            }
        }
    }
}
