/*
 * The SNMP versions that BerCodec reads and writes; the value is the version number on the wire.
 */
namespace SOLNOTEC.Support
{
    public enum SOLNOTECSnmpVersion
    {
        V1 = 0,
        V2c = 1
    }
}
