/*
 * Wraps one SNMP variable binding as its OID, BER type tag and raw content bytes, and converts the
 * content to a number or text according to the tag.
 */
using System.Net;
using System.Text;

namespace SOLNOTEC.Support
{
    public class SOLNOTECSnmpValue
    {
        internal SOLNOTECSnmpValue(string oid, byte type, byte[] raw)
        {
            Oid = oid;
            Type = type;
            Raw = raw ?? new byte[0];
        }

        public string Oid { get; private set; }

        public byte Type { get; private set; }

        public byte[] Raw { get; private set; }

        public bool isMissing
        {
            // Tags 128 to 130 are the SNMPv2 exceptions noSuchObject, noSuchInstance and
            // endOfMibView; CreateMissing uses 128.
            get { return Type == 128 || Type == 129 || Type == 130; }
        }

        public bool isNumber
        {
            // INTEGER, Counter32, Gauge32, TimeTicks and Counter64.
            get { return Type == 2 || Type == 65 || Type == 66 || Type == 67 || Type == 70; }
        }

        internal static SOLNOTECSnmpValue CreateMissing(string oid)
        {
            return new SOLNOTECSnmpValue(oid, 128, null);
        }

        public long? asLong
        {
            get
            {
                // Up to 9 bytes allows a 64-bit unsigned value with a leading zero byte; unsigned
                // values above long.MaxValue give null, e.g. a Counter64 of 2^64 - 1.
                if (!isNumber || Raw.Length == 0 || Raw.Length > 9)
                {
                    return null;
                }
                if (Type == 2)
                {
                    return BerCodec.DecodeInteger(Raw);
                }
                ulong value = BerCodec.DecodeUnsigned(Raw);
                if (value <= long.MaxValue)
                {
                    return (long)value;
                }
                return null;
            }
        }

        public string asString
        {
            get
            {
                switch (Type)
                {
                    case 4:
                        // Octet strings are read as UTF-8 with trailing NULs and surrounding
                        // whitespace removed.
                        return Encoding.UTF8.GetString(Raw).TrimEnd('\0').Trim();
                    case 6:
                        return BerCodec.DecodeObjectId(Raw);
                    // An IpAddress must be exactly 4 bytes, otherwise the text is empty.
                    case 64:
                        if (Raw.Length != 4)
                        {
                            return string.Empty;
                        }
                        return new IPAddress(Raw).ToString();
                    case 70:
                        // Counter64 is decoded unsigned here, so values too large for asLong still
                        // print.
                        return BerCodec.DecodeUnsigned(Raw).ToString();
                    default:
                        if (!isNumber)
                        {
                            return string.Empty;
                        }
                        return string.Format(StringTable.oc(1434051839), asLong);
                }
            }
        }

        public override string ToString()
        {
            if (!isMissing)
            {
                return Oid + StringTable.oc(1433938882) + asString;
            }
            return Oid + StringTable.oc(1433938888);
        }
    }
}
