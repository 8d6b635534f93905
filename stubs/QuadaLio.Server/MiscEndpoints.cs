// Stand-in backend for the QuadaLio client: endpoint probe, client features, uploads, stickers,
// moments, call signalling (no media), the Doudizhu stand-in page, and channels.
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace QuadaLio.Server;

public sealed class CallSession
{
    public long Id, Caller, Callee, GroupId, CreatedAt = Store.Now(), MessageId;
    public int Type = 1, Status = 1; // 1 ringing, 2 active, 3 ended
    public string EndReason = "", ActiveDevice = "";
    public Dictionary<long, (bool Mic, bool Camera, long Seen)> Members = [];
    public List<(long Id, long From, long To, string Kind, JsonNode? Payload)> Signals = [];
}

public sealed class Moment
{
    public long Id, UserId, CreatedAt = Store.Now();
    public string Text = "";
    public JsonNode? Images, Video;
    public int Visibility = 1;
    public List<string> Audience = [];
    public HashSet<long> Likes = [];
    public List<(long Id, long UserId, long ReplyTo, string Content, long At)> Comments = [];
}

/// <summary>Call signalling only: sessions, members and stored signals; no audio or video.</summary>
public sealed class Calls(Store s)
{
    public readonly Dictionary<long, CallSession> Sessions = [];

    public CallSession Require(User me, string id) => long.TryParse(id, out var sid) && Sessions.TryGetValue(sid, out var call)
        && (call.Caller == me.Id || call.Callee == me.Id || call.GroupId != 0 && s.Groups.GetValueOrDefault(call.GroupId)?.Members.ContainsKey(me.Id) == true)
        ? call : throw new ApiError("通话已结束或不存在", 404, 404);

    public object Json(CallSession c, long viewer)
    {
        var peer = s.Users.GetValueOrDefault(c.Caller == viewer ? c.Callee : c.Caller);
        var group = s.Groups.GetValueOrDefault(c.GroupId);
        return new
        {
            session = new
            {
                session_id = c.Id.ToString(), id = c.Id.ToString(), call_type = c.Type, status = c.Status, caller_uid = c.Caller.ToString(), callee_uid = c.Callee.ToString(),
                creator_uid = c.Caller.ToString(), group_id = c.GroupId == 0 ? "" : c.GroupId.ToString(), end_reason = c.EndReason, active_device_id = c.ActiveDevice,
                peer_id = peer?.Id.ToString() ?? "", peer_nickname = peer?.Nickname ?? "", peer_avatar = s.AvatarUrl(peer?.Avatar ?? ""), max_participants = 9,
                created_at = Store.Iso(c.CreatedAt)
            },
            session_id = c.Id.ToString(), group_id = c.GroupId == 0 ? "" : c.GroupId.ToString(), group_name = group?.Name ?? "", group_avatar = s.AvatarUrl(group?.Avatar ?? ""),
            call_type = c.Type, status = c.Status,
            rtc = new { mode = "mesh", ice_servers = Array.Empty<object>(), video_policy = new { max_height = 720, min_height = 240, preferred_height = 480 } },
            heartbeat_interval_seconds = 15, heartbeat_timeout_seconds = 45, no_answer_timeout_seconds = 60,
            members = c.Members.Select(m => new
            {
                user_id = m.Key.ToString(), uid = m.Key.ToString(), nickname = s.Users[m.Key].Nickname, avatar = s.AvatarUrl(s.Users[m.Key].Avatar),
                mic_enabled = m.Value.Mic, camera_enabled = m.Value.Camera, is_self = m.Key == viewer
            }).ToList(),
            active = c.Status != 3
        };
    }

    public void Notify(CallSession c, string eventName, IEnumerable<long> users, object? extra = null)
    {
        foreach (var uid in users.Distinct()) s.Hub.Push(uid, eventName, extra ?? Json(c, uid));
    }

    public IEnumerable<long> Everyone(CallSession c) => c.GroupId == 0 ? [c.Caller, c.Callee] : s.Groups[c.GroupId].Members.Keys;

    public object GroupPresence(User me, long groupId)
    {
        var group = s.RequireGroup(groupId);
        if (!group.Members.ContainsKey(me.Id)) throw new ApiError("你不是群成员", 403, 403);
        var call = Sessions.Values.LastOrDefault(c => c.GroupId == groupId && c.Status != 3);
        return call is null ? new { group_id = groupId.ToString(), active = false } : Json(call, me.Id);
    }

    public object GroupHeartbeat(User me, string sessionId, string deviceId)
    {
        var call = Require(me, sessionId);
        if (call.Status == 3) throw new ApiError("群通话已结束");
        if (!call.Members.TryGetValue(me.Id, out var member)) throw new ApiError("你已离开群通话");
        call.Members[me.Id] = member with { Seen = Store.Now() };
        return Json(call, me.Id);
    }

    public object GroupSignalSync(User me, string sessionId, string cursor)
    {
        var call = Require(me, sessionId);
        var after = long.TryParse(cursor, out var a) ? a : 0;
        var list = call.Signals.Where(x => x.Id > after && (x.To == 0 || x.To == me.Id) && x.From != me.Id).ToList();
        return new
        {
            list = list.Select(x => new { signal_id = x.Id.ToString(), from_uid = x.From.ToString(), kind = x.Kind, payload = x.Payload }).ToList(),
            latest_id = (list.Count == 0 ? after : list[^1].Id).ToString(), cursor = (list.Count == 0 ? after : list[^1].Id).ToString()
        };
    }
}

public sealed partial class Store
{
    private Calls? _calls;
    public Calls Calls => _calls ??= new Calls(this);
    public readonly Dictionary<long, Moment> Moments = [];
    public readonly List<(long Id, long To, long From, long MomentId, long CommentId, int Type, string Content, bool Read, long At)> MomentNotes = [];
    public readonly List<(long Id, long UserId, string Title, SavedFile File)> MySticker = [];
}

public static class MiscEndpoints
{
    public static void Map(Api api)
    {
        var s = api.Store;
        api.On("GET", "/client/endpoint", _ => s.EndpointInfo(), anonymous: true);
        api.On("GET", "/client/features", _ => new
        {
            list = new[] { "voice_call", "video_call", "gomoku", "ai_assistant", "channels" }.Select(key => new { feature_key = key, enabled = true }).ToList()
        });

        object Upload(Call c, string folder)
        {
            var file = StaticFiles.Save(s, c, folder);
            return new { id = file.Id, url = file.Url, path = file.Path, thumb = file.Url, thumb_url = file.Url, name = file.Name, file_name = file.Name, mime_type = file.MimeType, size = file.Size, purpose = c.Str("purpose") };
        }
        foreach (var (path, folder) in new[] { ("images", "images"), ("videos", "videos"), ("common", "files"), ("voices", "audio") })
            api.On("POST", "/files/" + path, c => Upload(c, folder));

        // Stickers: my stickers and the built-in packs.
        api.On("POST", "/stickers/mine/upload", c =>
        {
            var file = StaticFiles.Save(s, c, "stickers");
            s.MySticker.Add((long.Parse(file.Id), c.Me.Id, c.Str("title"), file));
            return new { id = file.Id, url = file.Url, path = file.Path, name = c.Str("title"), title = c.Str("title"), file_name = file.Name, mime_type = file.MimeType, size = file.Size };
        });
        api.On("GET", "/stickers/mine", c => Api.Page(c, s.MySticker.Where(x => x.UserId == c.Me.Id).OrderByDescending(x => x.Id)
            .Select(x => new { id = x.Id.ToString(), url = x.File.Url, path = x.File.Path, name = x.Title, title = x.Title, file_name = x.File.Name, mime_type = x.File.MimeType, size = x.File.Size })));
        api.On("DELETE", "/stickers/mine/{id:long}", c =>
        {
            s.MySticker.RemoveAll(x => x.Id == c.RouteLong("id") && x.UserId == c.Me.Id);
            return new { };
        });
        api.On("GET", "/stickers/packs", _ => new { list = new[] { new { id = "1", name = "基础表情", version = "1", cover = "", sort = 1, total_count = 3 } } });
        api.On("GET", "/stickers/packs/{id}/download", c =>
        {
            if (c.Route("id") != "1") throw new ApiError("表情包不存在", 404, 404);
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                var stickers = new JsonArray();
                for (var i = 1; i <= 3; i++)
                {
                    using (var entry = archive.CreateEntry($"{i}.png").Open()) entry.Write(BlankPng);
                    stickers.Add(new JsonObject { ["id"] = i.ToString(), ["title"] = "表情" + i, ["file"] = $"{i}.png", ["sort"] = i });
                }
                using var manifest = new StreamWriter(archive.CreateEntry("pack.json").Open());
                manifest.Write(new JsonObject { ["id"] = "1", ["name"] = "基础表情", ["version"] = "1", ["stickers"] = stickers }.ToJsonString());
            }
            return Results.File(zip.ToArray(), "application/zip", "pack-1.zip");
        });
        // The built-in pack's images are also served as static files, for sticker messages.
        var packFolder = Path.Combine(StaticFiles.Root(s), "stickers", "pack-1");
        Directory.CreateDirectory(packFolder);
        for (var i = 1; i <= 3; i++) File.WriteAllBytes(Path.Combine(packFolder, $"{i}.png"), BlankPng);
        api.On("GET", "/stickers/items/{id:int}", c =>
        {
            if (c.RouteLong("id") is < 1 or > 3) throw new ApiError("表情不存在", 404, 404);
            var url = s.Urls.Static + $"/stickers/pack-1/{c.Route("id")}.png";
            return new { id = c.Route("id"), pack_id = "1", title = "表情" + c.Route("id"), file_name = c.Route("id") + ".png", download_url = url, url };
        });

        MapMoments(api, s);
        MapCalls(api, s);
        // Doudizhu: a stand-in page on the https game port; launch issues a one-time code for the
        // transaction the page asked for.
        const string projectId = "6f1c2d3e-4b5a-4c6d-8e7f-901234567890";
        api.On("GET", "/game/config", _ => new { enabled = true, projectId, gameOrigin = s.Urls.GameOrigin, gameURL = s.Urls.GameOrigin + "/games/doudizhu" });
        api.On("POST", "/game/launch", c =>
        {
            if (c.Str("system") != "game:doudizhu") throw new ApiError("游戏不存在", 404, 404);
            return new { code = Store.Secret() + Store.Secret(), transactionId = c.Str("transactionId"), state = c.Str("state"), projectId };
        });
        ChannelEndpoints.Map(api);
    }

    // A 1x1 transparent PNG, the placeholder art of the built-in sticker pack.
    internal static readonly byte[] BlankPng = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    private static void MapMoments(Api api, Store s)
    {
        bool CanSee(Moment m, long viewer) => m.UserId == viewer || s.AreFriends(m.UserId, viewer) && m.Visibility switch
        {
            2 => false, 3 => m.Audience.Contains(viewer.ToString()), 4 => !m.Audience.Contains(viewer.ToString()), _ => true
        };
        object Json(Moment m, long viewer) => new
        {
            moment_id = m.Id.ToString(), id = m.Id.ToString(), user_id = m.UserId.ToString(), nickname = s.Users[m.UserId].Nickname, avatar = s.AvatarUrl(s.Users[m.UserId].Avatar),
            text = m.Text, images = m.Images?.DeepClone() ?? new JsonArray(), video = m.Video?.DeepClone(), visibility = m.Visibility,
            like_count = m.Likes.Count, comment_count = m.Comments.Count, is_liked = m.Likes.Contains(viewer),
            comment_preview = m.Comments.TakeLast(3).Select(x => CommentJson(m, x)).ToList(), created_at = Store.Iso(m.CreatedAt)
        };
        object CommentJson(Moment m, (long Id, long UserId, long ReplyTo, string Content, long At) x) => new
        {
            comment_id = x.Id.ToString(), id = x.Id.ToString(), moment_id = m.Id.ToString(), user_id = x.UserId.ToString(), nickname = s.Users[x.UserId].Nickname,
            avatar = s.AvatarUrl(s.Users[x.UserId].Avatar), reply_user_id = x.ReplyTo.ToString(), reply_nickname = s.Users.GetValueOrDefault(x.ReplyTo)?.Nickname ?? "",
            content = x.Content, created_at = Store.Iso(x.At)
        };
        object Feed(Call c, IEnumerable<Moment> moments)
        {
            var cursor = c.QueryLong("cursor");
            var limit = Math.Clamp(c.QueryInt("limit", 20), 1, 50);
            var list = moments.Where(m => CanSee(m, c.Me.Id) && (cursor == 0 || m.Id < cursor)).OrderByDescending(m => m.Id).ToList();
            var page = list.Take(limit).ToList();
            return new { list = page.Select(m => Json(m, c.Me.Id)).ToList(), next_cursor = page.Count == 0 ? "" : page[^1].Id.ToString(), has_more = list.Count > limit };
        }
        Moment Get(Call c) => s.Moments.GetValueOrDefault(c.RouteLong("id")) is { } m && CanSee(m, c.Me.Id) ? m : throw new ApiError("动态不存在或已删除", 404, 404);
        void Note(Moment m, User from, int type, long commentId, string content, long to)
        {
            if (to == from.Id) return;
            s.MomentNotes.Add((s.NextId(), to, from.Id, m.Id, commentId, type, content, false, Store.Now()));
            s.Hub.Push(to, type == 1 ? "moment.liked" : "moment.commented", new { moment_id = m.Id.ToString(), comment_id = commentId == 0 ? "" : commentId.ToString(), from_user_id = from.Id.ToString(), from_nickname = from.Nickname, from_avatar = s.AvatarUrl(from.Avatar), content, timestamp = Store.Now() });
        }
        api.On("GET", "/moments/feed", c => Feed(c, s.Moments.Values));
        api.On("GET", "/moments/users/{uid:long}", c => Feed(c, s.Moments.Values.Where(m => m.UserId == c.RouteLong("uid"))));
        api.On("GET", "/moments/{id:long}", c =>
        {
            var m = Get(c);
            return new
            {
                moment = Json(m, c.Me.Id),
                likes = m.Likes.Select(uid => new { user_id = uid.ToString(), nickname = s.Users[uid].Nickname, avatar = s.AvatarUrl(s.Users[uid].Avatar) }).ToList(),
                comments = m.Comments.Take(20).Select(x => CommentJson(m, x)).ToList()
            };
        });
        api.On("GET", "/moments/{id:long}/comments", c =>
        {
            var m = Get(c);
            var after = c.QueryLong("after_comment_id");
            var limit = Math.Clamp(c.QueryInt("limit", 20), 1, 50);
            var list = m.Comments.Where(x => x.Id > after).ToList();
            return new { list = list.Take(limit).Select(x => CommentJson(m, x)).ToList(), has_more = list.Count > limit, next_cursor = list.Take(limit).LastOrDefault().Id.ToString() };
        });
        api.On("GET", "/moments/{id:long}/interactions", c =>
        {
            var m = Get(c);
            var type = c.QueryInt("interaction_type", 1);
            var items = type == 1
                ? m.Likes.Select(uid => (object)new { interaction_type = 1, user_id = uid.ToString(), nickname = s.Users[uid].Nickname, avatar = s.AvatarUrl(s.Users[uid].Avatar) }).ToList()
                : m.Comments.Select(x => CommentJson(m, x)).ToList();
            return new { list = items, has_more = false, next_cursor = "" };
        });
        api.On("POST", "/moments", c =>
        {
            var m = new Moment
            {
                Id = s.NextId(), UserId = c.Me.Id, Text = c.Str("text", "content"), Images = c.Node("images")?.DeepClone(), Video = c.Node("video")?.DeepClone(),
                Visibility = Math.Clamp(c.Int("visibility"), 1, 4), Audience = c.List("audience_user_ids", "user_ids", "visible_user_ids", "exclude_user_ids")
            };
            if (m.Text.Trim().Length == 0 && m.Images is not JsonArray { Count: > 0 } && m.Video is null) throw new ApiError("动态内容不能为空");
            s.Moments[m.Id] = m;
            return new { moment_id = m.Id.ToString() };
        });
        foreach (var like in new[] { true, false })
            api.On(like ? "POST" : "DELETE", "/moments/{id:long}/like", c =>
            {
                var m = Get(c);
                if (like ? m.Likes.Add(c.Me.Id) : m.Likes.Remove(c.Me.Id))
                    if (like) Note(m, c.Me, 1, 0, "", m.UserId);
                return new { liked = m.Likes.Contains(c.Me.Id), like_count = m.Likes.Count };
            });
        api.On("POST", "/moments/{id:long}/comments", c =>
        {
            var m = Get(c);
            var content = c.Str("content").Trim();
            if (content.Length == 0) throw new ApiError("评论不能为空");
            var comment = (s.NextId(), c.Me.Id, c.Long("reply_user_id"), content, Store.Now());
            m.Comments.Add(comment);
            Note(m, c.Me, 2, comment.Item1, content, m.UserId);
            if (comment.Item3 != 0 && comment.Item3 != m.UserId) Note(m, c.Me, 2, comment.Item1, content, comment.Item3);
            return new { comment_id = comment.Item1.ToString() };
        });
        api.On("DELETE", "/moments/{id:long}/comments/{cid:long}", c =>
        {
            var m = Get(c);
            var removed = m.Comments.RemoveAll(x => x.Id == c.RouteLong("cid") && (x.UserId == c.Me.Id || m.UserId == c.Me.Id));
            if (removed == 0) throw new ApiError("评论不存在", 404, 404);
            return new { };
        });
        api.On("DELETE", "/moments/{id:long}", c =>
        {
            var m = Get(c);
            if (m.UserId != c.Me.Id) throw new ApiError("只能删除自己的动态", 403, 403);
            s.Moments.Remove(m.Id);
            return new { };
        });
        api.On("GET", "/moments/notifications/unread-count", c => new { unread_count = s.MomentNotes.Count(n => n.To == c.Me.Id && !n.Read) });
        api.On("GET", "/moments/notifications", c =>
        {
            var cursor = c.QueryLong("cursor");
            var limit = Math.Clamp(c.QueryInt("limit", 20), 1, 50);
            var list = s.MomentNotes.Where(n => n.To == c.Me.Id && (cursor == 0 || n.Id < cursor)).OrderByDescending(n => n.Id).ToList();
            return new
            {
                list = list.Take(limit).Select(n => new
                {
                    notification_id = n.Id.ToString(), moment_id = n.MomentId.ToString(), comment_id = n.CommentId == 0 ? "" : n.CommentId.ToString(), from_user_id = n.From.ToString(),
                    from_nickname = s.Users[n.From].Nickname, from_avatar = s.AvatarUrl(s.Users[n.From].Avatar), interaction_type = n.Type, content = n.Content, is_read = n.Read, created_at = Store.Iso(n.At)
                }).ToList(),
                next_cursor = list.Take(limit).LastOrDefault().Id.ToString(), has_more = list.Count > limit
            };
        });
        api.On("POST", "/moments/notifications/read", c =>
        {
            for (var i = 0; i < s.MomentNotes.Count; i++)
                if (s.MomentNotes[i].To == c.Me.Id) s.MomentNotes[i] = s.MomentNotes[i] with { Read = true };
            return new { unread_count = 0 };
        });
    }

    private static void MapCalls(Api api, Store s)
    {
        var calls = s.Calls;
        // A call record in the chat, with the statuses the client draws (3 rejected, 4 cancelled,
        // 5 ended, 6 not answered); the caller's own devices get it too, as it was not sent by them.
        void CallMessage(CallSession call, int status, long duration, long operatorId)
        {
            if (call.GroupId != 0) return;
            var record = s.Post(s.Users[call.Caller], 1, call.Callee.ToString(), 12, Store.Json(new
            {
                call_type = call.Type, status, duration_seconds = duration, caller_uid = call.Caller.ToString(), callee_uid = call.Callee.ToString(),
                operator_uid = operatorId.ToString(), end_reason = call.EndReason
            }));
            s.Hub.Push(call.Caller, "message.new", s.MessageJson(record, call.Caller));
        }
        // A group call is announced in the group as a record members can join from; it reads as ended once the call is.
        void GroupCallMessage(CallSession call, User starter, string clientMsgId)
        {
            var content = Store.Json(new { scope = "group", call_type = call.Type, call_session_id = call.Id.ToString(), status = call.Status == 3 ? 2 : 1, ended = call.Status == 3 });
            if (s.Messages.GetValueOrDefault(call.MessageId) is { } record)
            {
                (record.Content, record.Version) = (content, record.Version + 1);
                foreach (var uid in s.Participants(record.Conv)) s.Hub.Push(uid, "message.edited", s.MessageJson(record, uid));
                return;
            }
            record = s.Post(starter, 2, call.GroupId.ToString(), 12, content, clientMsgId);
            call.MessageId = record.Id;
            s.Hub.Push(starter.Id, "message.new", s.MessageJson(record, starter.Id));
        }
        api.On("POST", "/calls/private/start", c =>
        {
            var callee = s.RequireUser(c.Long("to_user_id", "callee_uid", "peer_id"));
            if (callee.Id == c.Me.Id || callee.SystemType.Length > 0) throw new ApiError("不能呼叫该用户");
            if (calls.Sessions.Values.Any(x => x.Status != 3 && (x.Callee == callee.Id || x.Caller == callee.Id) && x.GroupId == 0)) throw new ApiError("对方正在通话中");
            var call = new CallSession { Id = s.NextId(), Caller = c.Me.Id, Callee = callee.Id, Type = c.Int("call_type") == 2 ? 2 : 1, ActiveDevice = c.Context.Request.Headers["X-Device-Id"].ToString() };
            call.Members[c.Me.Id] = (true, call.Type == 2, Store.Now());
            calls.Sessions[call.Id] = call;
            calls.Notify(call, "call.invite", [callee.Id]);
            return calls.Json(call, c.Me.Id);
        });
        void End(CallSession call, User me, string eventName, string reason)
        {
            if (call.Status == 3) return;
            var talked = call.Status == 2 ? Store.Now() - call.CreatedAt : 0;
            (call.Status, call.EndReason) = (3, reason);
            calls.Notify(call, eventName, calls.Everyone(call).Where(uid => uid != me.Id));
            CallMessage(call, eventName switch { "call.rejected" => 3, "call.canceled" => reason == "timeout" ? 6 : 4, _ => 5 }, talked, me.Id);
        }
        api.On("POST", "/calls/private/accept", c =>
        {
            var call = calls.Require(c.Me, c.Str("session_id"));
            if (call.Callee != c.Me.Id || call.Status != 1) throw new ApiError("通话已结束");
            call.Status = 2;
            call.CreatedAt = Store.Now();
            call.Members[c.Me.Id] = (true, call.Type == 2, Store.Now());
            calls.Notify(call, "call.accepted", [call.Caller]);
            return calls.Json(call, c.Me.Id);
        });
        foreach (var (path, eventName) in new[] { ("reject", "call.rejected"), ("cancel", "call.canceled"), ("hangup", "call.ended") })
            api.On("POST", "/calls/private/" + path, c =>
            {
                var call = calls.Require(c.Me, c.Str("session_id"));
                End(call, c.Me, eventName, c.Str("reason") is { Length: > 0 } r ? r : path);
                return calls.Json(call, c.Me.Id);
            });
        api.On("POST", "/calls/private/heartbeat", c => calls.Json(calls.Require(c.Me, c.Str("session_id")), c.Me.Id));
        api.On("POST", "/calls/private/status", c => calls.Json(calls.Require(c.Me, c.Str("session_id")), c.Me.Id));
        api.On("POST", "/calls/private/signal", c =>
        {
            var call = calls.Require(c.Me, c.Str("session_id"));
            var peer = call.Caller == c.Me.Id ? call.Callee : call.Caller;
            var signal = (s.NextId(), c.Me.Id, peer, c.Str("kind"), c.Node("payload")?.DeepClone());
            call.Signals.Add(signal);
            s.Hub.Push(peer, "call.signal", new { session_id = call.Id.ToString(), signal_id = signal.Item1.ToString(), from_uid = c.Me.Id.ToString(), kind = signal.Item4, payload = signal.Item5 });
            return new { signal_id = signal.Item1.ToString() };
        });
        api.On("POST", "/calls/private/signals/sync", c => calls.GroupSignalSync(c.Me, c.Str("session_id"), c.Str("after_id")));

        api.On("POST", "/calls/group/start", c =>
        {
            var group = s.RequireGroup(c.Long("group_id"));
            if (!group.Members.ContainsKey(c.Me.Id)) throw new ApiError("你不是群成员", 403, 403);
            var call = calls.Sessions.Values.LastOrDefault(x => x.GroupId == group.Id && x.Status != 3);
            if (call is null)
            {
                call = new CallSession { Id = s.NextId(), Caller = c.Me.Id, GroupId = group.Id, Type = c.Int("call_type") == 2 ? 2 : 1, Status = 2 };
                calls.Sessions[call.Id] = call;
                GroupCallMessage(call, c.Me, c.Str("client_msg_id"));
            }
            // Starting where a call already runs joins it, so the others hear of the new member.
            return Joined(call, c.Me);
        });
        object Joined(CallSession call, User me)
        {
            call.Members[me.Id] = (true, call.Type == 2, Store.Now());
            calls.Notify(call, "call.group.member_joined", calls.Everyone(call).Where(uid => uid != me.Id), new { session_id = call.Id.ToString(), group_id = call.GroupId.ToString(), member = new { user_id = me.Id.ToString(), nickname = me.Nickname, avatar = s.AvatarUrl(me.Avatar), mic_enabled = true, camera_enabled = call.Type == 2 } });
            calls.Notify(call, "call.group.presence", calls.Everyone(call));
            return calls.Json(call, me.Id);
        }
        api.On("POST", "/calls/group/join", c =>
        {
            var call = calls.Require(c.Me, c.Str("session_id"));
            if (call.Status == 3) throw new ApiError("群通话已结束");
            return Joined(call, c.Me);
        });
        api.On("POST", "/calls/group/leave", c =>
        {
            var call = calls.Require(c.Me, c.Str("session_id"));
            call.Members.Remove(c.Me.Id);
            calls.Notify(call, "call.group.member_left", calls.Everyone(call), new { session_id = call.Id.ToString(), group_id = call.GroupId.ToString(), member = new { user_id = c.Me.Id.ToString() } });
            if (call.Members.Count == 0)
            {
                call.Status = 3;
                calls.Notify(call, "call.group.ended", calls.Everyone(call));
                GroupCallMessage(call, c.Me, "");
            }
            calls.Notify(call, "call.group.presence", calls.Everyone(call));
            return calls.Json(call, c.Me.Id);
        });
        api.On("POST", "/calls/group/status", c => calls.Json(calls.Require(c.Me, c.Str("session_id")), c.Me.Id));
        api.On("POST", "/calls/group/presence", c => calls.GroupPresence(c.Me, c.Long("group_id")));
        api.On("POST", "/calls/group/media-state", c =>
        {
            var call = calls.Require(c.Me, c.Str("session_id"));
            if (!call.Members.ContainsKey(c.Me.Id)) throw new ApiError("你已离开群通话");
            call.Members[c.Me.Id] = (c.Bool("microphone_enabled") ?? true, c.Bool("camera_enabled") ?? false, Store.Now());
            calls.Notify(call, "call.group.media_state", calls.Everyone(call).Where(uid => uid != c.Me.Id), new { session_id = call.Id.ToString(), group_id = call.GroupId.ToString(), member = new { user_id = c.Me.Id.ToString(), mic_enabled = call.Members[c.Me.Id].Mic, camera_enabled = call.Members[c.Me.Id].Camera } });
            return calls.Json(call, c.Me.Id);
        });
        api.On("POST", "/calls/group/signal", c =>
        {
            var call = calls.Require(c.Me, c.Str("session_id"));
            var to = c.Long("to_user_id");
            var signal = (s.NextId(), c.Me.Id, to, c.Str("kind"), c.Node("payload")?.DeepClone());
            call.Signals.Add(signal);
            foreach (var uid in to == 0 ? call.Members.Keys.Where(uid => uid != c.Me.Id) : [to])
                s.Hub.Push(uid, "call.group.signal", new { session_id = call.Id.ToString(), group_id = call.GroupId.ToString(), signal_id = signal.Item1.ToString(), from_uid = c.Me.Id.ToString(), kind = signal.Item4, payload = signal.Item5 });
            return new { signal_id = signal.Item1.ToString() };
        });
    }
}
