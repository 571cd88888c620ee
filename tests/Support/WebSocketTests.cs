/*
 * Hosts an in-process Kestrel app on an OS-chosen loopback port and uses it to test the WebSocket
 * client classes. WebHost builds the app, maps the caller's endpoints after enabling WebSockets,
 * starts it, and reads the bound port back from the server's address list. Echo logs each
 * request's path, header and subprotocols, then echoes messages until a close. The first test runs
 * ClientWebSocketTransport through text, binary and a server-side close. The second points
 * WebSocketTcpClient at a bare TcpListener and checks only the upgrade request it writes.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

// A Kestrel app on 127.0.0.1 with an ephemeral port, for the WebSocket and SignalR tests.
sealed class WebHost : IDisposable
{
    readonly WebApplication app;
    public readonly int Port;
    public WebHost(Action<IServiceCollection> services, Action<WebApplication> map)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // services may be null; map must be given.
        services?.Invoke(builder.Services);
        app = builder.Build();
        // The WebSocket middleware has to be in the pipeline before the endpoints so mapped
        // handlers can accept upgrades.
        app.UseWebSockets();
        map(app);
        app.StartAsync().Wait(10000);
        Port = new Uri(app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features.Get<IServerAddressesFeature>().Addresses.First()).Port;
    }
    public void Dispose() => app.StopAsync().Wait(5000);
}

public class WebSocketTests
{
    // Echoes text upper-cased and binary reversed; the text "close" makes it close with 1000.
    static async Task Echo(HttpContext ctx, List<string> seen)
    {
        // Builds one line per request, so a test can compare path, query, header and subprotocols
        // in a single assertion.
        lock (seen) seen.Add(ctx.Request.PathBase + ctx.Request.Path + ctx.Request.QueryString + " X-Panel=" + ctx.Request.Headers["X-Panel"] + " protocols=" + string.Join(",", ctx.WebSockets.WebSocketRequestedProtocols));
        // Accepts with the first requested subprotocol, or with none if none was asked for.
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync(ctx.WebSockets.WebSocketRequestedProtocols.FirstOrDefault());
        var buf = new byte[4096];
        while (true)
        {
            // Each receive result is handled as a whole message; the test messages are only a few
            // bytes.
            var r = await ws.ReceiveAsync(buf, default);
            if (r.MessageType == WebSocketMessageType.Close) return;
            var data = buf[..r.Count];
            // The server starts the close handshake with status 1000 and "bye", so the client sees
            // a close it did not start.
            if (r.MessageType == WebSocketMessageType.Text && Encoding.UTF8.GetString(data) == "close") { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", default); return; }
            // Binary replies are reversed, e.g. {1, 2, 3} comes back as {3, 2, 1}.
            var reply = r.MessageType == WebSocketMessageType.Text ? Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(data).ToUpperInvariant()) : data.Reverse().ToArray();
            await ws.SendAsync(reply, r.MessageType, true, default);
        }
    }

    [Fact]
    public void ClientWebSocketTransportConnectsWithHeadersAndSubprotocolAndCarriesTextAndBinary()
    {
        var seen = new List<string>();
        // Map("/ws") moves "/ws" into PathBase and leaves Path empty, which is why the logged line
        // begins "/ws?room=1".
        using var host = new WebHost(null, app => app.Map("/ws", b => b.Run(ctx => Echo(ctx, seen))));
        using var t = new ClientWebSocketTransport(null);
        t.Connect(new Uri($"ws://127.0.0.1:{host.Port}/ws?room=1"), new Dictionary<string, string> { ["X-Panel"] = "kitchen" }, "chat", 5, default);
        Assert.True(t.IsOpen);
        // Assert.Single also proves that exactly one upgrade request was made.
        Assert.Equal("/ws?room=1 X-Panel=kitchen protocols=chat", Assert.Single(seen));

        var rx = new MemoryStream();
        t.SendText(Encoding.UTF8.GetBytes("hello"), 5, default);
        // Receive writes the message into the stream and returns true for data.
        Assert.True(t.Receive(rx, default, out _));
        Assert.Equal("HELLO", Encoding.UTF8.GetString(rx.ToArray()));
        // The stream is emptied so the next reply is not appended to "HELLO".
        rx.SetLength(0);
        t.SendBinary(new byte[] { 1, 2, 3 }, 5, default);
        Assert.True(t.Receive(rx, default, out _));
        Assert.Equal(new byte[] { 3, 2, 1 }, rx.ToArray());

        t.SendText(Encoding.UTF8.GetBytes("close"), 5, default);
        // A close frame makes Receive return false and hand back a description of the close.
        Assert.False(t.Receive(new MemoryStream(), default, out var closeDescription));
        Assert.NotNull(closeDescription);
        t.CloseGracefully();
        Assert.False(t.IsOpen);
    }

    [Fact]
    public void WebSocketTcpClientSendsTheUpgradeRequestWithHeadersAndSubprotocol()
    {
        // The request's fixed texts are hidden (WebSocketTcpClient.cs:90-102), so no server can
        // accept it; this covers the connect and what the request carries from the caller.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Reads until "kitchen" shows up, the stream ends, the buffer fills (a zero-length read
        // returns 0) or the 5 s receive timeout throws an IOException.
        var request = Task.Run(() =>
        {
            using var c = listener.AcceptTcpClient();
            c.ReceiveTimeout = 5000;
            var buf = new byte[4096];
            int n = 0;
            try { for (int r; !Encoding.ASCII.GetString(buf, 0, n).Contains("kitchen") && (r = c.GetStream().Read(buf, n, buf.Length - n)) > 0;) n += r; } catch (IOException) { }
            return Encoding.ASCII.GetString(buf, 0, n);
        });
        using var t = new WebSocketTcpClient(null);
        // No server answers, so the connect is expected to fail; Record.Exception keeps that
        // failure from ending the test.
        Record.Exception(() => t.Connect(new Uri($"ws://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/ws?room=1"), new Dictionary<string, string> { ["X-Panel"] = "kitchen" }, "chat", 3, default));
        listener.Stop();
        Assert.True(request.Wait(5000));
        Assert.Contains("/ws?room=1", request.Result);
        Assert.Contains("X-Panel", request.Result);
        Assert.Contains("kitchen", request.Result);
        Assert.Contains("chat", request.Result);
        // The handshake never completes, so the client must not report itself open.
        Assert.False(t.IsOpen);
    }
}
