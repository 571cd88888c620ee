// Stand-in for the home control system's SDK: the configuration and entity members that the
// driver framework (CPLLCIO, the device entities and their extension base) calls. It keeps what
// the driver declares and publishes, so a host, or a test, can read it back.
using System;
using System.Collections.Generic;
using System.Globalization;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>What the host hands a driver it creates.</summary>
    public class DriverControllerCreationArgs
    {
        public string DriverDataDirectoryPath { get; set; }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>One value of an entity or a configuration item: text, a boolean, an integer or a number.</summary>
    public struct DriverEntityValue
    {
        private readonly object value;

        public DriverEntityValue(string value) { this.value = value; }
        public DriverEntityValue(bool value) { this.value = value; }
        public DriverEntityValue(long value) { this.value = value; }
        public DriverEntityValue(double value) { this.value = value; }
        // A value the SDK itself builds, such as a dictionary of entries.
        internal DriverEntityValue(object value, bool entries) { this.value = value; }

        /// <summary>True when the value is held as T; an integer also reads as a number.</summary>
        public bool TryGetValue<T>(out T result)
        {
            if (value is T t) { result = t; return true; }
            if (typeof(T) == typeof(double) && value is long l) { result = (T)(object)(double)l; return true; }
            result = default;
            return false;
        }

        public long? NullableIntegerValue { get { return value is long l ? l : (long?)null; } }
        public bool? NullableBooleanValue { get { return value is bool b ? b : (bool?)null; } }

        public override string ToString()
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }

    public class DriverEntityLocalizedString
    {
        public DriverEntityLocalizedString(string key, string text) { Key = key; Text = text; }
        public string Key { get; }
        public string Text { get; }
    }

    public class DriverEntityAvailableValue
    {
        public DriverEntityAvailableValue(string key, DriverEntityLocalizedString text, bool isDefault)
        {
            Key = key; Text = text; IsDefault = isDefault;
        }
        public string Key { get; }
        public DriverEntityLocalizedString Text { get; }
        public bool IsDefault { get; }
    }

    public class DriverEntityValueRange
    {
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    public interface IComponentLogger
    {
    }

    /// <summary>The host's resources for a driver.</summary>
    public class DriverImplementationResources
    {
        public DriverLogger InitLogger { get; set; }
    }

    /// <summary>The host's logger of a driver; DebugEnabled is the installer's debug switch.</summary>
    public class DriverLogger : IComponentLogger
    {
        public bool DebugEnabled { get; set; }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    using Crestron.DeviceDrivers.SDK;

    public class ConfigurationItemDefinition
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public bool Persistent { get; set; }
        public bool Required { get; set; }
        public bool ReadOnly { get; set; }
        public bool Masked { get; set; }
        public string DefaultValue { get; set; }
        public string CurrentValue { get; set; }
        public string CurrentValueDisplayOverride { get; set; }
        public string UsageContext { get; set; }
        public string ValueType { get; set; }
        public string[] AvailableValues { get; set; }
        public double? MinValue { get; set; }
        public double? MaxValue { get; set; }
    }

    public class ConfigurationStepDefinition
    {
        public string StepId { get; set; }
        public List<string> Items { get; set; }
        public string NextStep { get; set; }
    }

    public class ConfigurationStepsDefinition
    {
        public List<ConfigurationItemDefinition> Items { get; set; }
        public List<ConfigurationStepDefinition> Steps { get; set; }
        public string FirstStep { get; set; }
    }

    public class DataDrivenConfigurationControllerArgs
    {
        public DataDrivenConfigurationControllerArgs(string deviceModel, string controllerId, ConfigurationStepsDefinition definition,
            IEnumerable<KeyValuePair<string, IList<ConfigurationItemDefinition>>> transportConfigurationItems,
            Func<string, object> conditionLookup, Func<string, object> transformationLookup, IComponentLogger logger)
        {
            DeviceModel = deviceModel;
            ControllerId = controllerId;
            Definition = definition;
            TransportConfigurationItems = transportConfigurationItems;
            ConditionLookup = conditionLookup;
            TransformationLookup = transformationLookup;
            Logger = logger;
        }

        public string DeviceModel { get; }
        public string ControllerId { get; }
        public ConfigurationStepsDefinition Definition { get; }
        public IEnumerable<KeyValuePair<string, IList<ConfigurationItemDefinition>>> TransportConfigurationItems { get; }
        public Func<string, object> ConditionLookup { get; }
        public Func<string, object> TransformationLookup { get; }
        public IComponentLogger Logger { get; }

        /// <summary>Args for a controller of the driver the host created, with an empty definition.</summary>
        public static DataDrivenConfigurationControllerArgs FromResources(DriverControllerCreationArgs args, DriverImplementationResources resources, string controllerId)
        {
            var definition = new ConfigurationStepsDefinition
            {
                Items = new List<ConfigurationItemDefinition>(),
                Steps = new List<ConfigurationStepDefinition>(),
            };
            return new DataDrivenConfigurationControllerArgs(null, controllerId, definition, null, null, null, null);
        }
    }

    /// <summary>The errors an apply hands back, by item id.</summary>
    public class ConfigurationItemErrors
    {
        public ConfigurationItemErrors(IDictionary<string, string> errorsByItemId, string summary)
        {
            ErrorsByItemId = errorsByItemId;
            Summary = summary;
        }
        public IDictionary<string, string> ErrorsByItemId { get; }
        public string Summary { get; }
    }

    /// <summary>A driver's configuration: its definition, the values the host applies, the values the driver saves.</summary>
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Apply, NextStep, Synchronous, Asynchronous, TransportReconnected }

        protected DataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args) { Args = args; }

        public DataDrivenConfigurationControllerArgs Args { get; }

        /// <summary>Each batch of values the driver sends for the host to store, in order.</summary>
        public List<List<KeyValuePair<string, DriverEntityValue?>>> SentValues { get; } = new List<List<KeyValuePair<string, DriverEntityValue?>>>();

        public event Action<IReadOnlyList<KeyValuePair<string, DriverEntityValue?>>> ValuesChanged;

        public void NotifyValuesChanged(IEnumerable<KeyValuePair<string, DriverEntityValue?>> values)
        {
            var batch = new List<KeyValuePair<string, DriverEntityValue?>>(values);
            lock (SentValues) SentValues.Add(batch);
            ValuesChanged?.Invoke(batch);
        }

        /// <summary>The host applies the installer's values of a step, or all of them.</summary>
        public abstract ConfigurationItemErrors ApplyValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }

    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        private readonly ApplyConfigurationItemValuesFunc apply;

        private readonly Action<Action<string, string>> setTransport;
        private readonly Action unsetTransport;

        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args, ApplyConfigurationItemValuesFunc apply, Action<Action<string, string>> setTransport = null, Action unsetTransport = null) : base(args)
        {
            this.apply = apply;
            this.setTransport = setTransport;
            this.unsetTransport = unsetTransport;
        }

        /// <summary>The host connects its transport: send(channelId, data) carries what the driver sends.</summary>
        public void ConnectTransport(Action<string, string> send) { setTransport?.Invoke(send); }
        public void DisconnectTransport() { unsetTransport?.Invoke(); }

        public override ConfigurationItemErrors ApplyValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return apply?.Invoke(action, stepId, values);
        }
    }

    /// <summary>Gathers an entity's property changes; inside a batch they go out together when the outermost batch ends.</summary>
    public class PropertyChangeTracker
    {
        private readonly Action<IReadOnlyList<KeyValuePair<string, DriverEntityValue?>>> publish;
        private readonly List<KeyValuePair<string, DriverEntityValue?>> pending = new List<KeyValuePair<string, DriverEntityValue?>>();
        private int depth;

        public PropertyChangeTracker(Action<IReadOnlyList<KeyValuePair<string, DriverEntityValue?>>> publish) { this.publish = publish; }

        public IDisposable StartBatchedUpdate(bool force = false)
        {
            lock (pending) depth++;
            return new Batch(this);
        }

        internal void Changed(string propertyId, DriverEntityValue? value)
        {
            lock (pending)
            {
                pending.Add(new KeyValuePair<string, DriverEntityValue?>(propertyId, value));
                if (depth > 0) return;
            }
            Flush();
        }

        private void End()
        {
            lock (pending)
            {
                if (depth > 0) depth--;
                if (depth > 0) return;
            }
            Flush();
        }

        private void Flush()
        {
            List<KeyValuePair<string, DriverEntityValue?>> batch;
            lock (pending)
            {
                if (pending.Count == 0) return;
                batch = new List<KeyValuePair<string, DriverEntityValue?>>(pending);
                pending.Clear();
            }
            publish(batch);
        }

        private sealed class Batch : IDisposable
        {
            private PropertyChangeTracker tracker;
            public Batch(PropertyChangeTracker tracker) { this.tracker = tracker; }
            public void Dispose() { System.Threading.Interlocked.Exchange(ref tracker, null)?.End(); }
        }
    }

    /// <summary>An entity the host shows: its published property changes and raised events.</summary>
    public abstract class BaseDriverEntity
    {
        protected BaseDriverEntity()
        {
            PropertyChangeTracker = new PropertyChangeTracker(batch =>
            {
                lock (PublishedProperties) PublishedProperties.Add(new List<KeyValuePair<string, DriverEntityValue?>>(batch));
                PropertiesChanged?.Invoke(batch);
            });
        }

        public PropertyChangeTracker PropertyChangeTracker { get; }

        /// <summary>Each batch of property changes the host received, in order.</summary>
        public List<List<KeyValuePair<string, DriverEntityValue?>>> PublishedProperties { get; } = new List<List<KeyValuePair<string, DriverEntityValue?>>>();
        /// <summary>The ids of the events the host received, in order.</summary>
        public List<string> RaisedEvents { get; } = new List<string>();

        public event Action<IReadOnlyList<KeyValuePair<string, DriverEntityValue?>>> PropertiesChanged;
        public event Action<string> EventRaised;

        protected void NotifyPropertyChanged(string propertyId, DriverEntityValue? value)
        {
            PropertyChangeTracker.Changed(propertyId, value);
        }

        protected void RaiseEntityEvent(string eventId)
        {
            lock (RaisedEvents) RaisedEvents.Add(eventId);
            EventRaised?.Invoke(eventId);
        }

        /// <summary>How many times the entity told the host to read its definition again.</summary>
        public int DefinitionChanges { get; private set; }

        public void RaiseDefinitionChangedEvent()
        {
            DefinitionChanges++;
        }
    }

    public abstract class ReflectedAttributeDriverEntity : BaseDriverEntity, IDisposable
    {
        protected ReflectedAttributeDriverEntity(string controllerId) { ControllerId = controllerId; }

        public string ControllerId { get; }

        /// <summary>Each batch of child controllers the host was told to add and remove, in order.</summary>
        public List<KeyValuePair<List<ConfigurableDriverEntity>, List<string>>> SubControllerUpdates { get; } = new List<KeyValuePair<List<ConfigurableDriverEntity>, List<string>>>();

        protected void UpdateSubControllers(IEnumerable<ConfigurableDriverEntity> toAdd, IEnumerable<string> toRemove)
        {
            var update = new KeyValuePair<List<ConfigurableDriverEntity>, List<string>>(new List<ConfigurableDriverEntity>(toAdd ?? new ConfigurableDriverEntity[0]), new List<string>(toRemove ?? new string[0]));
            lock (SubControllerUpdates) SubControllerUpdates.Add(update);
        }

        /// <summary>A value holding a copy of the entries, as the host reads a dictionary property.</summary>
        protected DriverEntityValue CreateValueForEntries<T>(IDictionary<string, T> entries)
        {
            return new DriverEntityValue(new Dictionary<string, T>(entries ?? new Dictionary<string, T>()), true);
        }

        public virtual void Dispose() { }
    }
}
