/*
 * Builds one display row in a red packet claim list. The constructor merges the flat receiver
 * fields on the claim with the nested Receiver object, preferring the flat ones, then derives the
 * avatar, amount, time and badge texts once. IsMine and IsBestLuck come from the item flags or
 * from keywords in DisplayText. They drive the badge fallback and the row highlight, which uses
 * static brushes shared by all rows.
 */
using System;
using System.Globalization;
using Avalonia.Media;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Wallet;

namespace QuadaLio.ViewModels;

public sealed class RedPacketClaimItemViewModel : ViewModelBase
{
    private static readonly IBrush MineRowBackgroundBrush =
        new SolidColorBrush(Color.Parse("#FFF8EA"));

    private static readonly IBrush DefaultRowBackgroundBrush =
        Brushes.Transparent;

    private static readonly IBrush MineRowBorderBrush =
        new SolidColorBrush(Color.Parse("#F9DCA2"));

    private static readonly IBrush DefaultRowBorderBrush =
        Brushes.Transparent;

    public RedPacketClaimItemViewModel(
        RedPacketClaimItem item,
        string apiBaseUrl)
    {
        var receiver = item.Receiver;
        // Each field prefers the claim's own value over the nested receiver. Nickname finally
        // falls back to UserId, so it is empty only when every source is blank.
        UserId = FirstNonEmpty(item.ReceiverUserId, receiver?.UserId ?? string.Empty);
        Nickname = FirstNonEmpty(
            item.ReceiverNickname,
            receiver?.Nickname ?? string.Empty,
            receiver?.Username ?? string.Empty,
            UserId);
        AvatarUrl = MediaUrlResolver.ResolveAvatarUrl(
            FirstNonEmpty(item.ReceiverAvatar, receiver?.Avatar ?? string.Empty),
            apiBaseUrl);
        AvatarText = BuildAvatarText(Nickname);
        AmountText = FormatCurrency(item.Amount);
        TimeText = FormatClaimTime(item.CreatedAt);
        // Either the item flag or a matching keyword in DisplayText is enough. Keyword matching is
        // ordinal.
        IsMine = item.IsMine || ContainsMineBadge(item.DisplayText);
        IsBestLuck = item.IsBestLuck || ContainsBestLuckBadge(item.DisplayText);
        // Trimmed server display text wins over the badge built from the flags. When both are
        // blank, HasBadge is false.
        BadgeText = FirstNonEmpty(
            NormalizeDisplayText(item.DisplayText),
            BuildClaimBadgeText(IsMine, IsBestLuck));
        HasBadge = !string.IsNullOrWhiteSpace(BadgeText);
        CreatedAt = item.CreatedAt;
    }

    public string UserId { get; }

    public string Nickname { get; }

    public string AvatarUrl { get; }

    public string AvatarText { get; }

    public string AmountText { get; }

    public string TimeText { get; }

    public string BadgeText { get; }

    public bool HasBadge { get; }

    public bool IsBestLuck { get; }

    public bool IsMine { get; }

    public IBrush RowBackgroundBrush =>
        IsMine ? MineRowBackgroundBrush : DefaultRowBackgroundBrush;

    public IBrush RowBorderBrush =>
        IsMine ? MineRowBorderBrush : DefaultRowBorderBrush;

    public DateTimeOffset? CreatedAt { get; }

    private static string NormalizeDisplayText(string value)
    {
        return (value ?? string.Empty).Trim();
    }

    private static bool ContainsMineBadge(string value)
    {
        value ??= string.Empty;
        return value.Contains("我领取", StringComparison.Ordinal) ||
               value.Contains("我已领取", StringComparison.Ordinal);
    }

    private static bool ContainsBestLuckBadge(string value)
    {
        value ??= string.Empty;
        return value.Contains("手气", StringComparison.Ordinal) ||
               value.Contains("运气王", StringComparison.Ordinal);
    }

    private static string BuildClaimBadgeText(bool isMine, bool isBestLuck)
    {
        if (isMine && isBestLuck)
        {
            return L("我领取了，手气最佳");
        }

        if (isMine)
        {
            return L("我领取了");
        }

        return isBestLuck ? L("手气最佳") : string.Empty;
    }

    /// <summary>
    /// Null or unparsable amounts show as ¥0.00. Parsing uses the invariant culture.
    /// </summary>
    private static string FormatCurrency(string? value)
    {
        return decimal.TryParse(
            value,
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out var amount)
            ? $"¥{amount:0.00}"
            : "¥0.00";
    }

    /// <summary>
    /// Null gives empty text. Claims dated today in local time show HH:mm, and older ones show
    /// MM-dd HH:mm.
    /// </summary>
    private static string FormatClaimTime(DateTimeOffset? value)
    {
        var localValue = value?.ToLocalTime();
        if (localValue is null)
        {
            return string.Empty;
        }

        var now = DateTimeOffset.Now;
        return localValue.Value.Date == now.Date
            ? localValue.Value.ToString("HH:mm", CultureInfo.CurrentCulture)
            : localValue.Value.ToString("MM-dd HH:mm", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Uses the first UTF-16 character of the trimmed nickname when it is not blank.
    /// </summary>
    private static string BuildAvatarText(string? name)
    {
        return string.IsNullOrWhiteSpace(name)
            ? L("红")
            : name.Trim()[0].ToString();
    }

    /// <summary>
    /// Unlike the helper in the pretty-number view models, this returns the first non-blank value
    /// untrimmed.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return string.Empty;
    }
}
