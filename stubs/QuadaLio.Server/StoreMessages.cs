// Stand-in backend for the QuadaLio client: conversations, messages with sequence numbers,
// sessions and their realtime pushes.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using QuadaLio.Shared;

namespace QuadaLio.Server;

public sealed partial class Store
{
    public static string PrivateConversationId(long a, long b) => $"p_{Math.Min(a, b)}_{Math.Max(a, b)}";

    /// <summary>The conversation between the caller and a target (1 private, 2 group); a group tip may name one who just left.</summary>
    public Conversation Conversation(User me, int chatType, string targetId, bool tip = false)
    {
        if (!long.TryParse(targetId, out var target)) throw new ApiError("会话目标无效");
        string key;
        if (chatType == 2)
        {
            var group = RequireGroup(target);
            if (!tip && !group.Members.ContainsKey(me.Id)) throw new ApiError("你不是群成员", 403, 403);
            key = "g_" + target;
        }
        else if (chatType == 1)
        {
            RequireUser(target);
            key = PrivateConversationId(me.Id, target);
        }
        else throw new ApiError("会话类型无效");
        if (!Conversations.TryGetValue(key, out var conversation))
        {
            conversation = new Conversation { Id = NextId().ToString(), Key = key, ChatType = chatType, GroupId = chatType == 2 ? target : 0, Pair = chatType == 1 ? [me.Id, target] : [] };
            Conversations[key] = conversation;
        }
        return conversation;
    }

    public IEnumerable<long> Participants(Conversation c)
        => c.ChatType == 2 ? Groups.GetValueOrDefault(c.GroupId)?.Members.Keys.ToArray() ?? [] : c.Pair.Distinct();

    /// <summary>The id the given user sees the conversation under.</summary>
    public string TargetFor(Conversation c, long viewer)
        => c.ChatType == 2 ? c.GroupId.ToString() : (c.Pair.FirstOrDefault(id => id != viewer, viewer)).ToString();

    public Message Post(User from, int chatType, string targetId, int type, string content, string clientMsgId = "", long operatorId = 0)
    {
        var conversation = Conversation(from, chatType, targetId, operatorId != 0);
        if (chatType == 1 && operatorId == 0) CheckPrivateSend(from, long.Parse(targetId));
        // The send rules bind what members send; a group tip (with an operator) is the server's own.
        if (chatType == 2 && operatorId == 0)
        {
            var group = Groups[conversation.GroupId];
            var member = group.Members[from.Id];
            if (member.MutedUntil > Now()) throw new ApiError("你已被禁言");
            if (group.Settings["all_muted"]?.GetValue<bool>() == true && member.Role == 1) throw new ApiError("全员禁言中");
            if (member.Role == 1 && group.Settings["forbid_links"]?.GetValue<bool>() == true && (type == 1 || type == 7 || type == 15)
                && Regex.IsMatch(TextOf(content), @"https?://|www\.", RegexOptions.IgnoreCase)) throw new ApiError("本群已禁止发送链接");
            var rate = group.Settings["message_rate_limit"] is JsonValue limit && limit.TryGetValue<int>(out var perMinute) ? perMinute : 0;
            if (member.Role == 1 && rate > 0 && conversation.Messages.Count(m => m.From == from.Id && m.OperatorId == 0 && Now() - m.SendTime < 60) >= rate)
                throw new ApiError($"本群已开启发言频率限制，每分钟最多发言{rate}条");
        }
        if (clientMsgId.Length > 0 && conversation.Messages.FirstOrDefault(m => m.ClientMsgId == clientMsgId && m.From == from.Id) is { } existing)
            return existing;
        // A quote carries quote_message_id and quote_snapshot; the client reads them back as a "quote" object.
        if (type == 15 && JsonNode.Parse(content) is JsonObject body && body["quote_snapshot"] is JsonObject snap)
        {
            body["quote"] = new JsonObject
            {
                ["msg_id"] = body["quote_message_id"]?.ToString() ?? "", ["msg_type"] = snap["message_type"]?.DeepClone(),
                // The quoted message's sender by name: the client's snapshot calls its own messages "我".
                ["from_nickname"] = long.TryParse(body["quote_message_id"]?.ToString(), out var quotedId) && Messages.GetValueOrDefault(quotedId) is { } quoted
                    ? Users[quoted.From].Nickname : snap["from_nickname"]?.DeepClone(),
                ["content_snapshot"] = snap["content"]?.DeepClone(),
            };
            content = body.ToJsonString();
        }
        // An own sticker is sent as {"id"}; the message carries what the client draws it from.
        if (type == 11 && JsonNode.Parse(content) is JsonObject sticker && sticker["user_sticker_id"] is null && sticker["sticker_id"] is null
            && MySticker.FirstOrDefault(x => x.Id.ToString() == sticker["id"]?.ToString() && x.UserId == from.Id) is { File: { } file })
        {
            (sticker["user_sticker_id"], sticker["url"], sticker["path"], sticker["file_name"]) = (file.Id, file.Url, file.Path, file.Name);
            content = sticker.ToJsonString();
        }
        var message = new Message
        {
            Id = NextId(), From = from.Id, ConversationId = conversation.Id, Conv = conversation, Seq = conversation.LastSeq + 1, ChatType = chatType,
            ToId = targetId, Type = type, Content = content, ClientMsgId = clientMsgId, OperatorId = operatorId
        };
        conversation.Messages.Add(message);
        Messages[message.Id] = message;
        foreach (var uid in Participants(conversation))
        {
            if (Sessions.TryGetValue((uid, conversation.Id), out var state)) state.Hidden = false;
            if (uid != from.Id) Hub.Push(uid, "message.new", MessageJson(message, uid));
            ListChanged("sessions", uid);
        }
        return message;
    }

    /// <summary>A private message goes between friends only, unless it is a system account's or the assistant's; a blacklisted sender is refused.</summary>
    public void CheckPrivateSend(User from, long peer)
    {
        if (from.SystemType.Length > 0 || Users.GetValueOrDefault(peer)?.SystemType.Length > 0 || peer == from.Id) return;
        if (Friends.TryGetValue((peer, from.Id), out var reverse) && reverse.Black) throw new ApiError("消息已发出，但被对方拒收了");
        if (!Friends.ContainsKey((from.Id, peer))) throw new ApiError("你们已不是好友，请先添加好友");
    }

    public Message RequireMessage(Call call, long messageId)
    {
        var message = Messages.GetValueOrDefault(messageId) ?? throw new ApiError("消息不存在", 404, 404);
        if (!Participants(message.Conv).Contains(call.Me.Id)) throw new ApiError("消息不存在", 404, 404);
        return message;
    }

    public object ReactionSummary(Message m, long viewer) => new
    {
        msg_id = m.Id.ToString(),
        counts = m.Reactions.GroupBy(r => r.Value).Select(g => new { reaction = g.Key, count = g.Count().ToString() }).ToList(),
        my_reaction = m.Reactions.GetValueOrDefault(viewer, "")
    };

    public object MessageJson(Message m, long viewer)
    {
        var from = Users.GetValueOrDefault(m.From);
        var conversation = m.Conv;
        var member = m.ChatType == 2 ? Groups.GetValueOrDefault(conversation.GroupId)?.Members.GetValueOrDefault(m.From) : null;
        var peerRead = conversation.ReadSeq.Where(r => r.Key != viewer).Select(r => r.Value).DefaultIfEmpty(0).Max();
        return new
        {
            msg_id = m.Id.ToString(), id = m.Id.ToString(), conversation_id = m.ConversationId, conversation_seq = m.Seq.ToString(),
            chat_type = m.ChatType, to_id = m.ToId, target_id = TargetFor(conversation, viewer),
            group_id = m.ChatType == 2 ? conversation.GroupId.ToString() : null,
            msg_type = m.Type, from_uid = m.From.ToString(), from_nickname = m.Revoked ? "" : member?.Nickname is { Length: > 0 } nick ? nick : from?.Nickname ?? "",
            from_avatar = AvatarUrl(from?.Avatar ?? ""), from_system_type = from?.SystemType ?? "",
            from_role = member?.Role ?? 0, from_role_label = RoleLabel(member?.Role ?? 0),
            operator_uid = m.OperatorId == 0 ? "" : m.OperatorId.ToString(), operator_nickname = Users.GetValueOrDefault(m.OperatorId)?.Nickname ?? "",
            content = m.Revoked ? "" : m.Content, send_time = m.SendTime, is_read = m.From == viewer ? peerRead >= m.Seq : conversation.ReadSeq.GetValueOrDefault(viewer) >= m.Seq,
            is_revoke = m.Revoked, version = m.Version.ToString(), client_msg_id = m.ClientMsgId,
            // A recalled message reads as its recall notice in the session list (content_text); the notice
            // names who recalled it, so the row carries no sender name for the list to put before it.
            content_text = !m.Revoked ? "" : m.OperatorId == viewer ? "你撤回了一条消息" : Users.GetValueOrDefault(m.OperatorId)?.Nickname + "撤回了一条消息",
            reactions = m.Reactions.Count == 0 ? null : ReactionSummary(m, viewer),
            // A group change made by an operator carries the group as it is now, so open chats follow it.
            group_info = m.ChatType == 2 && m.OperatorId != 0 && Groups.TryGetValue(conversation.GroupId, out var group) ? GroupJson(group, viewer) : null
        };
    }

    public static string RoleLabel(int role) => role switch { 3 => "群主", 2 => "管理员", _ => "" };

    /// <summary>Messages the viewer may see (after their clear point, and in a group that hides history from new members, since they joined), in sequence order.</summary>
    public List<Message> Visible(Conversation c, long viewer)
    {
        var clear = c.ClearSeq.GetValueOrDefault(viewer);
        var joined = c.ChatType == 2 && Groups.GetValueOrDefault(c.GroupId) is { } g && g.Settings["new_member_history_enabled"] is JsonValue v && !v.GetValue<bool>()
            ? g.Members.GetValueOrDefault(viewer)?.JoinedAt ?? 0 : 0;
        return c.Messages.Where(m => m.Seq > clear && m.SendTime >= joined).ToList();
    }

    public object HistoryPage(Conversation c, long viewer, IEnumerable<Message> page, bool hasMore, bool withGroupInfo)
    {
        var list = page.OrderBy(m => m.Seq).ToList();
        return new
        {
            messages = list.Select(m => MessageJson(m, viewer)).ToList(),
            chat_type = c.ChatType,
            target_id = TargetFor(c, viewer),
            group_info = withGroupInfo && c.ChatType == 2 ? GroupJson(Groups[c.GroupId], viewer) : null,
            peer_last_read_seq = c.ReadSeq.Where(r => r.Key != viewer).Select(r => r.Value).DefaultIfEmpty(0).Max().ToString(),
            next_seq = (list.Count == 0 ? 0 : list[^1].Seq).ToString(),
            total = Visible(c, viewer).Count,
            has_more = hasMore,
            response_truncated = false,
            clear_seq = c.ClearSeq.GetValueOrDefault(viewer).ToString()
        };
    }

    public int Unread(Conversation c, long viewer)
    {
        var read = Math.Max(c.ReadSeq.GetValueOrDefault(viewer), c.ClearSeq.GetValueOrDefault(viewer));
        return Visible(c, viewer).Count(m => m.Seq > read && m.From != viewer && !m.Revoked);
    }

    /// <summary>Session rows of a user: every conversation with messages they can see or whose history they cleared, unless deleted.</summary>
    public List<object> SessionRows(User me, string sessionGroupId = "")
    {
        var rows = new List<(long Time, bool Pinned, object Row)>();
        foreach (var c in Conversations.Values)
        {
            if (!Participants(c).Contains(me.Id)) continue;
            var state = Sessions.GetValueOrDefault((me.Id, c.Id)) ?? new SessionState();
            var visible = Visible(c, me.Id);
            if (state.Hidden || visible.Count == 0 && !state.Pinned && !c.ClearSeq.ContainsKey(me.Id) || sessionGroupId.Length > 0 && state.GroupId != sessionGroupId) continue;
            var last = visible.LastOrDefault();
            var target = TargetFor(c, me.Id);
            string name, avatar;
            if (c.ChatType == 2)
            {
                var group = Groups[c.GroupId];
                (name, avatar) = (group.Name, AvatarUrl(group.Avatar));
            }
            else
            {
                var peer = Users[long.Parse(target)];
                var remark = Friends.GetValueOrDefault((me.Id, peer.Id))?.Remark ?? "";
                (name, avatar) = (remark.Length > 0 ? remark : peer.Nickname, AvatarUrl(peer.Avatar));
            }
            var time = last?.SendTime ?? 0;
            rows.Add((time, state.Pinned, new
            {
                id = c.Id, session_id = c.Id, conversation_id = c.Id, chat_type = c.ChatType, target_id = target, name, avatar,
                last_message = last is null ? null : MessageJson(last, me.Id),
                last_msg_id = last?.Id.ToString() ?? "", last_msg_type = last?.Type ?? 0, last_msg_content = last?.Content ?? "",
                last_msg_time = time, unread_count = Unread(c, me.Id), is_pinned = state.Pinned, is_muted = state.Muted,
                session_group_id = state.GroupId, last_seq = c.LastSeq.ToString(),
                read_seq = c.ReadSeq.GetValueOrDefault(me.Id).ToString(), updated_at = Iso(time == 0 ? Now() : time),
                // Only the notice-style accounts count as system notices (read-only, no calls).
                system_type = c.ChatType == 1 && Users[long.Parse(target)].SystemType is AppConfig.SystemNoticeType or AppConfig.PaymentAssistantType
                    ? Users[long.Parse(target)].SystemType : ""
            }));
        }
        return rows.OrderByDescending(r => r.Pinned).ThenByDescending(r => r.Time).Select(r => r.Row).ToList();
    }

    public SessionState SessionState(long userId, string conversationId)
    {
        if (!Sessions.TryGetValue((userId, conversationId), out var state)) Sessions[(userId, conversationId)] = state = new SessionState();
        return state;
    }

    /// <summary>Marks the conversation read up to seq and tells the reader's devices and the peer.</summary>
    public void MarkRead(User me, Conversation c, long readSeq, IEnumerable<string> messageIds)
    {
        var before = c.ReadSeq.GetValueOrDefault(me.Id);
        readSeq = Math.Min(readSeq, c.LastSeq);
        if (readSeq > before) c.ReadSeq[me.Id] = readSeq;
        var target = TargetFor(c, me.Id);
        Hub.Push(me.Id, "session.unread.synced", new
        {
            target_id = target, conversation_id = c.Id, chat_type = c.ChatType, unread_count = Unread(c, me.Id),
            read_seq = c.ReadSeq.GetValueOrDefault(me.Id), ack_seq = c.ReadSeq.GetValueOrDefault(me.Id),
            delivered_seq = c.LastSeq, timestamp = Now()
        });
        if (readSeq <= before) return;
        var last = c.Messages.LastOrDefault(m => m.Seq <= readSeq);
        foreach (var uid in Participants(c).Where(uid => uid != me.Id))
            Hub.Push(uid, "message.read", new
            {
                from_uid = me.Id.ToString(), to_id = TargetFor(c, uid), chat_type = c.ChatType, conversation_id = c.Id,
                last_read_msg_id = last?.Id.ToString() ?? "", last_read_seq = readSeq,
                msg_ids = c.Messages.Where(m => m.Seq > before && m.Seq <= readSeq && m.From == uid).Select(m => m.Id.ToString()).Concat(messageIds).Distinct().ToList()
            });
    }

    public void PresenceChanged(long userId, bool online)
    {
        foreach (var friend in FriendIds(userId))
        {
            Hub.Push(friend, "user.presence", new { recipient = friend.ToString(), target_user_id = userId.ToString(), online, version = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(), last_seen_at = Now() });
            // The friend rows carry presence (online_status), so the friends list has changed too.
            ListChanged("friends", friend);
        }
    }

    public static string Preview(Message m) => m.Type switch
    {
        1 or 2 or 7 => TextOf(m.Content), 3 => "[图片]", 4 => "[语音]", 5 => "[视频]", 6 => "[文件]", 8 => "[红包]", 9 => "[转账]",
        10 => "[名片]", 11 => "[表情]", 12 => "[通话]", 13 => "[骰子]", 14 => "[石头剪刀布]", 15 => TextOf(m.Content), 16 => "[聊天记录]", _ => "[消息]"
    };

    public static string TextOf(string content)
    {
        try { return JsonNode.Parse(content)?["text"]?.GetValue<string>() ?? content; }
        catch (Exception) { return content; }
    }

    public static string Json(object value) => JsonSerializer.Serialize(value, Api.Json);
}
