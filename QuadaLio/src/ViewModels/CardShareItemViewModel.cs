/*
 * Represents one friend or group offered as a card-share target. CardType 2 means a group, and any
 * other value means a friend; the kind label, identity line and capsule colours follow from it.
 * The constructor trims its string inputs and turns null into empty. Matches filters rows by
 * keyword, and setting IsSelected passes the row itself to an optional callback.
 */
using Avalonia.Media;

namespace QuadaLio.ViewModels;

/// <summary>
/// 卡片分享候选项视图模型，封装好友与群聊的名片展示与勾选状态。
/// 该文件只处理分享目标的展示与选择，不直接读写任何通讯记录。
/// </summary>
public sealed class CardShareItemViewModel : ViewModelBase
{
    private static readonly IBrush FriendCapsuleBrush = Appearance.ClientAppearanceManager.GetBrush("BrandBlueSoftBrush", "#EAF4FF");
    private static readonly IBrush FriendTextBrush = Appearance.ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    private static readonly IBrush GroupCapsuleBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#FFF7ED"));
    private static readonly IBrush GroupTextBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#C2410C"));

    private readonly Action<CardShareItemViewModel>? _selectionChanged;
    private bool _isSelected;

    public CardShareItemViewModel(
        int cardType,
        string id,
        string title,
        string subtitle,
        string description,
        string avatarUrl,
        string avatarText,
        string username = "",
        Action<CardShareItemViewModel>? selectionChanged = null)
    {
        _selectionChanged = selectionChanged;
        CardType = cardType;
        Id = id;
        // Title falls back to the id, and AvatarText falls back to the whole Title. Neither is
        // shortened.
        Title = string.IsNullOrWhiteSpace(title) ? id : title.Trim();
        // Null is accepted here even though the parameters are non-nullable, so every text field
        // later searched by Matches is non-null.
        Subtitle = subtitle?.Trim() ?? string.Empty;
        Description = description?.Trim() ?? string.Empty;
        AvatarUrl = avatarUrl?.Trim() ?? string.Empty;
        AvatarText = string.IsNullOrWhiteSpace(avatarText) ? Title : avatarText.Trim();
        Username = username?.Trim() ?? string.Empty;
    }

    public int CardType { get; }

    public string Id { get; }

    public string Title { get; }

    public string Subtitle { get; }

    public string Description { get; }

    public string AvatarUrl { get; }

    public string AvatarText { get; }

    public string Username { get; }

    public bool IsGroup => CardType == 2;

    public string KindText => IsGroup ? L("群聊") : L("好友");

    /// <summary>
    /// The prefix is chosen by kind and followed by the raw id.
    /// </summary>
    public string IdentityText => IsGroup ? $"{L("群ID：")}{Id}" : $"{L("用户ID：")}{Id}";

    public IBrush KindCapsuleBrush => IsGroup ? GroupCapsuleBrush : FriendCapsuleBrush;

    public IBrush KindTextBrush => IsGroup ? GroupTextBrush : FriendTextBrush;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
            {
                // The row passes itself, so one handler shared by many rows can tell which row
                // changed.
                _selectionChanged?.Invoke(this);
            }
        }
    }

    /// <summary>
    /// Returns true for a null or blank keyword. Otherwise it trims the keyword and tests ordinal,
    /// case-insensitive containment in title, subtitle, description, id and username. For example,
    /// " ab " becomes "ab" and matches the title "LAB".
    /// </summary>
    public bool Matches(string? keyword)
    {
        var normalized = (keyword ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return true;
        }

        return Title.Contains(normalized, StringComparison.OrdinalIgnoreCase)
            || Subtitle.Contains(normalized, StringComparison.OrdinalIgnoreCase)
            || Description.Contains(normalized, StringComparison.OrdinalIgnoreCase)
            || Id.Contains(normalized, StringComparison.OrdinalIgnoreCase)
            || Username.Contains(normalized, StringComparison.OrdinalIgnoreCase);
    }
}
