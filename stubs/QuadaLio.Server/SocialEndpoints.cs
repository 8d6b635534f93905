// Stand-in backend for the QuadaLio client: friends, applications, blacklist, tags, user search,
// groups with roles and mutes, and friend/group QR codes.
using System.Text.Json.Nodes;

namespace QuadaLio.Server;

public sealed partial class Store
{
    public readonly Dictionary<long, GomokuGame> Games = [];
    public readonly Dictionary<string, (string Kind, long Id)> QrTokens = [];

    public IEnumerable<long> FriendIds(long userId) => Friends.Keys.Where(k => k.Item1 == userId).Select(k => k.Item2).ToList();
    public bool AreFriends(long a, long b) => Friends.ContainsKey((a, b)) && Friends.ContainsKey((b, a));

    public object FriendJson(User me, User u)
    {
        var f = Friends.GetValueOrDefault((me.Id, u.Id)) ?? new Friendship();
        var shown = f.Remark.Length > 0 ? f.Remark : u.Nickname;
        return new
        {
            id = u.Id.ToString(), user_id = me.Id.ToString(), friend_id = u.Id.ToString(), username = u.Username, nickname = u.Nickname,
            remark = f.Remark, avatar = AvatarUrl(u.Avatar), mobile = u.Mobile, bio = u.Bio, initial = shown.Length > 0 ? shown[..1].ToUpperInvariant() : "#",
            gender = u.Gender, status = u.Status, is_black = f.Black, is_muted = f.Muted, is_pinned = f.Pinned,
            online_status = Online(u.Id) ? 1 : 0, offline_at = Iso(Now()), created_at = Iso(f.CreatedAt), updated_at = Iso(f.CreatedAt),
            pretty_number = u.PrettyNumber, tags = f.Tags.Select(t => new { id = t, name = t }).ToList(),
            last_login_ip = "127.0.0.1", last_login_region = "本机"
        };
    }

    public object GroupJson(Group g, long viewer)
    {
        var me = g.Members.GetValueOrDefault(viewer);
        bool Flag(string name, bool fallback = false) => g.Settings[name] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;
        var state = Sessions.GetValueOrDefault((viewer, Conversations.GetValueOrDefault("g_" + g.Id)?.Id ?? ""));
        return new
        {
            id = g.Id.ToString(), name = g.Name, owner_id = g.OwnerId.ToString(), avatar = AvatarUrl(g.Avatar), description = g.Description, notice = g.Notice,
            member_limit = 500, group_type = 1, status = g.Dissolved ? 0 : 1, group_type_label = "普通群",
            role = me?.Role ?? 0, my_role = me?.Role ?? 0, role_label = RoleLabel(me?.Role ?? 0), my_role_label = RoleLabel(me?.Role ?? 0),
            is_owner = me?.Role == 3, is_admin = me?.Role >= 2, is_muted = state?.Muted ?? false, is_pinned = state?.Pinned ?? false,
            is_member = me is not null, can_apply = me is null, join_requires_approval = Flag("join_requires_approval"),
            allow_member_revoke = Flag("allow_member_revoke"), all_muted = Flag("all_muted"),
            message_rate_limit = g.Settings["message_rate_limit"] is JsonValue rate && rate.TryGetValue<int>(out var r) ? r : 0,
            forbid_links = Flag("forbid_links"), screenshot_notice_enabled = Flag("screenshot_notice_enabled"),
            allow_member_invite = Flag("allow_member_invite", true), forbid_member_add_friend = Flag("forbid_member_add_friend"),
            show_member_count = Flag("show_member_count", true), enable_group_qr_code = Flag("enable_group_qr_code", true),
            new_member_history_enabled = Flag("new_member_history_enabled", true),
            group_owner_admin_remove_tip_hidden_enabled = Flag("group_owner_admin_remove_tip_hidden_enabled"),
            group_owner_admin_send_mute_tip_hidden_enabled = Flag("group_owner_admin_send_mute_tip_hidden_enabled"),
            group_owner_admin_invite_tip_enabled = Flag("group_owner_admin_invite_tip_enabled"),
            my_send_muted_until = me is { MutedUntil: > 0 } && me.MutedUntil > Now() ? Iso(me.MutedUntil) : null,
            is_send_muted = me is not null && me.MutedUntil > Now(), my_nickname = me?.Nickname ?? "", my_send_mute_reason = me?.MuteReason ?? "",
            apply_blocked_reason = "", member_count = Flag("show_member_count", true) || me?.Role >= 2 ? g.Members.Count.ToString() : "", created_at = Iso(g.CreatedAt), updated_at = Iso(g.CreatedAt),
            preview_members = g.Members.Values.OrderByDescending(m => m.Role).Take(9).Select(m => new
            {
                user_id = m.UserId.ToString(), nickname = m.Nickname.Length > 0 ? m.Nickname : Users[m.UserId].Nickname,
                avatar = AvatarUrl(Users[m.UserId].Avatar), role = m.Role, role_label = RoleLabel(m.Role), joined_at = Iso(m.JoinedAt)
            }).ToList()
        };
    }

    public object MemberJson(Group g, Member m) => new
    {
        id = m.UserId.ToString(), group_id = g.Id.ToString(), user_id = m.UserId.ToString(),
        nickname = m.Nickname.Length > 0 ? m.Nickname : Users[m.UserId].Nickname, group_nickname = m.Nickname, user_nickname = Users[m.UserId].Nickname,
        avatar = AvatarUrl(Users[m.UserId].Avatar), username = Users[m.UserId].Username, role = m.Role, role_label = RoleLabel(m.Role),
        is_member = true, is_admin = m.Role >= 2, is_owner = m.Role == 3,
        joined_at = Iso(m.JoinedAt), send_muted_until = m.MutedUntil > Now() ? Iso(m.MutedUntil) : null, send_mute_reason = m.MuteReason,
        is_send_muted = m.MutedUntil > Now(), online_status = Online(m.UserId) ? 1 : 0
    };

    public void MakeFriends(long a, long b)
    {
        Friends.TryAdd((a, b), new Friendship());
        Friends.TryAdd((b, a), new Friendship());
        ListChanged("friends", a, b);
    }

    /// <summary>A group change: a notice message in the group (type 2, which the client draws as a tip; a JsonObject is sent as the tip itself) and a list refresh for every member; the extra users (those leaving) get the notice too, and the actor gets it unless leaving.</summary>
    public void GroupNotice(Group g, User actor, object text, params long[] extraUsers)
    {
        var notice = Post(actor, 2, g.Id.ToString(), 2, text is JsonObject tip ? tip.ToJsonString() : Json(new { text }), operatorId: actor.Id);
        foreach (var uid in extraUsers.Where(uid => !g.Members.ContainsKey(uid))) Hub.Push(uid, "message.new", MessageJson(notice, uid));
        if (!extraUsers.Contains(actor.Id)) Hub.Push(actor.Id, "message.new", MessageJson(notice, actor.Id));
        foreach (var uid in g.Members.Keys.Concat(extraUsers)) ListChanged("sessions", uid);
    }

    public string QrToken(string kind, long id)
    {
        var existing = QrTokens.FirstOrDefault(kv => kv.Value == (kind, id)).Key;
        if (existing is not null) return existing;
        var token = Secret();
        QrTokens[token] = (kind, id);
        return token;
    }
}

public static class SocialEndpoints
{
    public static void Map(Api api)
    {
        var s = api.Store;
        User Peer(Call c, string route = "id") => s.RequireUser(c.RouteLong(route));
        Friendship Friend(Call c) => s.Friends.GetValueOrDefault((c.Me.Id, c.RouteLong("id"))) ?? throw new ApiError("对方不是你的好友", 404, 404);

        api.On("GET", "/friends", c => Api.Page(c, s.FriendIds(c.Me.Id).Select(id => s.Users[id]).Where(u => !s.Friends[(c.Me.Id, u.Id)].Black)
            .OrderBy(u => u.Nickname).Select(u => s.FriendJson(c.Me, u)), 100));
        api.On("GET", "/friends/blacklist", c => Api.Page(c, s.FriendIds(c.Me.Id).Where(id => s.Friends[(c.Me.Id, id)].Black).Select(id => s.FriendJson(c.Me, s.Users[id]))));
        api.On("GET", "/friends/{id:long}", c => s.FriendJson(c.Me, Peer(c)));
        api.On("DELETE", "/friends/{id:long}", c =>
        {
            var peer = Peer(c);
            s.Friends.Remove((c.Me.Id, peer.Id));
            s.Friends.Remove((peer.Id, c.Me.Id));
            s.SessionState(c.Me.Id, s.Conversation(c.Me, 1, peer.Id.ToString()).Id).Hidden = true;
            s.ListChanged("friends", c.Me.Id, peer.Id);
            s.ListChanged("sessions", c.Me.Id);
            return new { };
        });
        api.On("PUT", "/friends/{id:long}/black", c =>
        {
            var f = Friend(c);
            f.Black = c.Bool("is_black", "black", "blocked") ?? !f.Black;
            s.ListChanged("friends", c.Me.Id);
            return new { is_black = f.Black };
        });
        api.On("PUT", "/friends/{id:long}/remark", c =>
        {
            Friend(c).Remark = c.Str("remark").Trim();
            s.ListChanged("friends", c.Me.Id);
            s.ListChanged("sessions", c.Me.Id);
            return s.FriendJson(c.Me, Peer(c));
        });
        api.On("PUT", "/friends/{id:long}/tags", c =>
        {
            Friend(c).Tags = c.List("tags", "tag_names", "names").Select(t => t.Trim('"')).Select(t => t.Trim()).Where(t => t.Length > 0).Distinct().ToList();
            return s.FriendJson(c.Me, Peer(c));
        });
        api.On("GET", "/friends/tags", c => new
        {
            list = s.FriendIds(c.Me.Id).SelectMany(id => s.Friends[(c.Me.Id, id)].Tags).GroupBy(t => t)
                .Select(g => new { id = g.Key, name = g.Key, friend_count = g.Count(), count = g.Count() }).ToList()
        });
        api.On("GET", "/friends/tags/{tag}/friends", c =>
        {
            var tag = Uri.UnescapeDataString(c.Route("tag"));
            var friends = s.FriendIds(c.Me.Id).Where(id => s.Friends[(c.Me.Id, id)].Tags.Contains(tag)).Select(id => s.FriendJson(c.Me, s.Users[id])).ToList();
            var page = (dynamic)Api.Page(c, friends);
            return new { list = page.list, total = page.total, page = page.page, page_size = page.page_size, has_more = page.has_more, tag = new { id = tag, name = tag, friend_count = friends.Count } };
        });
        api.On("GET", "/users/search", c =>
        {
            var keyword = c.Query("keyword").Trim();
            var hits = s.Users.Values.Where(u => u.Id != c.Me.Id && u.SystemType.Length == 0 && keyword.Length > 0 && (
                u.AllowById && u.Id.ToString() == keyword || u.AllowByUsername && string.Equals(u.Username, keyword, StringComparison.OrdinalIgnoreCase)
                || u.AllowSearch && (u.Mobile == keyword || u.PrettyNumber == keyword || u.Nickname.Contains(keyword, StringComparison.OrdinalIgnoreCase))));
            return new { list = hits.Select(u => new { id = u.Id.ToString(), username = u.Username, nickname = u.Nickname, avatar = s.AvatarUrl(u.Avatar), mobile = "", bio = u.Bio, gender = u.Gender, status = u.Status, is_friend = s.AreFriends(c.Me.Id, u.Id), created_at = Store.Iso(u.CreatedAt), updated_at = Store.Iso(u.CreatedAt) }).ToList() };
        });

        object Apply(Call c, User to, string message)
        {
            if (to.Id == c.Me.Id || to.SystemType.Length > 0) throw new ApiError("不能添加该用户");
            if (s.AreFriends(c.Me.Id, to.Id)) throw new ApiError("你们已经是好友了");
            if (!to.RequireVerify)
            {
                s.MakeFriends(c.Me.Id, to.Id);
                return new { status = 1, added = true };
            }
            var application = s.Applications.FirstOrDefault(a => a.From == c.Me.Id && a.To == to.Id && a.Status == 0);
            if (application is null) s.Applications.Add(application = new FriendApplication { Id = s.NextId(), From = c.Me.Id, To = to.Id });
            (application.Message, application.Read, application.CreatedAt) = (message, false, Store.Now());
            s.Hub.Push(to.Id, "friend.application.new", new
            {
                application_id = application.Id.ToString(), from_user_id = c.Me.Id.ToString(), from_nickname = c.Me.Nickname, from_avatar = s.AvatarUrl(c.Me.Avatar),
                unread_count = s.Applications.Count(a => a.To == to.Id && a.Status == 0 && !a.Read), timestamp = Store.Now()
            });
            return new { status = 0, added = false, application_id = application.Id.ToString() };
        }
        api.On("POST", "/friends/applications", c => Apply(c, s.RequireUser(c.Long("to_user_id", "friend_id", "user_id", "target_id")), c.Str("message", "remark")));
        api.On("GET", "/friends/applications", c => Api.Page(c, s.Applications.Where(a => a.To == c.Me.Id || a.From == c.Me.Id).OrderByDescending(a => a.CreatedAt).Select(a => new
        {
            id = a.Id.ToString(), from_user_id = a.From.ToString(), to_user_id = a.To.ToString(), message = a.Message, status = a.Status,
            created_at = Store.Iso(a.CreatedAt), updated_at = Store.Iso(a.CreatedAt), from_user = s.Brief(s.Users[a.From]), to_user = s.Brief(s.Users[a.To])
        })));
        api.On("POST", "/friends/applications/{id}/handle", c =>
        {
            var a = s.Applications.FirstOrDefault(x => x.Id == c.RouteLong("id") && x.To == c.Me.Id) ?? throw new ApiError("申请不存在", 404, 404);
            if (a.Status != 0) throw new ApiError("申请已处理");
            var approved = c.Bool("approved", "approve", "accept") ?? false;
            a.Status = approved ? 1 : 2;
            if (approved)
            {
                s.MakeFriends(a.From, a.To);
                s.Post(s.Users[a.To], 1, a.From.ToString(), 7, Store.Json(new { text = "我们已经是好友了，开始聊天吧" }));
            }
            s.Hub.Push(a.From, approved ? "friend.application.approved" : "friend.application.rejected", new { application_id = a.Id.ToString(), from_user_id = c.Me.Id.ToString(), from_nickname = c.Me.Nickname, from_avatar = s.AvatarUrl(c.Me.Avatar), timestamp = Store.Now() });
            return new { status = a.Status };
        });
        api.On("GET", "/friends/applications/unread-count", c => new { unread_count = s.Applications.Count(a => a.To == c.Me.Id && a.Status == 0 && !a.Read) });
        api.On("POST", "/friends/applications/read", c =>
        {
            foreach (var a in s.Applications.Where(a => a.To == c.Me.Id)) a.Read = true;
            return new { unread_count = 0 };
        });
        api.On("GET", "/friends/qr-code", c => new { qr_token = s.QrToken("friend", c.Me.Id), qr_content = "impc://friend?token=" + s.QrToken("friend", c.Me.Id), user = s.Brief(c.Me) });
        User QrUser(Call c) => s.QrTokens.GetValueOrDefault(c.Str("token")) is ("friend", var uid) ? s.RequireUser(uid) : throw new ApiError("二维码无效或已过期");
        api.On("POST", "/friends/qr-code/resolve", c =>
        {
            var u = QrUser(c);
            var blocked = u.Id == c.Me.Id ? "不能添加自己" : !u.AllowQr ? "对方关闭了扫码加好友" : s.AreFriends(c.Me.Id, u.Id) ? "你们已经是好友了" : "";
            return new { to_user_id = u.Id.ToString(), username = u.Username, nickname = u.Nickname, avatar = s.AvatarUrl(u.Avatar), can_apply = blocked.Length == 0, blocked_reason = blocked };
        });
        api.On("POST", "/friends/qr-code/apply", c =>
        {
            var u = QrUser(c);
            if (!u.AllowQr) throw new ApiError("对方关闭了扫码加好友");
            return Apply(c, u, c.Str("message"));
        });

        // Groups
        Group G(Call c) => s.RequireGroup(c.RouteLong("id"));
        Member Mine(Call c, Group g, int minRole = 1) => g.Members.GetValueOrDefault(c.Me.Id) is { } m && m.Role >= minRole ? m
            : throw new ApiError(g.Members.ContainsKey(c.Me.Id) ? "没有权限" : "你不是群成员", 403, 403);
        void AddMembers(Group g, User actor, IEnumerable<long> ids)
        {
            var added = new List<User>();
            foreach (var id in ids.Distinct())
                if (s.Users.TryGetValue(id, out var u) && u.SystemType.Length == 0 && g.Members.TryAdd(id, new Member { UserId = id })) added.Add(u);
            if (added.Count > 0) s.GroupNotice(g, actor, $"{actor.Nickname} 邀请 {string.Join("、", added.Select(u => u.Nickname))} 加入了群聊");
        }
        api.On("POST", "/groups", c =>
        {
            var g = new Group { Id = s.NextId(), OwnerId = c.Me.Id, Name = c.Str("name").Trim() };
            g.Members[c.Me.Id] = new Member { UserId = c.Me.Id, Role = 3 };
            var ids = c.List("member_ids", "user_ids", "members").Select(x => long.TryParse(x, out var v) ? v : 0).Where(v => v != 0 && v != c.Me.Id).ToList();
            if (g.Name.Length == 0) g.Name = string.Join("、", new[] { c.Me.Nickname }.Concat(ids.Take(3).Select(id => s.Users.GetValueOrDefault(id)?.Nickname ?? "")));
            s.Groups[g.Id] = g;
            AddMembers(g, c.Me, ids);
            if (ids.Count == 0) s.GroupNotice(g, c.Me, $"{c.Me.Nickname} 创建了群聊");
            return s.GroupJson(g, c.Me.Id);
        });
        api.On("GET", "/groups/mine", c => Api.Page(c, s.Groups.Values.Where(g => !g.Dissolved && g.Members.ContainsKey(c.Me.Id)).OrderBy(g => g.Name).Select(g => s.GroupJson(g, c.Me.Id)), 100));
        api.On("GET", "/groups/{id:long}", c => s.GroupJson(G(c), c.Me.Id));
        api.On("PUT", "/groups/{id:long}", c =>
        {
            var g = G(c);
            Mine(c, g, 2);
            if (c.Node("name") is not null && c.Str("name").Trim().Length > 0) g.Name = c.Str("name").Trim();
            if (c.Node("notice") is not null) g.Notice = c.Str("notice");
            if (c.Node("description") is not null) g.Description = c.Str("description");
            if (c.Node("avatar") is not null) g.Avatar = c.Str("avatar");
            s.GroupNotice(g, c.Me, c.Node("notice") is not null ? $"{c.Me.Nickname} 更新了群公告" : $"{c.Me.Nickname} 修改了群资料");
            return s.GroupJson(g, c.Me.Id);
        });
        api.On("PUT", "/groups/{id:long}/settings", c =>
        {
            var g = G(c);
            Mine(c, g, 2);
            foreach (var (key, value) in c.Body) g.Settings[SettingName(key)] = value?.DeepClone();
            s.GroupNotice(g, c.Me, new JsonObject { ["text"] = $"{c.Me.Nickname} 修改了群设置", ["settings"] = new JsonObject(c.Body.Select(kv => KeyValuePair.Create(SettingName(kv.Key), kv.Value?.DeepClone()))) });
            return s.GroupJson(g, c.Me.Id);
        });
        api.On("POST", "/groups/{id:long}/avatar", c =>
        {
            var g = G(c);
            Mine(c, g, 2);
            g.Avatar = StaticFiles.Save(s, c, "groups").Path;
            return s.GroupJson(g, c.Me.Id);
        });
        api.On("GET", "/groups/{id:long}/members", c =>
        {
            var g = G(c);
            Mine(c, g);
            return Api.Page(c, g.Members.Values.OrderByDescending(m => m.Role).ThenBy(m => m.JoinedAt).Select(m => s.MemberJson(g, m)), 50);
        });
        api.On("GET", "/groups/{id:long}/members/{uid:long}/status", c =>
        {
            var g = G(c);
            var m = g.Members.GetValueOrDefault(c.RouteLong("uid"));
            return m is null ? new { is_member = false, group_id = g.Id.ToString(), user_id = c.Route("uid") } : (object)s.MemberJson(g, m);
        });
        api.On("POST", "/groups/{id:long}/members", c =>
        {
            var g = G(c);
            var mine = Mine(c, g);
            if (mine.Role == 1 && g.Settings["allow_member_invite"] is JsonValue v && !v.GetValue<bool>()) throw new ApiError("仅群主和管理员可以邀请");
            AddMembers(g, c.Me, c.List("user_ids", "member_ids").Select(x => long.TryParse(x, out var id) ? id : 0));
            return s.GroupJson(g, c.Me.Id);
        });
        api.On("DELETE", "/groups/{id:long}/members", c =>
        {
            var g = G(c);
            var mine = Mine(c, g, 2);
            var removed = c.List("user_ids", "member_ids").Select(x => long.TryParse(x, out var id) ? g.Members.GetValueOrDefault(id) : null)
                .Where(m => m is not null && m.Role < mine.Role).ToList();
            foreach (var m in removed) g.Members.Remove(m!.UserId);
            if (removed.Count > 0) s.GroupNotice(g, c.Me, $"{string.Join("、", removed.Select(m => s.Users[m!.UserId].Nickname))} 被移出了群聊", removed.Select(m => m!.UserId).ToArray());
            return s.GroupJson(g, c.Me.Id);
        });
        api.On("PUT", "/groups/{id:long}/my-nickname", c =>
        {
            var g = G(c);
            var m = Mine(c, g);
            m.Nickname = c.Str("nickname", "my_nickname").Trim();
            foreach (var uid in g.Members.Keys)
                s.Hub.Push(uid, "group.member.nickname.updated", new { group_id = g.Id.ToString(), user_id = c.Me.Id.ToString(), nickname = m.Nickname, display_nickname = m.Nickname.Length > 0 ? m.Nickname : c.Me.Nickname, timestamp = Store.Now() });
            return s.GroupJson(g, c.Me.Id);
        });
        api.On("PUT", "/groups/{id:long}/members/{uid:long}/role", c =>
        {
            var g = G(c);
            Mine(c, g, 3);
            var m = g.Members.GetValueOrDefault(c.RouteLong("uid")) ?? throw new ApiError("群成员不存在", 404, 404);
            if (m.Role == 3) throw new ApiError("不能修改群主");
            var role = c.Int("role");
            m.Role = role == 2 || c.Bool("is_admin", "admin") == true ? 2 : 1;
            foreach (var uid in g.Members.Keys)
                s.Hub.Push(uid, "group.member.role.updated", new { group_id = g.Id.ToString(), user_id = m.UserId.ToString(), @operator = c.Me.Id.ToString(), role = m.Role, role_label = Store.RoleLabel(m.Role), timestamp = Store.Now() });
            return s.MemberJson(g, m);
        });
        foreach (var mute in new[] { true, false })
            api.On(mute ? "PUT" : "DELETE", "/groups/{id:long}/members/{uid:long}/mute", c =>
            {
                var g = G(c);
                var mine = Mine(c, g, 2);
                var m = g.Members.GetValueOrDefault(c.RouteLong("uid")) ?? throw new ApiError("群成员不存在", 404, 404);
                if (m.Role >= mine.Role) throw new ApiError("没有权限");
                var seconds = c.Long("duration_seconds", "seconds", "duration");
                if (seconds <= 0 && c.Long("minutes") > 0) seconds = c.Long("minutes") * 60;
                m.MutedUntil = mute ? (seconds > 0 ? Store.Now() + seconds : 4102444800) : 0;
                m.MuteReason = mute ? c.Str("reason") : "";
                foreach (var uid in g.Members.Keys)
                    s.Hub.Push(uid, "group.member.send_mute.updated", new { group_id = g.Id.ToString(), user_id = m.UserId.ToString(), @operator = c.Me.Id.ToString(), send_muted_until = m.MutedUntil, reason = m.MuteReason, timestamp = Store.Now() });
                return s.MemberJson(g, m);
            });
        object Join(Call c, Group g)
        {
            if (g.Members.ContainsKey(c.Me.Id)) return new { joined = true, requires_approval = false, group_id = g.Id.ToString(), application_id = "", status = "joined", message = "你已在群聊中" };
            if (g.Settings["join_requires_approval"] is JsonValue v && v.GetValue<bool>())
                return new { joined = false, requires_approval = true, group_id = g.Id.ToString(), application_id = s.NextId().ToString(), status = "pending", message = "已提交入群申请，等待管理员审核" };
            g.Members[c.Me.Id] = new Member { UserId = c.Me.Id };
            s.GroupNotice(g, c.Me, $"{c.Me.Nickname} 加入了群聊");
            return new { joined = true, requires_approval = false, group_id = g.Id.ToString(), application_id = "", status = "joined", message = "已加入群聊" };
        }
        api.On("POST", "/groups/{id:long}/join", c => Join(c, G(c)));
        api.On("POST", "/groups/{id:long}/leave", c =>
        {
            var g = G(c);
            var m = Mine(c, g);
            if (m.Role == 3) throw new ApiError("群主不能退出群聊，请先解散");
            // Posted after leaving, so the group info the notice carries counts the members left.
            g.Members.Remove(c.Me.Id);
            s.GroupNotice(g, c.Me, $"{c.Me.Nickname} 退出了群聊", c.Me.Id);
            return new { };
        });
        api.On("POST", "/groups/{id:long}/dissolve", c =>
        {
            var g = G(c);
            Mine(c, g, 3);
            s.GroupNotice(g, c.Me, "群聊已解散", c.Me.Id);
            // Dissolving removes every member, so the group leaves everyone's conversation list.
            g.Members.Clear();
            g.Dissolved = true;
            return new { };
        });
        api.On("GET", "/groups/{id:long}/qr-code", c =>
        {
            var g = G(c);
            Mine(c, g);
            return new { group_id = g.Id.ToString(), name = g.Name, avatar = s.AvatarUrl(g.Avatar), qr_token = s.QrToken("group", g.Id), token = s.QrToken("group", g.Id), qr_content = "impc://group?token=" + s.QrToken("group", g.Id), expires_at = Store.Iso(Store.Now() + 7 * 86400) };
        });
        Group QrGroup(Call c) => s.QrTokens.GetValueOrDefault(c.Str("token")) is ("group", var gid) ? s.RequireGroup(gid) : throw new ApiError("二维码无效或已过期");
        api.On("POST", "/groups/qr-code/resolve", c =>
        {
            var g = QrGroup(c);
            var member = g.Members.ContainsKey(c.Me.Id);
            var closed = !QrOpen(g);
            return new { id = g.Id.ToString(), name = g.Name, avatar = s.AvatarUrl(g.Avatar), description = g.Description, member_count = g.Members.Count, is_member = member, can_apply = !member && !closed, apply_blocked_reason = member ? "你已在群聊中" : closed ? "该群已关闭二维码入群" : "" };
        });
        // 启用群二维码 off stops joining through a code; the owner's code shows, but no longer lets anyone in.
        bool QrOpen(Group g) => g.Settings["enable_group_qr_code"] is not JsonValue v || v.GetValue<bool>();
        api.On("POST", "/groups/qr-code/join", c => QrOpen(QrGroup(c)) ? Join(c, QrGroup(c)) : throw new ApiError("该群已关闭二维码入群"));
    }

    /// <summary>camelCase setting keys to the GroupListItem field names.</summary>
    private static string SettingName(string key) => key switch
    {
        "requireAgree" => "join_requires_approval",
        "enableGroupQRCode" => "enable_group_qr_code",
        "ownerAdminInviteTipEnabled" => "group_owner_admin_invite_tip_enabled",
        "ownerAdminRemoveTipHiddenEnabled" => "group_owner_admin_remove_tip_hidden_enabled",
        "ownerAdminSendMuteTipHiddenEnabled" => "group_owner_admin_send_mute_tip_hidden_enabled",
        _ => string.Concat(key.Select((ch, i) => char.IsUpper(ch) ? (i > 0 ? "_" : "") + char.ToLowerInvariant(ch) : ch.ToString()))
    };
}
