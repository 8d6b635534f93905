/*
 * Nested data carriers and small display models used by the shell view model's session, friend,
 * message-history, read-reporting, composer and points-calendar logic. Most are records or
 * get-only classes that other parts of the partial class create and read. The two points view
 * models work out their text and brushes once in the constructor or in read-only properties, using
 * static brushes reachable from the enclosing type.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Input;
using QRCoder;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Processing;
using LibVLCSharp.Shared;
using NAudio.Wave;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Infrastructure.Security;
using QuadaLio.Infrastructure.Sessions;
using QuadaLio.Infrastructure.Points;
using QuadaLio.Infrastructure.Updates;
using QuadaLio.Media;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    private sealed partial record SessionListChange
    {
    }

    private sealed record FriendListChange(
        string Id,
        JsonElement Change,
        FriendListItem? Item);

    private sealed record ComposerMentionDraft(
        string UserId,
        string Nickname,
        string Token);

    /// <summary>
    /// The JsonPropertyName attributes serialize each mention as snake_case "user_id" and
    /// "nickname" keys with System.Text.Json.
    /// </summary>
    private sealed record MentionSendEntry(
        [property: JsonPropertyName("user_id")] string UserId,
        [property: JsonPropertyName("nickname")] string Nickname);

    /// <summary>
    /// Keeps the raw history items and their view models together with the conversation key, anchor
    /// sequence and version they were fetched for.
    /// </summary>
    private sealed record OlderMessagesPrefetch(
        string ConversationKey,
        string AnchorSeq,
        int Version,
        HistoryMessagesPage Page,
        IReadOnlyList<HistoryMessageItem> Messages,
        IReadOnlyList<ChatMessageItemViewModel> ViewModels);

    /// <summary>
    /// Settable properties let the sync code fill in this result step by step before returning it.
    /// </summary>
    private sealed class IncrementalSyncApplyResult
    {
        public bool IsCurrent { get; set; }

        public int AppendedCount { get; set; }

        public long MaxSeq { get; set; }
    }

    private sealed class ReadReportSnapshot
    {
        public ReadReportSnapshot(
            string conversationKey,
            int chatType,
            string targetId,
            IReadOnlyCollection<string> messageIds,
            long readSeq,
            int viewportEpoch,
            bool isCumulative)
        {
            ConversationKey = conversationKey;
            ChatType = chatType;
            TargetId = targetId;
            MessageIds = messageIds;
            ReadSeq = readSeq;
            ViewportEpoch = viewportEpoch;
            IsCumulative = isCumulative;
        }

        public int ViewportEpoch { get; }

        public string ConversationKey { get; }

        public int ChatType { get; }

        public string TargetId { get; }

        public IReadOnlyCollection<string> MessageIds { get; }

        public long ReadSeq { get; }

        public bool IsCumulative { get; }

        /// <summary>
        /// Only chat type 1 with a non-cumulative report sends "visible_exact_v1". For example,
        /// chatType 1 with isCumulative false gives that mode, while chatType 2, or any cumulative
        /// report, gives null.
        /// </summary>
        public string? ReadMode => ChatType == 1 &&
                                   !IsCumulative
            ? "visible_exact_v1"
            : null;
    }

    public sealed class PointsCalendarCellViewModel
    {
        public PointsCalendarCellViewModel(
            string dayText,
            bool isOutside,
            bool isSigned,
            bool isToday,
            bool isWeekend)
        {
            DayText = dayText;
            IsOutside = isOutside;
            IsSigned = isSigned;
            IsToday = isToday;
            IsWeekend = isWeekend;
        }

        public string DayText { get; }

        public bool IsOutside { get; }

        public bool IsSigned { get; }

        public bool IsToday { get; }

        public bool IsWeekend { get; }

        /// <summary>
        /// An outside cell fades to 0.42 only when it is unsigned. A signed outside day stays fully
        /// opaque.
        /// </summary>
        public double Opacity => IsOutside && !IsSigned ? 0.42 : 1.0;

        public IBrush Background => IsSigned
            ? PointsDaySignedBrush
            : PointsDayDefaultBrush;

        /// <summary>
        /// The today border appears only on unsigned cells. A signed today cell uses the normal
        /// border.
        /// </summary>
        public IBrush BorderBrush => IsToday && !IsSigned
            ? PointsDayTodayBorderBrush
            : PointsDayBorderBrush;

        /// <summary>
        /// The checks run in order: signed, then outside, then weekend. So a signed weekend day
        /// gets the signed text brush, and an unsigned outside weekend day gets the muted brush.
        /// </summary>
        public IBrush Foreground => IsSigned
            ? PointsDaySignedTextBrush
            : IsOutside
                ? PointsDayMutedTextBrush
                : IsWeekend
                    ? PointsDayWeekendTextBrush
                    : PointsDayDefaultTextBrush;
    }

    public sealed class PointsRecentLogViewModel
    {
        public PointsRecentLogViewModel(PointsSignInLog log)
        {
            // A blank remark falls back to the translated default title. The award always gets a
            // "+" prefix, so "5" becomes "+5" and a missing value becomes "+0".
            Title = FirstNonEmpty(log.Remark, T("签到奖励"));
            AwardText = "+" + FirstNonEmpty(log.AwardPoints, "0");
            TimeText = FormatPointsLogTime(log.CreatedAt, log.SignDate);
        }

        public string Title { get; }

        public string AwardText { get; }

        public string TimeText { get; }

        public IBrush AwardBrush => PointsPositiveBrush;

        public IBrush AwardBackground => PointsPositiveBackgroundBrush;

        /// <summary>
        /// Prefers createdAt, shown in local time with the invariant "MM-dd HH:mm" pattern, such as
        /// "03-07 14:05". Otherwise it returns the trimmed signDate, and a null or blank signDate
        /// gives "-".
        /// </summary>
        private static string FormatPointsLogTime(DateTimeOffset? createdAt, string? signDate)
        {
            if (createdAt is not null)
            {
                return createdAt.Value
                    .ToLocalTime()
                    .ToString("MM-dd HH:mm", CultureInfo.InvariantCulture);
            }

            var normalized = (signDate ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(normalized) ? "-" : normalized;
        }
    }

    private sealed record SessionDeltaChange(
        string Operation,
        string SessionId,
        SessionItem? Session);

    private readonly record struct SessionGroupLocalSummary(
        int SessionCount,
        int UnreadCount,
        bool HasLocalConversations)
    {
        /// <summary>
        /// Shared zero value: no sessions, no unread messages and no local conversations.
        /// </summary>
        public static SessionGroupLocalSummary Empty { get; } = new(0, 0, false);
    }
}
