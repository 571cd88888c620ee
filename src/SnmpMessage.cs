/*
 * Holds one SNMP message's header, PDU tag, trap details and varbinds; community and varbind list
 * start empty rather than null.
 */
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;

internal sealed class SnmpMessage
{
    public SOLNOTECSnmpVersion Version;
    public byte PduTag;
    public int RequestId;
    public int ErrorStatus;
    public int ErrorIndex;
    public string AgentAddress;
    public string Description;
    public string Community = string.Empty;
    public byte[] CommunityBytes = new byte[0];
    public List<SOLNOTECSnmpValue> Varbinds = new List<SOLNOTECSnmpValue>();
}
