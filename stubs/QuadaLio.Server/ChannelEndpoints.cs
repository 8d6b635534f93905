// Stand-in backend for the QuadaLio client: channels (subscriptions with revisions, posts with
// sequence numbers and an event log, read state, discussions) and their realtime watch frames.
// All sequences are canonical decimal strings, as the client's ChannelProtocol requires.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace QuadaLio.Server;

public sealed class ChannelSub
{
    public long UserId, Version = 1, ReadPostSeq, Revision, JoinedAt = Store.Now();
    public int Status = 1, Role = 1, Permissions; // status 1 subscribed, 2 restricted, 3 left or removed; role 1 reader, 2 member with permissions, 3 owner
    public bool Muted, Pinned;
}

public sealed class ChannelPostState
{
    public long Id, AuthorId, PostSeq, Version = 1, OperatorId, CreatedAt = Store.Now(), UpdatedAt = Store.Now(), DiscussionId;
    public int MsgType = 1;
    public string Content = "", ClientMsgId = "";
    public bool Revoked, Deleted;
}

public sealed class ChannelState
{
    public long Id, OwnerId, Version = 1, PostSeq, EventSeq, ParentId, ParentPostSeq;
    public string Number = "", Name = "", Description = "", Avatar = "", Greeting = "", CreateKey = "";
    public bool CommentsEnabled = true, GreetingPublic, IsPublic;
    public int Status = 1; // 1 active, 2 dissolved
    public readonly List<ChannelPostState> Posts = [];
    public readonly List<(long EventSeq, long PostSeq, long Version, string Kind)> Events = [];
    public readonly Dictionary<long, ChannelSub> Subs = [];
}

public sealed partial class Store
{
    public readonly Dictionary<long, ChannelState> Channels = [];
    public long ChannelRevision;
}

public static class ChannelEndpoints
{
    private const string Generation = "1";

    public static void Map(Api api)
    {
        var s = api.Store;
        string N(long value) => value.ToString();
        object Info(ChannelState ch) => new
        {
            id = N(ch.Id), owner_id = N(ch.OwnerId), number = ch.Number, name = ch.Name, description = ch.Description, avatar = ch.Avatar,
            comments_enabled = ch.CommentsEnabled, greeting = ch.Greeting, greeting_public = ch.GreetingPublic, parent_channel_id = N(ch.ParentId),
            parent_post_seq = N(ch.ParentPostSeq), visible_count = N(ch.Posts.Count(p => !p.Deleted && !p.Revoked)), is_public = ch.IsPublic,
            status = ch.Status, version = N(ch.Version), post_seq = N(ch.PostSeq), event_seq = N(ch.EventSeq), latest_post_seq = N(ch.PostSeq)
        };
        object Sub(ChannelState ch, ChannelSub sub) => new
        {
            channel_id = N(ch.Id), user_id = N(sub.UserId), status = sub.Status, role = sub.Role, permissions = sub.Permissions, version = N(sub.Version),
            read_post_seq = N(sub.ReadPostSeq), muted = sub.Muted, pinned = sub.Pinned, greeting = ch.Greeting, joined_at = Store.Iso(sub.JoinedAt)
        };
        object Post(ChannelState ch, ChannelPostState p)
        {
            var author = s.Users[p.AuthorId];
            var discussion = s.Channels.GetValueOrDefault(p.DiscussionId);
            // A comment shows its author's role in the discussed channel: commenters hold role 2
            // in the discussion only so that they may post there.
            return new
            {
                id = N(p.Id), channel_id = N(ch.Id), post_seq = N(p.PostSeq), author_id = N(p.AuthorId), author_nickname = author.Nickname,
                author_avatar = s.AvatarUrl(author.Avatar), author_role = (s.Channels.GetValueOrDefault(ch.ParentId) ?? ch).Subs.GetValueOrDefault(p.AuthorId)?.Role ?? 1, is_revoke = p.Revoked,
                operator_uid = N(p.OperatorId), operator_nickname = s.Users.GetValueOrDefault(p.OperatorId)?.Nickname ?? "", client_msg_id = p.ClientMsgId,
                msg_type = p.MsgType, content = p.Content, version = N(p.Version), deleted = p.Deleted, created_at = Store.Iso(p.CreatedAt), updated_at = Store.Iso(p.UpdatedAt),
                comments_enabled = ch.CommentsEnabled, comment_count = N(discussion?.Posts.Count(x => !x.Deleted && !x.Revoked) ?? 0), discussion_id = N(p.DiscussionId)
            };
        }
        ChannelSub Touch(ChannelSub sub)
        {
            sub.Version++;
            sub.Revision = ++s.ChannelRevision;
            return sub;
        }
        ChannelState Channel(Call c, bool active = true) => s.Channels.GetValueOrDefault(c.RouteLong("cid")) is { } ch && (!active || ch.Status == 1)
            ? ch : throw new ApiError("频道不存在", 404, 404);
        ChannelSub Member(Call c, ChannelState ch, int permission = 0)
        {
            var sub = ch.Subs.GetValueOrDefault(c.Me.Id);
            if (sub is not { Status: 1 }) throw new ApiError("频道不可访问", 403, 403);
            if (permission != 0 && !(sub.Role == 3 || sub.Role == 2 && (sub.Permissions & permission) == permission)) throw new ApiError("没有权限", 403, 403);
            return sub;
        }
        ChannelPostState PostAt(Call c, ChannelState ch) => ch.Posts.FirstOrDefault(p => p.PostSeq == c.RouteLong("seq") && !p.Deleted) ?? throw new ApiError("内容不存在", 404, 404);
        void Event(ChannelState ch, long postSeq, long version, string kind)
        {
            ch.EventSeq++;
            ch.Events.Add((ch.EventSeq, postSeq, version, kind));
            s.Hub.PushChannel(N(ch.Id), "channel.changed", subscription => new
            {
                @event = "channel.changed", protocol = 1, channel_id = N(ch.Id), subscription_id = subscription, generation = Generation,
                event_seq = N(ch.EventSeq), post_seq = N(ch.PostSeq)
            });
            // A discussion's comment created, deleted or revoked changes its post's comment count.
            if (kind is "post.created" or "post.deleted" or "post.revoked" && ch.ParentId != 0 && s.Channels.GetValueOrDefault(ch.ParentId) is { } parent)
                s.Hub.PushChannel(N(parent.Id), "channel.comments.changed", subscription => new { @event = "channel.comments.changed", protocol = 1, channel_id = N(parent.Id), subscription_id = subscription, generation = Generation });
        }
        void Updated(ChannelState ch)
        {
            ch.Version++;
            Event(ch, 0, 0, "channel.updated");
            foreach (var sub in ch.Subs.Values.Where(x => x.Status == 1)) Touch(sub);
        }
        object Detail(ChannelState ch, long viewer)
        {
            var mine = ch.Subs.GetValueOrDefault(viewer);
            var members = ch.Subs.Values.Where(x => x.Status == 1 && (x.Role < 2 || mine?.Role >= 2)).OrderByDescending(x => x.Role).ThenBy(x => x.UserId).ToList();
            return new
            {
                channel = Info(ch), subscription = mine is null ? null : Sub(ch, mine), subscribers = N(ch.Subs.Values.Count(x => x.Status == 1)),
                unread = N(mine is null ? 0 : ch.Posts.Count(p => p.PostSeq > mine.ReadPostSeq && !p.Deleted && !p.Revoked)),
                greeting_message = (object?)null,
                member_preview = members.Take(10).Select(x => new
                {
                    user_id = N(x.UserId), version = N(x.Version), status = x.Status, role = x.Role, permissions = x.Permissions,
                    nickname = s.Users[x.UserId].Nickname, avatar = s.AvatarUrl(s.Users[x.UserId].Avatar)
                }).ToList(),
                members_has_more = members.Count > 10, qr_scope = QrScope(ch)
            };
        }
        ChannelState Create(User owner, string name, string description, bool isPublic, long parentId = 0, long parentPostSeq = 0)
        {
            var ch = new ChannelState { Id = s.NextId(), OwnerId = owner.Id, Name = name, Description = description, IsPublic = isPublic, ParentId = parentId, ParentPostSeq = parentPostSeq };
            ch.Subs[owner.Id] = Touch(new ChannelSub { UserId = owner.Id, Role = 3, Permissions = 63 });
            s.Channels[ch.Id] = ch;
            return ch;
        }
        void Subscribe(ChannelState ch, long userId, int role = 1, int permissions = 0)
        {
            if (ch.Subs.TryGetValue(userId, out var sub) && sub.Status is 1 or 2) return;
            sub ??= ch.Subs[userId] = new ChannelSub { UserId = userId };
            (sub.Status, sub.Role, sub.Permissions, sub.JoinedAt, sub.ReadPostSeq) = (1, role, permissions, Store.Now(), ch.PostSeq);
            Touch(sub);
        }

        // Lists: active subscriptions by falling channel id; the change feed by revision.
        api.On("GET", "/channels/subscriptions", c =>
        {
            var before = c.QueryLong("before");
            var limit = Math.Clamp(c.QueryInt("limit", 100), 1, 100);
            var all = s.Channels.Values.Where(ch => ch.Subs.GetValueOrDefault(c.Me.Id) is { Status: 1 } && ch.Status == 1 && (before == 0 || ch.Id < before))
                .OrderByDescending(ch => ch.Id).ToList();
            var page = all.Take(limit).ToList();
            return new
            {
                protocol = 1, list = page.Select(ch => Sub(ch, ch.Subs[c.Me.Id])).ToList(), channels = page.Select(Info).ToList(),
                has_more = all.Count > limit, next_before = page.Count == 0 ? "0" : N(page[^1].Id), base_revision = N(s.ChannelRevision)
            };
        });
        api.On("GET", "/channels/subscription-changes", c =>
        {
            var since = c.Query("since").Length > 0 ? c.QueryLong("since") : c.QueryLong("cursor");
            var limit = Math.Clamp(c.QueryInt("limit", 100), 1, 100);
            var changed = s.Channels.Values.Where(ch => ch.Subs.GetValueOrDefault(c.Me.Id)?.Revision > since)
                .OrderBy(ch => ch.Subs[c.Me.Id].Revision).ToList();
            var page = changed.Take(limit).ToList();
            return new
            {
                protocol = 1,
                changes = page.Select(ch => new { channel_id = N(ch.Id), removed = ch.Subs[c.Me.Id].Status != 1 || ch.Status != 1, revision = N(ch.Subs[c.Me.Id].Revision) }).ToList(),
                subscriptions = page.Select(ch => Sub(ch, ch.Subs[c.Me.Id])).ToList(),
                channels = page.Where(ch => ch.Subs[c.Me.Id].Status == 1).Select(Info).ToList(),
                next_cursor = N(page.Count == 0 ? since : page[^1].Subs[c.Me.Id].Revision), has_more = changed.Count > limit
            };
        });
        api.On("GET", "/channels/conversation-heads", c => new
        {
            protocol = 1,
            list = c.Query("ids").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(id => long.TryParse(id, out var v) ? s.Channels.GetValueOrDefault(v) : null)
                .Where(ch => ch is { Status: 1 } && ch.Subs.GetValueOrDefault(c.Me.Id) is { Status: 1 }).Select(ch =>
                {
                    var sub = ch!.Subs[c.Me.Id];
                    var latest = ch.Posts.LastOrDefault(p => !p.Deleted);
                    var text = latest is null ? "" : latest.Revoked ? "[已撤回]" : latest.MsgType is 1 or 15 ? Store.TextOf(latest.Content) : "[消息]";
                    return new
                    {
                        channel = Info(ch), subscription = Sub(ch, sub),
                        session = new
                        {
                            session_id = "channel:" + ch.Id, chat_type = 3, target_id = N(ch.Id), conversation_id = "channel:" + ch.Id, name = ch.Name, avatar = ch.Avatar,
                            latest_content = text, latest_msg_type = latest?.MsgType ?? 0, latest_time = N(latest?.CreatedAt ?? 0), last_seq = N(ch.PostSeq),
                            last_read_seq = N(sub.ReadPostSeq), unread_count = N(ch.Posts.Count(p => p.PostSeq > sub.ReadPostSeq && !p.Deleted && !p.Revoked)),
                            is_muted = sub.Muted, is_pinned = sub.Pinned
                        }
                    };
                }).ToList()
        });

        // Channel profile.
        api.On("POST", "/channels", c =>
        {
            var key = c.Str("id");
            if (key.Length > 0 && s.Channels.Values.FirstOrDefault(ch => ch.CreateKey == key && ch.OwnerId == c.Me.Id) is { } existing) return Info(existing);
            var name = c.Str("name").Trim();
            if (name.Length == 0) throw new ApiError("请输入频道名称");
            var ch = Create(c.Me, name, c.Str("description").Trim(), c.Bool("public", "is_public") == true);
            ch.CreateKey = key;
            return Info(ch);
        });
        api.On("GET", "/channels/{cid:long}", c =>
        {
            var ch = Channel(c);
            if (ch.Subs.GetValueOrDefault(c.Me.Id) is not { Status: 1 } && !ch.IsPublic) throw new ApiError("频道不可访问", 403, 403);
            return Detail(ch, c.Me.Id);
        });
        api.On("PUT", "/channels/{cid:long}", c =>
        {
            var ch = Channel(c);
            if (Member(c, ch).Role != 3) throw new ApiError("只有频道主可以修改频道", 403, 403);
            if (c.Node("version") is not null && c.Long("version") != ch.Version) throw new ApiError("频道资料已更新，请刷新后重试", 409, 409);
            if (c.Str("name").Trim() is { Length: > 0 } name) ch.Name = name;
            if (c.Node("description") is not null) ch.Description = c.Str("description").Trim();
            if (c.Node("number") is not null && c.Str("number").Trim() is { Length: > 0 } number)
            {
                if (s.Channels.Values.Any(x => x.Id != ch.Id && x.Number == number)) throw new ApiError("频道号已被占用");
                ch.Number = number;
            }
            if (c.Node("greeting") is not null) ch.Greeting = c.Str("greeting");
            ch.IsPublic = c.Bool("public", "is_public") ?? ch.IsPublic;
            ch.GreetingPublic = c.Bool("greeting_public") ?? ch.GreetingPublic;
            ch.CommentsEnabled = c.Bool("comments_enabled") ?? ch.CommentsEnabled;
            if (c.Node("avatar") is not null) ch.Avatar = c.Str("avatar");
            Updated(ch);
            return Info(ch);
        });

        // Posts and the event log.
        api.On("GET", "/channels/{cid:long}/posts", c =>
        {
            var ch = Channel(c);
            var sub = Member(c, ch);
            var before = c.QueryLong("before");
            var limit = Math.Clamp(c.QueryInt("limit", 50), 1, 100);
            var older = ch.Posts.Where(p => !p.Deleted && (before == 0 || p.PostSeq < before)).ToList();
            var page = older.TakeLast(limit).ToList();
            return new
            {
                protocol = 1, messages = page.Select(p => Post(ch, p)).ToList(), has_more = older.Count > limit,
                next_before = page.Count == 0 ? "0" : N(page[0].PostSeq), post_seq = N(ch.PostSeq), event_seq = N(ch.EventSeq), subscription = Sub(ch, sub)
            };
        });
        api.On("GET", "/channels/{cid:long}/events", c =>
        {
            var ch = Channel(c);
            Member(c, ch);
            var after = Math.Min(c.QueryLong("after"), ch.EventSeq);
            var limit = Math.Clamp(c.QueryInt("limit", 100), 1, 100);
            var events = ch.Events.Where(e => e.EventSeq > after).Take(limit).ToList();
            var touched = events.Where(e => e.PostSeq > 0).Select(e => e.PostSeq).Distinct().ToHashSet();
            return new
            {
                protocol = 1,
                events = events.Select(e => new { channel_id = N(ch.Id), event_seq = N(e.EventSeq), post_seq = N(e.PostSeq), content_version = N(e.Version), kind = e.Kind }).ToList(),
                messages = ch.Posts.Where(p => touched.Contains(p.PostSeq)).Select(p => Post(ch, p)).ToList(),
                next_cursor = N(events.Count == 0 ? after : events[^1].EventSeq), event_seq = N(ch.EventSeq), post_seq = N(ch.PostSeq),
                has_more = events.Count > 0 && events[^1].EventSeq < ch.EventSeq
            };
        });
        api.On("POST", "/channels/{cid:long}/posts", c =>
        {
            var ch = Channel(c);
            Member(c, ch, 1);
            var content = c.Node("content") is JsonValue ? c.Str("content") : c.Node("content")?.ToJsonString() ?? "";
            var type = c.Int("msg_type") is > 0 and var t ? t : 1;
            // Text arrives as plain text; posts keep it as {"text": ...}.
            if (type == 1 && !content.TrimStart().StartsWith('{')) content = Store.Json(new { text = content });
            if (type == 1 && Store.TextOf(content).Trim().Length == 0) throw new ApiError("请输入有效的频道内容");
            // A quote names the quoted post by quote_msg_id; the post carries it as a "quote" object, as chat quotes do.
            if (type == 15 && JsonNode.Parse(content) is JsonObject body && ch.Posts.FirstOrDefault(p => N(p.Id) == body["quote_msg_id"]?.ToString() && !p.Deleted && !p.Revoked) is { } quoted)
            {
                body["quote"] = new JsonObject { ["msg_id"] = N(quoted.Id), ["msg_type"] = quoted.MsgType, ["from_nickname"] = s.Users[quoted.AuthorId].Nickname, ["content_snapshot"] = quoted.Content };
                content = body.ToJsonString();
            }
            var post = new ChannelPostState { Id = s.NextId(), AuthorId = c.Me.Id, PostSeq = ++ch.PostSeq, MsgType = type, Content = content, ClientMsgId = c.Str("client_msg_id") };
            ch.Posts.Add(post);
            Event(ch, post.PostSeq, post.Version, "post.created");
            return Post(ch, post);
        });
        api.On("PUT", "/channels/{cid:long}/posts/{seq:long}", c =>
        {
            var ch = Channel(c);
            var sub = Member(c, ch, 2);
            var post = PostAt(c, ch);
            if (post.AuthorId != c.Me.Id || post.Revoked) throw new ApiError("只能编辑自己的内容", 403, 403);
            if (c.Node("version") is not null && c.Long("version") != post.Version) throw new ApiError("内容已更新，请刷新后重试", 409, 409);
            post.Content = c.Node("content")?.ToJsonString() ?? post.Content;
            (post.Version, post.UpdatedAt) = (post.Version + 1, Store.Now());
            Event(ch, post.PostSeq, post.Version, "post.edited");
            return Post(ch, post);
        });
        api.On("DELETE", "/channels/{cid:long}/posts/{seq:long}", c =>
        {
            var ch = Channel(c);
            Member(c, ch, 4);
            var post = PostAt(c, ch);
            (post.Deleted, post.Content, post.Version, post.UpdatedAt) = (true, "", post.Version + 1, Store.Now());
            Event(ch, post.PostSeq, post.Version, "post.deleted");
            return new { };
        });
        api.On("POST", "/channels/{cid:long}/posts/{seq:long}/revoke", c =>
        {
            var ch = Channel(c);
            var sub = Member(c, ch);
            var post = PostAt(c, ch);
            var any = sub.Role == 3 || sub.Role == 2 && (sub.Permissions & 4) == 4;
            var own = post.AuthorId == c.Me.Id && (sub.Role == 3 || sub.Role == 2 && (sub.Permissions & 1) == 1);
            if (!any && !own) throw new ApiError("当前账号无撤回权限", 403, 403);
            if (!post.Revoked)
            {
                (post.Revoked, post.Content, post.OperatorId, post.Version, post.UpdatedAt) = (true, "", c.Me.Id, post.Version + 1, Store.Now());
                Event(ch, post.PostSeq, post.Version, "post.revoked");
            }
            return Post(ch, post);
        });
        api.On("POST", "/channels/{cid:long}/posts/{seq:long}/discussion", c =>
        {
            var ch = Channel(c);
            Member(c, ch);
            if (!ch.CommentsEnabled) throw new ApiError("频道已关闭留言");
            var post = PostAt(c, ch);
            if (s.Channels.GetValueOrDefault(post.DiscussionId) is not { } discussion)
            {
                discussion = Create(s.Users[ch.OwnerId], ch.Name + " 的留言", "", false, ch.Id, post.PostSeq);
                post.DiscussionId = discussion.Id;
            }
            Subscribe(discussion, c.Me.Id, 2, 1 | 2);
            return Detail(discussion, c.Me.Id);
        });
        api.On("GET", "/channels/{cid:long}/comment-counts", c =>
        {
            var ch = Channel(c);
            Member(c, ch);
            var wanted = c.Query("ids").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => long.TryParse(x, out var v) ? v : 0).ToHashSet();
            return new
            {
                list = ch.Posts.Where(p => wanted.Contains(p.PostSeq)).Select(p => new
                {
                    post_seq = N(p.PostSeq), discussion_id = N(p.DiscussionId),
                    comment_count = N(s.Channels.GetValueOrDefault(p.DiscussionId)?.Posts.Count(x => !x.Deleted && !x.Revoked) ?? 0),
                    comments_enabled = ch.CommentsEnabled && !p.Deleted && !p.Revoked
                }).ToList()
            };
        });
        api.On("POST", "/channels/{cid:long}/read", c =>
        {
            var ch = Channel(c);
            var sub = Member(c, ch);
            var seq = Math.Min(c.Long("post_seq"), ch.PostSeq);
            if (seq > sub.ReadPostSeq)
            {
                sub.ReadPostSeq = seq;
                Touch(sub);
            }
            return Sub(ch, sub);
        });

        // Membership and sharing.
        api.On("PUT", "/channels/{cid:long}/settings", c =>
        {
            var ch = Channel(c);
            var sub = Member(c, ch);
            sub.Muted = c.Bool("muted", "is_muted") ?? sub.Muted;
            sub.Pinned = c.Bool("pinned", "is_pinned") ?? sub.Pinned;
            Touch(sub);
            return Sub(ch, sub);
        });
        api.On("DELETE", "/channels/{cid:long}/subscribe", c =>
        {
            var ch = Channel(c);
            var sub = Member(c, ch);
            if (sub.Role == 3) throw new ApiError("频道主不能退订，请先解散频道");
            sub.Status = 3;
            Touch(sub);
            Updated(ch);
            return Sub(ch, sub);
        });
        api.On("POST", "/channels/{cid:long}/dissolve", c =>
        {
            var ch = Channel(c);
            if (Member(c, ch).Role != 3) throw new ApiError("只有频道主可以解散频道", 403, 403);
            // The posts' discussions go with their channel.
            foreach (var gone in s.Channels.Values.Where(x => x.Id == ch.Id || x.ParentId == ch.Id).ToList())
            {
                gone.Status = 2;
                gone.Version++;
                foreach (var sub in gone.Subs.Values.Where(x => x.Status == 1))
                {
                    Touch(sub);
                }
            }
            return new { };
        });
        api.On("GET", "/channels/{cid:long}/qrcode", c =>
        {
            var ch = Channel(c);
            Member(c, ch);
            return new { qr_scope = QrScope(ch), token = s.QrToken("channel", ch.Id), channel_id = N(ch.Id) };
        });
        api.On("POST", "/channels/{cid:long}/friends", c =>
        {
            var ch = Channel(c);
            Member(c, ch);
            var invited = c.List("user_ids").Select(x => long.TryParse(x, out var v) ? v : 0).Where(id => s.AreFriends(c.Me.Id, id)).ToList();
            foreach (var id in invited) Subscribe(ch, id);
            if (invited.Count > 0) Updated(ch);
            return new { invited_count = invited.Count };
        });

        // Members by rising user id (status 1 subscribed, 2 restricted); staff (owner and admins) for every subscriber.
        object Members(Call c, bool staffOnly)
        {
            var ch = Channel(c);
            if (Member(c, ch).Role < 2 && !staffOnly) throw new ApiError("没有权限", 403, 403);
            var (status, after, keyword) = (c.QueryInt("status", 1), c.QueryLong("after"), c.Query("keyword").Trim());
            var limit = Math.Clamp(c.QueryInt("limit", 50), 1, 50);
            var all = ch.Subs.Values.Where(x => x.Status == status && x.UserId > after && (!staffOnly || x.Role >= 2)
                && (keyword.Length == 0 || N(x.UserId) == keyword || s.Users[x.UserId].Nickname.Contains(keyword))).OrderBy(x => x.UserId).ToList();
            var page = all.Take(limit).ToList();
            return new
            {
                protocol = 1, channel_id = N(ch.Id), status, staff_only = staffOnly, keyword, has_more = all.Count > limit,
                next_after = page.Count == 0 ? "0" : N(page[^1].UserId),
                list = page.Select(x => new
                {
                    user_id = N(x.UserId), version = N(x.Version), status = x.Status, role = x.Role, permissions = x.Permissions,
                    nickname = s.Users[x.UserId].Nickname, avatar = s.AvatarUrl(s.Users[x.UserId].Avatar)
                }).ToList()
            };
        }
        api.On("GET", "/channels/{cid:long}/members", c => Members(c, false));
        api.On("GET", "/channels/{cid:long}/staff", c => Members(c, true));
        // Acting on a member: the owner promotes and demotes; managing members (8) restricts and removes, never the owner or self, nor an admin unless owner.
        ChannelSub Target(Call c, ChannelState ch, bool ownerOnly)
        {
            var me = Member(c, ch, ownerOnly ? 0 : 8);
            if (ownerOnly && me.Role != 3) throw new ApiError("只有频道主可以设置管理员", 403, 403);
            var sub = ch.Subs.GetValueOrDefault(c.RouteLong("uid")) ?? throw new ApiError("成员不存在", 404, 404);
            if (sub.UserId == me.UserId || sub.Role == 3 || sub.Role == 2 && me.Role != 3) throw new ApiError("没有权限", 403, 403);
            if (c.Node("version") is not null && c.Long("version") != sub.Version) throw new ApiError("成员资料已更新，请刷新后重试", 409, 409);
            return sub;
        }
        object Changed(ChannelState ch, ChannelSub sub) { Touch(sub); Updated(ch); return Sub(ch, sub); }
        api.On("PUT", "/channels/{cid:long}/members/{uid:long}/admin", c =>
        {
            var ch = Channel(c);
            var sub = Target(c, ch, true);
            if (sub.Status != 1) throw new ApiError("成员未订阅");
            (sub.Role, sub.Permissions) = (2, (int)c.Long("permissions") & 63);
            return Changed(ch, sub);
        });
        api.On("DELETE", "/channels/{cid:long}/members/{uid:long}/admin", c =>
        {
            var ch = Channel(c);
            var sub = Target(c, ch, true);
            (sub.Role, sub.Permissions) = (1, 0);
            return Changed(ch, sub);
        });
        api.On("POST", "/channels/{cid:long}/members/{uid:long}/ban", c =>
        {
            var ch = Channel(c);
            var sub = Target(c, ch, false);
            (sub.Status, sub.Role, sub.Permissions) = (2, 1, 0);
            return Changed(ch, sub);
        });
        api.On("DELETE", "/channels/{cid:long}/members/{uid:long}/ban", c =>
        {
            var ch = Channel(c);
            var sub = Target(c, ch, false);
            if (sub.Status == 2) sub.Status = 3;
            return Changed(ch, sub);
        });
        api.On("DELETE", "/channels/{cid:long}/members/{uid:long}", c =>
        {
            var ch = Channel(c);
            var sub = Target(c, ch, false);
            (sub.Status, sub.Role, sub.Permissions) = (3, 1, 0);
            return Changed(ch, sub);
        });
    }

    /// <summary>The scope a channel's QR code is bound to: 64 lowercase hex characters.</summary>
    private static string QrScope(ChannelState ch) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("channel:" + ch.Id))).ToLowerInvariant();

    /// <summary>A watch request over the realtime connection: answered with a channel.sync.watch frame.</summary>
    public static object Control(Store s, Connection connection, JsonObject data)
    {
        var kind = data["event"]?.ToString() ?? data["type"]?.ToString() ?? "";
        var subscription = data["subscription_id"]?.ToString() ?? "";
        var cid = data["channel_id"]?.ToString() ?? "";
        if (kind == "channel.sync.unsubscribe") connection.ChannelWatches.Remove(subscription);
        if (kind != "channel.sync.subscribe" || subscription.Length == 0) return new { ok = true };
        var ch = long.TryParse(cid, out var id) ? s.Channels.GetValueOrDefault(id) : null;
        var allowed = ch is { Status: 1 } && ch.Subs.GetValueOrDefault(connection.UserId) is { Status: 1 };
        if (allowed) connection.ChannelWatches[subscription] = cid;
        s.Hub.Send(connection, "channel.sync.watch", new
        {
            @event = "channel.sync.watch", protocol = 1, channel_id = cid, subscription_id = subscription, status = allowed ? "active" : "forbidden",
            generation = Generation, event_seq = (ch?.EventSeq ?? 0).ToString()
        });
        return new { ok = allowed };
    }
}
