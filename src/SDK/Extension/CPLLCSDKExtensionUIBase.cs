/*
 * What the UI extensions of a device entity share: the owner they publish through, their name
 * and place on the page, the console and exception sinks, and the steps every extension takes
 * (attributes, properties, actions, events, UI). An extension overrides the steps it takes part
 * in.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK.Extension
{
    public abstract class CPLLCSDKExtensionUIBase : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        protected readonly ICPLLCOwner owner;
        protected readonly string name;
        protected readonly int order;
        protected bool testing;

        protected CPLLCSDKExtensionUIBase(ICPLLCOwner owner, string name, int order)
        {
            this.owner = owner;
            this.name = name ?? string.Empty;
            this.order = order;
        }

        public string Name { get { return name; } }

        public virtual void Link(bool testing) { this.testing = testing; }
        public virtual void establishAttributes() { }
        public virtual void retrieveAttributes() { }
        public virtual void establishProperties() { }
        public virtual void establishActions() { }
        public virtual void establishEvents() { }
        public virtual void initializeUI() { }
        public virtual string createUI(int indent) { return string.Empty; }
        public virtual void Dispose() { }

        /// <summary>"Door" and "Open" give "Door Open"; with no cover type, the state alone.</summary>
        public static string friendlyName(string coverType, string state)
        {
            return ((coverType ?? string.Empty).Trim() + " " + (state ?? string.Empty).Trim()).Trim();
        }

        /// <summary>The letters and digits of a text, as a key.</summary>
        protected static string keyOf(string text)
        {
            var builder = new StringBuilder();
            foreach (char c in text ?? string.Empty)
            {
                if (char.IsLetterOrDigit(c)) builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>Makes the owner's property when it is missing, with the given value.</summary>
        protected void establish<T>(string key, T value)
        {
            if (!(owner.Properties.TryGetValue(key, out var found) && found is SOLNOTECProperty<T>))
            {
                owner.Properties[key] = new SOLNOTECProperty<T>(owner, key) { Value = value };
            }
        }

        /// <summary>Sets the owner's property, when it exists.</summary>
        protected void publish<T>(string key, T value)
        {
            if (owner.Properties.TryGetValue(key, out var found) && found is SOLNOTECProperty<T> property)
            {
                property.Value = value;
            }
        }

        /// <summary>The value of an action's parameter, when it holds one of that type.</summary>
        protected static bool argument<T>(IDictionary<string, DriverEntityValue> data, string key, out T value)
        {
            value = default;
            return data != null && key != null && data.TryGetValue(key, out var entry) && entry.TryGetValue(out value);
        }

        protected void report(string area, Exception ex)
        {
            onException?.Invoke(GetType().Name + " " + name + ": " + area, ex);
        }
    }

    public static class CPLLCSDKExtensionUISensorCore
    {
        public const string coreMetaName = "SensorCore";
    }
}
