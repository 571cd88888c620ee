/*
 * Supplies the process and network plumbing the support tests share. Run and Daemon start external
 * programs with their output captured. Run waits a bounded time and returns the exit code and
 * output, while Daemon keeps a program alive and buffers its output so a test can wait for a given
 * line. Netns builds a Linux network namespace with the ip tool and deletes it on Dispose. It can
 * run code on a thread that has joined the namespace through setns, or start a shell command
 * inside it as a Daemon.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

// Helpers for the support tests: a peer program run for the length of a test, a free port,
// a bounded wait, and a private network namespace that a test thread can enter.
static class Peer
{
    public static string Root
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "SpanDriver.slnx"))) dir = dir.Parent;
            return dir.FullName;
        }
    }

    public static int FreePort(SocketType type = SocketType.Stream)
    {
        using var s = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Stream ? ProtocolType.Tcp : ProtocolType.Udp);
        // Binding to port 0 lets the OS pick a free port; the socket closes on return, so the port
        // is free but not reserved, and another socket could take it first.
        s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)s.LocalEndPoint).Port;
    }

    public static string TempDir()
    {
        // The eight hex characters from a new Guid keep concurrent test runs in separate folders.
        var d = Path.Combine(Path.GetTempPath(), "spantest-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(d);
        return d;
    }

    public static bool Until(Func<bool> done, int ms = 5000)
    {
        var sw = Stopwatch.StartNew();
        while (!done() && sw.ElapsedMilliseconds < ms) Thread.Sleep(20);
        // done is checked once more after the loop, so a condition that became true just as time
        // ran out still counts.
        return done();
    }

    /// <summary>Runs a program to its end (bounded) and returns its exit code and output.</summary>
    public static (int code, string output) Run(string file, string args, int ms = 10000)
    {
        var psi = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi);
        // Standard error is drained asynchronously while standard output is read to its end, so a
        // child that fills one pipe cannot block while the other is being read.
        var err = p.StandardError.ReadToEndAsync();
        var text = p.StandardOutput.ReadToEnd();
        // On timeout the whole process tree is killed and -1 is returned with the output read so
        // far.
        if (!p.WaitForExit(ms)) { p.Kill(true); return (-1, text); }
        return (p.ExitCode, text + err.Result);
    }

    /// <summary>A program that runs until disposed; its output is kept for diagnostics.</summary>
    public sealed class Daemon : IDisposable
    {
        readonly Process p;
        readonly System.Text.StringBuilder log = new();
        public Daemon(string file, string args, string workDir = null, Dictionary<string, string> env = null)
        {
            // An empty WorkingDirectory runs the program in the current directory.
            var psi = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = workDir ?? "" };
            if (env != null) foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;
            p = new Process { StartInfo = psi };
            // Output arrives on background callbacks, so every append and every read of Log takes
            // the same lock.
            p.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            p.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
        }
        public string Log { get { lock (log) return log.ToString(); } }
        /// <summary>
        /// Stops waiting early if the process exits, then reports whether the text was actually
        /// seen, so a daemon that dies fails fast and Log shows why.
        /// </summary>
        public bool WaitFor(string text, int ms = 8000) => Until(() => Log.Contains(text) || p.HasExited, ms) && Log.Contains(text);
        public void Dispose()
        {
            // Errors while killing a process that is already gone are ignored, so Dispose does not
            // throw.
            try { if (!p.HasExited) { p.Kill(true); p.WaitForExit(3000); } } catch { }
            p.Dispose();
        }
    }

    [DllImport("libc", SetLastError = true)] static extern int setns(int fd, int nstype);
    [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
    [DllImport("libc")] static extern int close(int fd);

    /// <summary>
    /// A network namespace with loopback up and multicast routed to it, or, with veth, a veth
    /// pair 10.213.0.1 (vma) / 10.213.0.2 (vmb) inside it, the default route and multicast on vma. Dispose deletes it.
    /// </summary>
    public sealed class Netns : IDisposable
    {
        public readonly string Name = "spt" + Guid.NewGuid().ToString("N")[..8];
        public Netns(bool veth = false)
        {
            Must("ip", $"netns add {Name}");
            Must("ip", $"-n {Name} link set lo up");
            if (!veth)
            {
                Must("ip", $"-n {Name} link set lo multicast on");
                // Without veth, multicast is routed to lo, so multicast sent inside the namespace
                // reaches local listeners.
                Must("ip", $"-n {Name} route add 224.0.0.0/4 dev lo");
                return;
            }
            Must("ip", $"-n {Name} link add vma type veth peer name vmb");
            Must("ip", $"-n {Name} addr add 10.213.0.1/24 dev vma");
            Must("ip", $"-n {Name} addr add 10.213.0.2/24 dev vmb");
            Must("ip", $"-n {Name} link set vma up");
            Must("ip", $"-n {Name} link set vmb up");
            Must("ip", $"-n {Name} route add 224.0.0.0/4 dev vma");
            Must("ip", $"-n {Name} route add default dev vma");
        }
        static void Must(string f, string a)
        {
            var r = Run(f, a);
            // Any failed setup step throws with the command and its output, and the test stops
            // there.
            if (r.code != 0) throw new InvalidOperationException(f + " " + a + ": " + r.output);
        }
        /// <summary>Runs the action on a new thread that has entered the namespace.</summary>
        public T Inside<T>(Func<T> action)
        {
            T result = default;
            Exception error = null;
            var t = new Thread(() =>
            {
                // Flags 0 opens the file read-only; the file under /run/netns is the handle that
                // ip netns add created.
                int fd = open("/run/netns/" + Name, 0);
                try
                {
                    // The flag 0x40000000 is CLONE_NEWNET, so only the network namespace is
                    // joined; setns changes just the calling thread, which is why the action runs
                    // on a fresh thread that is thrown away afterwards.
                    if (fd < 0 || setns(fd, 0x40000000) != 0) throw new InvalidOperationException("setns " + Marshal.GetLastWin32Error());
                    result = action();
                }
                catch (Exception e) { error = e; }
                finally { if (fd >= 0) close(fd); }
            });
            t.Start();
            if (!t.Join(30000)) throw new TimeoutException("netns thread");
            // An exception from inside the thread is rethrown on the caller's thread, wrapped so
            // its original stays as the inner exception.
            if (error != null) throw new Exception("inside netns", error);
            return result;
        }
        /// <summary>
        /// The command is placed in double quotes for sh -c, so it must not contain double quotes
        /// of its own.
        /// </summary>
        public Daemon Start(string shell) => new Daemon("ip", $"netns exec {Name} sh -c \"{shell}\"");
        /// <summary>
        /// The result of ip netns delete is ignored, so Dispose never throws.
        /// </summary>
        public void Dispose() => Run("ip", $"netns delete {Name}");
    }
}
