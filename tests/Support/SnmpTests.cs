using System.Net;
using System.Net.Sockets;
using SOLNOTEC.Support;
using Xunit;

// SNMP against Debian's net-snmp: snmpd as the agent, snmptrap/snmpinform as senders.
public sealed class SnmpAgent : IDisposable
{
    /// <summary>
    /// The port is free only when it is picked, because FreePort does not hold it.
    /// </summary>
    public readonly int Port = Peer.FreePort(SocketType.Dgram);
    readonly Peer.Daemon snmpd;
    public SnmpAgent()
    {
        var dir = Peer.TempDir();
        File.WriteAllText(Path.Combine(dir, "snmpd.conf"), $"agentAddress udp:127.0.0.1:{Port}\nrocommunity public 127.0.0.1\nsysName standin\n");
        // The -f option keeps snmpd in the foreground, -Lo logs to standard output for Daemon to
        // capture, and -C skips the default configuration files so only the written one applies.
        snmpd = new Peer.Daemon("snmpd", $"-f -Lo -C -c {dir}/snmpd.conf", env: new() { ["MIBS"] = "" });
        Assert.True(snmpd.WaitFor("NET-SNMP version"), snmpd.Log);
    }
    public void Dispose() => snmpd.Dispose();
}

public class SnmpTests : IClassFixture<SnmpAgent>
{
    const string sysDescr = "1.3.6.1.2.1.1.1.0", sysObjectID = "1.3.6.1.2.1.1.2.0", sysUpTime = "1.3.6.1.2.1.1.3.0", sysName = "1.3.6.1.2.1.1.5.0", unknown = "1.3.6.1.2.1.1.99.0";
    readonly SnmpAgent agent;
    public SnmpTests(SnmpAgent agent) { this.agent = agent; }

    [Theory]
    [InlineData(SOLNOTECSnmpVersion.V2c)]
    [InlineData(SOLNOTECSnmpVersion.V1)]
    public void GetsSeveralValuesAndMarksTheMissingOne(SOLNOTECSnmpVersion version)
    {
        using var client = new SnmpClient();
        // The first OID has a leading dot and sysName is asked for twice; the expected count of 5
        // shows the dot is stripped and a duplicate gets only one entry.
        var values = client.Get("127.0.0.1", "public", new[] { "." + sysDescr, sysObjectID, sysUpTime, sysName, unknown, sysName }, version, agent.Port);
        Assert.NotNull(values);
        Assert.Equal(5, values.Count);
        Assert.Contains("Linux", values[sysDescr].asString);
        Assert.StartsWith("1.3.6.1.4.1.8072.", values[sysObjectID].asString);
        // 67 is the tag 0x43, the SNMP TimeTicks type.
        Assert.Equal(67, values[sysUpTime].Type);
        Assert.True(values[sysUpTime].asLong > 0);
        Assert.Equal("standin", values[sysName].asString);
        // An OID the agent lacks still gets an entry, marked missing, in both protocol versions.
        Assert.True(values[unknown].isMissing);
        Assert.False(values[sysName].isMissing);
        Assert.Equal("standin", client.GetOne("127.0.0.1", "public", "." + sysName, version, agent.Port).asString);
    }

    [Fact]
    public void WrongCommunityAndHostNameGiveNullWithAReason()
    {
        using var client = new SnmpClient { timeoutMs = 300, retries = 1 };
        var started = DateTime.UtcNow;
        // With a wrong community, snmpd does not answer, so the client waits out its first try and
        // one retry, about 600 ms; the check uses 550 ms to allow for timing margin.
        Assert.Null(client.Get("127.0.0.1", "wrong", new[] { sysName }, SOLNOTECSnmpVersion.V2c, agent.Port));
        Assert.True(DateTime.UtcNow - started >= TimeSpan.FromMilliseconds(550));
        Assert.NotEmpty(client.lastError);
        // The same agent reached by host name instead of address must also give null and a reason.
        Assert.Null(client.GetOne("localhost", "public", sysName, SOLNOTECSnmpVersion.V2c, agent.Port));
        Assert.NotEmpty(client.lastError);
        // A non-numeric arc cannot be encoded, so the call gives null with a reason.
        Assert.Null(client.Get("127.0.0.1", "public", new[] { "1.3.x.1" }, SOLNOTECSnmpVersion.V2c, agent.Port));
        Assert.NotEmpty(client.lastError);
    }

    [Fact]
    public void TwoListenersOnOnePortReceiveTrapsAndTheInformIsAcknowledged()
    {
        int port = Peer.FreePort(SocketType.Dgram);
        var first = new List<SOLNOTECSnmpTrap>();
        var second = new List<SOLNOTECSnmpTrap>();
        using var a = new SOLNOTECSnmpTrapListener(port) { onTrap = t => { lock (first) first.Add(t); } };
        // Both listeners bind one port, and every trap landing in both lists shows each listener
        // gets its own copy.
        using var b = new SOLNOTECSnmpTrapListener(port) { onTrap = t => { lock (second) second.Add(t); } };
        Assert.True(a.Start());
        Assert.True(b.Start());
        string target = "127.0.0.1:" + port;

        Assert.Equal(0, Peer.Run("snmptrap", $"-v 1 -c public {target} 1.3.6.1.4.1.99 192.0.2.55 6 17 \"\" 1.3.6.1.4.1.99.1 s x").code);
        Assert.Equal(0, Peer.Run("snmptrap", $"-v 1 -c public {target} 1.3.6.1.4.1.99 192.0.2.55 2 0 \"\"").code);
        Assert.Equal(0, Peer.Run("snmptrap", $"-v 2c -c public {target} \"\" 1.3.6.1.4.1.99.0.5 1.3.6.1.4.1.99.1 i 123").code);
        // snmpinform exits 0 only once the listener's Response reaches it.
        var inform = Peer.Run("snmpinform", $"-v 2c -c public -r 0 -t 3 {target} \"\" 1.3.6.1.4.1.99.0.6 1.3.6.1.4.1.99.2 s hi");
        Assert.True(inform.code == 0, inform.output);

        Assert.True(Peer.Until(() => { lock (first) lock (second) return first.Count == 4 && second.Count == 4; }));
        // Each listener builds its own trap objects, so one handler's changes do not reach the
        // other's.
        Assert.NotSame(first[0], second[0]);
        var v1 = first[0];
        Assert.Equal("1.3.6.1.4.1.99 specific trap 17", v1.TrapOid);
        Assert.Equal("192.0.2.55", v1.AgentAddress);
        Assert.Equal("127.0.0.1", v1.Address);
        Assert.Equal(SOLNOTECSnmpVersion.V1, v1.Version);
        Assert.Equal("x", v1.Value(".1.3.6.1.4.1.99.1").asString);
        Assert.Equal("Generic trap 3", first[1].TrapOid);
        var v2 = first[2];
        Assert.Equal(SOLNOTECSnmpVersion.V2c, v2.Version);
        Assert.Equal("1.3.6.1.4.1.99.0.5", v2.TrapOid);
        // A v2c trap has no agent address field, so the sender's address is used.
        Assert.Equal("127.0.0.1", v2.AgentAddress);
        Assert.Equal("public", v2.Community);
        // Only the one sent varbind is listed; the uptime and trap OID varbinds a v2c trap carries
        // are not in Values.
        Assert.Equal(123, Assert.Single(v2.Values).asLong);
        Assert.Equal("1.3.6.1.4.1.99.0.6", first[3].TrapOid);
        Assert.Equal("hi", first[3].Value("1.3.6.1.4.1.99.2").asString);

        a.Stop();
        // Stopping one listener leaves the other receiving on the shared port.
        Assert.True(b.IsRunning);
        Assert.Equal(0, Peer.Run("snmptrap", $"-v 2c -c public {target} \"\" 1.3.6.1.4.1.99.0.7").code);
        Assert.True(Peer.Until(() => { lock (second) return second.Count == 5; }));
        b.Stop();
        // This bind sets no reuse option, so it succeeds only once both listeners have released
        // the port.
        using var free = new UdpClient(new IPEndPoint(IPAddress.Any, port));
    }
}
