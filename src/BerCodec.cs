/*
 * Converts between SNMP v1/v2c messages and their BER byte form. EncodeGetRequest and
 * EncodeResponse build a list of varbind sequences and wrap it with a request id and zero error
 * fields into a PDU. They then put the version and community in front, inside one outer SEQUENCE.
 * DecodeMessage walks the same layout in reverse into an SnmpMessage. All parsing goes through
 * ReadTlv, which advances a caller-held position, and ReadExpected, which also checks the tag. Any
 * malformed element throws, and DecodeMessage turns that into a logged null result.
 */
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

internal static partial class BerCodec
{
    public static string NormalizeOid(string oid)
    {
        return (oid ?? string.Empty).Trim().TrimStart('.');
    }

    public static byte[] EncodeGetRequest(int requestId, string community, List<string> oids, SOLNOTECSnmpVersion version)
    {
        MemoryStream varbinds = new MemoryStream();

        // Each requested OID is paired with a NULL value (tag 0x05) because a get request carries
        // no values; the PDU is tagged 0xA0 with error status and index written as 0.
        foreach (string oid in oids)
            WriteTlv(varbinds, 0x30, Concat(BuildTlv(0x06, EncodeObjectId(oid)), BuildTlv(0x05, new byte[0])));

        byte[] pdu = Concat(EncodeIntegerTlv(requestId), EncodeIntegerTlv(0), EncodeIntegerTlv(0), BuildTlv(0x30, varbinds.ToArray()));

        return BuildTlv(0x30, Concat(EncodeIntegerTlv((int)version), BuildTlv(0x04, Encoding.UTF8.GetBytes(community)), BuildTlv(0xA0, pdu)));
    }

    public static byte[] EncodeResponse(SnmpMessage message)
    {
        MemoryStream varbinds = new MemoryStream();

        // Each value keeps its own type tag and raw bytes unchanged inside a Response PDU (0xA2).
        foreach (SOLNOTECSnmpValue value in message.Varbinds)
            WriteTlv(varbinds, 0x30, Concat(BuildTlv(0x06, EncodeObjectId(value.Oid)), BuildTlv(value.Type, value.Raw)));

        byte[] pdu = Concat(EncodeIntegerTlv(message.RequestId), EncodeIntegerTlv(0), EncodeIntegerTlv(0), BuildTlv(0x30, varbinds.ToArray()));

        // CommunityBytes are written as stored, so a reply to a decoded message echoes the exact
        // community bytes received rather than a re-encoded string.
        return BuildTlv(0x30, Concat(EncodeIntegerTlv((int)message.Version), BuildTlv(0x04, message.CommunityBytes), BuildTlv(0xA2, pdu)));
    }

    /// <summary>
    /// Returns null for a version other than 0 or 1 and for any exception during parsing, logging
    /// only when log is non-null. Bytes after the outer SEQUENCE are never examined.
    /// </summary>
    public static SnmpMessage DecodeMessage(byte[] data, Action<string> log)
    {
        try
        {
            int outerPos = 0;
            byte[] body = ReadExpected(data, ref outerPos, 0x30);

            int bodyPos = 0;
            SnmpMessage message = new SnmpMessage();

            int version = (int)DecodeInteger(ReadExpected(body, ref bodyPos, 0x02));
            if (version != 0 && version != 1)
            {
                if (log != null)
                    log(string.Format("Unsupported SNMP version {0}", version));
                return null;
            }

            message.Version = (SOLNOTECSnmpVersion)version;
            message.CommunityBytes = ReadExpected(body, ref bodyPos, 0x04);
            message.Community = Encoding.UTF8.GetString(message.CommunityBytes);

            byte pduTag;
            // The PDU tag is read unchecked because it selects the layout: 0xA4 is read as the v1
            // trap form, and every other tag as request id, error status and error index.
            byte[] pdu = ReadTlv(body, ref bodyPos, out pduTag);
            int pduPos = 0;
            message.PduTag = pduTag;

            if (pduTag == 0xA4)
            {
                string enterprise = DecodeObjectId(ReadExpected(pdu, ref pduPos, 0x06));
                byte[] agent = ReadExpected(pdu, ref pduPos, 0x40);
                int genericTrap = (int)DecodeInteger(ReadExpected(pdu, ref pduPos, 0x02));
                int specificTrap = (int)DecodeInteger(ReadExpected(pdu, ref pduPos, 0x02));
                // The timestamp element (tag 0x43) must be present, but its value is discarded.
                ReadExpected(pdu, ref pduPos, 0x43);

                // Only a 4-byte agent value becomes a dotted IPv4 string; any other length leaves
                // AgentAddress null.
                message.AgentAddress = agent.Length == 4 ? new IPAddress(agent).ToString() : null;

                // Generic trap numbers 0 to 5 are shown one-based, e.g. 2 becomes "Generic trap
                // 3". A value of 6 names the enterprise OID and the specific number, and anything
                // else falls back to the enterprise OID.
                if (genericTrap == 6)
                    message.Description = string.Format("{0} specific trap {1}", enterprise, specificTrap);
                else if (genericTrap >= 0 && genericTrap <= 5)
                    message.Description = string.Format("{0} {1}", "Generic trap", genericTrap + 1);
                else
                    message.Description = enterprise ?? string.Empty;
            }
            else
            {
                message.RequestId = (int)DecodeInteger(ReadExpected(pdu, ref pduPos, 0x02));
                message.ErrorStatus = (int)DecodeInteger(ReadExpected(pdu, ref pduPos, 0x02));
                message.ErrorIndex = (int)DecodeInteger(ReadExpected(pdu, ref pduPos, 0x02));
            }

            byte[] varbinds = ReadExpected(pdu, ref pduPos, 0x30);
            int varbindPos = 0;

            while (varbindPos < varbinds.Length)
            {
                byte[] varbind = ReadExpected(varbinds, ref varbindPos, 0x30);
                byte[] source = varbind;
                int itemPos = 0;

                // An empty varbind SEQUENCE does not end parsing: the OID and value are then read
                // from the bytes that follow it in the list, and the list cursor is moved past
                // them.
                if (varbind.Length == 0)
                {
                    source = varbinds;
                    itemPos = varbindPos;
                }

                string oid = DecodeObjectId(ReadExpected(source, ref itemPos, 0x06));

                byte valueTag;
                // The value tag is stored as read, so any value type is kept along with its raw
                // bytes.
                byte[] value = ReadTlv(source, ref itemPos, out valueTag);

                if (varbind.Length == 0)
                    varbindPos = itemPos;

                message.Varbinds.Add(new SOLNOTECSnmpValue(oid, valueTag, value));
            }

            // For tags 0xA7 and 0xA6 the description comes from the first varbind that passes the
            // cached filter, and it stays null when none does.
            if (pduTag == 0xA7 || pduTag == 0xA6)
            {
                SOLNOTECSnmpValue first = message.Varbinds.FirstOrDefault(DelegateCache.TrapOidFilter ?? (DelegateCache.TrapOidFilter = DelegateCache.Instance.IsTrapOid));
                message.Description = first?.asString;
            }

            return message;
        }
        catch (Exception ex)
        {
            if (log != null)
                log(string.Format("Unable to decode SNMP packet ({0} bytes): {1}", data == null ? (int?)null : data.Length, ex.Message));
            return null;
        }
    }

    /// <summary>
    /// Reads one element and throws InvalidDataException when its tag differs, so every fixed field
    /// of the layout is checked.
    /// </summary>
    private static byte[] ReadExpected(byte[] data, ref int pos, byte expectedTag)
    {
        byte tag;
        byte[] value = ReadTlv(data, ref pos, out tag);

        if (tag != expectedTag)
            throw new InvalidDataException(string.Format("Unexpected BER tag 0x{0:X2}, expected 0x{1:X2}", tag, expectedTag));

        return value;
    }

    private static byte[] ReadTlv(byte[] data, ref int pos, out byte tag)
    {
        // At least the tag and one length byte must remain.
        if (pos + 2 > data.Length)
            throw new InvalidDataException("Truncated BER element");

        tag = data[pos++];
        int length = data[pos++];

        // A set high bit means long form: the low 7 bits give the count of length bytes that
        // follow, here only 1 to 3, read big-endian, e.g. 0x82 0x01 0x2C gives 300.
        if ((length & 0x80) != 0)
        {
            int count = length & 0x7F;

            if (count < 1 || count > 3 || pos + count > data.Length)
                throw new InvalidDataException("Unsupported BER length encoding");

            length = 0;
            for (int n = 0; n < count; n++)
                length = (length << 8) | data[pos++];
        }

        if (pos + length > data.Length)
            throw new InvalidDataException("BER length exceeds available data");

        // The value is copied into a new array and pos is left just past it, ready for the next
        // element.
        byte[] value = new byte[length];
        Buffer.BlockCopy(data, pos, value, 0, length);
        pos += length;

        return value;
    }

    /// <summary>
    /// Reads big-endian two's complement, and empty input yields 0. Starting from -1 when the top
    /// bit is set extends the sign, e.g. for FF 38 the result stays -1 after FF, then becomes
    /// -256+56 = -200.
    /// </summary>
    public static long DecodeInteger(byte[] data)
    {
        if (data.Length == 0)
            return 0L;

        long result = (data[0] & 0x80) != 0 ? -1 : 0;

        foreach (byte b in data)
            result = (result << 8) + b;

        return result;
    }

    /// <summary>
    /// Uses the same big-endian accumulation without sign extension.
    /// </summary>
    public static ulong DecodeUnsigned(byte[] data)
    {
        ulong result = 0;

        foreach (byte b in data)
            result = (result << 8) + b;

        return result;
    }

    /// <summary>
    /// Each arc is base-128 with the high bit meaning more bytes follow, e.g. 82 37 is 2*128+55 =
    /// 311. The first completed value packs two arcs: below 40 gives 0.x, below 80 gives 1.x, and
    /// otherwise 2.(value-80), so 2B 06 01 decodes to 1.3.6.1.
    /// </summary>
    public static string DecodeObjectId(byte[] data)
    {
        if (data.Length == 0)
            return string.Empty;

        List<string> arcs = new List<string>();
        bool firstArc = true;
        ulong value = 0;

        foreach (byte b in data)
        {
            // Stops once another 7-bit shift could overflow 64 bits.
            if (value > 144115188075855871UL)
                throw new InvalidDataException("OID arc too large");

            value = (value << 7) + (ulong)(b & 0x7F);

            if ((b & 0x80) == 0)
            {
                if (firstArc)
                {
                    ulong top = value < 40 ? 0UL : (value < 80 ? 1UL : 2UL);
                    arcs.Add(string.Format("{0}", top));
                    arcs.Add(string.Format("{0}", value - top * 40));
                    firstArc = false;
                }
                else
                {
                    arcs.Add(string.Format("{0}", value));
                }

                value = 0;
            }
        }

        // A last byte with the continuation bit set means the final arc never ended.
        if ((data[data.Length - 1] & 0x80) != 0)
            throw new InvalidDataException("Truncated OID encoding");

        return string.Join(".", arcs);
    }

    private static byte[] EncodeObjectId(string oid)
    {
        // Each dot-separated part is turned into a ulong by the cached ParseArc delegate.
        List<ulong> arcs = NormalizeOid(oid).Split('.').Select(DelegateCache.ParseArc ?? (DelegateCache.ParseArc = DelegateCache.Instance.ParseArcValue)).ToList();

        // Requires at least two arcs and a first arc of 0, 1 or 2. The second arc must be below 40
        // unless the first is 2, so the pair fits in one combined value.
        if (arcs.Count < 2 || arcs[0] > 2 || (arcs[0] < 2 && arcs[1] >= 40))
            throw new ArgumentException("Invalid OID '" + oid + "'");

        List<byte> encoded = new List<byte>();

        arcs.Insert(0, arcs[0] * 40 + arcs[1]);
        arcs.RemoveRange(1, 2);

        foreach (ulong arc in arcs)
        {
            // Bytes are built least significant first and inserted at the front, with the
            // continuation bit on all but the last, e.g. 311 gives 82 37.
            List<byte> chunk = new List<byte> { (byte)(arc & 0x7F) };

            for (ulong rest = arc >> 7; rest > 0; rest >>= 7)
                chunk.Insert(0, (byte)(0x80 | (rest & 0x7F)));

            encoded.AddRange(chunk);
        }

        return encoded.ToArray();
    }

    private static byte[] EncodeIntegerTlv(int value)
    {
        // BitConverter uses host byte order, so Reverse yields big-endian on little-endian hosts.
        // Leading 00 or FF bytes are then dropped while the next byte keeps the same sign, e.g.
        // 200 stays 00 C8 and -1 shrinks to FF.
        List<byte> bytes = BitConverter.GetBytes(value).Reverse().ToList();

        while (bytes.Count > 1 && ((bytes[0] == 0x00 && (bytes[1] & 0x80) == 0) || (bytes[0] == 0xFF && (bytes[1] & 0x80) != 0)))
            bytes.RemoveAt(0);

        return BuildTlv(0x02, bytes.ToArray());
    }

    private static byte[] BuildTlv(byte tag, byte[] value)
    {
        MemoryStream stream = new MemoryStream();
        WriteTlv(stream, tag, value);
        return stream.ToArray();
    }

    private static void WriteTlv(MemoryStream stream, byte tag, byte[] value)
    {
        stream.WriteByte(tag);

        int length = value.Length;

        // Lengths below 128 use one byte, and below 256 use 0x81 plus one byte. Longer ones use
        // 0x82 plus two big-endian bytes, e.g. 300 becomes 82 01 2C.
        if (length < 128)
        {
            stream.WriteByte((byte)length);
        }
        else if (length < 256)
        {
            stream.WriteByte(0x81);
            stream.WriteByte((byte)length);
        }
        else
        {
            stream.WriteByte(0x82);
            stream.WriteByte((byte)(length >> 8));
            stream.WriteByte((byte)length);
        }

        stream.Write(value, 0, value.Length);
    }

    private static byte[] Concat(params byte[][] parts)
    {
        // Joins the arrays in argument order into one new array.
        return parts.SelectMany(DelegateCache.ByteSequenceSelector ?? (DelegateCache.ByteSequenceSelector = DelegateCache.Instance.SelectBytes)).ToArray();
    }

    [Serializable]
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Each delegate field starts null and is filled from Instance on first use, then reused on
        /// later calls.
        /// </summary>
        public static Func<SOLNOTECSnmpValue, bool> TrapOidFilter;
        public static Func<string, ulong> ParseArc;
        public static Func<byte[], IEnumerable<byte>> ByteSequenceSelector;
        public static readonly DelegateCache Instance = new DelegateCache();

        // A v2 trap or inform names itself in its snmpTrapOID.0 binding.
        public bool IsTrapOid(SOLNOTECSnmpValue value)
        {
            return NormalizeOid(value.Oid) == "1.3.6.1.6.3.1.1.4.1.0";
        }

        public ulong ParseArcValue(string arc)
        {
            return ulong.Parse(arc, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
        }

        public IEnumerable<byte> SelectBytes(byte[] bytes)
        {
            return bytes;
        }
    }
}
