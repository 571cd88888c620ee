/// <summary>
/// Monotonic milliseconds used to stamp WebSocket activity - Stopwatch-based, immune
/// to wall-clock (NTP) jumps.
/// </summary>
internal static class Clock
{
    private static readonly System.Diagnostics.Stopwatch wsClock = System.Diagnostics.Stopwatch.StartNew();

    public static long ElapsedMilliseconds()
    {
        return wsClock.ElapsedMilliseconds;
    }
}
