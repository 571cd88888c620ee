/*
 * Adapts ClientWebSocket to the blocking transport contract. Each async call is waited on with
 * GetAwaiter().GetResult(), so its exceptions reach the caller directly. Connect and the send
 * methods run under a token that fires on the caller's cancellation or after the given timeout.
 * Receive reassembles one message into the caller's stream and stamps lastActivityMs, which
 * LastActivityMs exposes for detecting a silent connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Threading;

/// <summary>
/// WebSocket transport over System.Net.WebSockets.ClientWebSocket, with the same
/// operations as the raw TCP client.
/// </summary>
internal sealed class ClientWebSocketTransport : IWebSocketTransport, IDisposable
{
    private readonly Action<string> log;
    private readonly ClientWebSocket ws = new ClientWebSocket();
    /// <summary>
    /// Messages longer than 8 KiB arrive over several ReceiveAsync calls into this buffer, and each
    /// chunk is appended before the next read.
    /// </summary>
    private readonly byte[] rxBuffer = new byte[8 * 1024];
    /// <summary>
    /// Starts at construction time so a new transport does not look idle; it is read and written
    /// through Interlocked so the 64-bit value is not torn between threads.
    /// </summary>
    private long lastActivityMs = Clock.ElapsedMilliseconds();

    public ClientWebSocketTransport(Action<string> log)
    {
        this.log = log;
    }

    public bool IsOpen { get { return this.ws.State == WebSocketState.Open; } }
    public string StateName { get { return this.ws.State.ToString(); } }
    public long LastActivityMs { get { return Interlocked.Read(ref this.lastActivityMs); } }

    /// <summary>
    /// Has no body, so a ping request returns at once without sending anything.
    /// </summary>
    public void SendPing(int timeoutSeconds)
    {
    }

    public void Connect(Uri uri, Dictionary<string, string> headers, string subProtocol, int timeoutSeconds, CancellationToken ct)
    {
        this.log?.Invoke(string.Format(StringTable.Get(1433930952), uri, subProtocol));
        // Headers and subprotocol must be set before ConnectAsync; headers must not be null
        // because it is enumerated directly.
        foreach (KeyValuePair<string, string> kv in headers)
        {
            this.ws.Options.SetRequestHeader(kv.Key, kv.Value);
        }

        if (!string.IsNullOrEmpty(subProtocol))
        {
            this.ws.Options.AddSubProtocol(subProtocol);
        }

        using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // For example, with timeoutSeconds 10 the connect is cancelled after ten seconds even
            // if ct never fires, and the cancellation surfaces as an exception from GetResult.
            cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            this.ws.ConnectAsync(uri, cts.Token).GetAwaiter().GetResult();
        }
    }

    public void SendText(byte[] data, int timeoutSeconds, CancellationToken ct)
    {
        this.log?.Invoke(string.Format(StringTable.Get(1433930754), data.Length));
        using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            // endOfMessage is true, so the whole array goes out as one complete message.
            this.ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, cts.Token).GetAwaiter().GetResult();
        }
    }

    public void SendBinary(byte[] data, int timeoutSeconds, CancellationToken ct)
    {
        this.log?.Invoke(string.Format(StringTable.Get(1433930792), data.Length));
        using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            this.ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, cts.Token).GetAwaiter().GetResult();
        }
    }

    public bool Receive(MemoryStream responseMs, CancellationToken ct, out string closeDescription)
    {
        this.log?.Invoke(StringTable.Get(1433930844));
        closeDescription = null;
        WebSocketReceiveResult r;
        do
        {
            r = this.ws.ReceiveAsync(new ArraySegment<byte>(this.rxBuffer), ct).GetAwaiter().GetResult();

            // Every completed receive call, including a close frame, is evidence that
            // the socket is alive.
            Interlocked.Exchange(ref this.lastActivityMs, Clock.ElapsedMilliseconds());

            if (r.MessageType == WebSocketMessageType.Close)
            {
                // A close frame ends the read with false and writes no payload; the close status
                // and description are reported through closeDescription instead.
                closeDescription = string.Format(StringTable.Get(1434033823), r.CloseStatus, r.CloseStatusDescription);
                return false;
            }

            // Text and binary chunks are appended alike, so the caller cannot tell which kind
            // arrived.
            responseMs.Write(this.rxBuffer, 0, r.Count);
        }
        while (!r.EndOfMessage);
        return true;
    }

    public void CloseGracefully()
    {
        this.log?.Invoke(string.Format(StringTable.Get(1433931655), this.ws.State));
        try
        {
            // A close is only attempted while the socket is open or the peer has already sent its
            // close; in any other state the call returns quietly.
            if (this.ws.State != WebSocketState.Open && this.ws.State != WebSocketState.CloseReceived)
            {
                return;
            }

            CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try
            {
                // CloseOutputAsync sends the close frame without waiting for the peer's reply,
                // bounded to two seconds; any failure is swallowed.
                this.ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, cts.Token).GetAwaiter().GetResult();
            }
            finally
            {
                cts.Dispose();
            }
        }
        catch
        {
        }
    }

    public void Abort()
    {
        this.log?.Invoke(StringTable.Get(1433931690));
        try
        {
            this.ws.Abort();
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        this.log?.Invoke(StringTable.Get(1433931735));
        try
        {
            this.ws.Dispose();
        }
        catch
        {
        }
    }
}
