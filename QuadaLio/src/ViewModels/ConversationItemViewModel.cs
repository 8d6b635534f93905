/*
 * Holds one conversation list row and the values the list binds to, most of them computed from a
 * few private fields. The constructor turns null text into empty strings, trims the target id and
 * clamps the unread count, then parses any game in the latest message. Update methods change
 * fields through SetProperty and then raise every computed property that depends on them, so
 * badges, dots and the mention prefix stay in step. Sequence numbers let ApplyLatest drop stale
 * pushes, and a server snapshot may raise the stored sequence but never lower it.
 */
using System;
using System.Text.Json;
using Avalonia.Media;
using QuadaLio.Appearance;

namespace QuadaLio.ViewModels;

/// <summary>
/// One row of the conversation list: a private chat (chat type 1) or a group (chat type 2) with its
/// latest message, unread count and session flags.
/// </summary>
public sealed class ConversationItemViewModel : ViewModelBase
{
    /// <summary>
    /// These ids are checked only for chat type 1, so a group with the same target id never counts
    /// as one of these accounts.
    /// </summary>
    private const string SystemNoticeUserId = "10002";
    private const string PaymentAssistantUserId = "10003";
    private const string AIAssistantUserId = "10004";
    private const string AIAssistantDefaultAvatarUrl = "avares://QuadaLio.Presentation/Assets/AIAssistant/ai-assistant.png";
    private const int GomokuMessageType = 17;

    /// <summary>
    /// Shared by every row, so each row does not create its own brushes.
    /// </summary>
    private static readonly IBrush SystemNoticeBadgeBrush = new SolidColorBrush(Color.Parse("#FFF4E5"));
    private static readonly IBrush SystemNoticeBadgeOutlineBrush = new SolidColorBrush(Color.Parse("#FFD8A8"));
    private static readonly IBrush SystemNoticeBadgeTextBrush = new SolidColorBrush(Color.Parse("#FF9500"));

    private string _name;
    private string _avatarText;
    private string _avatarUrl;
    private string _lastMessage;
    private string _time;
    private long _latestTimestamp;
    private int _unreadCount;
    private bool _isMuted;
    private bool _isPinned;
    private long _latestSeq;
    private bool _isMentioned;
    private string _highlightedMentions = string.Empty;
    private int _latestMessageType;
    private string _latestRawContent;
    private string _gameId = string.Empty;
    private string _gameStatus = string.Empty;
    private string _sessionGroupId = string.Empty;
    private bool _isActive;
    private bool _isContextMenuTarget;
    private bool _isDragDropTarget;

    /// <summary>
    /// A negative unread count is stored as 0, and the target id is trimmed so that " 10004" still
    /// matches the assistant id. ApplyGameSummary runs last because it needs the message type and
    /// the normalised raw content.
    /// </summary>
    public ConversationItemViewModel(
        string name,
        string avatarText,
        string avatarUrl,
        string lastMessage,
        string time,
        long latestTimestamp,
        int chatType,
        string targetId,
        string conversationId,
        int unreadCount,
        bool muted,
        bool pinned,
        long conversationSeq = 0L,
        bool mentioned = false,
        int messageType = 0,
        string rawContent = "")
    {
        _name = name ?? string.Empty;
        _avatarText = avatarText ?? string.Empty;
        _avatarUrl = avatarUrl ?? string.Empty;
        _lastMessage = lastMessage ?? string.Empty;
        _time = time ?? string.Empty;
        _latestTimestamp = latestTimestamp;
        ChatType = chatType;
        TargetId = (targetId ?? string.Empty).Trim();
        ConversationId = conversationId ?? string.Empty;
        _unreadCount = Math.Max(0, unreadCount);
        _isMuted = muted;
        _isPinned = pinned;
        _latestSeq = conversationSeq;
        _isMentioned = mentioned;
        _latestMessageType = messageType;
        _latestRawContent = rawContent ?? string.Empty;
        ApplyGameSummary(messageType, _latestRawContent);
    }

    public int ChatType { get; }

    public string TargetId { get; }

    public string ConversationId { get; }

    public bool IsGroup => ChatType == 2;

    /// <summary>
    /// The system notice and payment assistant accounts; their rows carry a badge and no chat
    /// actions.
    /// </summary>
    public bool IsSystemNotice => ChatType == 1
        && (string.Equals(TargetId, SystemNoticeUserId, StringComparison.Ordinal)
            || string.Equals(TargetId, PaymentAssistantUserId, StringComparison.Ordinal));

    public bool IsPaymentAssistant => ChatType == 1 && string.Equals(TargetId, PaymentAssistantUserId, StringComparison.Ordinal);

    public bool IsAIAssistant => ChatType == 1 && string.Equals(TargetId, AIAssistantUserId, StringComparison.Ordinal);

    public string Name => _name;

    public string AvatarText => _avatarText;

    public string AvatarUrl => _avatarUrl;

    /// <summary>
    /// The AI assistant falls back to its built-in avatar when the server gives none.
    /// </summary>
    public string DisplayAvatarUrl => IsAIAssistant && string.IsNullOrWhiteSpace(_avatarUrl)
        ? AIAssistantDefaultAvatarUrl
        : _avatarUrl;

    /// <summary>
    /// This reads DisplayAvatarUrl, so the AI assistant always reports an avatar even when the
    /// server gave none.
    /// </summary>
    public bool HasAvatarUrl => !string.IsNullOrWhiteSpace(DisplayAvatarUrl);

    public string LastMessage => _lastMessage;

    /// <summary>
    /// The preview line of the row; an unread mention is called out in front of it.
    /// </summary>
    public string DisplayLastMessage => HasMentionReminder
        ? L("[有人@我]") + " " + _lastMessage
        : _lastMessage;

    public string Time => _time;

    public long LatestTimestamp => _latestTimestamp;

    public long LatestSeq => _latestSeq;

    public int LatestMessageType => _latestMessageType;

    public string LatestRawContent => _latestRawContent;

    public int UnreadCount => _unreadCount;

    public bool HasUnread => _unreadCount > 0;

    /// <summary>
    /// For example, 150 unread shows "99+" and 7 shows "7".
    /// </summary>
    public string UnreadText => _unreadCount > 99 ? "99+" : _unreadCount.ToString();

    /// <summary>
    /// Muted rows show a dot instead of the count.
    /// </summary>
    public bool IsUnreadBadgeVisible => HasUnread && !_isMuted;

    public bool IsUnreadDotVisible => HasUnread && _isMuted;

    public string HighlightedMentions => _highlightedMentions;

    /// <summary>
    /// A mention only shows while there are unread messages; SetUnreadCount clears the stored
    /// mention once the count reaches zero.
    /// </summary>
    public bool HasMentionReminder => HasUnread && (_isMentioned || !string.IsNullOrWhiteSpace(_highlightedMentions));

    public bool IsMuted => _isMuted;

    public bool IsPinned => _isPinned;

    public string GameId => _gameId;

    public string GameStatus => _gameStatus;

    /// <summary>
    /// ApplyGameSummary lowercases the status, so "Playing" from the server also counts.
    /// </summary>
    public bool HasActiveGame => _gameStatus is "pending" or "playing";

    public string SessionGroupId
    {
        get => _sessionGroupId;
        set => SetProperty(ref _sessionGroupId, value ?? string.Empty);
    }

    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }

    public bool IsContextMenuTarget
    {
        get => _isContextMenuTarget;
        set => SetProperty(ref _isContextMenuTarget, value);
    }

    public bool IsDragDropTarget
    {
        get => _isDragDropTarget;
        set => SetProperty(ref _isDragDropTarget, value);
    }

    public string SystemNoticeBadgeText => IsPaymentAssistant ? L("支付") : L("系统");

    public IBrush SystemNoticeBadgeBackgroundBrush => IsSystemNotice ? SystemNoticeBadgeBrush : Brushes.Transparent;

    public IBrush SystemNoticeBadgeBorderBrush => IsSystemNotice ? SystemNoticeBadgeOutlineBrush : Brushes.Transparent;

    public IBrush SystemNoticeBadgeForegroundBrush => IsSystemNotice ? SystemNoticeBadgeTextBrush : Brushes.White;

    public IBrush AvatarBackgroundBrush => IsSystemNotice
        ? SystemNoticeBadgeTextBrush
        : ClientAppearanceManager.GetBrush("BrandBlueSoftBrush", "#EAF4FF");

    public void ApplyProfileSnapshot(string? name, string? avatarText, string? avatarUrl)
    {
        // Blank values keep what the row already shows, so a partial profile never wipes it.
        if (!string.IsNullOrWhiteSpace(name))
        {
            SetProperty(ref _name, name.Trim(), nameof(Name));
        }

        if (!string.IsNullOrWhiteSpace(avatarText))
        {
            SetProperty(ref _avatarText, avatarText.Trim(), nameof(AvatarText));
        }

        // DisplayAvatarUrl and HasAvatarUrl are raised only when SetProperty reports that the URL
        // actually changed.
        if (!string.IsNullOrWhiteSpace(avatarUrl) && SetProperty(ref _avatarUrl, avatarUrl.Trim(), nameof(AvatarUrl)))
        {
            OnPropertyChanged(nameof(DisplayAvatarUrl));
            OnPropertyChanged(nameof(HasAvatarUrl));
        }
    }

    public void ApplySessionState(bool muted, bool pinned)
    {
        // A change in mute swaps the count badge for the dot or back, so both visibility flags
        // must be raised.
        if (SetProperty(ref _isMuted, muted, nameof(IsMuted)))
        {
            OnPropertyChanged(nameof(IsUnreadBadgeVisible));
            OnPropertyChanged(nameof(IsUnreadDotVisible));
        }

        SetProperty(ref _isPinned, pinned, nameof(IsPinned));
    }

    /// <summary>
    /// Takes the latest message of the conversation. An older sequence than the one shown is
    /// ignored, so a late push cannot replace a newer preview.
    /// </summary>
    public void ApplyLatest(string preview, string time, long timestamp, string highlightedMentions, long conversationSeq)
    {
        // A message is dropped only when both sequences are positive and the new one is lower:
        // with 40 shown, 38 is ignored, while 0 (unknown) is applied and leaves LatestSeq at 40.
        // An equal sequence is applied.
        if (conversationSeq > 0 && _latestSeq > 0 && conversationSeq < _latestSeq)
        {
            return;
        }

        SetProperty(ref _lastMessage, preview ?? string.Empty, nameof(LastMessage));
        SetProperty(ref _time, time ?? string.Empty, nameof(Time));
        SetProperty(ref _latestTimestamp, timestamp, nameof(LatestTimestamp));
        if (conversationSeq > 0)
        {
            SetProperty(ref _latestSeq, conversationSeq, nameof(LatestSeq));
        }

        // Blank mentions keep the ones already stored, so a push without mentions cannot clear a
        // pending reminder.
        if (!string.IsNullOrWhiteSpace(highlightedMentions))
        {
            SetProperty(ref _highlightedMentions, highlightedMentions, nameof(HighlightedMentions));
        }

        RaisePreviewChanged();
    }

    /// <summary>
    /// Replaces the list state with a server session snapshot.
    /// </summary>
    public void ApplySessionSnapshot(string lastMessage, string time, long latestTimestamp, int unreadCount, string highlightedMentions, long latestSeq)
    {
        SetProperty(ref _lastMessage, lastMessage ?? string.Empty, nameof(LastMessage));
        SetProperty(ref _time, time ?? string.Empty, nameof(Time));
        SetProperty(ref _latestTimestamp, latestTimestamp, nameof(LatestTimestamp));
        SetProperty(ref _highlightedMentions, highlightedMentions ?? string.Empty, nameof(HighlightedMentions));
        // Unlike the text fields, the sequence only moves forward, so a later ApplyLatest still
        // compares against the newest one seen.
        if (latestSeq > _latestSeq)
        {
            SetProperty(ref _latestSeq, latestSeq, nameof(LatestSeq));
        }

        // SetUnreadCount runs after the mentions are set, so a snapshot with zero unread clears
        // them again.
        SetUnreadCount(unreadCount);
        RaisePreviewChanged();
    }

    public void SetUnreadCount(int unreadCount)
    {
        unreadCount = Math.Max(0, unreadCount);
        // An unchanged count returns with no notifications, so a repeated zero does not reset the
        // mention state.
        if (!SetProperty(ref _unreadCount, unreadCount, nameof(UnreadCount)))
        {
            return;
        }

        if (unreadCount == 0)
        {
            // These fields are written directly, so HighlightedMentions is raised by hand;
            // _isMentioned has no property of its own and shows only through HasMentionReminder.
            _isMentioned = false;
            _highlightedMentions = string.Empty;
            OnPropertyChanged(nameof(HighlightedMentions));
        }

        OnPropertyChanged(nameof(HasUnread));
        OnPropertyChanged(nameof(UnreadText));
        OnPropertyChanged(nameof(IsUnreadBadgeVisible));
        OnPropertyChanged(nameof(IsUnreadDotVisible));
        RaisePreviewChanged();
    }

    /// <summary>
    /// Keeps an unread mention of the other row when this row has not seen it yet.
    /// </summary>
    public void PreserveMentionReminderFrom(ConversationItemViewModel source)
    {
        // Copies only when the source still has a pending mention and this row has none, so an
        // existing reminder here is never overwritten.
        if (source is null || !source.HasMentionReminder || HasMentionReminder)
        {
            return;
        }

        _isMentioned = true;
        // Mention text this row already has is kept; only an empty one takes the source's.
        if (string.IsNullOrWhiteSpace(_highlightedMentions))
        {
            _highlightedMentions = source._highlightedMentions;
            OnPropertyChanged(nameof(HighlightedMentions));
        }

        RaisePreviewChanged();
    }

    /// <summary>
    /// Records the game a gomoku message (type 17) belongs to and its status; any other latest
    /// message clears it.
    /// </summary>
    public void ApplyGameSummary(int messageType, string? rawContent)
    {
        // The type and raw content are stored for every message, while game data is read only from
        // gomoku messages.
        _latestMessageType = messageType;
        _latestRawContent = rawContent ?? string.Empty;
        var gameId = string.Empty;
        var status = string.Empty;
        if (messageType == GomokuMessageType && !string.IsNullOrWhiteSpace(rawContent))
        {
            try
            {
                using var document = JsonDocument.Parse(rawContent);
                // A root that is not an object, or JSON that fails to parse (caught below), leaves
                // both values empty, so the game is cleared.
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    gameId = ReadString(document.RootElement, "game_id");
                    status = ReadString(document.RootElement, "status").ToLowerInvariant();
                }
            }
            catch (JsonException)
            {
            }
        }

        SetGame(gameId, status);
    }

    public void CopyGameSummaryFrom(ConversationItemViewModel source)
    {
        if (source is null)
        {
            return;
        }

        // The raw fields and the parsed game are copied as they are, without parsing the content
        // again.
        _latestMessageType = source._latestMessageType;
        _latestRawContent = source._latestRawContent;
        SetGame(source._gameId, source._gameStatus);
    }

    private void SetGame(string gameId, string status)
    {
        SetProperty(ref _gameId, gameId, nameof(GameId));
        // HasActiveGame depends only on the status, so it is raised only when the status changes.
        if (SetProperty(ref _gameStatus, status, nameof(GameStatus)))
        {
            OnPropertyChanged(nameof(HasActiveGame));
        }
    }

    private void RaisePreviewChanged()
    {
        OnPropertyChanged(nameof(HasMentionReminder));
        OnPropertyChanged(nameof(DisplayLastMessage));
    }

    /// <summary>
    /// A missing property gives an empty string. Strings are trimmed, numbers keep their raw text
    /// (a game_id of 123 becomes "123"), and any other kind gives an empty string.
    /// </summary>
    private static string ReadString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value))
        {
            return string.Empty;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString()?.Trim() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            _ => string.Empty
        };
    }
}
