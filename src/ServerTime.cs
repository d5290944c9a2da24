/// <summary>
/// Keeps a server-corrected clock: SetServerUnix stores the server's offset from the local clock,
/// and UtcNow and UtcToday add it back to local time.
/// </summary>
public static class ServerTime
{
    private static double _offsetSeconds;  // server - client offset, seconds
    public static bool Synced { get; private set; }

    public static void SetServerUnix(long serverUnix)
    {
        // The offset is in whole seconds, e.g. server 1000 minus local 990 gives +10; before any
        // call it stays 0, so UtcNow is plain local time.
        _offsetSeconds = serverUnix - System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Synced = true;
    }
    public static System.DateTime UtcNow => System.DateTime.UtcNow.AddSeconds(_offsetSeconds);
    public static System.DateTime UtcToday => UtcNow.Date;
}
