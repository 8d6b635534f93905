using System.Text.Json;

namespace QuadaLio.Infrastructure.Sync;

/// <summary>
/// httpOnly defaults to false when callers omit it.
/// </summary>
public interface IListSyncTransport
{
    Task<JsonElement> GetAsync(
        Auth.LoginSession session,
        string path,
        CancellationToken token,
        bool httpOnly = false);
}

public interface IListPushTransport
{
    /// <summary>
    /// Synchronous and void, so the commit is not awaited by the caller.
    /// </summary>
    void CommitListPush(
        Auth.LoginSession session,
        string domain,
        string from,
        string to,
        bool more,
        CancellationToken token);
}

public interface IListRealtimeTransport
{
    /// <summary>
    /// The result is nullable, and callers must handle a null element.
    /// </summary>
    Task<JsonElement?> TryPullListDeltaAsync(
        Auth.LoginSession session,
        string domain,
        string cursor,
        int limit,
        CancellationToken token);

    /// <summary>True when the realtime connection answers list requests within the timeout.</summary>
    Task<bool> ProbeAsync(Auth.LoginSession session, TimeSpan timeout, CancellationToken token);

    /// <summary>
    /// Runs a list GET (the same path as over HTTP) on the realtime connection; the answer holds
    /// the envelope members, "data" among them.
    /// </summary>
    Task<IReadOnlyDictionary<string, JsonElement>> ListHydrateAsync(
        Auth.LoginSession session,
        string path,
        TimeSpan timeout,
        CancellationToken token);
}

public interface IListSyncCommitObserver
{
    /// <summary>
    /// Receives the domain, the starting cursor and the committed page.
    /// </summary>
    void Committed(
        Auth.LoginSession session,
        string domain,
        string from,
        JsonElement page,
        CancellationToken token);
}
