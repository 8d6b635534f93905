/*
 * Keeps a client copy of the user's channel subscriptions and channel profiles, fetched through
 * IChannelTransport, and helps page through member lists and decide which posts allow quoting or
 * forwarding. RefreshAsync does a full paged listing when no cursor is stored, then drains the
 * change feed, merging each page through Apply into working copies. Those copies replace the
 * stored state only at the end, so a refresh that fails or is cancelled part way leaves the
 * previous snapshot in place. ChannelManagementPage checks each member page against its own
 * filters and cursor history.
 */
using System.Text.Json;
using System.Globalization;
using System.Net.Http;

namespace QuadaLio.Infrastructure.Channels;

/// <summary>
/// Conversation is set only by HeadsAsync, so it stays null unless RefreshAsync is asked for
/// conversations.
/// </summary>
public sealed record ChannelEntry(ChannelInfo Channel, ChannelSubscription Subscription, ChannelConversation? Conversation = null);

public sealed class ChannelDirectory
{
    private readonly IChannelTransport _io;
    private readonly string _uid;
    /// <summary>
    /// Replaced wholesale at the end of RefreshAsync rather than mutated. Includes subscriptions
    /// whose Status is not 1, so their versions still count in Apply.
    /// </summary>
    private Dictionary<string, ChannelSubscription> _subscriptions = new(StringComparer.Ordinal);
    /// <summary>
    /// Apply keeps a profile here for every stored subscription with Status 1 and removes it when
    /// that status changes.
    /// </summary>
    private Dictionary<string, ChannelInfo> _channels = new(StringComparer.Ordinal);
    /// <summary>
    /// Empty forces a full listing; otherwise it is "since:" plus a listing revision, or an opaque
    /// cursor from the change feed.
    /// </summary>
    private string _cursor = "";
    public ChannelDirectory(IChannelTransport io, string uid)
    {
        _io = io;
        _uid = uid;
    }
    /// <summary>
    /// Reads only the last committed snapshot, not a refresh still in progress.
    /// </summary>
    public ChannelSubscription? LatestSubscription(string cid)
        => _subscriptions.GetValueOrDefault(cid);
    public async Task<ChannelEntry[]> RefreshAsync(CancellationToken token, bool conversations = false)
    {
        var subs = new Dictionary<string, ChannelSubscription>(_subscriptions, StringComparer.Ordinal);
        var channels = new Dictionary<string, ChannelInfo>(_channels, StringComparer.Ordinal);
        var cursor = _cursor;
        // Full listing walks backwards through channel ids with before, and every later page must
        // report the first page's base revision.
        if (cursor == "")
        {
            subs.Clear();
            channels.Clear();
            var before = "";
            var revision = "";
            for (var pages = 0; ; pages++)
            {
                // Caps the walk at 1000 pages of at most 100, so a server that keeps reporting
                // has_more cannot loop it forever.
                ChannelProtocol.Require(pages < 1000, "频道列表过大，请稍后重试");
                var path = "/subscriptions?limit=100" + (before == "" ? "" : "&before=" + before + "&base_revision=" + revision);
                var p = ChannelProtocol.Parse<ChannelSubscriptions>(await _io.RequestAsync(HttpMethod.Get, path, token: token)
                    .ConfigureAwait(false));
                ChannelProtocol.Require(p.Protocol == 1 && p.List is { Length: <=100 } && p.Channels is { Length: <= 100 },
                    "频道数据不完整，请重新加载");
                // A listed subscription must be active, new to this listing, and below the before
                // cursor; e.g. with before=500, ids 500 or 612 are rejected.
                ChannelProtocol.Require(p.List.All(s => s.Status == 1 && subs.ContainsKey(s.ChannelId) == false &&
                    (before == "" || ChannelProtocol.Seq(s.ChannelId) < ChannelProtocol.Seq(before))), "频道数据不完整，请重新加载");
                // Results are discarded, so these calls serve only whatever checks Seq applies to
                // the values.
                ChannelProtocol.Seq(p.BaseRevision);
                ChannelProtocol.Seq(p.NextBefore);
                if (before == "")
                    revision = p.BaseRevision;
                else
                    ChannelProtocol.Require(revision == p.BaseRevision, "频道数据不完整，请重新加载");
                Apply(subs, channels, p.List, p.Channels);
                // A page claiming more must be non-empty, and next_before must be positive and
                // strictly below before, so the walk always moves down.
                ChannelProtocol.Require(!p.HasMore || p.List.Length != 0 && ChannelProtocol.Seq(p.NextBefore) > 0
                    && (before == "" || ChannelProtocol.Seq(p.NextBefore) < ChannelProtocol.Seq(before)),
                    "频道数据不完整，请重新加载");
                if (!p.HasMore) break;
                before = p.NextBefore;
            }
            // The change feed then resumes from the listing's revision; Apply drops replayed
            // changes older than what the listing already holds.
            cursor = "since:" + revision;
        }
        for (var pages = 0; ; pages++)
        {
            ChannelProtocol.Require(pages < 1000, "频道变更过多，请稍后重试");
            // A since revision is passed as is, while an opaque cursor is escaped for the query
            // string.
            var at = cursor.StartsWith("since:", StringComparison.Ordinal)
                ? "since=" + cursor[6..] : "cursor=" + Uri.EscapeDataString(cursor);
            var p = ChannelProtocol.Parse<ChannelChanges>(await _io.RequestAsync(HttpMethod.Get,
                "/subscription-changes?limit=100&" + at, token: token).ConfigureAwait(false));
            ChannelProtocol.Require(p.Protocol == 1 && p.Changes is { Length: <=100 } && p.Subscriptions is { Length: <=100 }
                && p.Channels is { Length: <= 100 } && !String.IsNullOrWhiteSpace(p.NextCursor),
                "频道数据不完整，请重新加载");
            // Each change must name a distinct channel and have exactly one matching subscription
            // record, enforced together with the lookup below.
            ChannelProtocol.Require(p.Changes.Select(c => c.ChannelId).Distinct().Count() == p.Changes.Length
                && p.Changes.Length == p.Subscriptions.Length, "频道数据不完整，请重新加载");
            foreach (var change in p.Changes)
            {
                ChannelProtocol.Seq(change.Revision);
                ChannelProtocol.Require(p.Subscriptions.SingleOrDefault(s => s.ChannelId == change.ChannelId) != null,
                    "频道数据不完整，请重新加载");
            }
            Apply(subs, channels, p.Subscriptions, p.Channels);
            // A page claiming more must contain changes and move the cursor, or the same page
            // would be requested again.
            ChannelProtocol.Require(!p.HasMore || p.Changes.Length != 0 && cursor != p.NextCursor,
                "频道数据不完整，请重新加载");
            cursor = p.NextCursor;
            if (!p.HasMore) break;
        }
        var result = subs.Values.Where(s => s.Status == 1)
            .Select(s => new ChannelEntry(channels[s.ChannelId], s)).ToArray();
        if (conversations)
        {
            var heads = new List<ChannelEntry>();
            // Chunks of 100 match the limit HeadsAsync enforces. Channels the server leaves out of
            // the heads drop out of the result.
            foreach (var page in result.Chunk(100))
                heads.AddRange(await HeadsAsync(page.Select(e => e.Channel.Id).ToArray(), token).ConfigureAwait(false));
            result = heads.ToArray();
        }
        // Checked before the commit, so cancellation after the last await leaves the stored state
        // untouched.
        token.ThrowIfCancellationRequested();
        _subscriptions = subs;
        _channels = channels;
        _cursor = cursor;
        // Pinned entries first, then higher channel ids; e.g. unpinned ids 900 then 120.
        return result.OrderByDescending(e => e.Subscription.Pinned).ThenByDescending(e => ChannelProtocol.Seq(e.Channel.Id)).ToArray();
    }
    public async Task<ChannelEntry[]> HeadsAsync(string[] requested, CancellationToken token)
    {
        var ids = requested.ToHashSet(StringComparer.Ordinal);
        // A duplicate id makes the set smaller than the array and is rejected, as are empty or
        // over-100 requests.
        ChannelProtocol.Require(ids.Count > 0 && ids.Count <= 100 && ids.Count == requested.Length,
            "频道数据不完整，请重新加载");
        foreach (var id in ids) ChannelProtocol.Require(ChannelProtocol.Seq(id) > 0, "频道数据不完整，请重新加载");
        var heads = new List<ChannelEntry>();
        var p = ChannelProtocol.Parse<ChannelConversationHeads>(await _io.RequestAsync(HttpMethod.Get,
            "/conversation-heads?ids=" + String.Join(",", ids), token: token).ConfigureAwait(false));
        // The server may return fewer items than requested but never more.
        ChannelProtocol.Require(p.Protocol == 1 && p.List != null && p.List.Length <= ids.Count,
            "频道数据不完整，请重新加载");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in p.List)
        {
            if (item?.Channel == null || item.Subscription == null || item.Session == null)
                throw new InvalidDataException("频道摘要不完整");
            ChannelProtocol.Validate(item.Channel);
            ChannelProtocol.Validate(item.Subscription, item.Channel.Id, _uid, true);
            var c = item.Session;
            var id = item.Channel.Id;
            // The session must be a type 3 session keyed "channel:" plus the id, mirror the
            // subscription's read and flag values, and have an unread count within the gap; e.g.
            // last 40 and read 35 allow at most 5 unread.
            ChannelProtocol.Require(ids.Contains(id) && seen.Add(id) && item.Channel.Status == 1 && c.ChatType == 3
                && c.TargetId == id && c.SessionId == "channel:" + id && c.ConversationId == c.SessionId
                && c.LastSeq == item.Channel.PostSeq && c.LastReadSeq == item.Subscription.ReadPostSeq
                && ChannelProtocol.Seq(c.LastReadSeq) <= ChannelProtocol.Seq(c.LastSeq)
                && ChannelProtocol.Seq(c.UnreadCount) <= ChannelProtocol.Seq(c.LastSeq) - ChannelProtocol.Seq(c.LastReadSeq)
                && c.IsMuted == item.Subscription.Muted && c.IsPinned == item.Subscription.Pinned,
                "频道数据不完整，请重新加载");
            // Keeps the latest time within what DateTimeOffset can represent as Unix seconds.
            ChannelProtocol.Require(ChannelProtocol.Seq(c.LatestTime) <= DateTimeOffset.MaxValue.ToUnixTimeSeconds(),
                "频道数据不完整，请重新加载");
            ChannelProtocol.Require(c.Name == item.Channel.Name && c.Avatar != null && c.LatestContent != null,
                "频道数据不完整，请重新加载");
            heads.Add(new ChannelEntry(item.Channel, item.Subscription, c));
        }
        token.ThrowIfCancellationRequested();
        return heads.ToArray();
    }
    /// <summary>
    /// Lower subscription versions than the stored one are skipped, equal versions must be
    /// identical records, and a profile replaces the cached one unless its version is older.
    /// </summary>
    private void Apply(Dictionary<string, ChannelSubscription> subs, Dictionary<string, ChannelInfo> channels,
        ChannelSubscription[] incoming, ChannelInfo[] profiles)
    {
        ChannelProtocol.Require(incoming.Select(s => s.ChannelId).Distinct().Count() == incoming.Length
            && profiles.Select(c => c.Id).Distinct().Count() == profiles.Length, "频道数据不完整，请重新加载");
        var latest = profiles.ToDictionary(c => c.Id, StringComparer.Ordinal);
        foreach (var c in profiles) ChannelProtocol.Validate(c);
        foreach (var s in incoming)
        {
            ChannelProtocol.Validate(s, s.ChannelId, _uid, false);
            if (subs.TryGetValue(s.ChannelId, out var old))
            {
                if (ChannelProtocol.Seq(s.Version) < ChannelProtocol.Seq(old.Version)) continue;
                // Record equality compares every property, so the same version with different
                // content counts as bad data.
                if (s.Version == old.Version) ChannelProtocol.Require(s == old, "频道数据不完整，请重新加载");
            }
            subs[s.ChannelId] = s;
            // Inactive subscriptions stay recorded so their version still guards against older
            // replays, while their profile is dropped.
            if (s.Status != 1) { channels.Remove(s.ChannelId); continue; }
            ChannelProtocol.Require(latest.TryGetValue(s.ChannelId, out var info), "频道资料缺失，请重新加载");
            if (!channels.TryGetValue(s.ChannelId, out var cached) ||
                ChannelProtocol.Seq(info.Version) >= ChannelProtocol.Seq(cached.Version)) channels[s.ChannelId] = info;
        }
    }
}

public sealed record ChannelMember(string UserId, string Version, int Status, int Role, int Permissions,
    string Nickname, string Avatar);

public sealed class ChannelManagementPage
{
    /// <summary>
    /// Cursors of pages viewed before the current one; Previous is the top.
    /// </summary>
    private readonly List<string> _back = [];
    public ChannelManagementPage(string cid, int status = 1, bool staffOnly = false, string keyword = "")
    {
        ChannelId = cid;
        Status = status;
        StaffOnly = staffOnly;
        Keyword = keyword;
        Rows = [];
        Cursor = Next = "0";
    }
    public string ChannelId { get; }
    public int Status { get; }
    public bool StaffOnly { get; }
    public string Keyword { get; }
    public IReadOnlyList<JsonElement> Rows { get; private set; }
    public string Cursor { get; private set; }
    public string Next { get; private set; }
    public string? Previous => _back.LastOrDefault();
    public bool More { get; private set; }
    public string Path(string at) => $"/{ChannelId}/{(StaffOnly ? "staff" : "members")}" +
        $"?limit=50&after={at}&status={Status}&keyword={Uri.EscapeDataString(Keyword)}";
    /// <summary>
    /// Expects the page fetched with Path(at). After checks, at equal to Previous pops the history,
    /// at equal to Next (while More) pushes the current cursor, and "0" clears it.
    /// </summary>
    public void Accept(JsonElement page, string at)
    {
        ChannelProtocol.Require(page.GetProperty("protocol").GetInt32() == 1
            && page.GetProperty("channel_id").GetString() == ChannelId
            && page.GetProperty("status").GetInt32() == Status, "频道数据不完整，请重新加载");
        if (StaffOnly) ChannelProtocol.Require(page.GetProperty("staff_only").GetBoolean(),
            "频道数据不完整，请重新加载");
        if (Keyword.Length > 0) ChannelProtocol.Require(page.GetProperty("keyword").GetString() == Keyword,
            "频道数据不完整，请重新加载");
        var more = page.GetProperty("has_more").GetBoolean();
        var rows = page.GetProperty("list").EnumerateArray().Select(r => r.Clone()).ToArray();
        ChannelProtocol.Require(rows.Length <= 50, "频道数据不完整，请重新加载");
        var seen = ChannelProtocol.Seq(at);
        var users = new HashSet<string>();
        foreach (var row in rows)
        {
            var user = row.GetProperty("user_id").GetString()!;
            var seq = ChannelProtocol.Seq(user);
            // Member ids must be positive, unique and strictly rising above at; e.g. after 120,
            // rows 125 and 130 pass but 118 or a repeated 125 fail.
            ChannelProtocol.Require(seq > 0 && users.Add(user) && seq > seen, "频道数据不完整，请重新加载");
            seen = seq;
            var item = ChannelProtocol.Parse<ChannelMember>(row);
            // Staff-only pages may list only roles 2 and 3.
            ChannelProtocol.Require(ChannelProtocol.Seq(item.Version) > 0 && item.Status == Status && item.Role is >= 1 and <= 3
                && row.GetProperty("permissions").GetInt32() is >= 0 and <= 63
                && (!StaffOnly || item.Role >= 2), "频道数据不完整，请重新加载");
        }
        var next = page.GetProperty("next_after").GetString()!;
        ChannelProtocol.Seq(next);
        // next_after must equal the last row's id, or "0" for an empty page, and an empty page
        // cannot claim more.
        ChannelProtocol.Require(next == (rows.Length == 0 ? "0" : seen.ToString(CultureInfo.InvariantCulture))
            && (!more || rows.Length != 0), "频道数据不完整，请重新加载");
        // Accepts only the current, first or previous page, or the next one while More is set.
        ChannelProtocol.Require(at == Cursor || at == "0" || at == Previous || (at == Next && More), "频道数据不完整，请重新加载");
        if (at != Cursor)
        {
            if (at == Previous) _back.RemoveAt(_back.Count - 1);
            else if (at == Next && More) _back.Add(Cursor);
        }
        if (at == "0") _back.Clear();
        Rows = rows; Cursor = at; Next = next; More = more;
    }
}

public static class ChannelPostActions
{
    public static bool IsActive(ChannelPost post) => post.PostSeq != "0" && !post.Deleted && !post.IsRevoke;
    /// <summary>
    /// Quoting additionally allows type 4, which forwarding excludes.
    /// </summary>
    public static bool CanQuote(ChannelPost post) => IsActive(post) &&
        post.MsgType is 1 or 3 or 4 or 5 or 6 or 10 or 11;
    public static bool CanForward(ChannelPost post) => IsActive(post) &&
        post.MsgType is 1 or 3 or 5 or 6 or 10 or 11;
}
