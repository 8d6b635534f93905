using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace QuadaLio.Infrastructure.Sync;

public sealed partial class AccountListSynchronizer
{
    /// <summary>
    /// The last committed state of the domain: from memory, else from the account's store. A
    /// damaged store counts as no state, so the next sync takes a fresh baseline.
    /// </summary>
    private ListSyncState? ReadCache(string domain)
    {
        lock (_gate)
        {
            if (_states.TryGetValue(domain, out var cached)) return cached;
        }

        ListSyncState? stored;
        try
        {
            stored = Store.Read(domain, _token);
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or SqliteException or NotSupportedException)
        {
            QuadaLio.Shared.AppDebugLog.Exception("list-sync-cache", ex);
            return null;
        }

        if (stored is null) return null;
        lock (_gate)
        {
            return _states.TryAdd(domain, stored) ? stored : _states[domain];
        }
    }
}
