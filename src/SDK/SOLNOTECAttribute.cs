/*
 * The typed value store behind CPLLCIO: one attribute per configuration item id. Setting a value
 * that differs from the held one marks the attribute Changed, so after an Update the caller can
 * tell which items the installer changed. The attribute's Type follows its generic argument, and
 * CPLLCIO picks its conversion by that Type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SOLNOTEC.SDK
{
    public enum PropertyTypes { String, Double, Int16, Int32, Int64, Boolean }

    public interface ICPLLCAttribute
    {
        bool Changed { get; set; }
        PropertyTypes Type { get; }
    }

    public class SOLNOTECAttribute<T> : ICPLLCAttribute
    {
        private static readonly Dictionary<Type, PropertyTypes> types = new Dictionary<Type, PropertyTypes>
        {
            { typeof(string), PropertyTypes.String },
            { typeof(double), PropertyTypes.Double },
            { typeof(short), PropertyTypes.Int16 },
            { typeof(int), PropertyTypes.Int32 },
            { typeof(long), PropertyTypes.Int64 },
            { typeof(bool), PropertyTypes.Boolean },
        };

        private T value;

        public SOLNOTECAttribute(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public T Value
        {
            get { return value; }
            set
            {
                if (!EqualityComparer<T>.Default.Equals(this.value, value)) Changed = true;
                this.value = value;
            }
        }

        public bool Changed { get; set; }

        // a masked value (a password or code) is not written out in logs
        public bool isMasked { get; set; }

        public PropertyTypes Type
        {
            get { return types.TryGetValue(typeof(T), out var type) ? type : PropertyTypes.String; }
        }

        public override string ToString()
        {
            return Id + "=" + (isMasked ? "****" : Convert.ToString(value, CultureInfo.InvariantCulture)) + (Changed ? " (changed)" : string.Empty);
        }
    }
}
