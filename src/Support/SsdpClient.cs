/*
 * Runs one blocking discovery round per Search call. It opens its own UDP socket on a random local
 * port and sends the same M-SEARCH twice to the multicast group and to any extra unicast
 * addresses. It then collects replies while the calling thread sleeps through the window. Replies
 * arrive through the socket's onDataString handler, which builds a SOLNOTECSsdpDevice, drops
 * repeats by USN and fires onFound for new ones. The found list, shared by that handler and the
 * caller, is guarded by locking on the list itself, and only the hooks persist between calls.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A SimplSharp SSDP (Simple Service Discovery Protocol) client, built on SOLNOTECUdp, for finding devices
    ///   on the local network: a UPnP M-SEARCH query multicast to 239.255.255.250:1900, every device that
    ///   answers is collected over the search window.
    /// Usage: set the callbacks, then call Search; onFound fires for each new device, onConsole logs the
    ///   activity, onException reports faults.
    /// Notes: a silent network just times the window out, an empty result.
    /// </summary>
    public class SsdpClient : IDisposable
    {
        public const string group = "239.255.255.250";       // the UPnP / SSDP multicast group
        public const int port = 1900;                        // the UPnP / SSDP port
        public const string all = "ssdp:all";                // the default search target - every device

        /// <summary>
        /// Observe hooks: logging, faults, each device found.
        /// </summary>
        public Action<string> onConsole;                     // detail logging
        public Action<string, Exception> onException;        // faults
        public Action<SOLNOTECSsdpDevice> onFound;              // a device reply - each device once (by its USN)

        /// <summary>
        /// Searches the network: an M-SEARCH query with ST = the search target (default ssdp:all) sent to the
        ///   multicast group and to each given address, repeated once after half a second, then listens for
        ///   the replies for the given seconds (at least 1) and returns the devices that answered.
        /// </summary>
        public List<SOLNOTECSsdpDevice> Search(string st = all, int seconds = 3, IEnumerable<string> addresses = null)
        {
            if (this.onConsole != null) this.onConsole("Ssdp search st = " + st + ", seconds = " + seconds);

            var found = new List<SOLNOTECSsdpDevice>();

            try
            {
                // A null or empty target falls back to ssdp:all.
                if (string.IsNullOrEmpty(st)) st = SsdpClient.all;
                // Random.Next excludes its upper bound, so the local port lies in 49152..64999, a
                // fresh pick on every call.
                var local = new Random().Next(49152, 65000);                         // the ephemeral range - no fixed port for the own sockets
                // MX: 1 asks devices to answer within one second, which the listening window of at
                // least one second covers.
                var query = string.Format("M-SEARCH * HTTP/1.1\r\nHOST: {0}:{1}\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\nST: {2}\r\nUSER-AGENT: Crestron/SOLNOTEC, UPnP/1.1\r\n\r\n", group, port, st);

                var targets = new List<IPEndPoint>() { new IPEndPoint(IPAddress.Parse(group), port) };    // always the UPnP multicast group, then each given address
                foreach (var a in addresses ?? new string[] { })
                {
                    IPAddress addr;
                    // Entries that are not IP addresses after trimming are skipped; valid ones are
                    // sent to on port 1900.
                    if (IPAddress.TryParse((a ?? string.Empty).Trim(), out addr)) targets.Add(new IPEndPoint(addr, port));
                }
                var udp = new SOLNOTECUdp(group, local, false, false, true, true);
                try
                {
                    udp.traceRx = false;
                    udp.onConsole = m => { if (this.onConsole != null) this.onConsole("Ssdp " + m); };
                    udp.onException = (where, e) => { if (this.onException != null) this.onException("Ssdp " + where, e); };
                    udp.onDataString = (ep, reply) =>
                    {
                        // found is locked here and at the copy below, so the reply handler and the
                        // caller never touch it unguarded.
                        var device = new SOLNOTECSsdpDevice(ep.Address.ToString(), reply);
                        lock (found)
                        {
                            // Replies with no USN header all share the empty name, so only the
                            // first such reply is kept.
                            if (found.Find(c => c.UniqueServiceName == device.UniqueServiceName) != null) return;    // first reply from this device, kept
                            found.Add(device);
                        }
                        if (this.onConsole != null) this.onConsole("Ssdp device Address = " + device.Address + ", USN = " + device.UniqueServiceName);
                        // onFound runs after the lock is released, and its exceptions go to
                        // onException, so one failing call does not stop later replies.
                        try { if (this.onFound != null) this.onFound(device); } catch (Exception e) { if (this.onException != null) this.onException("onFound", e); }
                    };
                    udp.Start();
                    foreach (var t in targets) udp.Send(query, t);
                    Thread.Sleep(500);
                    foreach (var t in targets) udp.Send(query, t);       // a repeat, a moment later - the replies collected over the window below
                    // The caller blocks for about half a second plus the window: seconds = 3 gives
                    // roughly 3.5 s, and 0 or less is raised to 1 s.
                    Thread.Sleep(Math.Max(1, seconds) * 1000);
                }
                finally { udp.Dispose(); }
            }
            catch (Exception e) { if (this.onException != null) this.onException("Search", e); }

            // After a failure, the devices gathered so far are still returned.
            if (this.onConsole != null) this.onConsole("Ssdp search count = " + found.Count);

            lock (found) return new List<SOLNOTECSsdpDevice>(found);                             // a copy, for the caller
        }

        /// <summary>
        /// Releases the found callback.
        /// </summary>
        public void Dispose()
        {
            if (this.onConsole != null) this.onConsole("Ssdp dispose");

            // Only the hook is cleared; each Search builds and disposes its own socket, so nothing
            // else is held and Search still works afterwards.
            this.onFound = null;
        }
    }
}
