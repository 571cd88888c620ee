/*
 * Starts the Node socket.io server from tests/Support/socketio on a free port and drives
 * SOLNOTECSocketIO against it. Every client callback appends a tagged string to a locked list, and
 * the test polls that list through Peer.Until. The first test runs for both Engine.IO 3 and 4. It
 * checks the welcome payload, stays connected across pings, gets an ack, joins a namespace and is
 * then refused by a locked one, which ends the session. The second test checks that a query string
 * in the URL reaches the server.
 */
using Newtonsoft.Json.Linq;
using SOLNOTEC.Support;
using Xunit;

// Against the npm package socket.io (tests/Support/socketio, installed by .ci/run).
public class SocketIOTests
{
    [Theory]
    [InlineData(4)]
    [InlineData(3)]
    public void SessionGetsReadyEmitsWithAckJoinsAndIsRefused(int engineIO)
    {
        int port = Peer.FreePort();
        using var server = new Peer.Daemon("node", $"server.js {port}", Path.Combine(Peer.Root, "tests", "Support", "socketio"));
        // WaitFor blocks until the server prints "listening"; if it never does, the server log
        // becomes the failure message.
        Assert.True(server.WaitFor("listening"), server.Log);

        var events = new List<string>();
        JArray welcome = null, ack = null;
        // The locks are there because the callbacks may run on a thread other than the test's.
        void Add(string e) { lock (events) events.Add(e); }
        bool Has(string e) { lock (events) return events.Contains(e); }
        using var io = new SOLNOTECSocketIO { engineIO = engineIO };
        io.onReady = () => Add("ready");
        // welcome is read only after Peer.Until has seen "event welcome", so it is set by then.
        io.onEvent = (name, args) => { if (name == "welcome") welcome = args; Add("event " + name); };
        io.onJoined = nsp => Add("joined " + nsp);
        io.onNamespaceEvent = (nsp, name, args) => Add($"{nsp} {name} {args[0]}");
        io.onRefused = reason => Add("refused " + reason);
        io.onClosed = reason => Add("closed " + reason);
        io.Link($"ws://127.0.0.1:{port}", "tok123");
        io.Open();

        Assert.True(Peer.Until(() => Has("ready") && Has("event welcome")), string.Join("|", events) + server.Log);
        Assert.True(io.isReady);
        Assert.Equal("Bearer tok123", (string)welcome[0]["bearer"]);
        Assert.Equal(engineIO, (int)welcome[0]["eio"]);
        // Only Engine.IO 4 sends the raw token as well; on 3 the test checks just the bearer form
        // and the version.
        if (engineIO == 4) Assert.Equal("tok123", (string)welcome[0]["token"]);

        // Outlives several 1 s ping intervals (the server drops a client that misses a ping).
        Thread.Sleep(3500);
        Assert.True(io.isReady);
        // The ack callback sets ack when the server replies, and the server wraps the echoed
        // argument under "echoed".
        Assert.True(io.EmitTo("/", "echo", a => ack = a, "hi"));
        Assert.True(Peer.Until(() => ack != null));
        Assert.Equal("hi", (string)ack[0]["echoed"]);

        // "chat" is passed without a slash, yet the join is expected to be reported as "/chat".
        Assert.True(io.Join("chat"));
        Assert.True(Peer.Until(() => Has("joined /chat") && Has("/chat hello chat")), string.Join("|", events));
        Assert.True(io.Join("/locked"));
        // A refused namespace closes the whole session, so the close reason carries the refusal
        // text.
        Assert.True(Peer.Until(() => Has("closed namespace refused = Not authorized")), string.Join("|", events));
        // The refusal must come just before the close, which is the last entry.
        lock (events) Assert.Equal("refused Not authorized", events[^2]);
        Assert.False(io.isReady);
        Assert.False(io.Emit("echo", "late"));
        // The close is reported once only, even though refusal and close both fire.
        lock (events) Assert.Single(events, e => e.StartsWith("closed"));
    }

    [Fact]
    public void AQueryInTheUrlArrivesUnchanged()
    {
        int port = Peer.FreePort();
        using var server = new Peer.Daemon("node", $"server.js {port}", Path.Combine(Peer.Root, "tests", "Support", "socketio"));
        Assert.True(server.WaitFor("listening"), server.Log);
        JArray welcome = null;
        using var io = new SOLNOTECSocketIO();
        io.onEvent = (name, args) => { if (name == "welcome") welcome = args; };
        // The query (room=5) is expected to reach the server as sent, next to the client's own
        // parameters.
        io.Link($"ws://127.0.0.1:{port}/socket.io/?room=5", "tok123");
        io.Open();
        Assert.True(Peer.Until(() => welcome != null), server.Log);
        Assert.Equal("5", (string)welcome[0]["room"]);
    }
}
