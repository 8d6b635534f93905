/*
 * Validates channel data decoded from JSON and keeps a local copy of a channel's recent posts in
 * step with the server. Every check goes through Require, which throws InvalidDataException, and
 * every sequence string goes through Seq, which accepts only canonical decimal text. Baseline
 * builds a ChannelReplica from a history page, and Apply then moves it forward with event pages.
 * Both pass their posts through Merge, which validates each post and resolves repeated PostSeq
 * values by Version. Apply returns a new record through a with-expression rather than changing the
 * old one.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Numerics;

namespace QuadaLio.Infrastructure.Channels;

/// <summary>频道镜像、JSON 协议校验与快照执行协议。</summary>
public static class ChannelProtocol
{
    /// <summary>
    /// Snake-case naming maps properties such as PostSeq to keys such as post_seq. The encoder
    /// allows all Unicode ranges, so non-ASCII text stays unescaped, which also lowers the byte
    /// counts measured in ValidateText.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
    };

    public static void Require(bool condition, string message = "频道数据不完整，请重新加载")
    {
        if (!condition) throw new InvalidDataException(message);
    }

    public static long Seq(string value)
    {
        // Rejects empty strings, signs, whitespace and leading zeros, so "007" and "+7" fail while
        // "0" passes. The TryParse below then rejects digit strings beyond the long range, such as
        // "99999999999999999999".
        Require(!string.IsNullOrEmpty(value) && (value == "0" || value[0] is >= '1' and <= '9') && value.All(c => c is >= '0' and <= '9'));
        Require(long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var number));
        return number;
    }

    /// <summary>
    /// "41" yields "42"; because of checked, long.MaxValue throws OverflowException instead of
    /// wrapping.
    /// </summary>
    public static string Next(string value) => checked(Seq(value) + 1).ToString(CultureInfo.InvariantCulture);

    public static T Parse<T>(JsonElement data)
    {
        // A JSON null deserializes to null here, and that null is turned into an
        // InvalidDataException.
        var value = JsonSerializer.Deserialize<T>(data, Json);
        if (value is null) throw new InvalidDataException("频道响应为空");
        return value;
    }

    public static void Validate(ChannelSubscription sub, string cid, string uid, bool active = true)
    {
        // Status must be 1 to 3, and when active is true only status 1 passes.
        Require(sub.ChannelId == cid && sub.UserId == uid && (1 <= sub.Status && sub.Status <= 3) && (!active || sub.Status == 1));
        // The channel, user and version must be positive, while ReadPostSeq may be "0". Role must
        // be 1 to 3 and Permissions 0 to 63.
        Require(Seq(cid) > 0 && Seq(uid) > 0 && Seq(sub.Version) > 0 && Seq(sub.ReadPostSeq) >= 0 && 1 <= sub.Role && sub.Role <= 3 && 0 <= sub.Permissions && sub.Permissions <= 63);
    }

    public static void Validate(ChannelInfo channel)
    {
        Require(Seq(channel.Id) > 0 && Seq(channel.OwnerId) > 0 && Seq(channel.Version) > 0 && !string.IsNullOrWhiteSpace(channel.Name) && channel.Status is 1 or 2);
        // The results are discarded, but each call still forces the field to be a canonical
        // sequence string, and zero is allowed.
        _ = Seq(channel.PostSeq); _ = Seq(channel.EventSeq); _ = Seq(channel.LatestPostSeq);
        _ = Seq(channel.ParentChannelId); _ = Seq(channel.ParentPostSeq); _ = Seq(channel.VisibleCount);
    }

    public static void ValidateText(string text)
    {
        Require(!string.IsNullOrWhiteSpace(text) && !text.Contains('\0'), "请输入有效的频道内容");
        // The 64 KiB limit applies to the serialized {"text":...} wrapper, so escaped quotes,
        // backslashes and control characters count toward it.
        Require(System.Text.Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(new { text }, Json)) <= 64 * 1024, "内容过长，请分段发布");
    }

    public static void ValidatePreview(ChannelDetail detail)
    {
        // A null preview fails this pattern, and an empty one passes.
        Require(detail.MemberPreview is { Length: <= 10 });
        var users = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in detail.MemberPreview!)
        {
            Require(item is not null && Seq(item.UserId) > 0 && Seq(item.Version) > 0 && users.Add(item.UserId));
            Require(item.Status == 1 && 1 <= item.Role && item.Role <= 3 && 0 <= item.Permissions && item.Permissions <= 63 && item.Nickname is not null && item.Avatar is not null);
            // Only the channel owner may carry role 3. Members with role 2 or above may appear
            // only when the viewer's own subscription role is at least 2.
            Require(item.Role != 3 || item.UserId == detail.Channel.OwnerId);
            Require(detail.Subscription is { Role: >= 2 } || item.Role < 2);
        }
    }

    /// <summary>校验服务端私信招呼；它属于私信首屏，不占 PostSeq。</summary>
    public static ChannelPost? PrivateGreeting(ChannelDetail? detail)
    {
        var sub = detail?.Subscription;
        // Returns null unless the subscription is active, has greeting text and belongs to a
        // channel whose ParentChannelId is "0". A non-null sub implies that detail is non-null.
        if (sub is not { Status: 1 } || sub.Greeting.Length == 0 || detail!.Channel.ParentChannelId != "0") return null;
        if (sub.ChannelId != detail.Channel.Id) return null;
        var greeting = detail.GreetingMessage;
        // Uses the server message's content when there is any; otherwise the subscription's
        // greeting is wrapped as {"text":...}.
        var content = string.IsNullOrEmpty(greeting?.Content) ? JsonSerializer.Serialize(new { text = sub.Greeting }, Json) : greeting!.Content;
        // A JsonException or InvalidDataException raised inside this block makes the method return
        // null instead of throwing.
        try
        {
            var value = JsonSerializer.Deserialize<JsonElement>(content);
            Require(value.ValueKind == JsonValueKind.Object);
            Require(value.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String);
            ValidateText(text.GetString() ?? "");
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException) { return null; }
        // Without a server id, an id is built from the channel id and join time, for example
        // "greeting:12:345". The author is always the channel owner with role 3 and version "1".
        return new ChannelPost
        {
            Id = string.IsNullOrEmpty(greeting?.Id) ? $"greeting:{sub.ChannelId}:{sub.JoinedAt}" : greeting!.Id,
            ChannelId = sub.ChannelId, AuthorId = detail.Channel.OwnerId,
            AuthorNickname = greeting?.AuthorNickname ?? "频道主", AuthorAvatar = greeting?.AuthorAvatar ?? "",
            AuthorRole = 3, MsgType = 1, Content = content, Version = "1", CreatedAt = sub.JoinedAt
        };
    }

    public static void Validate(ChannelPost post, string cid)
    {
        Require(post.ChannelId == cid && Seq(post.Id) > 0 && Seq(post.AuthorId) > 0 && Seq(post.PostSeq) > 0 && Seq(post.Version) > 0);
        // Content must be non-null for every allowed type, including deleted posts.
        Require(post.MsgType is 1 or 3 or 4 or 5 or 6 or 10 or 11 or 13 or 14 or 15 or 16 && post.Content is not null);
        _ = Seq(post.CommentCount); _ = Seq(post.DiscussionId);
        // A revoked post needs a positive operator id. Deleted posts must have empty content, and
        // they end the checks here, as revoked ones do just below, so neither has its body
        // checked.
        if (post.IsRevoke)
            Require(Seq(post.OperatorUid) > 0);
        if (post.Deleted)
        {
            Require(post.Content == "", "删除凭证不能包含正文");
            return;
        }
        if (post.IsRevoke) return;
        // Type 1 is checked as text through post.Text; every other type is checked as attachment
        // JSON.
        if (post.MsgType == 1) ValidateText(post.Text);
        else ValidateAttachment(post.MsgType, post.Content);
    }

    public static void ValidateAttachment(int kind, string content)
    {
        // The size is measured in UTF-8 bytes before parsing: 64 KiB for type 15 and 16 KiB for
        // the rest. Malformed JSON on the next line throws JsonException, not
        // InvalidDataException.
        Require(System.Text.Encoding.UTF8.GetByteCount(content) <= (kind == 15 ? 64 : 16) * 1024);
        var value = JsonSerializer.Deserialize<JsonElement>(content);
        Require(value.ValueKind == JsonValueKind.Object);
        // A caption is allowed only on types 3, 5 and 6, and is capped at 1000 Unicode scalar
        // values.
        if (value.TryGetProperty("caption", out var c))
            Require((kind is 3 or 5 or 6) && c.ValueKind == JsonValueKind.String && c.GetString()!.EnumerateRunes().Count() <= 1000);
        // Only types 3 to 6 need a positive size and a locator. Type 6 uses "path" and also needs
        // "name", and type 4 also needs a positive "duration".
        if (kind is not (3 or 4 or 5 or 6)) return;
        Require(value.TryGetProperty("size", out var size) && size.TryGetInt64(out var n) && n > 0);
        var key = kind == 6 ? "path" : "url";
        Require(value.TryGetProperty(key, out var url) && url.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(url.GetString()));
        if (kind == 6) Require(value.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(name.GetString()));
        if (kind == 4) Require(value.TryGetProperty("duration", out var dur) && dur.TryGetInt64(out var ms) && ms > 0);
    }

    public static ChannelPost[] Merge(IEnumerable<ChannelPost> old, IEnumerable<ChannelPost> incoming, string cid)
    {
        // Existing posts are keyed by PostSeq; a duplicate PostSeq in old makes ToDictionary throw
        // ArgumentException.
        var dict = old.ToDictionary(p => p.PostSeq, StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in incoming)
        {
            Validate(item, cid); Require(seen.Add(item.PostSeq));
            if (dict.TryGetValue(item.PostSeq, out var prev))
            {
                Require(prev.Id == item.Id && prev.AuthorId == item.AuthorId);
                // A lower version is skipped. An equal version must match content and flags. A
                // higher version may not undelete or unrevoke, but a revoked post may become
                // deleted.
                var cmp = Seq(item.Version).CompareTo(Seq(prev.Version));
                if (cmp < 0) continue;
                if (cmp == 0) Require(prev.Content == item.Content && prev.Deleted == item.Deleted && prev.IsRevoke == item.IsRevoke);
                else
                {
                    Require(!prev.Deleted || item.Deleted, "已清理的频道内容不能恢复"); Require(!prev.IsRevoke || item.IsRevoke || item.Deleted, "已撤回的频道内容不能恢复");
                }
            }
            dict[item.PostSeq] = item;
        }
        // Sorted numerically, so "9" comes before "10".
        return dict.Values.OrderBy(p => Seq(p.PostSeq)).ToArray();
    }

    public static ChannelReplica Baseline(ChannelHistory page, string cid, string uid, ChannelPending? pending = null)
    {
        Require(page.Protocol == 1 && page.Messages is { Length: <= 100 });
        Validate(page.Subscription, cid, uid);
        var posts = Merge([], page.Messages, cid);
        // A baseline may hold no deleted posts and no post beyond the page's PostSeq.
        Require(posts.All(p => !p.Deleted && Seq(p.PostSeq) <= Seq(page.PostSeq)));
        _ = Seq(page.EventSeq); _ = Seq(page.NextBefore);
        Require(!page.HasMore || posts.Length > 0);
        // NextBefore must equal the oldest post's seq: for posts 5 to 9 it must be "5".
        Require(posts.Length == 0 || posts[0].PostSeq == page.NextBefore);
        return new(cid, page.EventSeq, page.PostSeq, page.Subscription, posts, pending);
    }

    public static ChannelReplica Apply(ChannelReplica state, ChannelEvents page)
    {
        Require(page.Protocol == 1 && page.Events is { Length: <= 100 } && page.Messages is { Length: <= 100 });
        // Neither cursor may move backwards.
        Require(Seq(page.EventSeq) >= Seq(state.EventSeq) && Seq(page.PostSeq) >= Seq(state.PostSeq));
        var cur = state.EventSeq; var map = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var evt in page.Events)
        {
            // Events must be contiguous: from EventSeq "7", they must arrive as "8", "9" and so
            // on.
            Require(evt.ChannelId == state.ChannelId && evt.EventSeq == Next(cur));
            cur = evt.EventSeq;
            var post = Seq(evt.PostSeq); var ver = Seq(evt.ContentVersion);
            // Keeps the highest content version seen for each touched post; an event PostSeq of
            // "0" touches no post.
            if (post > 0) map[evt.PostSeq] = Math.Max(map.GetValueOrDefault(evt.PostSeq), ver);
        }
        Require(cur == page.NextCursor && Seq(cur) <= Seq(page.EventSeq));
        // With HasMore, the cursor must stop short of page.EventSeq; without it, the cursor must
        // reach page.EventSeq exactly. Each touched post needs exactly one message whose version
        // is at least the recorded one.
        Require(page.HasMore ? page.Events.Length > 0 && Seq(cur) < Seq(page.EventSeq) : cur == page.EventSeq);
        Require(page.Messages.Length == map.Count);
        foreach (var msg in page.Messages)
            Require(map.TryGetValue(msg.PostSeq, out var ver) && Seq(msg.Version) >= ver && Seq(msg.PostSeq) <= Seq(page.PostSeq));
        // EventSeq becomes the last event consumed, not page.EventSeq, so a later page can
        // continue from it. Pending carries over unchanged.
        return state with { EventSeq = cur, PostSeq = page.PostSeq, Messages = Merge(state.Messages, page.Messages, state.ChannelId) };
    }

    /// <summary>URL-safe base64 of the UTF-8 text, without padding.</summary>
    public static string Encode(string value) =>
        Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static long UnixSeconds() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}

public sealed record ChannelChanges(int Protocol, ChannelChange[] Changes, ChannelSubscription[] Subscriptions, ChannelInfo[] Channels, string NextCursor, bool HasMore);

/// <summary>仅驻留内存的本地发送意图；回包 Posts 前不会冒充远端帖子。</summary>
public sealed record ChannelPending(string Id, int MsgType, string Text, long CreatedAt);

/// <summary>某个私聊频道最新固定 100 帖 + 两个单调游标 + 本地发送。</summary>
public sealed record ChannelReplica(string ChannelId, string EventSeq, string PostSeq,
    ChannelSubscription Subscription, ChannelPost[] Messages, ChannelPending? Pending = null);
