/*
 * Sends five-in-a-row game commands over the TCP message client and turns each JSON reply into a
 * GomokuGameInfo snapshot. Every public method maps to an action name plus the optional arguments
 * it needs, and all of them funnel through ExecuteAsync. That method awaits the client, parses
 * with FromPayload, and rejects replies without a game id. Parsing is lenient: the game may be
 * nested under "game", fields may be strings or numbers, and bad values fall back to defaults.
 */
using System.Text.Json;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Realtime;

namespace QuadaLio.Infrastructure.Games;

/// <summary>
/// Immutable snapshot built by FromPayload. Its defaults describe an empty board with no last move.
/// </summary>
public sealed class GomokuGameInfo
{
    public string Id { get; init; } = string.Empty;
    public string InviterUserId { get; init; } = string.Empty;
    public string InviteeUserId { get; init; } = string.Empty;
    public string BlackUserId { get; init; } = string.Empty;
    public string WhiteUserId { get; init; } = string.Empty;
    public string CurrentTurnUserId { get; init; } = string.Empty;
    public string WinnerUserId { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public int StatusCode { get; init; }
    /// <summary>
    /// The default is 225 '0' characters, the same fallback FromPayload uses for a board of the
    /// wrong length.
    /// </summary>
    public string Board { get; init; } = new('0', 225);
    public int MoveCount { get; init; }
    public long Version { get; init; }
    public string InvitationMessageId { get; init; } = string.Empty;
    /// <summary>
    /// A value of -1 in either coordinate means no last move was reported.
    /// </summary>
    public int LastMoveRow { get; init; } = -1;
    public int LastMoveColumn { get; init; } = -1;
    public bool IsPending => string.Equals(Status, "pending", StringComparison.OrdinalIgnoreCase);
    public bool IsPlaying => string.Equals(Status, "playing", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Any status other than pending or playing counts as finished, including an empty or unknown
    /// status.
    /// </summary>
    public bool IsFinished => !IsPending && !IsPlaying;

    public static GomokuGameInfo FromPayload(JsonElement payload)
    {
        var item = payload;
        // A reply of the form {"game":{...}} is unwrapped, while a bare game object is read
        // directly.
        if (payload.ValueKind == JsonValueKind.Object
            && payload.TryGetProperty("game", out var nested) && nested.ValueKind == JsonValueKind.Object)
            item = nested;
        var board = ReadString(item, "board");
        // A missing board or one of the wrong length is replaced, so consumers can always index
        // 225 cells.
        if (board.Length != 225) board = new string('0', 225);
        // Move count and version are clamped to at least 0, and missing last-move coordinates
        // default to -1.
        return new GomokuGameInfo
        {
            Id = ReadString(item, "id"),
            InviterUserId = ReadString(item, "inviter_uid"),
            InviteeUserId = ReadString(item, "invitee_uid"),
            BlackUserId = ReadString(item, "black_uid"),
            WhiteUserId = ReadString(item, "white_uid"),
            CurrentTurnUserId = ReadString(item, "current_turn_uid"),
            WinnerUserId = ReadString(item, "winner_uid"),
            Status = ReadString(item, "status"),
            StatusCode = ReadInt(item, "status_code"),
            Board = board,
            MoveCount = Math.Max(0, ReadInt(item, "move_count")),
            Version = Math.Max(0L, ReadLong(item, "version")),
            InvitationMessageId = ReadString(item, "invitation_msg_id"),
            LastMoveRow = ReadInt(item, "last_move_row", -1),
            LastMoveColumn = ReadInt(item, "last_move_column", -1)
        };
    }

    private static string ReadString(JsonElement item, string name)
    {
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(name, out var value))
            return string.Empty;
        // Numbers are returned as raw text so ReadInt and ReadLong can parse them. "12" and 12
        // both give 12, while 1.5 fails int parsing and falls back.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            _ => string.Empty
        };
    }
    /// <summary>
    /// The fallback covers missing, non-numeric and overflowing values.
    /// </summary>
    private static int ReadInt(JsonElement item, string name, int fallback = 0)
        => int.TryParse(ReadString(item, name), out var value) ? value : fallback;
    private static long ReadLong(JsonElement item, string name)
        => long.TryParse(ReadString(item, name), out var value) ? value : 0L;
}

/// <summary>Domain command/query over the existing first-party TCP bridge.</summary>
public sealed class GomokuService(TcpMessageClient tcpMessageClient)
{
    /// <summary>
    /// Invite sends the peer id and no game id. The other actions send a game id instead.
    /// </summary>
    public Task<GomokuGameInfo> InviteAsync(LoginSession session, string peerUserId, CancellationToken cancellationToken)
        => ExecuteAsync(session, "invite", null, peerUserId,
            null, null, null, cancellationToken);

    public Task<GomokuGameInfo> DetailAsync(LoginSession session, string gameId,
        CancellationToken cancellationToken)
        => ExecuteAsync(session, "detail", gameId, null, null, null, null, cancellationToken);

    public Task<GomokuGameInfo> AcceptAsync(LoginSession session, string gameId,
        CancellationToken cancellationToken)
        => OperateAsync(session, gameId, "accept", cancellationToken);

    public Task<GomokuGameInfo> DeclineAsync(LoginSession session, string gameId,
        CancellationToken cancellationToken)
        => OperateAsync(session, gameId, "decline", cancellationToken);

    public Task<GomokuGameInfo> CancelAsync(LoginSession session, string gameId,
        CancellationToken cancellationToken)
        => OperateAsync(session, gameId, "cancel", cancellationToken);

    public Task<GomokuGameInfo> ResignAsync(LoginSession session, string gameId,
        CancellationToken cancellationToken)
        => OperateAsync(session, gameId, "resign", cancellationToken);

    /// <summary>
    /// The expected version is passed through unchanged alongside the cell coordinates.
    /// </summary>
    public Task<GomokuGameInfo> MoveAsync(LoginSession session, string gameId,
        int row, int column, long expectedVersion, CancellationToken cancellationToken)
        => ExecuteAsync(session, "move", gameId, null, row, column, expectedVersion, cancellationToken);

    /// <summary>
    /// Shared by accept, decline, cancel and resign, which differ only in the action name.
    /// </summary>
    private Task<GomokuGameInfo> OperateAsync(LoginSession session, string gameId,
        string action, CancellationToken cancellationToken)
        => ExecuteAsync(session, action, gameId, null, null, null, null, cancellationToken);

    private async Task<GomokuGameInfo> ExecuteAsync(LoginSession session, string action,
        string? gameId, string? peerUserId, int? row, int? column, long? expectedVersion,
        CancellationToken cancellationToken)
    {
        // Exceptions and cancellation from the client propagate to the caller unchanged.
        var payload = await tcpMessageClient.ExecuteGomokuCommandAsync(session, action, gameId,
            peerUserId, row, column, expectedVersion, cancellationToken);
        var game = GomokuGameInfo.FromPayload(payload);
        // A blank id means the reply held no usable game, so an ApiRequestException is thrown
        // instead of returning an empty snapshot.
        if (string.IsNullOrWhiteSpace(game.Id))
            throw new ApiRequestException("服务器未返回有效棋局");
        return game;
    }
}
