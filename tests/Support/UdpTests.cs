/*
 * Tests SOLNOTECUdp in two settings. A unicast round trip with a plain UdpClient checks that
 * received data comes with the sender's endpoint. Inside an isolated network namespace with a veth
 * link, it tests joining a multicast group and sending a wake-on-LAN magic packet whose bytes are
 * checked one by one.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using SOLNOTEC.Support;
using Xunit;

public class UdpTests
{
    [Fact]
    public void SendsAndReceivesWithTheSenderEndpoint()
    {
        using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int peerPort = ((IPEndPoint)peer.Client.LocalEndPoint).Port;
        var got = new List<(IPEndPoint from, string text)>();
        // localPort 0 binds an OS-chosen port; the peer learns it only from the datagram it
        // receives.
        using var udp = new SOLNOTECUdp("127.0.0.1", peerPort) { localPort = 0 };
        udp.onDataString = (ep, s) => { lock (got) got.Add((ep, s)); };
        udp.Start();
        Assert.True(udp.IsRunning);
        udp.Send("ping");
        var task = peer.ReceiveAsync();
        Assert.True(task.Wait(3000));
        Assert.Equal("ping", Encoding.UTF8.GetString(task.Result.Buffer));
        // The reply goes to the port the datagram came from: the bound socket.
        peer.Send(Encoding.UTF8.GetBytes("pong"), task.Result.RemoteEndPoint);
        Assert.True(Peer.Until(() => { lock (got) return got.Count == 1; }));
        Assert.Equal("pong", got[0].text);
        // The endpoint passed to onDataString is the sender's, here the peer's own port.
        Assert.Equal(peerPort, got[0].from.Port);
        udp.Stop();
        Assert.False(udp.IsRunning);
    }

    [Fact]
    public void MulticastGroupAndWakeOnLanInsideANetworkNamespace()
    {
        // The namespace keeps group and broadcast traffic inside it. Inside runs the lambda there
        // and needs a return value, hence return 0.
        using var ns = new Peer.Netns(veth: true);
        ns.Inside(() =>
        {
            var got = new List<string>();
            // loopback: true lets this member receive datagrams sent from the same host.
            using var member = new SOLNOTECUdp("239.7.7.7", 15007, multicast: true, loopback: true);
            member.onDataString = (ep, s) => { lock (got) got.Add(s); };
            member.Start();
            Assert.True(member.IsRunning);
            using (var sender = new SOLNOTECUdp("239.7.7.7", 15007) { multicastTtl = 1 })
                sender.Send("to the group");
            Assert.True(Peer.Until(() => { lock (got) return got.Contains("to the group"); }, 3000));

            // The listener binds all addresses on port 9 with broadcast enabled, before wake is
            // called.
            using var wol = new UdpClient(new IPEndPoint(IPAddress.Any, 9)) { EnableBroadcast = true };
            var packet = wol.ReceiveAsync();
            // 255.255.255.255 and the veth subnet's 10.213.0.255.
            Assert.Equal(2, SOLNOTECUdp.wake("01:23:45:67:89:AB", repeat: 1));
            Assert.True(packet.Wait(3000));
            var magic = packet.Result.Buffer;
            // 102 = 6 bytes of 0xFF plus 16 copies of the 6-byte MAC (6 + 16 × 6).
            Assert.Equal(102, magic.Length);
            Assert.All(magic.Take(6), b => Assert.Equal(0xFF, b));
            // Copy i starts at byte 6 + i × 6, so the last copy (i = 15) fills bytes 96 to 101.
            for (int i = 0; i < 16; i++) Assert.Equal(new byte[] { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB }, magic.Skip(6 + i * 6).Take(6));
            return 0;
        });
    }
}
