/*
 * Holds the helpers the other partial files share. newHttp builds the HTTP client used by
 * checkAddress and register; Dispose tears down every timer and the MQTT/TCP pair;
 * PublishSwitchState sends a relay command over the live session. Dispose increments Generation
 * before anything else, so callbacks already queued from the old link see a mismatch and stop.
 */
using System;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    //
    // SOLNOTECSpan - The HTTP helper, the refresh, the dispose, and the relay publish
    //
    public partial class SOLNOTECSpan
    {
        //
        // newHttp - Create an HTTP client linked to the panel API
        //
        // host: The IP address or host name of the SPAN panel
        // timeout: The request timeout in seconds
        // Returns: The linked HTTP client
        //
        private SOLNOTECHttp newHttp(string host, int timeout)
        {
            onConsole?.Invoke(StringTable.oc(1434054531) + host);
            SOLNOTECHttp http = new SOLNOTECHttp(false, true) { onConsole = onConsole, onException = onException };
            // An HttpPort of zero or less falls back to port 80.
            http.Link(String.Format(StringTable.oc(1434054554), host, HttpPort > 0 ? HttpPort : cHttpPort), timeout, "application/json");
            return http;
        }
        //
        // Refresh - The data arrives by subscription
        //
        public void Refresh()
        {
            onConsole?.Invoke(StringTable.oc(1434052883));
        }
        //
        // Dispose - Stop the timers, the MQTT client and the transport
        //
        public override void Dispose()
        {
            onConsole?.Invoke(StringTable.oc(1434052907));
            try
            {
                lock (SpanLock)
                {
                    // Incrementing first, under the lock, makes every pending timer or transport
                    // callback from this link return early.
                    Generation++;
                    // Stops relink from reconnecting after disposal; Link clears it again right
                    // after its own call to Dispose.
                    ForbidReconnect = true;
                    AnnounceTimer?.Dispose();
                    AnnounceTimer = null;
                    ReconnectTimer?.Dispose();
                    ReconnectTimer = null;
                    HandshakeTimer?.Dispose();
                    HandshakeTimer = null;
                    RefreshTimer?.Dispose();
                    RefreshTimer = null;
                }
                // Releases a Link call still waiting for the first announce; that call then
                // returns false because Generation has changed.
                FirstRefreshEvent.Set();
                Mqtt?.Close();
                Mqtt?.Dispose();
                Mqtt = null;
                Transport?.Dispose();
                Transport = null;
                // Devices are marked unavailable only when a link existed, so disposing an
                // instance that was never linked sends no updates.
                if (isLinked) onlineStatusChanged(false);
                isLinked = false;
                isOnline = false;
            }
            catch (Exception ex) { onException?.Invoke(StringTable.oc(1434052907), ex); }
        }
        //
        // PublishSwitchState - Publish the relay control
        //
        // deviceId: The relay DeviceId
        // state: TRUE when ON
        // Returns: TRUE on successfully sent
        //
        internal bool PublishSwitchState(string deviceId, bool state)
        {
            onConsole?.Invoke(String.Format("Enter: {0} state:{1}", deviceId, state));//#
            // A local copy is used because Dispose may set the field to null on another thread
            // between the check and the publish.
            SOLNOTECMqtt client = Mqtt;//#
            if (client == null || !client.isReady)//#
            {
                // Fails with an error before the handshake completes and while the session is
                // reconnecting.
                onError?.Invoke(Address + " MQTT");
                return false;
            }
            return client.Publish(cRoot + deviceId + StringTable.oc(1434056494),
                state ? StringTable.oc(1434055807) : StringTable.oc(1434055711), 1, false);//#
        }
    }
}
