using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using MQTTnet.Server;

// Hosts the panel's stand-in (stubs/Panel) in the test process on a free loopback port, and
// trusts its authority for this user while the tests run.
public sealed class PanelBroker : IDisposable
{
    public const string Serial = "nt-2024-c1";
    public const string Password = "pass-7f3e";
    public readonly int Port;
    public readonly ConcurrentQueue<string> Printed = new ConcurrentQueue<string>();
    private readonly string caPath = Path.Combine(Path.GetTempPath(), "panel-ca-" + Guid.NewGuid().ToString("N") + ".pem");
    private readonly X509Certificate2 authority;
    private readonly MqttServer server;

    public PanelBroker()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = PanelStandIn.Start(Port, Serial, Password, caPath, Printed.Enqueue).GetAwaiter().GetResult();
        authority = X509Certificate2.CreateFromPem(File.ReadAllText(caPath));
        using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(authority);
        }
    }

    // Waits a bounded time for a printed line that satisfies the test.
    public bool Saw(Func<string, bool> match, int ms = 5000)
    {
        return SpinWait.SpinUntil(() => Printed.Any(match), ms);
    }

    public void Dispose()
    {
        using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(authority);
        }
        server.StopAsync(new MqttServerStopOptions()).GetAwaiter().GetResult();
        server.Dispose();
        File.Delete(caPath);
    }
}
