/*
 * Holds the panel device's settings, its shared state and the HTTP calls made before any MQTT
 * session. checkAddress probes a host for its serial, and register obtains the serial/password
 * pair that Link later uses as the MQTT login. The dictionaries keyed by entity or device id are
 * written by the message and announce paths in the other partial files, and read here through
 * copies taken under SpanLock. Generation and the volatile flags coordinate callbacks that arrive
 * on timer and transport threads, so a callback from an older link can tell it is stale.
 * setConsole may be called at any time and pushes the trace callback down to the transport, the
 * client and every device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    //
    // SOLNOTECSpan - A SPAN smart home energy monitoring panel virtual control device.
    //             Communicates over TCP port 80/8883 using the SPAN Panel's local ebus HTTP and MQTT-over-TLS protocols.
    //
    public partial class SOLNOTECSpan : SOLNOTECBaseActions
    {
        public const int cHttpPort = 80;                   //-0: The local SPAN Panel HTTP API port
        public const int cMqttPort = 8883;                 //-0: The local SPAN Panel MQTT-over-TLS port
        public const string cManufacturer = "SPAN";        //-0: The manufacturer identifier
        /// <summary>
        /// Inbound topics must start with this 7-character prefix, and the message handler strips
        /// exactly 7 characters, so its length and this value must agree; the relay control topic
        /// is also built from it.
        /// </summary>
        public const string cRoot = "ebus/5/";             //-0: The MQTT root topic
        public const string cSpanCircuit = "Circuit Relay";         //-0: The circuit relay model
        public const string cSpanSensor = "Power Sensor";           //-0: The measurement sensor model
        public const string cSpanRelaySensor = "Relay Sensor";      //-0: The model of a binary sensor of the cKindRelay kind
        public const string cSpanBinarySensor = "Binary Sensor";    //-0: The model of any other binary sensor
        public const string cKindRelay = "relay-grandload-onoff";   //-0: The binary sensor kind of the panel's main relay
        public const string cKindDoor = "doorstate-closeOptimiz";   //-0: The binary sensor kind of the door, a plain open/closed status

        #region Common Variables
        /// <summary>
        /// Replaced by Link, by register when no valid credentials were passed, and by a
        /// re-registration after an auth refusal; onCredentials is raised each time so the caller
        /// can keep the new pair.
        /// </summary>
        public SpanCredentials Credentials { get; private set; }//-0: The serial/password obtained from the SPAN Panel
        #endregion
        #region Callback Variables
        /// <summary>
        /// Raised after a successful registration, both during Link and after an auth refusal on a
        /// live session.
        /// </summary>
        public Action<SpanCredentials> onCredentials;    //-0: Callback to store new credentials for a panel
        #endregion
        #region Connect Variables
        private SOLNOTECTcp Transport;                      //-0: The underlying TLS/TCP engine
        private SOLNOTECMqtt Mqtt;                          //-0: The MQTT protocol client
        private SOLNOTECTimer AnnounceTimer;                //-0: The poll that announces once the retained data settles
        private SOLNOTECTimer ReconnectTimer;               //-0: The retry timer while off-line
        private SOLNOTECTimer HandshakeTimer;               //-0: The bail-out when the MQTT handshake does not complete
        private SOLNOTECTimer RefreshTimer;                 //-0: The timer that refreshes pending sensor updates
        /// <summary>
        /// Ticks from DateTime.Now, written with Interlocked.Exchange and read with
        /// Interlocked.Read because timers and the receive path use them on different threads;
        /// onAnnounce compares them against 1.5 and 15 seconds.
        /// </summary>
        private long LastDataTicks;                      //-0: The time of the latest message
        private long ReadyTicks;                         //-0: The time the MQTT session became ready
        private volatile bool Refreshed;                 //-0: TRUE once the devices were announced
        /// <summary>
        /// Allows one re-registration per refusal cycle; mqttReady clears it, and a retry that got
        /// no answer from the panel also clears it so a later refusal may try again.
        /// </summary>
        private volatile bool Reregistered;              //-0: TRUE once a re-registration was tried after a refusal
        private volatile bool QuickRetry;                //-0: TRUE when the next retry follows fresh credentials
        /// <summary>
        /// Stops scheduleReconnect from arming a retry; cleared by Link and by a completed
        /// handshake.
        /// </summary>
        private volatile bool Forbidden;                 //-0: TRUE after a permanent authentication refusal
        /// <summary>
        /// Set by Dispose and cleared by Link; relink checks it, so a retry timer that fires after
        /// Dispose does nothing.
        /// </summary>
        private volatile bool ForbidReconnect;           //-0: TRUE when connectivity is forbidden
        /// <summary>
        /// Each callback wired by linkMqtt captures the value current at that moment and returns
        /// early once it no longer matches; Dispose and Link both increment it, so every event from
        /// an earlier link is ignored.
        /// </summary>
        private volatile int Generation;                 //-0: Incremented when a new link is established
        #endregion
        #region Connect Properties
        public int HttpPort { get; set; } = cHttpPort;     //-0: The local HTTP API port
        public string Name { get; private set; } = String.Empty;//-0: The unit name
        public string Passphrase { get; private set; } = String.Empty;//-0: The latest passphrase requested
        #endregion
        #region Models and Events
        /// <summary>
        /// Guards the entity and device maps and the timer fields; when both locks are needed,
        /// ConnectLock is taken first and SpanLock second, as in mqttMessage and onAnnounce.
        /// </summary>
        private readonly object SpanLock = new object();//-0: A lock to proceed with thread safety
        private readonly Dictionary<string, JsonSettingsCache> Entities = new Dictionary<string, JsonSettingsCache>();//-0: All retained ebus entities indexed by id
        private readonly Dictionary<string, SpanCircuit> CircuitMap = new Dictionary<string, SpanCircuit>();//-0: The circuit relays indexed by id
        private readonly Dictionary<string, SpanSensor> SensorMap = new Dictionary<string, SpanSensor>();//-0: The panel/circuit measurement sensors indexed by id
        private readonly Dictionary<string, SpanBinarySensor> BinarySensorMap = new Dictionary<string, SpanBinarySensor>();//-0: The relay/door sensors indexed by id
        private readonly HashSet<string> AnnouncedIDs = new HashSet<string>();//-0: The device IDs already announced to the framework
        /// <summary>
        /// Reset by Link and set by the first announce or by Dispose; Link blocks on it for up to
        /// announceWait seconds.
        /// </summary>
        private readonly ManualResetEvent FirstRefreshEvent = new ManualResetEvent(false);//-0: A wait primitive signaling when the first refresh completes
        /// <summary>
        /// onRefresh only tries this lock and skips its tick when a message or the announce holds
        /// it.
        /// </summary>
        private readonly object ConnectLock = new object();//-0: A lock serializing the announce, the messages and the refresh
        /// <summary>
        /// Taken from the credentials, falling back to 8883 when they carry zero or less; relink
        /// reuses it for every retry.
        /// </summary>
        private int MqttPort = cMqttPort;                  //-0: The MQTT TLS port for the current connection
        #region Model Enrichment
        /// <summary>
        /// Link always waits at least 1 second, even when this is zero or negative; the default of
        /// 20 gives a 20000 ms wait.
        /// </summary>
        public int announceWait { get; set; } = 20;        //-0: The maximum seconds to wait for the first announce
        public List<SpanCircuit> Circuits//-0: The circuit snapshot list
        {
            // Returns a new list on each call, so callers can iterate it while messages keep
            // adding circuits to the map.
            get { lock (SpanLock) return CircuitMap.Values.ToList(); }//-0: The circuit list
        }
        public List<SpanSensor> Sensors//-0: The measurement sensor snapshot list
        {
            get { lock (SpanLock) return SensorMap.Values.ToList(); }//-0: The sensor list
        }
        public List<SpanBinarySensor> BinarySensors//-0: The relay/door sensor snapshot list
        {
            get { lock (SpanLock) return BinarySensorMap.Values.ToList(); }//-0: The binary sensor list
        }
        #endregion
        #endregion
        #region Private Methods
        //
        // isMeterRecord - TRUE for the entity other than a circuit that holds the consumed energy total
        //
        private static bool isMeterRecord(JsonSettingsCache e)
        {
            return e.GetTitle() != "circuit/power-status" && e.GetNumber(StringTable.oc(1434055841)).HasValue;
        }
        #endregion
        #region Public Methods
        //
        // ToString - The override method
        //
        public override string ToString()
        {
            // Name stays empty until registry reads the panel model, so a panel not yet announced
            // is shown by its address.
            if (!String.IsNullOrEmpty(Name)) return Name;
            return "SPAN " + Address;
        }
        //
        // setConsole - Update the trace consoles
        //
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke("Enter");
            // The transport and client exist only between Link and Dispose, hence the null checks.
            if (Transport != null) Transport.onConsole = console;
            if (Mqtt != null) Mqtt.onConsole = console;
            // Devices come from a copied list, so no map is iterated while the callbacks are
            // assigned.
            foreach (SOLNOTECBaseDevice d in snapshot())
            {
                d.onConsole = console;
            }
        }
        //
        // checkAddress - Validate a host via GET /api/v2/status; returns the serial, or null
        //
        public string checkAddress(string host)
        {
            onConsole?.Invoke("Enter:" + host);
            try
            {
                // An empty or whitespace host gives null without any request being made.
                if (String.IsNullOrEmpty(host?.Trim())) return null;
                // A 5 second timeout; the using block disposes the client on every return path.
                using (SOLNOTECHttp http = newHttp(host.Trim(), 5))
                {
                    string res = http.getString("api/v2/status", 1);
                    // Any failing status, an empty body or a missing serialNumber gives null; a
                    // body that is not JSON throws, is reported through onException, and also ends
                    // in null.
                    if (!http.Succeeded || String.IsNullOrEmpty(res)) return null;
                    string serial = (string)JObject.Parse(res)["serialNumber"];
                    return String.IsNullOrEmpty(serial) ? null : serial;
                }
            }
            catch (Exception ex) { onException?.Invoke("checkAddress", ex); }
            return null;
        }
        //
        // register - POST /api/v2/auth/register and return serial/password, or null on failure
        //
        // host: The IP address or host name of the SPAN panel
        // passphrase: The panel passphrase when the panel requires one
        // refused: TRUE when the panel answered but refused the registration
        // Returns: The credentials therein
        //
        public SpanCredentials register(string host, string passphrase, out bool refused)
        {
            onConsole?.Invoke("Enter: host:" + host);
            refused = false;
            try
            {
                if (String.IsNullOrEmpty(host?.Trim())) return null;
                using (SOLNOTECHttp http = newHttp(host.Trim(), 10))
                {
                    string res = null;
                    // The client name is cut to 23 characters, which is the 6-character prefix
                    // plus the first 17 characters of a new GUID, so every call registers under a
                    // new name.
                    JObject request = new JObject
                    {
                        { "name", String.Format("Agent_{0}", Guid.NewGuid()).Substring(0, 23) },
                        { "description", "Crestron Agent" }
                    };
                    // The otp field is sent only when a passphrase is given; otherwise the body
                    // carries just the name and description.
                    if (!String.IsNullOrEmpty(passphrase)) request["otp"] = passphrase;
                    res = http.postString("api/v2/auth/register", request.ToString(Newtonsoft.Json.Formatting.None), null, "application/json");
                    // No answer at all, such as an unreachable host or a timeout, leaves refused
                    // false, which Link reports as an invalid address rather than an invalid
                    // login.
                    if (!http.Answered)
                    {
                        onConsole?.Invoke("Enter: host:" + host + " Mute - " + http.NoAnswerReason);
                        return null;
                    }
                    if (!http.Succeeded)
                    {
                        // Only 401, 403 and 422 count as a refusal; any other failing status, such
                        // as 500, is handled by the caller like no answer.
                        refused = http.Status == 401 || http.Status == 403 || http.Status == 422;
                        onConsole?.Invoke(String.Format("Enter: host:{0} Refused - status:{1} body:{2}", host, http.Status, res));
                        return null;
                    }
                    JObject result = JObject.Parse(res);
                    // The serial comes from accessToken first, then serialNumber. The password
                    // comes from password, then otp, then the passphrase sent, so a reply without
                    // a password still yields one when a passphrase was given.
                    string serial = (string)result["accessToken"] ?? (string)result["serialNumber"] ?? String.Empty;
                    string password = (string)result["password"];
                    if (String.IsNullOrEmpty(password)) password = (string)result["otp"] ?? passphrase ?? String.Empty;
                    // A reply without mqttPort falls back to 8883.
                    int port = (int?)result["mqttPort"] ?? cMqttPort;
                    // If either value is empty the reply cannot be used, so null is returned with
                    // refused still false.
                    if (serial == String.Empty || password == String.Empty)
                    {
                        onConsole?.Invoke("Enter: host:" + host + " Refused - " + res);
                        return null;
                    }
                    return new SpanCredentials { Serial = serial, Password = password, MqttPort = port };
                }
            }
            catch (Exception ex) { onException?.Invoke("Register-9", ex); }
            return null;
        }
        #endregion
    }
}
