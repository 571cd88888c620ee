/*
 * Receives SNMP traps on a UDP port and hands each one to every listener registered for that port.
 * A static registry keeps one SOLNOTECUdp per port and the list of running listeners, both guarded
 * by registryLock, so several instances can share a port; Start joins or creates the port's
 * socket, and Stop leaves, with the last listener on a port disposing its socket. Dispatch decodes
 * each datagram once, answers informs, and raises a separate trap object on each listener.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace SOLNOTEC.Support
{
    public partial class SOLNOTECSnmpTrapListener : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<SOLNOTECSnmpTrap> onTrap;

        #region member variables
        private readonly int listenPort;
        private volatile bool running;
        private static readonly object registryLock = new object();
        /// <summary>
        /// One socket per port, shared by every listener on it and owned by the registry rather
        /// than by any instance.
        /// </summary>
        private static readonly Dictionary<int, SOLNOTECUdp> sockets = new Dictionary<int, SOLNOTECUdp>();
        private static readonly List<SOLNOTECSnmpTrapListener> listeners = new List<SOLNOTECSnmpTrapListener>();
        #endregion

        public SOLNOTECSnmpTrapListener(int port = SnmpClient.trapPort)
        {
            listenPort = port;
        }

        public bool IsRunning
        {
            get { return running; }
        }

        public void Dispose()
        {
            onConsole?.Invoke(StringTable.oc(1433938283));
            Stop();
        }

        public bool Start()
        {
            onConsole?.Invoke(string.Format(StringTable.oc(1433938071), listenPort));
            try
            {
                StartState state = new StartState();
                // Calling Start twice returns true; an existing socket for the port is joined
                // without binding a new one.
                if (running)
                {
                    return true;
                }
                lock (registryLock)
                {
                    if (sockets.ContainsKey(listenPort))
                    {
                        listeners.Add(this);
                        running = true;
                        return true;
                    }
                }
                state.port = listenPort;
                // The socket is created and started outside the lock, so a slow or failed bind
                // does not hold up other listeners.
                state.udp = new SOLNOTECUdp(StringTable.oc(1433938097), state.port, false, false, true, false);
                state.udp.traceRx = false;
                // Console and exception output goes to this instance only while starting, then is
                // detached because the socket may outlive it.
                state.udp.onConsole = ForwardConsole;
                state.udp.onException = ForwardException;
                state.udp.onDataBytes = state.OnData;
                state.udp.Start();
                // A bind failure disposes the socket and returns false without registering.
                if (!state.udp.IsRunning)
                {
                    state.udp.Dispose();
                    onConsole?.Invoke(string.Format(StringTable.oc(1433938113), state.port));
                    return false;
                }
                state.udp.onConsole = null;
                state.udp.onException = null;
                SOLNOTECUdp duplicate = null;
                lock (registryLock)
                {
                    // Another listener may have registered the port while this one was starting;
                    // its socket is then kept, this one is disposed, and this listener joins it.
                    if (sockets.ContainsKey(state.port))
                    {
                        duplicate = state.udp;
                    }
                    else
                    {
                        sockets[state.port] = state.udp;
                    }
                    listeners.Add(this);
                    running = true;
                }
                duplicate?.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                onException?.Invoke(StringTable.oc(1433938173), ex);
                return false;
            }
        }

        public void Stop()
        {
            onConsole?.Invoke(StringTable.oc(1433937947));
            SOLNOTECUdp udp = null;
            lock (registryLock)
            {
                listeners.Remove(this);
                running = false;
                // Only the last listener on the port removes the socket, and disposal happens
                // after the lock is released.
                if (!listeners.Any(SamePort) && sockets.TryGetValue(listenPort, out udp))
                {
                    sockets.Remove(listenPort);
                }
            }
            try
            {
                udp?.Dispose();
            }
            catch (Exception ex)
            {
                onException?.Invoke(StringTable.oc(1433937947), ex);
            }
        }

        private static void Dispatch(SOLNOTECUdp udp, int port, IPEndPoint sender, byte[] data)
        {
            DispatchState state = new DispatchState();
            state.port = port;
            List<SOLNOTECSnmpTrapListener> targets;
            lock (registryLock)
            {
                // Targets are copied under the lock so listeners can start or stop while events
                // are raised.
                targets = listeners.Where(state.Matches).ToList();
            }
            if (targets.Count == 0)
            {
                return;
            }
            // The message is decoded once, logging to the first target.
            SnmpMessage message = BerCodec.DecodeMessage(data, targets[0].onConsole);
            if (message == null)
            {
                return;
            }
            // Tag 166 is an InformRequest, acknowledged to the sender before listeners are
            // notified; a failed reply is reported and the inform is still raised.
            if (message.PduTag == 166)
            {
                try
                {
                    byte[] response = BerCodec.EncodeResponse(message);
                    udp.Send(response, sender);
                }
                catch (Exception ex)
                {
                    targets[0].onException?.Invoke(StringTable.oc(1433937978), ex);
                }
            }
            // Only v1 traps (164), v2 traps (167) and informs (166) reach listeners; other PDUs
            // are dropped.
            if (message.PduTag != 164 && message.PduTag != 167 && message.PduTag != 166)
            {
                return;
            }
            foreach (SOLNOTECSnmpTrapListener listener in targets)
            {
                // Each listener receives its own trap object.
                listener.Raise(new SOLNOTECSnmpTrap(sender.Address.ToString(), message));
            }
        }

        private void Raise(SOLNOTECSnmpTrap trap)
        {
            onConsole?.Invoke(string.Format(StringTable.oc(1433938017), trap.Address, trap.TrapOid, trap.Values.Count));
            try
            {
                // Handler exceptions are caught so one listener cannot stop delivery to the rest.
                onTrap?.Invoke(trap);
            }
            catch (Exception ex)
            {
                onException?.Invoke(StringTable.oc(1433938853), ex);
            }
        }

        private void ForwardConsole(string message)
        {
            onConsole?.Invoke(message);
        }

        private void ForwardException(string message, Exception ex)
        {
            onException?.Invoke(message, ex);
        }

        private bool SamePort(SOLNOTECSnmpTrapListener other)
        {
            return other.listenPort == listenPort;
        }

        private sealed partial class StartState
        {
            public SOLNOTECUdp udp;
            public int port;

            public void OnData(IPEndPoint sender, byte[] data)
            {
                Dispatch(udp, port, sender, data);
            }
        }

        private sealed partial class DispatchState
        {
            public int port;

            public bool Matches(SOLNOTECSnmpTrapListener listener)
            {
                return listener.listenPort == port;
            }
        }
    }
}
