/*
 * Wraps one friend or one group as a checkable row for choosing batch-send targets. Each
 * constructor fixes the id, type, name, meta line, avatar URL and avatar initials once. ChatType
 * is 1 for a friend and 2 for a group, and the type label and both capsule brushes switch on that
 * value. Setting IsSelected calls back to whoever built the row.
 */
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Groups;
using Avalonia.Media;
using QuadaLio.Infrastructure.Media;

namespace QuadaLio.ViewModels;

/// <summary>
/// 群发目标选择项，统一好友与群聊的选中状态、展示文案和类型样式。
/// 该文件不直接参与登录或通讯逻辑，只把目标候选项整理成可复选的 UI 数据。
/// </summary>
public sealed class BatchSendTargetItemViewModel : ViewModelBase
{
    /// <summary>
    /// These brushes are static, so every row shares the same instances. The friend pair is looked
    /// up by resource key, with a hex string passed alongside, and the group pair is parsed here.
    /// </summary>
    private static readonly IBrush FriendCapsuleBrush = Appearance.ClientAppearanceManager.GetBrush("BrandBlueSoftBrush", "#EAF4FF");
    private static readonly IBrush FriendCapsuleTextBrush = Appearance.ClientAppearanceManager.GetBrush("BrandBlueDarkBrush", "#0B63CE");
    private static readonly IBrush GroupCapsuleBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#EEF2FF"));
    private static readonly IBrush GroupCapsuleTextBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#4F46E5"));
    private readonly Action? _selectionChanged;
    private bool _isSelected;

    public BatchSendTargetItemViewModel(FriendListItem friend, string? apiBaseUrl, Action? selectionChanged)
    {
        _selectionChanged = selectionChanged;
        TargetId = friend.FriendId;
        // Only the value 2 is tested by TypeText and the capsule brushes, so any other value
        // renders as a friend.
        ChatType = 1;
        // Friend names are taken as given, without the trim or blank fallback that the group
        // constructor applies.
        Name = friend.DisplayName;
        MetaText = friend.AccountText;
        AvatarUrl = MediaUrlResolver.ResolveAvatarUrl(friend.Avatar, apiBaseUrl);
        AvatarText = BuildAvatarText(Name, "友");
    }

    public BatchSendTargetItemViewModel(GroupListItem group, string? apiBaseUrl, Action? selectionChanged)
    {
        _selectionChanged = selectionChanged;
        TargetId = group.Id;
        ChatType = 2;
        // A blank group name or role label is replaced by fixed wording, and anything else is
        // trimmed first so the initials below start from real text.
        Name = string.IsNullOrWhiteSpace(group.Name) ? L("未命名群组") : group.Name.Trim();
        MetaText = string.IsNullOrWhiteSpace(group.RoleLabel) ? L("群聊") : group.RoleLabel.Trim();
        AvatarUrl = MediaUrlResolver.ResolveAvatarUrl(group.Avatar, apiBaseUrl);
        AvatarText = BuildAvatarText(Name, "群");
    }

    public string TargetId { get; }

    public int ChatType { get; }

    public string Name { get; }

    public string MetaText { get; }

    public string AvatarUrl { get; }

    public string AvatarText { get; }

    /// <summary>
    /// 类型标签文本；仅区分好友和群聊，提示用户发送对象来源。
    /// </summary>
    public string TypeText => ChatType == 2 ? L("群聊") : L("好友");

    /// <summary>
    /// 类型标签背景色；好友与群聊分别使用稳定的蓝色和靛蓝色语义。
    /// </summary>
    public IBrush TypeCapsuleBrush => ChatType == 2 ? GroupCapsuleBrush : FriendCapsuleBrush;

    /// <summary>
    /// 类型标签文字色，与胶囊底色配对，避免后续样式误改成不一致颜色。
    /// </summary>
    public IBrush TypeTextBrush => ChatType == 2 ? GroupCapsuleTextBrush : FriendCapsuleTextBrush;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // The callback fires only when SetProperty returns true, so assigning the value the
            // row already has does not notify again.
            if (SetProperty(ref _isSelected, value))
            {
                _selectionChanged?.Invoke();
            }
        }
    }

    /// <summary>
    /// Returns the first two characters of the trimmed name, or the type fallback when the name is
    /// blank. For example, "  Alice " gives "Al".
    /// </summary>
    private static string BuildAvatarText(string? name, string fallback)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return fallback;
        }

        var text = name.Trim();
        return text.Length <= 2 ? text : text[..2];
    }
}
