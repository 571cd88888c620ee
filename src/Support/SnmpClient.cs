/*
 * Performs SNMP get requests over UDP to agents given by literal IP address. Get cleans up the OID
 * list and calls Request repeatedly, marking OIDs the agent reports as unknown and retrying with
 * the rest. Request encodes one GetRequest, sends it on a fresh SOLNOTECUdp and waits on a reset
 * event for the reply. Failures return null and leave a reason in lastError; Dispose only sets a
 * flag that stops further requests and retries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

namespace SOLNOTEC.Support
{
    public partial class SnmpClient : IDisposable
    {
        public const int port = 161;
        public const int trapPort = 162;

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        #region member variables
        private volatile bool disposed;
        private int timeout = 2000;
        private int retryCount = 1;
        private string error = string.Empty;
        /// <summary>
        /// Shared by all instances and started at a random value; Request takes the next id
        /// atomically.
        /// </summary>
        private static int nextRequestId = new Random().Next(1, 1073741823);
        #endregion

        public int timeoutMs
        {
            get { return timeout; }
            set { timeout = value; }
        }

        public int retries
        {
            get { return retryCount; }
            set { retryCount = value; }
        }

        public string lastError
        {
            get { return error; }
            private set { error = value; }
        }

        public void Dispose()
        {
            onConsole?.Invoke(StringTable.oc(1433939196));
            disposed = true;
        }

        public Dictionary<string, SOLNOTECSnmpValue> Get(string host, string community, IEnumerable<string> oids, SOLNOTECSnmpVersion version = SOLNOTECSnmpVersion.V2c, int agentPort = port)
        {
            onConsole?.Invoke(string.Format(StringTable.oc(1433938964), host, agentPort, version));
            Dictionary<string, SOLNOTECSnmpValue> result = new Dictionary<string, SOLNOTECSnmpValue>();
            try
            {
                lastError = string.Empty;
                // OIDs are mapped through the cached selector, empties removed and duplicates
                // collapsed; with no OIDs the loop never runs and an empty dictionary is returned.
                List<string> pending = (oids ?? new string[0])
                    .Select(DelegateCache.OidSelector ?? (DelegateCache.OidSelector = DelegateCache.Instance.SelectOid))
                    .Where(DelegateCache.NonEmptyPredicate ?? (DelegateCache.NonEmptyPredicate = DelegateCache.Instance.IsNotEmpty))
                    .Distinct()
                    .ToList();
                while (pending.Count > 0)
                {
                    if (disposed)
                    {
                        return null;
                    }
                    SnmpMessage response = Request(host, community, pending, version, agentPort);
                    if (response == null)
                    {
                        return null;
                    }
                    // Error status 2 (noSuchName) with a 1-based index into pending marks that OID
                    // missing and retries without it: for pending a, b, c and index 2, b is marked
                    // missing and a, c are requested again. If every OID is removed this way, the
                    // result holds only missing entries.
                    if (response.ErrorStatus == 2 && response.ErrorIndex >= 1 && response.ErrorIndex <= pending.Count)
                    {
                        string missing = pending[response.ErrorIndex - 1];
                        result[missing] = SOLNOTECSnmpValue.CreateMissing(missing);
                        pending.RemoveAt(response.ErrorIndex - 1);
                        continue;
                    }
                    // Any other error status ends the call with null and records the status and
                    // index in lastError.
                    if (response.ErrorStatus != 0)
                    {
                        lastError = string.Format(StringTable.oc(1433938996), response.ErrorStatus, response.ErrorIndex);
                        onConsole?.Invoke(StringTable.oc(1433939034) + host + StringTable.oc(1434053843) + lastError);
                        return null;
                    }
                    // Values are keyed by the Oid the agent returned, and each requested OID the
                    // agent left out is filled with a missing marker.
                    foreach (SOLNOTECSnmpValue value in response.Varbinds)
                    {
                        result[value.Oid] = value;
                    }
                    foreach (string oid in pending)
                    {
                        if (!result.ContainsKey(oid))
                        {
                            result[oid] = SOLNOTECSnmpValue.CreateMissing(oid);
                        }
                    }
                    break;
                }
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
                onException?.Invoke(StringTable.oc(1433939061), ex);
                return null;
            }
            return result;
        }

        public SOLNOTECSnmpValue GetOne(string host, string community, string oid, SOLNOTECSnmpVersion version = SOLNOTECSnmpVersion.V2c, int agentPort = port)
        {
            onConsole?.Invoke(StringTable.oc(1433939841) + host + StringTable.oc(1434051736) + oid);
            Dictionary<string, SOLNOTECSnmpValue> values = Get(host, community, new string[] { oid }, version, agentPort);
            SOLNOTECSnmpValue value;
            // The lookup uses the normalized form of oid; null covers both a failed request and an
            // absent key.
            if (values == null || !values.TryGetValue(BerCodec.NormalizeOid(oid), out value))
            {
                return null;
            }
            return value;
        }

        private SnmpMessage Request(string host, string community, List<string> oids, SOLNOTECSnmpVersion version, int agentPort)
        {
            RequestState state = new RequestState();
            state.Owner = this;
            onConsole?.Invoke(string.Format(StringTable.oc(1433939865), host, oids.Count));
            // Host names are not resolved; only a literal address parses.
            if (!IPAddress.TryParse((host ?? string.Empty).Trim(), out state.Address))
            {
                lastError = StringTable.oc(1433947107) + host + StringTable.oc(1433939908);
                onConsole?.Invoke(StringTable.oc(1433939943) + lastError);
                return null;
            }
            // Masking with int.MaxValue keeps the id non-negative when the counter wraps, e.g.
            // int.MaxValue + 1 becomes 0.
            state.RequestId = Interlocked.Increment(ref nextRequestId) & int.MaxValue;
            byte[] request = BerCodec.EncodeGetRequest(state.RequestId, community ?? string.Empty, oids, version);
            IPEndPoint endPoint = new IPEndPoint(state.Address, agentPort);
            state.Done = new ManualResetEvent(false);
            state.Response = null;
            // Done is disposed only after the UDP object, so the event outlives the socket that
            // delivers replies.
            using (state.Done)
            {
                using (SOLNOTECUdp udp = new SOLNOTECUdp(state.Address.ToString(), agentPort, false, false, true, true))
                {
                    udp.localPort = 0;
                    udp.traceRx = false;
                    udp.onConsole = state.OnConsole;
                    udp.onException = state.OnException;
                    udp.onDataBytes = state.OnData;
                    udp.Start();
                    if (!udp.IsRunning)
                    {
                        lastError = StringTable.oc(1433939958);
                        onConsole?.Invoke(StringTable.oc(1433939943) + lastError);
                        return null;
                    }
                    // There are retries + 1 sends, each waiting at least 100 ms; with the defaults
                    // of 2000 ms and 1 retry, an agent that never answers costs two sends and
                    // about 4 s.
                    for (int attempt = 0; attempt <= Math.Max(0, retries) && !disposed; attempt++)
                    {
                        udp.Send(request, endPoint);
                        if (state.Done.WaitOne(Math.Max(100, timeoutMs)))
                        {
                            break;
                        }
                        onConsole?.Invoke(string.Format(StringTable.oc(1433939748), host, agentPort, attempt + 1));
                    }
                    // Detaching the handler before disposal keeps late datagrams from reaching
                    // state.
                    udp.onDataBytes = null;
                }
            }
            if (state.Response == null)
            {
                lastError = string.Format(StringTable.oc(1433939795), host, agentPort);
            }
            else
            {
                onConsole?.Invoke(string.Format(StringTable.oc(1433939619), host, state.Response.ErrorStatus, state.Response.Varbinds.Count));
            }
            return state.Response;
        }

        private sealed partial class DelegateCache
        {
            /// <summary>
            /// Delegates created on first use and reused by the query in Get.
            /// </summary>
            public static Func<string, string> OidSelector;
            public static Func<string, bool> NonEmptyPredicate;
            public static readonly DelegateCache Instance = new DelegateCache();

            public string SelectOid(string oid)
            {
                return BerCodec.NormalizeOid(oid);
            }

            public bool IsNotEmpty(string oid)
            {
                return !string.IsNullOrEmpty(oid);
            }
        }

        private sealed partial class RequestState
        {
            public SnmpClient Owner;
            public IPAddress Address;
            public int RequestId;
            public SnmpMessage Response;
            public ManualResetEvent Done;

            public void OnConsole(string message)
            {
                Owner.onConsole?.Invoke(message);
            }

            public void OnException(string message, Exception ex)
            {
                Owner.onException?.Invoke(message, ex);
            }

            // Only the response to this request, from the agent it was sent to, ends the wait.
            public void OnData(IPEndPoint sender, byte[] data)
            {
                SnmpMessage message = BerCodec.DecodeMessage(data, Owner.onConsole);
                if (message == null || message.PduTag != 0xA2 || message.RequestId != RequestId || !sender.Address.Equals(Address))
                {
                    return;
                }
                Response = message;
                try
                {
                    Done.Set();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
    }
}
