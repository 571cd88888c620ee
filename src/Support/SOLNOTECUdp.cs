/*
 * Wraps one IPv4 UDP socket that is bound to a local port, can join a multicast group, and is read
 * by a background thread that passes each datagram to the byte and string callbacks. The send
 * methods reuse that socket while it runs and otherwise open a short-lived one. Errors go to
 * onException and diagnostic text goes to onConsole instead of being thrown, so callers learn of
 * failures only through those callbacks. Start must run before anything is received, and Stop or
 * Dispose closes the socket and ends the receive thread. The static helpers send wake-on-LAN magic
 * packets to every broadcast address, list the machine's usable IPv4 addresses, and pick the local
 * address whose subnet contains a target.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace SOLNOTEC.Support
{
  public class SOLNOTECUdp : IDisposable
  {
    /// <summary>
    /// Guards only the client field, so a send on another thread sees either the open socket or
    /// null while Start or Stop changes it.
    /// </summary>
    readonly object syncRoot = new object();

    /// <summary>
    /// Callbacks run on the thread that raised them: the receive thread for incoming data, and the
    /// caller's thread or a pool thread for sends.
    /// </summary>
    public Action<string> onConsole;
    /// <summary>
    /// Receives the same datagram as onDataBytes, decoded with textEncoding and delivered after the
    /// byte callback.
    /// </summary>
    public Action<IPEndPoint, string> onDataString;
    public Action<IPEndPoint, byte[]> onDataBytes;
    /// <summary>
    /// The string argument is a short context label such as "start", "rx" or "send bytes".
    /// </summary>
    public Action<string, Exception> onException;

    string address;
    int port;
    bool multicast;
    bool loopback;
    bool broadcast;
    bool reuseAddress;

    private UdpClient client;
    /// <summary>
    /// Null when the constructor's address did not parse; the no-endpoint Send overloads then raise
    /// ArgumentNullException, which is reported to onException.
    /// </summary>
    private IPEndPoint endpoint;
    private Thread worker;
    /// <summary>
    /// Volatile because the receive thread polls it in its loop while Stop clears it from another
    /// thread.
    /// </summary>
    private volatile bool running;

    // Options
    private Encoding enc = Encoding.UTF8;
    public Encoding textEncoding { get => enc; set => enc = value; }

    /// <summary>
    /// Defaults to on, which logs the length and sender of every received datagram.
    /// </summary>
    private bool trace = true;
    public bool traceRx { get => trace; set => trace = value; }

    private int? local;
    /// <summary>
    /// When null, Start binds the local socket to the same number as the remote port.
    /// </summary>
    public int? localPort { get => local; set => local = value; }

    private int? ttl;
    /// <summary>
    /// When null, the socket's default multicast time-to-live is left unchanged.
    /// </summary>
    public int? multicastTtl { get => ttl; set => ttl = value; }

    private bool all;
    /// <summary>
    /// When set, Start joins the group on each multicast-capable interface instead of only the
    /// default one.
    /// </summary>
    public bool multicastAllInterfaces { get => all; set => all = value; }

    public bool IsRunning => running;

    /// <summary>
    /// Only records settings and parses the address; no socket exists until Start. A host name such
    /// as "device.local" does not parse and leaves endpoint null, because no DNS lookup happens
    /// here.
    /// </summary>
    public SOLNOTECUdp(string ip, int port, bool multicast = false, bool loopback = false, bool broadcast = true, bool reuseAddress = true)
    {
      this.address = ip?.Trim();
      this.port = port;
      this.multicast = multicast;
      this.loopback = loopback;
      this.broadcast = broadcast;
      this.reuseAddress = reuseAddress;

      IPAddress ipa;
      if (IPAddress.TryParse(this.address ?? string.Empty, out ipa))
        this.endpoint = new IPEndPoint(ipa, this.port);
      else
        this.endpoint = null;
    }

    /// <summary>
    /// Returns at once if already running. An unparsable address is reported but does not abort the
    /// start, so the socket still receives on its bound port.
    /// </summary>
    public void Start()
    {
      UdpClient c = null;

      try
      {
        if (this.running)
          return;

        // For example, port 5000 with localPort 6000 binds 6000, and with localPort null it binds
        // 5000.
        var bind = this.localPort ?? this.port;

        onConsole?.Invoke(
          $"starting SOLNOTECUdp address={this.address}:{this.port}" +
          $" localPort={bind} multicast={this.multicast} loopback={this.loopback} broadcast={this.broadcast} reuseAddress={this.reuseAddress}");

        if (this.endpoint == null)
          onException?.Invoke("start", new ArgumentException($"invalid IP [{this.address}] specified during construct!"));

        c = new UdpClient(AddressFamily.InterNetwork);

        // Each optional setting is wrapped on its own, so a platform that rejects one still gets a
        // working socket.
        try { c.DontFragment = true; } catch (Exception e) { onConsole?.Invoke("DontFragment configure exception: " + e.Message); }
        try { c.MulticastLoopback = this.loopback; } catch (Exception e) { onConsole?.Invoke("MulticastLoopback configure exception: " + e.Message); }

        c.EnableBroadcast = this.broadcast;

        try { c.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, this.reuseAddress); }
        catch (Exception e) { onException?.Invoke("reuse address", e); }

        // Together with ReuseAddress, this lets other listeners share the port, and both must be
        // set before Bind to have any effect.
        try { c.Client.ExclusiveAddressUse = false; } catch { }

        c.Client.Bind(new IPEndPoint(IPAddress.Any, bind));

        if (this.multicastTtl != null)
        {
          try { c.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, this.multicastTtl.Value); }
          catch (Exception e) { onConsole?.Invoke("MulticastTimeToLive configure exception: " + e.Message); }
        }

        // A failed join is reported under "join group" but does not abort Start; the socket still
        // gets unicast and broadcast traffic.
        if (this.multicast)
        {
          try
          {
            if (this.endpoint == null)
              throw new ArgumentException($"invalid IP [{this.address}] specified during construct!");

            var joined = 0;
            if (this.multicastAllInterfaces)
            {
              foreach (var addr in localAddresses(true, onConsole, onException))
              {
                try
                {
                  onConsole?.Invoke($"multicast joining group {this.endpoint.Address} on interface {addr.Address}");
                  c.JoinMulticastGroup(this.endpoint.Address, addr.Address);
                  joined++;
                }
                catch (Exception e)
                {
                  onConsole?.Invoke($"multicast join failed on interface {addr.Address}: {e.Message}");
                }
              }
            }

            // Covers both multicastAllInterfaces being off and every per-interface join failing.
            if (joined == 0)
            {
              onConsole?.Invoke($"multicast joining group {this.endpoint.Address} DEFAULT INTERFACE");
              c.JoinMulticastGroup(this.endpoint.Address);
            }
          }
          catch (Exception e)
          {
            onException?.Invoke("join group", e);
          }
        }

        // The client is published before the thread starts, so sends made right after Start use
        // the bound socket.
        lock (syncRoot)
          client = c;

        running = true;

        // The thread is handed c rather than the field, so closing that socket in Stop is what
        // unblocks its Receive. As a background thread it does not keep the process alive.
        worker = new Thread(() => rx(c))
        {
          IsBackground = true,
          Name = $"SOLNOTECUdp-RX[{port}]"
        };

        worker.Start();
      }
      catch (Exception e)
      {
        running = false;

        // The field is cleared only if it still holds this attempt's socket, so a partial start
        // leaves nothing half-set.
        lock (syncRoot)
          if (client == c) client = null;

        try { c?.Close(); } catch { }

        onException?.Invoke("start", e);
      }
    }

    public void Stop()
    {
      try
      {
        if (!running)
          return;

        onConsole?.Invoke("stopping SOLNOTECUdp");

        // Cleared before the socket closes, so the receive thread treats the resulting exception
        // as shutdown rather than as an error.
        running = false;

        UdpClient c;
        lock (syncRoot)
        {
          c = client;
          client = null;
        }

        try { c?.Close(); } catch { }

        var t = worker;
        worker = null;

        try
        {
          // Waits at most 500 ms. The wait is skipped when Stop is called on the receive thread
          // itself, for example from a data callback.
          if (t != null && t != Thread.CurrentThread && t.IsAlive)
            t.Join(500);
        }
        catch { }
      }
      catch (Exception e)
      {
        onException?.Invoke("stopping SOLNOTECUdp", e);
      }
    }

    /// <summary>
    /// Loops on a blocking Receive until Stop clears running or the socket is closed.
    /// </summary>
    void rx(UdpClient local)
    {
      onConsole?.Invoke("RX thread starting");

      while (running)
      {
        byte[] data;
        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);

        try
        {
          data = local.Receive(ref from);
        }
        catch (ObjectDisposedException)
        {
          break;
        }
        catch (SocketException e)
        {
          if (!running)
            break;

          // A UDP socket can report ConnectionReset after an earlier send drew an ICMP
          // port-unreachable reply, so this is skipped silently.
          if (e.SocketErrorCode == SocketError.ConnectionReset)
            continue;

          onException?.Invoke("rx", e);
          // The pause keeps a repeating error from flooding onException in a tight loop.
          Thread.Sleep(250);
          continue;
        }
        catch (Exception e)
        {
          if (!running)
            break;

          onException?.Invoke("rx", e);
          Thread.Sleep(250);
          continue;
        }

        // Closing the socket in Stop ends a blocked Receive with an empty datagram from 0.0.0.0,
        // which is not data.
        if (!running)
          break;

        if (traceRx)
          onConsole?.Invoke($"RX len={data.Length} from {from}");

        // Each callback has its own guard, so a throwing handler neither ends the loop nor blocks
        // the other callback.
        try { onDataBytes?.Invoke(from, data); }
        catch (Exception e) { onException?.Invoke("onDataBytes", e); }

        // Every datagram is decoded as text, binary payloads included.
        try { onDataString?.Invoke(from, textEncoding.GetString(data)); }
        catch (Exception e) { onException?.Invoke("onDataString", e); }
      }

      onConsole?.Invoke("RX thread exiting");
    }

    public void Send(string data) => Send(data, this.endpoint);

    public void Send(string data, IPEndPoint ep)
    {
      try
      {
        // Null or empty text is dropped without any send or log.
        if (string.IsNullOrEmpty(data))
          return;

        onConsole?.Invoke("send str=" + data);

        var bytes = textEncoding.GetBytes(data);
        Send(bytes, ep);
      }
      catch (Exception e)
      {
        onException?.Invoke("send string", e);
      }
    }

    public void Send(byte[] data) => Send(data, this.endpoint);

    /// <summary>
    /// While running, this sends from the bound socket, so replies come back to the listening port.
    /// Otherwise it uses a one-shot socket with an automatically chosen port, closed after the
    /// single datagram, whose broadcast permission follows the constructor flag.
    /// </summary>
    public void Send(byte[] data, IPEndPoint ep)
    {
      try
      {
        if (data == null || data.Length == 0)
          return;

        if (ep == null)
          throw new ArgumentNullException("ep", $"invalid IP [{this.address}] specified during construct and no endpoint given!");

        onConsole?.Invoke($"send bytes len={data.Length} ep={ep}");

        UdpClient c;
        lock (syncRoot)
          c = client;

        if (c != null)
        {
          c.Send(data, data.Length, ep);
          return;
        }

        var oneShot = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
          oneShot.EnableBroadcast = this.broadcast;
          oneShot.SendTo(data, ep);
        }
        finally
        {
          oneShot.Close();
        }
      }
      catch (Exception e)
      {
        onException?.Invoke("send bytes", e);
      }
    }

    public void SendAsync(string data) => SendAsync(data, this.endpoint);
    public void SendAsync(string data, IPEndPoint ep)
    {
      // Fire and forget: sendAsync catches everything itself, so the discarded task never faults
      // unobserved.
      _ = sendAsync(data, ep);
    }

    private async Task sendAsync(string data, IPEndPoint ep)
    {
      try
      {
        if (string.IsNullOrEmpty(data))
          return;

        onConsole?.Invoke("sendAsync str=" + data);

        var bytes = textEncoding.GetBytes(data);
        await sendAsync(bytes, ep).ConfigureAwait(false);
      }
      catch (Exception e)
      {
        onException?.Invoke("sendAsync string", e);
      }
    }

    public void SendAsync(byte[] data) => SendAsync(data, this.endpoint);
    public void SendAsync(byte[] data, IPEndPoint ep)
    {
      _ = sendAsync(data, ep);
    }

    private async Task sendAsync(byte[] data, IPEndPoint ep)
    {
      try
      {
        if (data == null || data.Length == 0)
          return;

        if (ep == null)
          throw new ArgumentNullException("ep", $"invalid IP [{this.address}] specified during construct and no endpoint given!");

        onConsole?.Invoke($"sendAsync bytes len={data.Length} ep={ep}");

        UdpClient c;
        lock (syncRoot)
          c = client;

        if (c != null)
        {
          await c.SendAsync(data, data.Length, ep).ConfigureAwait(false);
          return;
        }

        // When not running, this falls back to the synchronous Send on a pool thread, which
        // reports its own errors under "send bytes".
        await Task.Run(() => Send(data, ep)).ConfigureAwait(false);
      }
      catch (Exception e)
      {
        onException?.Invoke("sendAsync bytes", e);
      }
    }

    /// <summary>
    /// Stop leaves the object able to start again, so Dispose does not make it unusable.
    /// </summary>
    public void Dispose() => Stop();


    public static int wake(string mac, string host = null, int port = 9, int repeat = 3, Action<string> console = null, Action<string, Exception> exception = null)
    {
      if (console != null) console(string.Format("wake mac={0} host={1} port={2} repeat={3}", mac, host, port, repeat));

      try
      {
        var macBytes = parseMac(mac);
        if (macBytes == null)
        {
          if (console != null) console("wake invalid mac [" + mac + "], expected AA:BB:CC:DD:EE:FF");
          return 0;
        }

        var packet = magicPacket(macBytes);
        // The repeat count is clamped to 1..10, so 0 becomes 1 and 50 becomes 10.
        var count = Math.Min(10, Math.Max(1, repeat));

        var targets = broadcastTargets(port, console, exception);

        // one-shot socket so we don't disturb any long running listeners
        using (var s = new SOLNOTECUdp(IPAddress.Broadcast.ToString(), port, false, false, true, true))
        {
          // This instance is never started, so each Send opens its own one-shot socket, and
          // disposing it only calls a Stop that returns at once.
          s.onException = exception;

          for (var i = 0; i < count; i++)
            foreach (var t in targets)
              s.Send(packet, t);

          var h = (host ?? string.Empty).Trim();
          if (h.Length > 0)
          {
            var ep = resolveEndpoint(h, port, console);
            if (ep == null)
            {
              if (console != null) console("wake unable to resolve host [" + h + "], skipping host unicast");
            }
            else if (ep.AddressFamily != AddressFamily.InterNetwork || targets.Exists(t => t.Address.Equals(ep.Address)))
            {
              if (console != null) console(string.Format("wake host {0} already covered", ep.Address));
            }
            else
            {
              for (var i = 0; i < count; i++)
                s.Send(packet, ep);

              targets.Add(ep);
            }
          }
        }

        return targets.Count;
      }
      catch (Exception e)
      {
        if (exception != null) exception("wake", e);
        return 0;
      }
    }

    public static byte[] parseMac(string text)
    {
      // Colon, dash, dot and space separators are removed, so "aa-bb-cc-dd-ee-ff" and
      // "aabb.ccdd.eeff" both become twelve hex digits.
      var clean = (text ?? string.Empty).Trim()
        .Replace(":", string.Empty)
        .Replace("-", string.Empty)
        .Replace(".", string.Empty)
        .Replace(" ", string.Empty);

      // Any other length, or a pair that is not hex, yields null rather than an exception.
      if (clean.Length != 12)
        return null;

      var mac = new byte[6];
      for (var i = 0; i < 6; i++)
        if (!byte.TryParse(clean.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out mac[i]))
          return null;

      return mac;
    }

    public static byte[] magicPacket(byte[] mac)
    {
      if (mac == null || mac.Length != 6)
        throw new ArgumentException("mac address must be exactly 6 bytes", "mac");

      // 6 x 0xFF followed by 16 repetitions of the 6 byte address = 102 bytes total
      var pkt = new byte[6 + (16 * 6)];

      for (var i = 0; i < 6; i++)
        pkt[i] = 0xFF;

      // (i - 6) % 6 cycles through the six address bytes after the header.
      for (var i = 6; i < pkt.Length; i++)
        pkt[i] = mac[(i - 6) % 6];

      return pkt;
    }

    /// <summary>
    /// A literal address is returned as it is, IPv6 included, and wake then skips it by its address
    /// family. Otherwise the first IPv4 DNS result is used, and a failed lookup yields null.
    /// </summary>
    static IPEndPoint resolveEndpoint(string host, int port, Action<string> console)
    {
      if (console != null) console("wake resolving host " + host);

      IPAddress ip;
      if (IPAddress.TryParse(host, out ip))
        return new IPEndPoint(ip, port);

      try
      {
        foreach (var addr in Dns.GetHostAddresses(host))
          if (addr.AddressFamily == AddressFamily.InterNetwork)
            return new IPEndPoint(addr, port);
      }
      catch (Exception e)
      {
        if (console != null) console("wake resolving host " + host + " threw " + e.Message);
      }

      return null;
    }

    /// <summary>
    /// Union of the limited broadcast address and the computed subnet broadcast
    /// address of every usable, non loopback IPv4 interface.
    /// </summary>
    public static List<IPEndPoint> broadcastTargets(int port, Action<string> console = null, Action<string, Exception> exception = null)
    {
      if (console != null) console(string.Format("wake building broadcast target list port={0}", port));

      // The limited broadcast address is always present, even if interface enumeration fails.
      var result = new List<IPEndPoint> { new IPEndPoint(IPAddress.Broadcast, port) };

      try
      {
        foreach (var unicast in localAddresses(false, console, exception))
        {
          if (unicast.IPv4Mask == null)
            continue;

          var host = unicast.Address.GetAddressBytes();
          var mask = unicast.IPv4Mask.GetAddressBytes();
          var calc = new byte[4];

          for (var i = 0; i < 4; i++)
            calc[i] = (byte)(host[i] | ~mask[i]);

          var directed = new IPAddress(calc);

          if (console != null) console(string.Format("wake interface {0} mask {1} directed broadcast {2}", unicast.Address, unicast.IPv4Mask, directed));

          // Two addresses on the same subnet yield the same directed address, which is added only
          // once.
          if (!result.Exists(e => e.Address.Equals(directed)))
            result.Add(new IPEndPoint(directed, port));
        }
      }
      catch (Exception e)
      {
        if (exception != null) exception("broadcastTargets", e);
      }

      return result;
    }

    /// <summary>
    /// IPv4 unicast addresses of every usable interface, interfaces that are
    /// up at the top and ones reporting unknown after that.
    /// </summary>
    public static List<UnicastIPAddressInformation> localAddresses(bool multicast = false, Action<string> console = null, Action<string, Exception> exception = null)
    {
      // Interfaces with Unknown status are kept but placed after those that are Up. The multicast
      // flag drops interfaces that report no multicast support, but keeps any whose query throws.
      if (console != null) console(string.Format("localAddresses enumerating interfaces multicast={0}", multicast));

      var online = new List<UnicastIPAddressInformation>();
      var unknown = new List<UnicastIPAddressInformation>();

      try
      {
        foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
        {
          if (iface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            continue;

          if (iface.OperationalStatus != OperationalStatus.Up && iface.OperationalStatus != OperationalStatus.Unknown)
            continue;

          if (multicast)
          {
            try { if (!iface.SupportsMulticast) continue; } catch { }
          }

          foreach (var unicast in iface.GetIPProperties().UnicastAddresses)
          {
            if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
              continue;

            if (IPAddress.IsLoopback(unicast.Address))
              continue;

            // An address seen on an earlier interface is not listed again.
            if (online.Exists(e => e.Address.Equals(unicast.Address)) || unknown.Exists(e => e.Address.Equals(unicast.Address)))
              continue;

            if (console != null) console(string.Format("localAddresses interface {0} status {1} address {2}", iface.Name, iface.OperationalStatus, unicast.Address));

            if (iface.OperationalStatus == OperationalStatus.Up)
              online.Add(unicast);
            else
              unknown.Add(unicast);
          }
        }
      }
      catch (Exception e)
      {
        if (exception != null) exception("localAddresses", e);
      }

      // If enumeration fails partway, the addresses gathered so far are still returned.
      online.AddRange(unknown);

      return online;
    }

    /// <summary>
    /// The local IPv4 address best suited to reach the given address, the one
    /// on the interface whose unicast mask covers it.  Falls back to the first
    /// usable unicast address or an empty string.
    /// </summary>
    public static string localAddressFor(string address, Action<string> console = null, Action<string, Exception> exception = null)
    {
      if (console != null) console("localAddressFor addr " + address);

      try
      {
        // strip a port the caller may have appended to an IPv4 address
        var target = (address ?? string.Empty).Trim();
        var colon = target.IndexOf(':');
        if (colon >= 0 && target.IndexOf(':', colon + 1) < 0)
          target = target.Substring(0, colon);

        IPAddress ip;
        var parsed = IPAddress.TryParse(target, out ip) && ip.AddressFamily == AddressFamily.InterNetwork;

        // A loopback target is its own best local address.
        if (parsed && IPAddress.IsLoopback(ip))
          return ip.ToString();

        // Null when the target is not an IPv4 literal, since host names are not resolved, so the
        // loop only records the first address.
        var want = parsed ? ip.GetAddressBytes() : null;
        var first = string.Empty;

        foreach (var unicast in localAddresses(false, console, exception))
        {
          if (first == string.Empty)
            first = unicast.Address.ToString();

          if (want == null || unicast.IPv4Mask == null || unicast.IPv4Mask.Equals(IPAddress.Any))
            continue;

          var host = unicast.Address.GetAddressBytes();
          var mask = unicast.IPv4Mask.GetAddressBytes();

          var match = true;
          for (var i = 0; i < 4; i++)
            match &= (host[i] & mask[i]) == (want[i] & mask[i]);

          if (match)
            return unicast.Address.ToString();
        }

        // Empty when no usable interface exists.
        return first;
      }
      catch (Exception e)
      {
        if (exception != null) exception("localAddressFor", e);
        return string.Empty;
      }
    }
  }
}
