// Stand-in backend for the QuadaLio client: the commands TcpMessageClient sends over the realtime
// connection (auth, ping, message send/revoke, AI assistant chat, group call sync, Gomoku,
// channel watches and pulls, list probe and hydrate) and token renewal. Runs under the store lock;
// an AI answer streams afterwards and takes the lock itself.
using System.Text.Json.Nodes;
using QuadaLio.Shared;

namespace QuadaLio.Server;

public sealed class GomokuGame
{
    public const int Size = 15;
    public long Id, Inviter, Invitee, Black, White, Turn, Winner, Version = 1, MessageId;
    public string Status = "pending";
    public int StatusCode = 1, MoveCount, LastRow = -1, LastColumn = -1;
    public char[] Board = new string('0', Size * Size).ToCharArray();
}

/// <summary>An assistant answer being given: what has been sent so far, and how to stop it.</summary>
public sealed class AIRequest
{
    public readonly CancellationTokenSource Stop = new();
    public bool Deep, Web;
    public int Sequence;
    public string Content = "", Reasoning = "";
    public object[] Sources = [];
}

public sealed partial class Store
{
    public readonly Dictionary<string, AIRequest> AIRequests = [];
    /// <summary>
    /// A renewed token stays usable as its successor, through any number of renewals, for as long as
    /// its device is logged in: what ends the session removes the newest token, and with it the chain.
    /// </summary>
    public readonly Dictionary<string, string> RenewedTokens = [];
    public readonly Dictionary<string, long> TokenRenewedAt = [];

    public string RenewedToken(string token)
    {
        while (RenewedTokens.TryGetValue(token, out var renewed)) token = renewed;
        return token;
    }
}

public static class RealtimeCommands
{
    public static object? Handle(Store s, Connection connection, string command, JsonObject data)
    {
        string Str(string name) => data[name]?.ToString() ?? "";
        if (command == "auth")
        {
            var user = s.UserByToken(Str("token")) ?? throw new ApiError("登录已失效，请重新登录", 401, 401);
            var wasOnline = s.Online(user.Id);
            (connection.UserId, connection.Token, connection.DeviceId) = (user.Id, s.RenewedToken(Str("token")), Str("device_id"));
            RenewToken(s, connection, Str("token"));
            if (!wasOnline) s.PresenceChanged(user.Id, true);
            return new { user_id = user.Id.ToString(), server_time = Store.Now() };
        }
        connection.Token = s.RenewedToken(connection.Token);
        if (command == "ping")
        {
            if (connection.UserId != 0 && s.Tokens.ContainsKey(connection.Token)) RenewToken(s, connection, connection.Token);
            return new { server_time = Store.Now() };
        }
        var me = connection.UserId != 0 && s.Tokens.ContainsKey(connection.Token) ? s.Users[connection.UserId] : throw new ApiError("登录已失效，请重新登录", 401, 401);
        switch (command)
        {
            case "message.send":
            {
                var type = int.TryParse(Str("msg_type"), out var t) ? t : 1;
                var content = Str("content");
                // Dice and rock-paper-scissors are rolled here, not by the sender.
                if (type == 13) content = Store.Json(new { point = Random.Shared.Next(1, 7), sides = 6 });
                if (type == 14) content = Store.Json(new { gesture = new[] { "rock", "paper", "scissors" }[Random.Shared.Next(3)] });
                var message = s.Post(me, int.TryParse(Str("chat_type"), out var ct) ? ct : 1, Str("target_id"), type, content, Str("client_msg_id"));
                return s.MessageJson(message, me.Id);
            }
            case "message.revoke":
            {
                var message = long.TryParse(Str("msg_id"), out var id) ? s.Messages.GetValueOrDefault(id) : null;
                var conversation = message is null ? null : message.Conv;
                if (message is null || !s.Participants(conversation!).Contains(me.Id)) throw new ApiError("消息不存在", 404, 404);
                var isAdmin = conversation!.ChatType == 2 && s.Groups[conversation.GroupId].Members.GetValueOrDefault(me.Id)?.Role > 1;
                if (message.From != me.Id && !isAdmin) throw new ApiError("只能撤回自己的消息", 403, 403);
                if (message.From == me.Id && !isAdmin && Store.Now() - message.SendTime > 120) throw new ApiError("超过 2 分钟的消息不能撤回");
                message.Revoked = true;
                message.OperatorId = me.Id;
                message.Version++;
                conversation.Pins.Remove(message.Id);
                foreach (var uid in s.Participants(conversation))
                {
                    s.Hub.Push(uid, "message.new", s.MessageJson(message, uid));
                    s.ListChanged("sessions", uid);
                }
                return new { msg_id = message.Id.ToString(), is_revoke = true };
            }
            case "ai.chat":
            {
                var requestId = Str("request_id");
                var prompt = Str("prompt").Trim();
                if (prompt.Length == 0) throw new ApiError("请输入问题");
                var prompted = s.Post(me, 1, AppConfig.AIAssistantUserId, 1, Store.Json(new { text = prompt }), requestId);
                s.Hub.Push(me.Id, "message.new", s.MessageJson(prompted, me.Id));
                var request = s.AIRequests[requestId] = new AIRequest { Deep = data["deep_thinking"]?.GetValue<bool>() == true, Web = data["web_search"]?.GetValue<bool>() == true };
                var options = new { request_id = requestId, deep_thinking = request.Deep, web_search = request.Web };
                s.Hub.Push(me.Id, "ai.chat.accepted", new { options.request_id, options.deep_thinking, options.web_search, prompt_message_id = prompted.Id.ToString() });
                s.Hub.Push(me.Id, "ai.chat.started", options);
                _ = AnswerAsync(s, me, requestId, prompt, request);
                return new { request_id = requestId, status = "accepted" };
            }
            case "ai.chat.cancel":
            {
                var running = s.AIRequests.GetValueOrDefault(Str("request_id"));
                running?.Stop.Cancel();
                s.Hub.Push(me.Id, "ai.chat.cancel.result", new { request_id = Str("request_id"), ok = true, status = running is null ? "completed" : "cancelling" });
                return new { request_id = Str("request_id") };
            }
            case "ai.chat.sync":
            {
                var running = s.AIRequests.GetValueOrDefault(Str("request_id"));
                var sync = new
                {
                    request_id = Str("request_id"), ok = true, status = running is null ? "completed" : "streaming", sequence = running?.Sequence ?? 0,
                    content = running?.Content ?? "", reasoning = running?.Reasoning ?? "", deep_thinking = running?.Deep == true, web_search = running?.Web == true,
                    search_sources = running?.Sources ?? []
                };
                s.Hub.Push(me.Id, "ai.chat.sync.result", sync);
                return sync;
            }
            case "ai.chat.capabilities":
                // What the stand-in's answers honour: deep thinking (its reasoning) and web search (its sources).
                var capabilities = new { ok = true, available = true, mode = "cloud", provider_key = "stand-in", model_key = "echo", supports_deep_thinking = true, supports_web_search = true };
                s.Hub.Push(me.Id, "ai.chat.capabilities.result", capabilities);
                return capabilities;
            case "group_call.presence":
            {
                var payload = s.Calls.GroupPresence(me, long.TryParse(Str("group_id"), out var gid) ? gid : 0);
                s.Hub.Push(me.Id, "call.group.presence", payload);
                return payload;
            }
            case "group_call.heartbeat":
                return s.Calls.GroupHeartbeat(me, Str("session_id"), Str("device_id"));
            case "group_call.signal_sync":
                return s.Calls.GroupSignalSync(me, Str("session_id"), Str("cursor"));
            case "gomoku":
                return Gomoku(s, me, data);
            case "channel.control":
                return ChannelEndpoints.Control(s, connection, data);
            case "list.probe":
                return new { protocol = 1 };
            case "list.hydrate":
                return s.Get(me, connection.Token, Str("path"));
            case "channel.pull":
            {
                // The frame ChannelTransport reads: the HTTP events page as data, or an error it knows.
                var cid = Str("channel_id");
                try { return new { protocol = 1, channel_id = cid, data = s.Get(me, connection.Token, $"/channels/{cid}/events?after={Uri.EscapeDataString(Str("after"))}&limit=100") }; }
                catch (ApiError error) { return new { protocol = 1, channel_id = cid, error = error.Status == 403 ? "forbidden" : "unavailable" }; }
            }
        }
        throw new ApiError("unsupported", 404, 404);
    }

    /// <summary>
    /// A token past the renewal age is replaced for its device. The connection is told its token
    /// ("auth.token.refreshed") whenever it differs from the one the client holds.
    /// </summary>
    private static void RenewToken(Store s, Connection connection, string held)
    {
        var device = s.Tokens[connection.Token];
        if (Store.Now() - s.TokenRenewedAt.GetValueOrDefault(device.Token, device.CreatedAt) >= s.Options.TokenRenewSeconds)
        {
            var fresh = Store.Secret() + Store.Secret();
            s.Tokens.Remove(device.Token);
            s.RenewedTokens[device.Token] = fresh;
            s.TokenRenewedAt[fresh] = Store.Now();
            s.Tokens[device.Token = connection.Token = fresh] = device;
            s.Options.Console($"[token] renewed for user {device.UserId}");
        }
        if (connection.Token != held) s.Hub.Send(connection, "auth.token.refreshed", new { user_id = device.UserId.ToString(), token = connection.Token });
    }

    /// <summary>
    /// A plain stand-in answer, as no model runs behind this server: it repeats the question in
    /// pieces, so that it can be stopped. Deep thinking adds its reasoning; web search gives as its
    /// source the address of a web search for the question. The finished answer is kept as the
    /// assistant's message.
    /// </summary>
    private static async Task AnswerAsync(Store s, User me, string requestId, string prompt, AIRequest request)
    {
        var answer = "这是本地替身服务的自动回复，没有接入 AI 模型。你的问题是：" + prompt;
        var reasoning = request.Deep ? "替身服务不做推理，只复述问题：" + prompt : "";
        if (request.Web)
            request.Sources = [new { index = 1, title = "网页搜索：" + prompt, url = "https://www.bing.com/search?q=" + Uri.EscapeDataString(prompt), query = prompt }];
        try
        {
            lock (s.Gate) if (request.Web) s.Hub.Push(me.Id, "ai.chat.search.sources", new { request_id = requestId, search_sources = request.Sources });
            foreach (var piece in answer.Chunk(8))
            {
                await Task.Delay(200, request.Stop.Token);
                lock (s.Gate)
                {
                    var thought = request.Sequence == 0 ? reasoning : "";
                    (request.Content, request.Reasoning) = (request.Content + new string(piece), request.Reasoning + thought);
                    s.Hub.Push(me.Id, "ai.chat.delta", new { request_id = requestId, sequence = ++request.Sequence, content_delta = new string(piece), reasoning_delta = thought });
                }
            }
            lock (s.Gate)
            {
                s.Post(s.Users[long.Parse(AppConfig.AIAssistantUserId)], 1, me.Id.ToString(), 1, Store.Json(new
                {
                    text = answer, ai_answer = answer, ai_reasoning = reasoning, ai_deep_thinking = request.Deep, ai_web_search = request.Web, ai_search_sources = request.Sources
                }));
                s.Hub.Push(me.Id, "ai.chat.completed", new { request_id = requestId, status = "completed" });
            }
        }
        catch (OperationCanceledException)
        {
            lock (s.Gate) s.Hub.Push(me.Id, "ai.chat.cancelled", new { request_id = requestId, status = "cancelled" });
        }
        finally
        {
            lock (s.Gate) s.AIRequests.Remove(requestId);
        }
    }

    private static object Gomoku(Store s, User me, JsonObject data)
    {
        var action = data["action"]?.ToString() ?? "";
        if (action == "invite")
        {
            var peer = long.TryParse(data["peer_uid"]?.ToString(), out var p) ? s.RequireUser(p) : throw new ApiError("请选择对手");
            if (peer.Id == me.Id || peer.SystemType.Length > 0) throw new ApiError("不能邀请该用户");
            var created = new GomokuGame { Id = s.NextId(), Inviter = me.Id, Invitee = peer.Id, Black = me.Id, White = peer.Id };
            s.Games[created.Id] = created;
            var invitation = s.Post(me, 1, peer.Id.ToString(), 17, GomokuContent(created));
            created.MessageId = invitation.Id;
            // The inviter's devices show the card as well: the server, not they, sent the message.
            s.Hub.Push(me.Id, "message.new", s.MessageJson(invitation, me.Id));
            return GameJson(created);
        }
        var game = long.TryParse(data["game_id"]?.ToString(), out var id) ? s.Games.GetValueOrDefault(id) : null;
        if (game is null || (game.Inviter != me.Id && game.Invitee != me.Id)) throw new ApiError("棋局不存在", 404, 404);
        if (action == "detail") return GameJson(game);
        switch (action)
        {
            case "accept" or "decline" when game.Status == "pending" && me.Id == game.Invitee:
                (game.Status, game.StatusCode) = action == "accept" ? ("playing", 2) : ("declined", 6);
                game.Turn = action == "accept" ? game.Black : 0;
                break;
            case "cancel" when game.Status == "pending" && me.Id == game.Inviter:
                (game.Status, game.StatusCode) = ("cancelled", 7);
                break;
            case "resign" when game.Status == "playing":
                game.Winner = me.Id == game.Black ? game.White : game.Black;
                (game.Status, game.StatusCode, game.Turn) = (game.Winner == game.Black ? "black_won" : "white_won", 9, 0);
                break;
            case "move" when game.Status == "playing":
            {
                if (game.Turn != me.Id) throw new ApiError("还没轮到你");
                if (long.TryParse(data["expected_version"]?.ToString(), out var expected) && expected != game.Version) throw new ApiError("棋局已更新，请刷新后再下");
                var row = int.TryParse(data["row"]?.ToString(), out var r) ? r : -1;
                var column = int.TryParse(data["column"]?.ToString(), out var c) ? c : -1;
                if (row is < 0 or >= GomokuGame.Size || column is < 0 or >= GomokuGame.Size || game.Board[row * GomokuGame.Size + column] != '0')
                    throw new ApiError("这里不能落子");
                var stone = me.Id == game.Black ? '1' : '2';
                game.Board[row * GomokuGame.Size + column] = stone;
                (game.LastRow, game.LastColumn) = (row, column);
                game.MoveCount++;
                if (FiveInRow(game.Board, row, column, stone))
                {
                    game.Winner = me.Id;
                    (game.Status, game.StatusCode, game.Turn) = stone == '1' ? ("black_won", 3, 0L) : ("white_won", 4, 0L);
                }
                else if (game.MoveCount == GomokuGame.Size * GomokuGame.Size)
                    (game.Status, game.StatusCode, game.Turn) = ("draw", 5, 0L);
                else game.Turn = me.Id == game.Black ? game.White : game.Black;
                break;
            }
            default:
                throw new ApiError("当前棋局状态不能执行该操作");
        }
        game.Version++;
        var message = s.Messages[game.MessageId];
        message.Content = GomokuContent(game);
        message.Version++;
        foreach (var uid in new[] { game.Inviter, game.Invitee })
            s.Hub.Push(uid, "gomoku.game.updated", new { game = GameJson(game)["game"], msg_id = message.Id.ToString(), content = message.Content });
        return GameJson(game);
    }

    private static bool FiveInRow(char[] board, int row, int column, char stone)
    {
        foreach (var (dr, dc) in new[] { (0, 1), (1, 0), (1, 1), (1, -1) })
        {
            var count = 1;
            foreach (var sign in new[] { 1, -1 })
                for (int r = row + dr * sign, c = column + dc * sign;
                     r is >= 0 and < GomokuGame.Size && c is >= 0 and < GomokuGame.Size && board[r * GomokuGame.Size + c] == stone;
                     r += dr * sign, c += dc * sign)
                    count++;
            if (count >= 5) return true;
        }
        return false;
    }

    private static string GomokuContent(GomokuGame g) => Store.Json(new
    {
        game_id = g.Id.ToString(), status = g.Status, inviter_uid = g.Inviter.ToString(), current_turn_uid = g.Turn == 0 ? "" : g.Turn.ToString(),
        title = "五子棋", move_count = g.MoveCount
    });

    private static Dictionary<string, object> GameJson(GomokuGame g) => new()
    {
        ["game"] = new
        {
            id = g.Id.ToString(), status = g.Status, status_code = g.StatusCode, board = new string(g.Board), version = g.Version,
            black_uid = g.Black.ToString(), white_uid = g.White.ToString(), current_turn_uid = g.Turn == 0 ? "" : g.Turn.ToString(),
            winner_uid = g.Winner == 0 ? "" : g.Winner.ToString(), inviter_uid = g.Inviter.ToString(), invitee_uid = g.Invitee.ToString(),
            last_move_row = g.LastRow, last_move_column = g.LastColumn, move_count = g.MoveCount, invitation_msg_id = g.MessageId.ToString()
        }
    };
}
