/*
 * Holds one received trap or inform in readable form: the sender, the agent address (the sender
 * when the message carries none), community, version, trap OID and the filtered variable bindings.
 * Value finds a binding by OID after normalizing it and returns null when none matches.
 */
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Support
{
    public partial class SOLNOTECSnmpTrap
    {
        internal SOLNOTECSnmpTrap(string address, SnmpMessage message)
        {
            Address = address;
            AgentAddress = message.AgentAddress ?? address;
            Community = message.Community;
            Version = message.Version;
            TrapOid = message.Description ?? string.Empty;
            // Bindings are filtered once here through the cached KeepValue predicate, so Values
            // and Value see the same list.
            Values = message.Varbinds.Where(TrapFilterCache.ValueFilter ?? (TrapFilterCache.ValueFilter = TrapFilterCache.Instance.KeepValue)).ToList();
        }

        public string Address { get; private set; }

        public string AgentAddress { get; private set; }

        public string Community { get; private set; }

        public SOLNOTECSnmpVersion Version { get; private set; }

        public string TrapOid { get; private set; }

        public List<SOLNOTECSnmpValue> Values { get; private set; }

        public SOLNOTECSnmpValue Value(string oid)
        {
            OidMatchState state = new OidMatchState();
            state.Oid = BerCodec.NormalizeOid(oid);
            return Values.FirstOrDefault(state.Matches);
        }

        private sealed partial class TrapFilterCache
        {
            public static System.Func<SOLNOTECSnmpValue, bool> ValueFilter;
            public static readonly TrapFilterCache Instance = new TrapFilterCache();

            // The v2 header bindings, sysUpTime.0 and snmpTrapOID.0, are left out: TrapOid holds
            // the latter.
            public bool KeepValue(SOLNOTECSnmpValue value)
            {
                string oid = BerCodec.NormalizeOid(value.Oid);
                return oid != "1.3.6.1.2.1.1.3.0" && oid != "1.3.6.1.6.3.1.1.4.1.0";
            }
        }

        private sealed partial class OidMatchState
        {
            public string Oid;

            public bool Matches(SOLNOTECSnmpValue value)
            {
                return BerCodec.NormalizeOid(value.Oid) == Oid;
            }
        }
    }
}
