/*
 * View models for a moments feed and a few related list items: feed posts with their images, video
 * and preview comments, users who liked a post, moment notifications, attachments being drafted
 * and uploaded, friends picked as an audience, notification sounds, pinned messages and number
 * sections. A MomentItemViewModel is built from a MomentItem and then kept current through Apply
 * or the lighter ApplyEngagement, and it builds the media, video and comment child view models
 * itself. Every avatar and media path goes through MediaUrlResolver against the API base URL it is
 * given. Items with selectable or changing state derive from ViewModelBase and raise their
 * dependent display properties whenever a backing value actually changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Avalonia.Media;
using QuadaLio.Appearance;
using QuadaLio.Controls;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Moments;
using QuadaLio.Localization;

namespace QuadaLio.ViewModels;

/// <summary>
/// One feed post; Apply can be called again with fresher data for the same MomentId.
/// </summary>
public sealed class MomentItemViewModel : ViewModelBase
{
    /// <summary>
    /// Base URL handed to MediaUrlResolver for every avatar and media URL built in Apply. It is
    /// also passed to each child view model, so a refresh resolves against the same base.
    /// </summary>
    private readonly string _apiBaseUrl;
    /// <summary>
    /// Compared ordinally with UserId for IsMine. It is also passed to each preview comment so that
    /// comment can set its own IsMine.
    /// </summary>
    private readonly string _currentUserId;
    private bool _isLiked;
    private long _likeCount;
    private long _commentCount;
    private string _text = string.Empty;
    private string _nickname = string.Empty;
    private string _avatarUrl = string.Empty;

    /// <summary>
    /// Both collections are created before Apply runs, because Apply clears and refills them and
    /// would fail on null collections.
    /// </summary>
    public MomentItemViewModel(MomentItem item, string apiBaseUrl, string currentUserId)
    {
        _apiBaseUrl = apiBaseUrl;
        _currentUserId = currentUserId;
        // MomentId and UserId are get-only and set only here, so Apply never changes the post's
        // identity or author.
        MomentId = item.MomentId;
        UserId = item.UserId;
        CreatedAt = item.CreatedAt;
        UpdatedAt = item.UpdatedAt;
        Images = new ObservableCollection<MomentMediaItemViewModel>();
        PreviewComments = new ObservableCollection<MomentCommentItemViewModel>();
        Apply(item);
    }

    public string MomentId { get; }
    public string UserId { get; }
    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset UpdatedAt { get; private set; }
    public ObservableCollection<MomentMediaItemViewModel> Images { get; }
    public ObservableCollection<MomentCommentItemViewModel> PreviewComments { get; }
    public MomentVideoItemViewModel? Video { get; private set; }

    public string Nickname
    {
        get => _nickname;
        private set => SetProperty(ref _nickname, value);
    }

    public string AvatarUrl
    {
        get => _avatarUrl;
        private set => SetProperty(ref _avatarUrl, value);
    }

    /// <summary>
    /// Has no backing field. The Nickname setter does not raise it, so Apply raises it by hand.
    /// </summary>
    public string AvatarText => BuildAvatarText(Nickname);

    public string Text
    {
        get => _text;
        private set
        {
            if (SetProperty(ref _text, value))
            {
                // HasText is raised only when the stored text really changes; setting the same
                // trimmed text twice raises nothing.
                OnPropertyChanged(nameof(HasText));
            }
        }
    }

    public bool IsLiked
    {
        get => _isLiked;
        set
        {
            if (SetProperty(ref _isLiked, value))
            {
                // The button label depends only on IsLiked, so it is raised together with it.
                OnPropertyChanged(nameof(LikeButtonText));
            }
        }
    }

    public long LikeCount
    {
        get => _likeCount;
        set
        {
            // Negative counts from the server are clamped to 0 before comparison, so notifications
            // fire only on a real change.
            if (SetProperty(ref _likeCount, Math.Max(0, value)))
            {
                OnPropertyChanged(nameof(LikeText));
                OnPropertyChanged(nameof(StatsText));
                OnPropertyChanged(nameof(HasEngagement));
            }
        }
    }

    public long CommentCount
    {
        get => _commentCount;
        set
        {
            // Clamped like LikeCount: a server value of -3 is stored as 0, so CommentText shows
            // only the bare label.
            if (SetProperty(ref _commentCount, Math.Max(0, value)))
            {
                OnPropertyChanged(nameof(CommentText));
                OnPropertyChanged(nameof(StatsText));
                OnPropertyChanged(nameof(HasEngagement));
            }
        }
    }

    /// <summary>
    /// Holds the public label until Apply replaces it through FormatVisibility. This is a plain
    /// auto-property, so Apply raises it explicitly.
    /// </summary>
    public string VisibilityText { get; private set; } = "公开";
    public bool HasText => !string.IsNullOrWhiteSpace(Text);
    /// <summary>
    /// Reads Images.Count at read time. Changes to the collection do not raise this property, so
    /// Apply raises it after refilling.
    /// </summary>
    public bool HasImages => Images.Count > 0;
    /// <summary>
    /// A video object whose resolved URL is blank counts as no video, so the player is hidden even
    /// when Video is non-null.
    /// </summary>
    public bool HasVideo => Video is not null && !string.IsNullOrWhiteSpace(Video.VideoUrl);
    public bool HasPreviewComments => PreviewComments.Count > 0;
    /// <summary>
    /// Depends on both counts, so both setters raise it.
    /// </summary>
    public bool HasEngagement => LikeCount > 0 || CommentCount > 0;
    /// <summary>
    /// The comparison is ordinal and case-sensitive: "Abc" and "abc" are treated as different
    /// users.
    /// </summary>
    public bool IsMine => string.Equals(UserId, _currentUserId, StringComparison.Ordinal);
    /// <summary>
    /// Only the author deletes a moment.
    /// </summary>
    public bool CanDelete => IsMine;
    /// <summary>
    /// Evaluated against the clock only when read. A bound view shows a new value only after
    /// TimeText is raised, which Apply does.
    /// </summary>
    public string TimeText => FormatMomentTime(CreatedAt);
    public string LikeButtonText => IsLiked ? "已赞" : "点赞";
    /// <summary>
    /// With LikeCount 3 this gives "3 赞"; with 0 it gives just the label.
    /// </summary>
    public string LikeText => LikeCount > 0 ? $"{LikeCount} 赞" : "点赞";
    public string CommentText => CommentCount > 0 ? $"{CommentCount} 评论" : "评论";
    /// <summary>
    /// Joins the two labels. For example, 3 likes and 0 comments give "3 赞 · 评论".
    /// </summary>
    public string StatsText => $"{LikeText} · {CommentText}";

    /// <summary>
    /// Full refresh: text, counts, media and preview comments are rebuilt from the item.
    /// </summary>
    public void Apply(MomentItem item)
    {
        // A blank nickname gets the default name, so AvatarText always has a character to show.
        Nickname = string.IsNullOrWhiteSpace(item.Nickname) ? "朋友" : item.Nickname.Trim();
        AvatarUrl = MediaUrlResolver.ResolveAvatarUrl(item.Avatar, _apiBaseUrl);
        // Null text becomes an empty string, which keeps HasText false instead of throwing.
        Text = item.Text?.Trim() ?? string.Empty;
        // These three setters raise their own dependent properties, so Apply needs no extra
        // notifications for them.
        IsLiked = item.IsLiked;
        LikeCount = item.LikeCount;
        CommentCount = item.CommentCount;
        CreatedAt = item.CreatedAt;
        UpdatedAt = item.UpdatedAt;
        VisibilityText = FormatVisibility(item.Visibility);
        // These are computed from fields set above without their own notifications, so they are
        // raised by hand.
        OnPropertyChanged(nameof(TimeText));
        OnPropertyChanged(nameof(VisibilityText));
        OnPropertyChanged(nameof(IsMine));
        OnPropertyChanged(nameof(AvatarText));

        // Clearing and re-adding sends observers a reset followed by one add per image.
        Images.Clear();
        // At most nine images are kept; a null list gives none.
        foreach (var image in item.Images?.Take(9) ?? Enumerable.Empty<MomentImage>())
        {
            Images.Add(new MomentMediaItemViewModel(image, _apiBaseUrl));
        }

        // A new video view model is always created, so Video is raised explicitly.
        Video = item.Video is null ? null : new MomentVideoItemViewModel(item.Video, _apiBaseUrl);
        OnPropertyChanged(nameof(Video));
        OnPropertyChanged(nameof(HasImages));
        OnPropertyChanged(nameof(HasVideo));

        // Cleared before refilling so a refresh never duplicates preview comments.
        PreviewComments.Clear();
        // Unlike images, preview comments are not capped; every entry in the list is shown.
        foreach (var comment in item.CommentPreview ?? Enumerable.Empty<MomentComment>())
        {
            PreviewComments.Add(new MomentCommentItemViewModel(comment, _apiBaseUrl, _currentUserId));
        }
        OnPropertyChanged(nameof(HasPreviewComments));
    }

    /// <summary>
    /// Lighter update for like/comment changes only; media and comments are left untouched.
    /// </summary>
    public void ApplyEngagement(MomentItem item)
    {
        // Name, text, visibility, media and preview comments keep their current values. UpdatedAt
        // has no notification and CreatedAt is not touched, so TimeText does not change here.
        IsLiked = item.IsLiked;
        LikeCount = item.LikeCount;
        CommentCount = item.CommentCount;
        UpdatedAt = item.UpdatedAt;
    }

    /// <summary>
    /// Maps the server visibility code to a label: 2, 3 and 4 each have their own text, and every
    /// other value uses the public label.
    /// </summary>
    private static string FormatVisibility(int visibility)
    {
        // Unknown codes, including 1 and 0, fall back to public.
        return visibility switch
        {
            2 => "仅自己可见",
            3 => "部分可见",
            4 => "不给谁看",
            _ => "公开",
        };
    }

    private static string FormatMomentTime(DateTimeOffset value)
    {
        // An unset timestamp shows no time rather than year 1.
        if (value == default)
        {
            return string.Empty;
        }

        // Compared as local calendar dates: today "14:05", yesterday "昨天 14:05", earlier this year
        // "3-7 14:05", other years "2023-3-7 14:05".
        var local = value.ToLocalTime();
        // DateTimeOffset.Now is in local time, so both dates compared below are local calendar
        // dates.
        var now = DateTimeOffset.Now;
        if (local.Date == now.Date)
        {
            return local.ToString("HH:mm", CultureInfo.InvariantCulture);
        }
        // The yesterday check is on dates, not on a 24-hour span. For example, 23:50 yesterday and
        // 00:10 today are both caught by their dates.
        if (local.Date == now.Date.AddDays(-1))
        {
            return $"昨天 {local:HH:mm}";
        }
        if (local.Year != now.Year)
        {
            return local.ToString("yyyy-M-d HH:mm", CultureInfo.InvariantCulture);
        }
        return local.ToString("M-d HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Takes the first UTF-16 char of the trimmed name: "  Alice" gives "A".
    /// </summary>
    private static string BuildAvatarText(string value)
    {
        var text = (value ?? string.Empty).Trim();
        // Avatar placeholder is the first character of the trimmed name; an empty name uses the
        // fallback.
        return string.IsNullOrWhiteSpace(text) ? "朋" : text[..Math.Min(1, text.Length)];
    }
}

/// <summary>
/// Read-only snapshot of one image. Width and Height are copied unchanged from the server item.
/// </summary>
public sealed class MomentMediaItemViewModel
{
    public MomentMediaItemViewModel(MomentImage image, string apiBaseUrl)
    {
        ImageUrl = MediaUrlResolver.ResolveMediaUrl(image.Url, apiBaseUrl);
        Width = image.Width;
        Height = image.Height;
    }

    public string ImageUrl { get; }
    public int Width { get; }
    public int Height { get; }
}

/// <summary>
/// Read-only snapshot of a post's video; Duration is in seconds.
/// </summary>
public sealed class MomentVideoItemViewModel
{
    public MomentVideoItemViewModel(MomentVideo video, string apiBaseUrl)
    {
        VideoUrl = MediaUrlResolver.ResolveMediaUrl(video.Url, apiBaseUrl);
        // With no cover, the video URL itself is used as the cover source.
        CoverUrl = MediaUrlResolver.ResolveMediaUrl(string.IsNullOrWhiteSpace(video.Cover) ? video.Url : video.Cover, apiBaseUrl);
        Width = video.Width;
        Height = video.Height;
        // Seconds, as DurationText reads it through TimeSpan.FromSeconds.
        Duration = video.Duration;
    }

    public string VideoUrl { get; }
    public string CoverUrl { get; }
    public int Width { get; }
    public int Height { get; }
    public int Duration { get; }

    public string DurationText
    {
        get
        {
            // Zero or unknown duration hides the label.
            if (Duration <= 0)
            {
                return string.Empty;
            }

            var span = TimeSpan.FromSeconds(Duration);
            // Hours shown only from one hour up: 75 -> "1:15", 3725 -> "1:02:05".
            return span.ToString(Duration >= 3600 ? @"h\:mm\:ss" : @"m\:ss", CultureInfo.InvariantCulture);
        }
    }
}

/// <summary>
/// Read-only snapshot of a comment. IsMine is fixed at construction from the current user id passed
/// in by the owning post.
/// </summary>
public sealed class MomentCommentItemViewModel
{
    public MomentCommentItemViewModel(MomentComment comment, string apiBaseUrl, string currentUserId)
    {
        IsMine = string.Equals(comment.UserId, currentUserId, StringComparison.Ordinal);
        CommentId = comment.CommentId;
        MomentId = comment.MomentId;
        UserId = comment.UserId;
        // A blank nickname falls back to the default name, so DisplayText always has an author
        // part.
        Nickname = string.IsNullOrWhiteSpace(comment.Nickname) ? "朋友" : comment.Nickname.Trim();
        AvatarUrl = MediaUrlResolver.ResolveAvatarUrl(comment.Avatar, apiBaseUrl);
        Content = comment.Content?.Trim() ?? string.Empty;
        ReplyUserId = comment.ReplyUserId;
        ReplyNickname = comment.ReplyNickname;
        CreatedAt = comment.CreatedAt;
    }

    public string CommentId { get; }
    public string MomentId { get; }
    public string UserId { get; }
    public string Nickname { get; }
    public string AvatarUrl { get; }
    public string AvatarText => string.IsNullOrWhiteSpace(Nickname) ? "友" : Nickname[..Math.Min(1, Nickname.Length)];
    public string Content { get; }
    public string ReplyUserId { get; }
    public string ReplyNickname { get; }
    public DateTimeOffset CreatedAt { get; }
    public bool IsMine { get; }
    /// <summary>
    /// Without a reply target: "A：text"; with one: "A 回复 B：text".
    /// </summary>
    public string DisplayText => string.IsNullOrWhiteSpace(ReplyNickname)
        ? Nickname + "：" + Content
        : $"{Nickname} 回复 {ReplyNickname}：{Content}";
    /// <summary>
    /// Always uses month-day form without a year or a today/yesterday label. For example, a comment
    /// from another year still shows only "M-d HH:mm".
    /// </summary>
    public string TimeText => CreatedAt == default
        ? string.Empty
        : CreatedAt.ToLocalTime().ToString("M-d HH:mm", CultureInfo.InvariantCulture);
}

/// <summary>
/// Read-only entry for one user who liked a post; the nickname falls back the same way as on posts.
/// </summary>
public sealed class MomentLikeUserViewModel
{
    public MomentLikeUserViewModel(MomentLikeUser user, string apiBaseUrl)
    {
        UserId = user.UserId;
        Nickname = string.IsNullOrWhiteSpace(user.Nickname) ? "朋友" : user.Nickname.Trim();
        AvatarUrl = MediaUrlResolver.ResolveAvatarUrl(user.Avatar, apiBaseUrl);
    }

    public string UserId { get; }
    public string Nickname { get; }
    public string AvatarUrl { get; }
    public string AvatarText => string.IsNullOrWhiteSpace(Nickname) ? "友" : Nickname[..Math.Min(1, Nickname.Length)];
}

/// <summary>
/// Read state can change locally; IsUnread follows it.
/// </summary>
public sealed class MomentNotificationItemViewModel : ViewModelBase
{
    /// <summary>
    /// Assigned directly in the constructor, so no change notification fires while the item is
    /// being built.
    /// </summary>
    private bool _isRead;

    public MomentNotificationItemViewModel(MomentNotificationItem item, string apiBaseUrl)
    {
        NotificationId = item.NotificationId;
        MomentId = item.MomentId;
        FromUserId = item.FromUserId;
        FromNickname = string.IsNullOrWhiteSpace(item.FromNickname) ? "朋友" : item.FromNickname.Trim();
        FromAvatarUrl = MediaUrlResolver.ResolveAvatarUrl(item.FromAvatar, apiBaseUrl);
        InteractionType = item.InteractionType;
        CommentId = item.CommentId;
        Content = item.Content?.Trim() ?? string.Empty;
        _isRead = item.IsRead;
        CreatedAt = item.CreatedAt;
    }

    public string NotificationId { get; }
    public string MomentId { get; }
    public string FromUserId { get; }
    public string FromNickname { get; }
    public string FromAvatarUrl { get; }
    public string FromAvatarText => string.IsNullOrWhiteSpace(FromNickname) ? "友" : FromNickname[..Math.Min(1, FromNickname.Length)];
    /// <summary>
    /// Value 2 selects the comment wording in ActionText and ContentText; every other value is
    /// shown as a like.
    /// </summary>
    public int InteractionType { get; }
    public string CommentId { get; }
    public string Content { get; }
    public DateTimeOffset CreatedAt { get; }

    public bool IsRead
    {
        get => _isRead;
        set
        {
            if (SetProperty(ref _isRead, value))
            {
                OnPropertyChanged(nameof(IsUnread));
            }
        }
    }

    public bool IsUnread => !IsRead;
    public bool HasContent => !string.IsNullOrWhiteSpace(Content);
    /// <summary>
    /// Type 2 is treated as a comment; every other type reads as a like.
    /// </summary>
    public string ActionText => InteractionType == 2 ? "评论了你的朋友圈" : "点赞了你的朋友圈";
    /// <summary>
    /// Only comment notifications with text show the content; all others show a generic prompt.
    /// </summary>
    public string ContentText => InteractionType == 2 && HasContent ? Content : "点击查看这条动态";
    /// <summary>
    /// An unset time shows nothing. Otherwise the time is formatted with the same today, yesterday,
    /// this-year and other-year rules as post times.
    /// </summary>
    public string TimeText => CreatedAt == default ? string.Empty : FormatMomentNotificationTime(CreatedAt);

    /// <summary>
    /// Has no default-value check of its own; TimeText screens out the unset time before calling
    /// it.
    /// </summary>
    private static string FormatMomentNotificationTime(DateTimeOffset value)
    {
        var local = value.ToLocalTime();
        var now = DateTimeOffset.Now;
        if (local.Date == now.Date)
        {
            return local.ToString("HH:mm", CultureInfo.InvariantCulture);
        }
        if (local.Date == now.Date.AddDays(-1))
        {
            return $"昨天 {local:HH:mm}";
        }
        if (local.Year != now.Year)
        {
            return local.ToString("yyyy-M-d HH:mm", CultureInfo.InvariantCulture);
        }
        return local.ToString("M-d HH:mm", CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// A local file chosen for a new post. Progress and IsUploading are set from outside while the
/// upload runs.
/// </summary>
public sealed class MomentAttachmentDraftViewModel : ViewModelBase
{
    private double _progress;
    private bool _isUploading;

    public MomentAttachmentDraftViewModel(string filePath, bool isVideo)
    {
        FilePath = filePath;
        IsVideo = isVideo;
        // Keeps only the part after the last path separator: "C:\\pics\\a.jpg" gives "a.jpg".
        FileName = System.IO.Path.GetFileName(filePath);
        // The local file path doubles as the preview source before upload.
        PreviewUrl = filePath;
    }

    public string FilePath { get; }
    public string FileName { get; }
    public string PreviewUrl { get; }
    public bool IsVideo { get; }
    public bool IsImage => !IsVideo;
    public string KindText => IsVideo ? "视频" : "图片";

    public double Progress
    {
        get => _progress;
        set
        {
            // Progress is kept in 0..1; ProgressText scales it, e.g. 0.456 -> "46%".
            value = Math.Clamp(value, 0, 1);
            if (SetProperty(ref _progress, value))
            {
                OnPropertyChanged(nameof(ProgressText));
            }
        }
    }

    public bool IsUploading
    {
        get => _isUploading;
        set => SetProperty(ref _isUploading, value);
    }

    /// <summary>
    /// Math.Round rounds halves to even. For example, 0.125 becomes 12.5 and then 12%, while 0.135
    /// becomes 13.5 and then 14%.
    /// </summary>
    public string ProgressText => $"{Math.Clamp((int)Math.Round(Progress * 100), 0, 100)}%";
}

/// <summary>
/// A friend in the audience picker. IsSelected is a simple notifying flag with no side effects.
/// </summary>
public sealed class MomentAudienceFriendItemViewModel : ViewModelBase
{
    private bool _isSelected;

    public MomentAudienceFriendItemViewModel(FriendListItem friend, string apiBaseUrl)
    {
        // Falls back to Id when FriendId is blank; the display name in turn falls back to this id.
        FriendId = string.IsNullOrWhiteSpace(friend.FriendId) ? friend.Id : friend.FriendId;
        DisplayName = string.IsNullOrWhiteSpace(friend.DisplayName) ? FriendId : friend.DisplayName;
        // Passed through unchanged from the friend list item.
        AccountText = friend.AccountText;
        AvatarUrl = MediaUrlResolver.ResolveAvatarUrl(friend.Avatar, apiBaseUrl);
    }

    public string FriendId { get; }
    public string DisplayName { get; }
    public string AccountText { get; }
    public string AvatarUrl { get; }
    public string AvatarText => string.IsNullOrWhiteSpace(DisplayName) ? "友" : DisplayName[..Math.Min(1, DisplayName.Length)];

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}

/// <summary>
/// An entry in a notification sound list. Its look depends only on IsSelected.
/// </summary>
public sealed class NotificationSoundItemViewModel : ViewModelBase
{
    /// <summary>
    /// Static readonly brushes are looked up once, when the type is first used, and are shared by
    /// every item. Each lookup passes a theme key and a hex color string.
    /// </summary>
    private static readonly IBrush SelectedBackgroundBrush = ClientAppearanceManager.GetBrush("HoverBrush", "#F1F7FF");
    private static readonly IBrush DefaultBackgroundBrush = Brushes.Transparent;
    private static readonly IBrush SelectedBorderBrush = ClientAppearanceManager.GetBrush("BrandBlueBorderBrush", "#B9D8FF");
    private static readonly IBrush DefaultBorderBrush = ClientAppearanceManager.GetBrush("LineBrush", "#E8EEF6");
    private static readonly IBrush SelectedCheckBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    private static readonly IBrush DefaultCheckBrush = Brushes.Transparent;
    private static readonly IBrush TitleBrushValue = ClientAppearanceManager.GetBrush("InkBrush", "#111827");
    private static readonly IBrush MetaBrushValue = ClientAppearanceManager.GetBrush("MutedInkBrush", "#64748B");

    private bool _isSelected;

    public NotificationSoundItemViewModel(string title, string fileName, string fullPath)
    {
        Title = title;
        FileName = fileName;
        FullPath = fullPath;
    }

    public string Title { get; }
    public string FileName { get; }
    public string FullPath { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // All four selection-dependent properties are raised together. TitleBrush and
            // MetaBrush do not depend on selection and are never raised.
            if (SetProperty(ref _isSelected, value))
            {
                OnPropertyChanged(nameof(BackgroundBrush));
                OnPropertyChanged(nameof(BorderBrush));
                OnPropertyChanged(nameof(CheckBrush));
                OnPropertyChanged(nameof(IsCheckVisible));
            }
        }
    }

    public IBrush BackgroundBrush => IsSelected ? SelectedBackgroundBrush : DefaultBackgroundBrush;
    public IBrush BorderBrush => IsSelected ? SelectedBorderBrush : DefaultBorderBrush;
    public IBrush CheckBrush => IsSelected ? SelectedCheckBrush : DefaultCheckBrush;
    public IBrush TitleBrush => TitleBrushValue;
    public IBrush MetaBrush => MetaBrushValue;
    public bool IsCheckVisible => IsSelected;
}

/// <summary>
/// Read-only snapshot of a pinned message with a display-ready preview.
/// </summary>
public sealed class PinnedMessageItemViewModel
{
    public PinnedMessageItemViewModel(PinnedMessageItem item)
    {
        MessageId = item.MessageId;
        ChatType = item.ChatType;
        TargetId = item.TargetId;
        // The sequence is kept as a string, exactly as received.
        ConversationSeq = item.ConversationSeq;
        PreviewText = NormalizePreviewText(item);
        // A missing pin time sorts as the earliest possible value.
        PinnedAt = item.PinnedAt ?? DateTimeOffset.MinValue;
    }

    public string MessageId { get; }
    public int ChatType { get; }
    public string TargetId { get; }
    public string ConversationSeq { get; }
    public string PreviewText { get; }
    public DateTimeOffset PinnedAt { get; }

    /// <summary>
    /// Checks message types in a fixed order: 13 and 14 return fixed labels, 11 goes through the
    /// sticker rules, and every other type uses the trimmed preview text.
    /// </summary>
    private static string NormalizePreviewText(PinnedMessageItem item)
    {
        var preview = (item.ContentPreview ?? string.Empty).Trim();
        // Dice (13) and rock-paper-scissors (14) ignore the stored preview text.
        if (item.MessageType == 13)
        {
            return LocalizedText.T("[骰子]");
        }

        if (item.MessageType == 14)
        {
            return LocalizedText.T("[石头剪刀布]");
        }

        // Type 11: keep existing emoji tokens, then try a store sticker token, then wrap a known
        // emoji name in brackets, else a placeholder when empty.
        if (item.MessageType == 11)
        {
            if (EmojiTextView.ContainsEmojiToken(preview))
            {
                return preview;
            }

            var storeStickerPreview = EmojiTextView.CreateStoreStickerToken(preview);
            if (!string.IsNullOrWhiteSpace(storeStickerPreview))
            {
                return storeStickerPreview;
            }

            // Known emoji name "smile" becomes "[smile]". Otherwise, blank text gives the sticker
            // placeholder and any other text is returned as is.
            return EmojiTextView.IsKnownEmojiName(preview) ? "[" + preview + "]" : string.IsNullOrWhiteSpace(preview) ? LocalizedText.T("[贴纸]") : preview;
        }

        // Any type not handled above shows its preview, or the pinned-message placeholder when the
        // preview is blank.
        return string.IsNullOrWhiteSpace(preview) ? LocalizedText.T("[置顶消息]") : preview;
    }
}

/// <summary>
/// A selectable section entry; each brush depends on IsSelected.
/// </summary>
public sealed class PrettyNumberSectionViewModel : ViewModelBase
{
    private bool _isSelected;

    public PrettyNumberSectionViewModel(string id, string title)
    {
        Id = id;
        Title = title;
    }

    public string Id { get; }
    public string Title { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // All three brushes depend on IsSelected, so each is raised whenever selection
            // changes.
            if (SetProperty(ref _isSelected, value))
            {
                OnPropertyChanged(nameof(BackgroundBrush));
                OnPropertyChanged(nameof(ForegroundBrush));
                OnPropertyChanged(nameof(BorderBrush));
            }
        }
    }

    /// <summary>
    /// Selected brushes are created on every read; unselected ones come from the appearance theme.
    /// </summary>
    public IBrush BackgroundBrush =>
        IsSelected
            ? new SolidColorBrush(Color.Parse("#EF6D1F"))
            : ClientAppearanceManager.GetBrush("PanelBrush", "#FFFFFF");

    /// <summary>
    /// Selected entries use white text on the filled background; unselected ones use the theme's
    /// ink brush.
    /// </summary>
    public IBrush ForegroundBrush =>
        IsSelected
            ? Brushes.White
            : ClientAppearanceManager.GetBrush("InkBrush", "#111827");

    /// <summary>
    /// The unselected border is a fixed color, not a theme lookup like the unselected background.
    /// </summary>
    public IBrush BorderBrush =>
        IsSelected
            ? new SolidColorBrush(Color.Parse("#EF6D1F"))
            : new SolidColorBrush(Color.Parse("#244F5F52"));
}
