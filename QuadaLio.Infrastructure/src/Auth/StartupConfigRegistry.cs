/*
 * Holds the process-wide current startup configuration behind a lock. Set replaces it and turns
 * null into a fresh default, so Current is never null.
 */
namespace QuadaLio.Infrastructure.Auth;

public static class StartupConfigRegistry
{
    private static readonly object SyncRoot = new();
    private static StartupConfigResult s_current = new();

    public static StartupConfigResult Current
    {
        get
        {
            lock (SyncRoot)
            {
                return s_current;
            }
        }
    }

    public static void Set(StartupConfigResult config)
    {
        lock (SyncRoot)
        {
            s_current = config ?? new StartupConfigResult();
        }
    }
}
