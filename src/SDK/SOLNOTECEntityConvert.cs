/*
 * Helpers around CPLLCIO: the conversion of a typed value into an entity value, the fill-in
 * defaults that a product's assembly carries for its configuration items, and the ids of the
 * device portal and access code items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK
{
    public static class SOLNOTECEntityConvert
    {
        /// <summary>
        /// Text, booleans, integers and numbers map to the matching entity value. A null gives no
        /// value; any other type is sent as its text. The range is not used by a value.
        /// </summary>
        public static DriverEntityValue? toValue<T>(T value, DriverEntityValueRange range)
        {
            switch ((object)value)
            {
                case null: return null;
                case string s: return new DriverEntityValue(s);
                case bool b: return new DriverEntityValue(b);
                case long l: return new DriverEntityValue(l);
                case int i: return new DriverEntityValue((long)i);
                case short h: return new DriverEntityValue((long)h);
                case double d: return new DriverEntityValue(d);
                case float f: return new DriverEntityValue((double)f);
                default: return new DriverEntityValue(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>
    /// Installer defaults for configuration items, read from the text file named after the
    /// assembly (with the given suffix) beside it: one "id=value" a line. A missing file gives no
    /// fill-ins.
    /// </summary>
    public class FillIns
    {
        private readonly Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.Ordinal);

        public FillIns(Assembly assembly, string suffix)
        {
            var location = assembly?.Location;
            if (string.IsNullOrEmpty(location)) return;
            var path = Path.ChangeExtension(location, null) + (suffix ?? string.Empty) + ".fillin";
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path))
            {
                int split = line.IndexOf('=');
                if (split <= 0) continue;
                parameters[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }
        }

        public string getParameter(string id, string defaultValue)
        {
            return id != null && parameters.TryGetValue(id, out var value) ? value : defaultValue;
        }
    }

    /// <summary>Ids of the device portal link item.</summary>
    public static class keys
    {
        public const string SOLNOTEC_SOLNOTEC_DEVICE = "solnotec-device";
    }

    /// <summary>Ids of the secret items.</summary>
    public static class secrets
    {
        public const string ACCESS_CODE = "access-code";
    }
}
