// Stand-in backend for the QuadaLio client: the friends list in the client's revision protocol
// (GET /friends/snapshot and /friends/sync, under the rules of its ListSyncProtocol), and the GET
// routes as Api.On mapped them, so the realtime connection answers list and channel reads with the
// same handlers and state as HTTP.
using System.Text.Json;
using System.Text.Json.Nodes;
using QuadaLio.Infrastructure.Sync;

namespace QuadaLio.Server;

/// <summary>One user's friends list revisions: per friend id, the revision of its last change and the row then (null: deleted).</summary>
public sealed class FriendRevisions
{
    public long Revision;
    public readonly Dictionary<string, (long Revision, string? Row)> Rows = new(StringComparer.Ordinal);
}

public sealed partial class Store
{
    public readonly List<(string Pattern, Func<Call, object?> Handler)> GetRoutes = [];
    public readonly Dictionary<long, FriendRevisions> FriendLogs = [];
    /// <summary>Cursors name the server run, so a cursor from an earlier run asks the client for a fresh snapshot.</summary>
    public readonly string ListEpoch = Secret()[..8];

    /// <summary>Runs a GET route (path under /api/v1, with its query) for the user, as HTTP would.</summary>
    public object? Get(User me, string token, string pathAndQuery)
    {
        var query = pathAndQuery.IndexOf('?') is >= 0 and var at ? pathAndQuery[at..] : "";
        var parts = pathAndQuery[..(pathAndQuery.Length - query.Length)].Trim('/').Split('/');
        foreach (var (pattern, handler) in GetRoutes)
        {
            var keys = pattern.Trim('/').Split('/');
            if (keys.Length != parts.Length) continue;
            var context = new DefaultHttpContext();
            context.Request.QueryString = new QueryString(query);
            context.Request.Headers.Authorization = "Bearer " + token;
            var match = true;
            for (var i = 0; i < keys.Length && match; i++)
            {
                if (!keys[i].StartsWith('{')) match = keys[i] == parts[i];
                else if (keys[i].Trim('{', '}').Split(':') is var name)
                {
                    match = name.Length == 1 || long.TryParse(parts[i], out _);
                    context.Request.RouteValues[name[0]] = parts[i];
                }
            }
            if (match) return handler(new Call(context, new JsonObject(), null, me)) is var result and not IResult ? result : throw new ApiError("unsupported", 404, 404);
        }
        throw new ApiError("unsupported", 404, 404);
    }

    /// <summary>The user's friend rows now; rows changed since the last read get the next revision.</summary>
    public (FriendRevisions Log, Dictionary<string, JsonObject> Rows) FriendLog(User me)
    {
        var log = FriendLogs.TryGetValue(me.Id, out var found) ? found : FriendLogs[me.Id] = new FriendRevisions();
        var rows = FriendIds(me.Id).Where(id => !Friends[(me.Id, id)].Black)
            .ToDictionary(id => id.ToString(), id => (JsonObject)JsonSerializer.SerializeToNode(FriendJson(me, Users[id]), Api.Json)!);
        // offline_at is stamped at each read: not a change. A friend going on- or offline is (the list shows it).
        string Stable(JsonObject row)
        {
            var copy = (JsonObject)row.DeepClone();
            copy.Remove("offline_at");
            return copy.ToJsonString();
        }
        var changed = rows.Where(kv => !log.Rows.TryGetValue(kv.Key, out var old) || old.Row != Stable(kv.Value)).Select(kv => kv.Key)
            .Concat(log.Rows.Where(kv => kv.Value.Row is not null && !rows.ContainsKey(kv.Key)).Select(kv => kv.Key)).ToList();
        if (changed.Count > 0) log.Revision++;
        foreach (var id in changed) log.Rows[id] = (log.Revision, rows.TryGetValue(id, out var row) ? Stable(row) : null);
        return (log, rows);
    }
}

public static class ListSyncEndpoints
{
    public static void Map(Api api)
    {
        var s = api.Store;
        // One page of the whole list; later pages name the snapshot and an offset ("epoch.revision@offset").
        api.On("GET", "/friends/snapshot", c =>
        {
            var (log, rows) = s.FriendLog(c.Me);
            var ids = rows.Keys.Order(StringComparer.Ordinal).ToList();
            var snapshot = s.ListEpoch + "." + log.Revision;
            var offset = 0;
            if (c.Query("cursor") is { Length: > 0 } cursor && (cursor.Split('@') is not [var named, var at] || named != snapshot || !int.TryParse(at, out offset)))
                return new { reset = true };
            var size = Math.Clamp(c.QueryInt("page_size", 200), 1, 200);
            var more = offset + size < ids.Count;
            return new
            {
                protocol = 1, snapshot_id = snapshot, total = ids.Count, page_size = size, expires_at = (Store.Now() / 600 + 2) * 600,
                sync_cursor = snapshot + ".0", digest_scheme = "ordered_entity_ids_sha256_v1", digest = ListSyncProtocol.Digest(ids),
                metadata = new { scope = "friendship" }, list = ids.Skip(offset).Take(size).Select(id => rows[id]).ToList(),
                has_more = more, next_cursor = more ? snapshot + "@" + (offset + size) : ""
            };
        });
        // The changes after a cursor ("epoch.revision.offset"), by revision and then friend id.
        api.On("GET", "/friends/sync", c =>
        {
            var (log, rows) = s.FriendLog(c.Me);
            if (c.Query("cursor").Split('.') is not [var epoch, var revision, var skipped] || epoch != s.ListEpoch
                || !long.TryParse(revision, out var from) || from > log.Revision || !int.TryParse(skipped, out var skip))
                return new { reset = true };
            var changes = log.Rows.Where(kv => kv.Value.Revision > from).OrderBy(kv => kv.Value.Revision).ThenBy(kv => kv.Key, StringComparer.Ordinal).ToList();
            var size = Math.Clamp(c.QueryInt("page_size", 200), 1, 200);
            var more = skip + size < changes.Count;
            return new
            {
                protocol = 1, revision = log.Revision.ToString(), has_more = more,
                next_cursor = more ? $"{epoch}.{from}.{skip + size}" : $"{epoch}.{log.Revision}.0",
                changes = changes.Skip(skip).Take(size).Select(kv => kv.Value.Row is null
                    ? (object)new { friend_id = kv.Key, revision = kv.Value.Revision.ToString(), operation = "delete" }
                    : new { friend_id = kv.Key, revision = kv.Value.Revision.ToString(), operation = "upsert", friend = rows[kv.Key] }).ToList()
            };
        });
    }
}
