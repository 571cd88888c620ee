/*
 * Stores a key/object-name pair, and builds a paired wrapper for a device by turning a domain
 * string into a full type name and creating that type by reflection. The lookup tries Type.GetType
 * first and then scans every loaded assembly. It calls the constructor that takes the owner, the
 * device and a testing flag, and returns null when no type matches the name.
 */
using System;
using System.Reflection;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Couples a key with an object name, and creates paired objects by domain name.
    /// </summary>
    public class PlatformPair
    {
        private string _key;
        public string Key
        {
            get
            {
                return this._key;
            }
            set
            {
                this._key = value;
            }
        }

        private string _object;
        public string Object
        {
            get
            {
                return this._object;
            }
            set
            {
                this._object = value;
            }
        }

        public PlatformPair(string key, string objectName)
        {
            this.Key = key;
            this.Object = objectName;
        }

        public static object CreatePairedObject(
            string domain,
            CPLLCSDKPlatform owner,
            BaseClass.SOLNOTECBaseDevice device,
            bool testing = false
        )
        {
            // The domain is appended unchanged. For example, "Switch" gives
            // SOLNOTEC.SDK.Platform.CPLLCSDKPairedSwitch, so the spelling and case must match the
            // class name exactly.
            string refString = "SOLNOTEC.SDK.Platform.CPLLCSDKPaired"+ domain;
            // Without an assembly name, Type.GetType only searches the calling assembly and
            // mscorlib, which is why the assembly scan below is the fallback.
            Type objectType = Type.GetType(refString);
            if (objectType != null)
            {
                return Activator.CreateInstance(objectType, new object[] { owner, device, testing });
            }
            // The first loaded assembly that defines the name wins.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                objectType = assembly.GetType(refString);
                if (objectType != null)
                {
                    break;
                }
            }
            if (objectType != null)
            {
                return Activator.CreateInstance(objectType, new object[] { owner, device, testing });
            }
            return null;
        }
    }
}
