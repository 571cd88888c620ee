using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using SOLNOTEC.Support;
using Xunit;

public class PanelHub : Hub
{
    public override Task OnConnectedAsync() => Clients.Caller.SendAsync("welcome", "hello", 7);
}

// Against an ASP.NET Core SignalR hub on 127.0.0.1. The session's first record, the handshake,
// is written through a hidden format (SOLNOTECSignalR.cs:233), so the hub never completes it:
// these tests cover the link up to that point, and the failed connect.
public class SignalRTests
{
    [Fact]
    public void LinkReachesTheHubAndAFailedConnectEndsInOnClosed()
    {
        var upgrades = new List<string>();
        using var host = new WebHost(s => s.AddSignalR(), app =>
        {
            app.Use((ctx, next) => { if (ctx.WebSockets.IsWebSocketRequest) lock (upgrades) upgrades.Add(ctx.Request.Path); return next(); });
            app.MapHub<PanelHub>("/hub");
        });
        string closed = null, error = null;
        using var signalR = new SOLNOTECSignalR { silentSeconds = 0 };
        signalR.onClosed = r => closed = r;
        signalR.onException = (w, e) => error = w + e;
        signalR.Link($"http://127.0.0.1:{host.Port}/hub", "");
        signalR.Open();
        Assert.True(Peer.Until(() => { lock (upgrades) return upgrades.Contains("/hub"); }));
        Thread.Sleep(300);
        Assert.Null(closed);
        Assert.Null(error);
        signalR.Close();

        using var refused = new SOLNOTECSignalR();
        refused.onClosed = r => closed = r;
        refused.Link($"ws://127.0.0.1:{Peer.FreePort()}/hub", "");
        refused.Open();
        Assert.True(Peer.Until(() => closed != null));
        Assert.NotEmpty(closed);
        Assert.False(refused.isReady);
    }

    [Fact]
    public void ATokenThatIsNoJwtLeavesTheDefaultExpiry()
    {
        // Which claim gives the expiry is hidden (SOLNOTECSignalR.cs:85); a token that is not a
        // JWT must still link, with the default 55 minutes.
        using var signalR = new SOLNOTECSignalR();
        signalR.Link("ws://127.0.0.1:1/hub", "not-a-token");
        Assert.InRange(signalR.expires, DateTime.UtcNow.AddMinutes(54), DateTime.UtcNow.AddMinutes(56));
        Assert.False(signalR.isReady);
    }
}
