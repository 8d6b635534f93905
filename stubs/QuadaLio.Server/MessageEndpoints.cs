// Stand-in backend for the QuadaLio client: history, sync, read state, pins, reactions, edits,
// forward bundles, batch send, sessions and session groups.
using System.Text.Json.Nodes;

namespace QuadaLio.Server;

public static class MessageEndpoints
{
    public static void Map(Api api)
    {
        var s = api.Store;
        Conversation Conv(Call c, string targetKey = "target_id") => s.Conversation(c.Me, c.QueryInt("chat_type", 0) is > 0 and var ct ? ct : c.Int("chat_type"),
            c.Query(targetKey) is { Length: > 0 } q ? q : c.Str(targetKey));

        api.On("GET", "/messages/history", c =>
        {
            var conv = Conv(c);
            var before = c.QueryLong("before_seq");
            var limit = Math.Clamp(c.QueryInt("limit", 50), 1, 200);
            var older = s.Visible(conv, c.Me.Id).Where(m => before <= 0 || m.Seq < before).ToList();
            return s.HistoryPage(conv, c.Me.Id, older.TakeLast(limit), older.Count > limit, c.Query("with_group_info") is "1" or "true");
        });
        api.On("GET", "/messages/history-by-direction", c =>
        {
            var conv = Conv(c);
            var anchor = c.QueryLong("anchor_seq");
            var limit = Math.Clamp(c.QueryInt("limit", 50), 1, 200);
            var visible = s.Visible(conv, c.Me.Id);
            var down = c.Query("direction") is "down" or "after" or "newer";
            var part = down ? visible.Where(m => m.Seq > anchor).ToList() : visible.Where(m => anchor <= 0 || m.Seq < anchor).ToList();
            return s.HistoryPage(conv, c.Me.Id, down ? part.Take(limit) : part.TakeLast(limit), part.Count > limit, c.Query("with_group_info") is "1" or "true");
        });
        object Sync(Call c, Conversation conv)
        {
            var after = c.QueryLong("after_seq");
            var limit = Math.Clamp(c.QueryInt("limit", 80), 1, 500);
            var newer = s.Visible(conv, c.Me.Id).Where(m => m.Seq > after).ToList();
            return s.HistoryPage(conv, c.Me.Id, newer.Take(limit), newer.Count > limit, c.Query("with_group_info") is "1" or "true");
        }
        api.On("GET", "/sync/group", c => Sync(c, s.Conversation(c.Me, 2, c.Query("group_id"))));
        api.On("GET", "/sync/private", c => Sync(c, s.Conversation(c.Me, 1, c.Query("peer_id"))));
        api.On("GET", "/messages/context", c =>
        {
            var conv = Conv(c);
            var visible = s.Visible(conv, c.Me.Id);
            var index = visible.FindIndex(m => m.Id.ToString() == c.Query("msg_id"));
            if (index < 0) throw new ApiError("消息不存在", 404, 404);
            var before = c.QueryInt("before_limit", 20);
            var after = c.QueryInt("after_limit", 20);
            var start = Math.Max(0, index - before);
            var page = visible.Skip(start).Take(index - start + 1 + after).ToList();
            return new
            {
                messages = page.Select(m => s.MessageJson(m, c.Me.Id)).ToList(), chat_type = conv.ChatType, target_id = s.TargetFor(conv, c.Me.Id),
                anchor_msg_id = visible[index].Id.ToString(), anchor_seq = visible[index].Seq.ToString(), anchor_index = index - start,
                has_more_before = start > 0, has_more_after = index + after + 1 < visible.Count
            };
        });

        api.On("GET", "/messages/pins", c =>
        {
            var conv = Conv(c);
            return Api.Page(c, conv.Pins.Keys.Select(id => s.Messages[id]).Where(m => !m.Revoked && m.Seq > conv.ClearSeq.GetValueOrDefault(c.Me.Id)).OrderByDescending(m => m.Seq).Select(m => PinJson(s, m, conv, c.Me.Id)));
        });
        foreach (var pin in new[] { true, false })
            api.On(pin ? "PUT" : "DELETE", "/messages/{id}/pin", c =>
            {
                var m = s.RequireMessage(c, c.RouteLong("id"));
                var conv = m.Conv;
                if (pin) conv.Pins[m.Id] = c.Me.Id; else conv.Pins.Remove(m.Id);
                foreach (var uid in s.Participants(conv))
                    s.Hub.Push(uid, "message.pin.changed", new { msg_id = m.Id.ToString(), chat_type = conv.ChatType, target_id = s.TargetFor(conv, uid), pinned = pin, pin = pin ? PinJson(s, m, conv, uid) : null });
                return new { pinned = pin, msg_id = m.Id.ToString() };
            });

        foreach (var add in new[] { true, false })
            api.On(add ? "PUT" : "DELETE", "/messages/{id}/reaction", c =>
            {
                var m = s.RequireMessage(c, c.RouteLong("id"));
                if (add)
                {
                    var reaction = c.Str("reaction").Trim();
                    if (reaction.Length == 0) throw new ApiError("请选择表情");
                    m.Reactions[c.Me.Id] = reaction;
                }
                else m.Reactions.Remove(c.Me.Id);
                var conv = m.Conv;
                foreach (var uid in s.Participants(conv).Where(uid => uid != c.Me.Id))
                    s.Hub.Push(uid, "message.reaction.changed", ReactionEvent(s, m, conv, c.Me, uid));
                return ReactionEvent(s, m, conv, c.Me, c.Me.Id);
            });
        // The client reads the batch's data as the list of summaries itself.
        api.On("POST", "/messages/reactions/batch", c =>
            c.List("msg_ids").Select(id => long.TryParse(id, out var mid) ? s.Messages.GetValueOrDefault(mid) : null)
                .Where(m => m is not null && s.Participants(m.Conv).Contains(c.Me.Id))
                .Select(m => s.ReactionSummary(m!, c.Me.Id)).ToList());

        api.On("PUT", "/messages/{id}/edit", c =>
        {
            var m = s.RequireMessage(c, c.RouteLong("id"));
            if (m.From != c.Me.Id) throw new ApiError("只能编辑自己的消息", 403, 403);
            if (m.Revoked) throw new ApiError("消息已撤回");
            var content = c.Node("content");
            m.Content = content is JsonValue ? c.Str("content") : content?.ToJsonString() ?? Store.Json(new { text = c.Str("text") });
            m.Version++;
            var conv = m.Conv;
            foreach (var uid in s.Participants(conv)) s.Hub.Push(uid, "message.edited", s.MessageJson(m, uid));
            return s.MessageJson(m, c.Me.Id);
        });

        api.On("POST", "/messages/forward-bundle", c =>
        {
            var source = s.Conversation(c.Me, c.Int("source_chat_type"), c.Str("source_target_id"));
            var items = c.List("msg_ids").Select(id => source.Messages.FirstOrDefault(m => m.Id.ToString() == id && !m.Revoked)).Where(m => m is not null).ToList();
            if (items.Count == 0) throw new ApiError("请选择要转发的消息");
            var title = source.ChatType == 2 ? "群聊的聊天记录" : "聊天记录";
            var content = Store.Json(new
            {
                title,
                items = items.Select(m => new { msg_id = m!.Id.ToString(), from_uid = m.From.ToString(), from_nickname = s.Users[m.From].Nickname, msg_type = m.Type, content = m.Content, send_time = m.SendTime, preview = Store.Preview(m) }).ToList(),
                summary = items.Take(3).Select(m => s.Users[m!.From].Nickname + ": " + Store.Preview(m)).ToList()
            });
            var message = s.Post(c.Me, c.Int("target_chat_type"), c.Str("target_id"), 16, content, c.Str("client_msg_id"));
            return new { message = s.MessageJson(message, c.Me.Id) };
        });

        var tasks = new List<(long Id, long Owner, string ClientBatchId, long CreatedAt, List<(string Target, int ChatType, string Status, string Error, string MessageId)> Items, int Type, string Content)>();
        api.On("POST", "/messages/batch-send", c =>
        {
            var items = new List<(string, int, string, string, string)>();
            foreach (var target in c.Node("targets") as JsonArray ?? [])
            {
                var targetId = target?["target_id"]?.ToString() ?? "";
                var chatType = int.TryParse(target?["chat_type"]?.ToString(), out var ct) ? ct : 1;
                try
                {
                    var m = s.Post(c.Me, chatType, targetId, c.Int("message_type", "msg_type"), c.Str("content"), target?["client_message_id"]?.ToString() ?? "");
                    items.Add((targetId, chatType, "sent", "", m.Id.ToString()));
                }
                catch (ApiError error) { items.Add((targetId, chatType, "failed", error.Message, "")); }
            }
            var task = (s.NextId(), c.Me.Id, c.Str("client_batch_id"), Store.Now(), items, c.Int("message_type", "msg_type"), c.Str("content"));
            tasks.Add(task);
            return new { batch_id = task.Item1.ToString(), task = BatchJson(task), messages = items.Where(i => i.Item3 == "sent").Select(i => new { chat_type = i.Item2, to_id = i.Item1, msg_id = i.Item5 }) };
        });
        object BatchJson((long Id, long Owner, string ClientBatchId, long CreatedAt, List<(string Target, int ChatType, string Status, string Error, string MessageId)> Items, int Type, string Content) t) => new
        {
            task_id = t.Id.ToString(), id = t.Id.ToString(), batch_id = t.Id.ToString(), client_batch_id = t.ClientBatchId, status = "completed",
            total_count = t.Items.Count, success_count = t.Items.Count(i => i.Status == "sent"), failed_count = t.Items.Count(i => i.Status != "sent"),
            total_targets = t.Items.Count, processed_targets = t.Items.Count, failure_count = t.Items.Count(i => i.Status != "sent"),
            msg_type = t.Type, content = t.Content,
            content_preview = t.Items.Where(i => i.MessageId.Length > 0).Select(i => Store.Preview(s.Messages[long.Parse(i.MessageId)])).FirstOrDefault() ?? "",
            created_at = Store.Iso(t.CreatedAt)
        };
        api.On("GET", "/messages/batch-send/tasks", c => Api.Page(c, tasks.Where(t => t.Owner == c.Me.Id).OrderByDescending(t => t.Id).Select(BatchJson)));
        api.On("GET", "/messages/batch-send/tasks/{id}", c =>
        {
            var task = tasks.FirstOrDefault(t => t.Id == c.RouteLong("id") && t.Owner == c.Me.Id);
            if (task.Items is null) throw new ApiError("任务不存在", 404, 404);
            var status = c.Query("status");
            var page = (dynamic)Api.Page(c, task.Items.Where(i => status.Length == 0 || i.Status == status).Select(i => new
            {
                to_id = i.Target, chat_type = i.ChatType, status = i.Status, error = i.Error, msg_id = i.MessageId,
                name = i.ChatType == 2 ? s.Groups.GetValueOrDefault(long.Parse(i.Target))?.Name ?? "" : s.Users.GetValueOrDefault(long.Parse(i.Target))?.Nickname ?? ""
            }));
            return new { task = BatchJson(task), items = page.list, total = page.total, page = page.page, page_size = page.page_size, has_more = page.has_more };
        });

        api.On("POST", "/reports", c => new { report_id = s.NextId().ToString(), status = "received" });

        api.On("POST", "/sync/ack", c =>
        {
            var conv = Conv(c);
            var readSeq = Math.Max(c.Long("read_seq"), 0);
            var ids = c.List("read_msg_ids");
            foreach (var id in ids)
                if (conv.Messages.FirstOrDefault(m => m.Id.ToString() == id) is { } m) readSeq = Math.Max(readSeq, m.Seq);
            var before = conv.ReadSeq.GetValueOrDefault(c.Me.Id);
            s.MarkRead(c.Me, conv, readSeq, ids);
            var now = conv.ReadSeq.GetValueOrDefault(c.Me.Id);
            return new
            {
                ack_seq = Math.Max(c.Long("ack_seq"), now).ToString(), read_seq = now.ToString(), delivered_seq = conv.LastSeq.ToString(),
                receipt_version = 1, read_receipts_applied = (int)Math.Max(0, now - before), message = ""
            };
        });
        // Sessions use the legacy paged reads; friends the revision snapshot and delta (ListSync.cs).
        api.On("GET", "/sync/capabilities", _ => new
        {
            protocol = 1,
            domains = new { sessions = new { snapshot = false, recent_preview = true }, friends = new { snapshot = true, relationship_delta = true } }
        });

        api.On("GET", "/sessions", c => Api.Page(c, s.SessionRows(c.Me, c.Query("session_group_id")), 100));
        // The first-page preview the list sync asks for at startup (full sync stays on the paged list).
        api.On("GET", "/sessions/sync", c => new { mode = "recent_history", changes = s.SessionRows(c.Me).Take(c.QueryInt("page_size", 50)).ToList() });
        api.On("GET", "/search", c =>
        {
            var keyword = c.Query("keyword").Trim();
            if (keyword.Length == 0) return new { list = new List<object>(), total = 0 };
            var hits = s.Conversations.Values.Where(conv => s.Participants(conv).Contains(c.Me.Id))
                .SelectMany(conv => s.Visible(conv, c.Me.Id).Where(m => !m.Revoked && m.Type is 1 or 7 or 15 && Store.TextOf(m.Content).Contains(keyword, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(m => m.SendTime).Select(m => s.MessageJson(m, c.Me.Id)).ToList();
            return Api.Page(c, hits);
        });
        api.On("PUT", "/sessions/{ct}/{id}/setting", c =>
        {
            var conv = s.Conversation(c.Me, (int)c.RouteLong("ct"), c.Route("id"));
            var state = s.SessionState(c.Me.Id, conv.Id);
            state.Pinned = c.Bool("is_pinned", "pinned") ?? state.Pinned;
            state.Muted = c.Bool("is_muted", "muted") ?? state.Muted;
            if (c.Node("session_group_id", "group_id") is not null) state.GroupId = c.Str("session_group_id", "group_id");
            if (conv.ChatType == 1 && s.Friends.TryGetValue((c.Me.Id, long.Parse(c.Route("id"))), out var friend))
                (friend.Pinned, friend.Muted) = (state.Pinned, state.Muted);
            s.ListChanged("sessions", c.Me.Id);
            return new { is_pinned = state.Pinned, is_muted = state.Muted, session_group_id = state.GroupId };
        });
        api.On("DELETE", "/sessions/{ct}/{id}", c =>
        {
            var conv = s.Conversation(c.Me, (int)c.RouteLong("ct"), c.Route("id"));
            s.SessionState(c.Me.Id, conv.Id).Hidden = true;
            s.ListChanged("sessions", c.Me.Id);
            return new { };
        });
        api.On("POST", "/messages/clear", c =>
        {
            var conv = Conv(c);
            conv.ClearSeq[c.Me.Id] = conv.LastSeq;
            s.ListChanged("sessions", c.Me.Id);
            return new { clear_seq = conv.LastSeq.ToString(), chat_type = conv.ChatType, target_id = s.TargetFor(conv, c.Me.Id) };
        });

        List<(string Id, string Name, int Sort)> Groups(Call c) => s.SessionGroups.TryGetValue(c.Me.Id, out var list) ? list : s.SessionGroups[c.Me.Id] = [];
        object GroupRow(Call c, (string Id, string Name, int Sort) g) => new
        {
            id = g.Id, name = g.Name, sort = g.Sort,
            session_count = s.Sessions.Count(kv => kv.Key.Item1 == c.Me.Id && kv.Value.GroupId == g.Id && !kv.Value.Hidden),
            unread_count = s.Conversations.Values.Where(conv => s.Sessions.GetValueOrDefault((c.Me.Id, conv.Id)) is { Hidden: false } st && st.GroupId == g.Id)
                .Sum(conv => s.Unread(conv, c.Me.Id))
        };
        api.On("GET", "/sessions/groups", c => Api.Page(c, Groups(c).OrderBy(g => g.Sort).Select(g => GroupRow(c, g)), 100));
        api.On("POST", "/sessions/groups", c =>
        {
            var name = c.Str("name").Trim();
            if (name.Length == 0) throw new ApiError("请输入分组名称");
            // A name already in use answers that group: 同名分组不会重复创建.
            if (Groups(c).FindIndex(g => g.Name == name) is var same and >= 0) return GroupRow(c, Groups(c)[same]);
            var group = (s.NextId().ToString(), name, c.Int("sort"));
            Groups(c).Add(group);
            return GroupRow(c, group);
        });
        api.On("PUT", "/sessions/groups/{id}", c =>
        {
            var list = Groups(c);
            var index = list.FindIndex(g => g.Id == c.Route("id"));
            if (index < 0) throw new ApiError("分组不存在", 404, 404);
            if (list.Any(g => g.Id != list[index].Id && g.Name == c.Str("name").Trim())) throw new ApiError("分组名称已存在");
            list[index] = (list[index].Id, c.Str("name").Trim() is { Length: > 0 } n ? n : list[index].Name, c.Node("sort") is null ? list[index].Sort : c.Int("sort"));
            return GroupRow(c, list[index]);
        });
        api.On("DELETE", "/sessions/groups/{id}", c =>
        {
            Groups(c).RemoveAll(g => g.Id == c.Route("id"));
            foreach (var state in s.Sessions.Where(kv => kv.Key.Item1 == c.Me.Id && kv.Value.GroupId == c.Route("id")))
                state.Value.GroupId = "";
            s.ListChanged("sessions", c.Me.Id);
            return new { };
        });
    }

    private static object PinJson(Store s, Message m, Conversation conv, long viewer) => new
    {
        id = m.Id.ToString(), msg_id = m.Id.ToString(), chat_type = conv.ChatType, target_id = s.TargetFor(conv, viewer), conversation_id = conv.Id,
        from_uid = m.From.ToString(), from_nickname = s.Users[m.From].Nickname, msg_type = m.Type, content = m.Content,
        content_preview = Store.Preview(m), pinned_by = conv.Pins.GetValueOrDefault(m.Id).ToString(), pinned_at = Store.Iso(Store.Now()),
        updated_at = Store.Iso(Store.Now()), conversation_seq = m.Seq.ToString()
    };

    private static object ReactionEvent(Store s, Message m, Conversation conv, User actor, long viewer) => new
    {
        @event = "message.reaction.changed", msg_id = m.Id.ToString(), chat_type = conv.ChatType, target_id = s.TargetFor(conv, viewer),
        user_id = actor.Id.ToString(), user_avatar = s.AvatarUrl(actor.Avatar), reaction = m.Reactions.GetValueOrDefault(actor.Id, ""),
        summary = s.ReactionSummary(m, viewer)
    };
}
