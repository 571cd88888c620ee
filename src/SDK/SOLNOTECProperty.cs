/*
 * The entity surface that a device entity builds through its owner: properties whose new values
 * are published to the host, events the host can be told of, change events that tell an on or
 * an off event when a condition flips, and actions the host can run.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK
{
    /// <summary>What every property of an owner shares, whatever its type.</summary>
    public abstract class SOLNOTECPropertyBase
    {
        protected SOLNOTECPropertyBase(ICPLLCOwner owner, string key, string friendlyName, bool readOnly)
        {
            Owner = owner;
            Key = key;
            FriendlyName = friendlyName;
            ReadOnly = readOnly;
        }

        public ICPLLCOwner Owner { get; }
        public string Key { get; }
        public string FriendlyName { get; }
        public bool ReadOnly { get; }
        public abstract object Current { get; }
    }

    public class SOLNOTECProperty<T> : SOLNOTECPropertyBase
    {
        private T value;
        private readonly DriverEntityValueRange range;

        public SOLNOTECProperty(ICPLLCOwner owner, string key) : base(owner, key, null, true)
        {
        }

        /// <summary>
        /// The full form. Of the flags, the first marks a reading (read only), the second a
        /// state the entity keeps for itself; the range limits a number and the last argument is
        /// the name the host shows. The other arguments are not used by these entities.
        /// </summary>
        public SOLNOTECProperty(ICPLLCOwner owner, string key, object type, object itemType, object availableValues, object defaultValue,
            bool readOnly, bool internalState, bool nullable, object minimum, object maximum, object step, DriverEntityValueRange range, string friendlyName)
            : base(owner, key, friendlyName, readOnly || internalState)
        {
            this.range = range;
        }

        /// <summary>Setting a different value publishes it through the owner's entity.</summary>
        public T Value
        {
            get { return value; }
            set
            {
                bool changed = !EqualityComparer<T>.Default.Equals(this.value, value);
                this.value = value;
                if (changed) Owner?.Base?.publishProperty(Key, SOLNOTECEntityConvert.toValue(value, range));
            }
        }

        public override object Current { get { return value; } }
    }

    public class SOLNOTECEvent
    {
        private readonly ICPLLCOwner owner;

        public SOLNOTECEvent(ICPLLCOwner owner, string key, string displayName, bool enabled)
        {
            this.owner = owner;
            Key = key;
            DisplayName = displayName;
            Enabled = enabled;
        }

        public string Key { get; }
        public string DisplayName { get; }
        public bool Enabled { get; set; }

        /// <summary>Tells the host of the event, when it is enabled.</summary>
        public void Trigger()
        {
            if (Enabled) owner?.Base?.raiseEvent(Key);
        }

        /// <summary>Withdraws the owner's event of that key; an unknown key is left alone.</summary>
        public static void Remove(ICPLLCOwner owner, string key)
        {
            if (owner == null || key == null) return;
            owner.Events.Remove(key);
        }
    }

    /// <summary>
    /// A pair of events for one condition: the on event when it becomes true, the off event when
    /// it becomes false. The first Update after creation or Reset tells the state it finds.
    /// </summary>
    public class SOLNOTECChangeEvent
    {
        private readonly ICPLLCOwner owner;
        private readonly string onName;
        private readonly string offName;
        private bool? state;

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public SOLNOTECChangeEvent(ICPLLCOwner owner, string onName, string onLabel, string offName, string offLabel)
        {
            this.owner = owner;
            this.onName = onName;
            this.offName = offName;
            owner.Events[onName] = new SOLNOTECEvent(owner, onName, onLabel, true);
            if (offName != onName) owner.Events[offName] = new SOLNOTECEvent(owner, offName, offLabel, true);
        }

        public bool? State { get { return state; } }

        public void Reset()
        {
            state = null;
        }

        public void Update(bool value)
        {
            try
            {
                if (state == value) return;
                state = value;
                var name = value ? onName : offName;
                onConsole?.Invoke("SOLNOTECChangeEvent " + name);
                if (owner.Events.TryGetValue(name, out var evt)) evt.Trigger();
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECChangeEvent " + onName, ex);
            }
        }
    }

    public delegate void SOLNOTECActionExecuted(string args, IDictionary<string, DriverEntityValue> data);

    /// <summary>
    /// An action of the owner's entity. The host runs it with Execute; it is refused while the
    /// owner is unlicensed or disabled.
    /// </summary>
    public class SOLNOTECAction
    {
        private readonly ICPLLCOwner owner;

        private SOLNOTECAction(ICPLLCOwner owner, string key, string parameter)
        {
            this.owner = owner;
            Key = key;
            Parameter = parameter;
        }

        public string Key { get; }
        public string Parameter { get; }
        public SOLNOTECActionExecuted onExecuted;

        /// <summary>A new button action of the owner under that key, in place of any earlier one.</summary>
        public static SOLNOTECAction UI(ICPLLCOwner owner, string key)
        {
            return WithParameter(owner, key, null);
        }

        /// <summary>A new action of the owner under that key, with the named parameter, in place of any earlier one.</summary>
        public static SOLNOTECAction WithParameter(ICPLLCOwner owner, string key, string parameter)
        {
            var action = new SOLNOTECAction(owner, key, parameter);
            owner.Actions[key] = action;
            return action;
        }

        public static void Remove(ICPLLCOwner owner, string key)
        {
            owner?.Actions.Remove(key);
        }

        /// <summary>Runs the action; false when it was refused.</summary>
        public bool Execute(string args, IDictionary<string, DriverEntityValue> data)
        {
            if (!owner.isLicensed || !owner.isEnabled) return false;
            onExecuted?.Invoke(args, data ?? new Dictionary<string, DriverEntityValue>());
            return true;
        }
    }
}
