/*
 * Tests SsdpClient and MdnsBrowser inside private network namespaces built by Peer.Netns, so their
 * multicast stays off the host's network. The SSDP test runs its own responder and the client
 * together on one thread inside a loopback-only namespace. The mDNS test runs avahi-daemon in a
 * namespace with a veth pair and browses from a thread inside it. Both tests check that the
 * onFound callback fires for the device and that the returned list holds it once.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using SOLNOTEC.Support;
using Xunit;

public class DiscoveryTests
{
    [Fact]
    public void SsdpSearchFindsTheResponderOnce()
    {
        using var ns = new Peer.Netns();
        var devices = ns.Inside(() =>
        {
            // The responder: joined to the SSDP group on loopback, it answers every M-SEARCH
            // twice with the same USN.
            using var responder = new UdpClient();
            // ReuseAddress lets port 1900 be bound even if another socket in the namespace already
            // holds it.
            responder.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            responder.Client.Bind(new IPEndPoint(IPAddress.Any, 1900));
            // The group is joined on loopback because a namespace without veth routes multicast to
            // lo.
            responder.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"), IPAddress.Loopback);
            int searches = 0;
            var answering = Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        var r = await responder.ReceiveAsync();
                        var text = Encoding.ASCII.GetString(r.Buffer);
                        // Anything that is not a search for this target is skipped, so only
                        // matching searches are counted.
                        if (!text.StartsWith("M-SEARCH") || !text.Contains("ST: urn:test:device:panel:1")) continue;
                        Interlocked.Increment(ref searches);
                        var reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=60\r\nST: urn:test:device:panel:1\r\nUSN: uuid:panel-1::urn:test:device:panel:1\r\nEXT:\r\nLOCATION: http://127.0.0.1:8080/desc.xml\r\nSERVER: Linux/6 UPnP/1.1 Panel/1\r\n\r\n");
                        await responder.SendAsync(reply, r.RemoteEndPoint);
                    }
                }
                catch { }
            });
            var found = new List<SOLNOTECSsdpDevice>();
            var client = new SsdpClient { onFound = d => { lock (found) found.Add(d); } };
            var result = client.Search("urn:test:device:panel:1", 1);
            // Each search gets one reply with the same USN, so at least two searches means at
            // least two identical replies reach the client.
            Assert.True(searches >= 2);
            // Despite the repeated replies, there is only one entry, which shows the client drops
            // devices it has already seen with that USN.
            Assert.Single(found);
            return result;
        });
        var device = Assert.Single(devices);
        Assert.Equal("127.0.0.1", device.Address);
        Assert.Equal("urn:test:device:panel:1", device.SearchTarget);
        Assert.Equal("uuid:panel-1::urn:test:device:panel:1", device.UniqueServiceName);
        Assert.Equal("http://127.0.0.1:8080/desc.xml", device.Location);
        Assert.Equal("Linux/6 UPnP/1.1 Panel/1", device.Server);
        Assert.Equal("max-age=60", device.Header("cache-control"));
        // EXT is sent with no value, so it must come back as an empty string rather than as
        // absent.
        Assert.Equal("", device.Header("EXT"));
    }

    [Fact]
    public void MdnsBrowseFindsTheServiceAvahiPublishes()
    {
        using var ns = new Peer.Netns(veth: true);
        var dir = Peer.TempDir();
        Directory.CreateDirectory(Path.Combine(dir, "services"));
        // Avahi is limited to IPv4 on vmb with no D-Bus, so the service is published only from
        // vmb's address under the configured host name.
        File.WriteAllText(Path.Combine(dir, "avahi.conf"), "[server]\nhost-name=standin\nuse-ipv4=yes\nuse-ipv6=no\nallow-interfaces=vmb\nenable-dbus=no\n[publish]\npublish-workstation=no\n");
        File.WriteAllText(Path.Combine(dir, "services", "panel.service"), "<?xml version=\"1.0\" standalone='no'?>\n<service-group><name>Kitchen Panel</name><service><type>_http._tcp</type><port>8080</port><txt-record>path=/api</txt-record><txt-record>model=SP-1</txt-record></service></service-group>\n");
        // The tmpfs gives the daemon a runtime directory, and the bind mount serves the test's
        // service folder in place of the configured one.
        using var avahi = ns.Start($"mkdir -p /run/avahi-daemon && mount -t tmpfs tmpfs /run/avahi-daemon && mount --bind {dir}/services /etc/avahi/services && exec avahi-daemon --no-drop-root --no-chroot --no-rlimits -f {dir}/avahi.conf");
        Assert.True(avahi.WaitFor("Server startup complete"), avahi.Log);
        // Waiting for the second line as well as startup ensures the host name is established
        // before browsing starts.
        Assert.True(avahi.WaitFor("successfully established"), avahi.Log);

        var early = new List<SOLNOTECMdnsService>();
        var services = ns.Inside(() => new MdnsBrowser { onFound = s => { lock (early) early.Add(s); } }.Browse("_http._tcp", 2));
        var panel = Assert.Single(services, s => s.Name == "Kitchen Panel");
        Assert.Equal("_http._tcp.local", panel.Service);
        Assert.Equal("standin.local", panel.Host);
        // This is vmb's address, the only interface avahi may use.
        Assert.Equal("10.213.0.2", panel.Address);
        Assert.Equal(8080, panel.Port);
        Assert.Equal("/api", panel.Txt["path"]);
        Assert.Equal("SP-1", panel.Txt["model"]);
        Assert.Contains(early, s => s.Name == "Kitchen Panel");
    }
}
