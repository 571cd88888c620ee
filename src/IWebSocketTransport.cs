using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

/// <summary>
/// A blocking WebSocket client transport: connect with headers and a subprotocol, send text or
/// binary messages, receive one whole message at a time, close. WebSocketTcpClient and
/// ClientWebSocketTransport implement it.
/// </summary>
internal interface IWebSocketTransport : IDisposable
{
    bool IsOpen { get; }
    string StateName { get; }
    long LastActivityMs { get; }

    void SendPing(int timeoutSeconds);
    void Connect(Uri uri, Dictionary<string, string> headers, string subProtocol, int timeoutSeconds, CancellationToken ct);
    void SendText(byte[] data, int timeoutSeconds, CancellationToken ct);
    void SendBinary(byte[] data, int timeoutSeconds, CancellationToken ct);
    bool Receive(MemoryStream responseMs, CancellationToken ct, out string closeDescription);
    void CloseGracefully();
    void Abort();
}
