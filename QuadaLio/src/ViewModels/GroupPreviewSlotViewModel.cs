/*
 * Describes one tile in a group preview grid: either a member with an avatar and role badge, or an
 * add or remove action tile with icon path data. The constructor is private, so instances come
 * only from the three static factories, each of which sets Kind. Kind decides which flags and
 * label brush apply. All values are fixed at construction and never change.
 */
using Avalonia.Media;
using QuadaLio.Appearance;
using QuadaLio.Infrastructure.Media;

namespace QuadaLio.ViewModels;

public sealed class GroupPreviewSlotViewModel : ViewModelBase
{
    private GroupPreviewSlotViewModel(string kind, string userId, string displayName, string avatarUrl, string avatarText, string iconData, string roleLabel)
    {
        Kind = kind;
        UserId = userId;
        DisplayName = displayName;
        AvatarUrl = avatarUrl;
        AvatarText = avatarText;
        IconData = iconData;
        RoleLabel = roleLabel;
    }

    private static readonly IBrush MemberTextBrush = ClientAppearanceManager.GetBrush("MutedInkBrush", "#475569");
    private static readonly IBrush ActionTextBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    private static readonly IBrush OwnerRoleCapsuleBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#FFF1E6"));
    private static readonly IBrush OwnerRoleTextBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#C2410C"));
    private static readonly IBrush ManagerRoleCapsuleBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#EEF2FF"));
    private static readonly IBrush ManagerRoleTextBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#4F46E5"));
    private static readonly IBrush MemberRoleCapsuleBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#EFF6FF"));
    /// <summary>
    /// These static brushes are shared by every tile.
    /// </summary>
    private static readonly IBrush MemberRoleTextBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");

    public string Kind { get; }

    public string UserId { get; }

    public string DisplayName { get; }

    public string AvatarUrl { get; }

    public string AvatarText { get; }

    public string IconData { get; }

    public string RoleLabel { get; }

    public string RoleDisplayText => L(RoleLabel);

    /// <summary>
    /// Kind is only ever "member", "add" or "remove", as set by the factories; IsAction is true for
    /// both action kinds.
    /// </summary>
    public bool IsMember => Kind == "member";

    public bool IsAction => !IsMember;

    public bool IsAddAction => Kind == "add";

    public bool IsRemoveAction => Kind == "remove";

    /// <summary>
    /// A role badge appears only on member tiles that have a non-blank label.
    /// </summary>
    public bool IsRoleVisible => IsMember && !string.IsNullOrWhiteSpace(RoleLabel);

    public IBrush LabelBrush => IsAction ? ActionTextBrush : MemberTextBrush;

    /// <summary>
    /// Member stores roleLabel exactly as given, without normalizing it, so this switch also
    /// accepts other owner and admin wordings; any other label uses the member colors.
    /// </summary>
    public IBrush RoleCapsuleBrush => RoleLabel switch
    {
        "群主" or "频道主" => OwnerRoleCapsuleBrush,
        "群管理" or "管理员" => ManagerRoleCapsuleBrush,
        _ => MemberRoleCapsuleBrush
    };

    public IBrush RoleTextBrush => RoleLabel switch
    {
        "群主" or "频道主" => OwnerRoleTextBrush,
        "群管理" or "管理员" => ManagerRoleTextBrush,
        _ => MemberRoleTextBrush
    };

    public static GroupPreviewSlotViewModel Member(string userId, string displayName, string avatarUrl, string roleLabel)
    {
        // A blank display name falls back to the user ID; otherwise the name is trimmed, and the
        // initials are built from the result.
        var normalizedName = string.IsNullOrWhiteSpace(displayName) ? userId : displayName.Trim();
        return new GroupPreviewSlotViewModel("member", userId, normalizedName, avatarUrl, BuildAvatarText(normalizedName), string.Empty, roleLabel);
    }

    public static GroupPreviewSlotViewModel AddAction()
    {
        // Action tiles have no user, avatar or role. The label is localized, and IconData carries
        // a path geometry string instead of an avatar.
        return new GroupPreviewSlotViewModel("add", string.Empty, L("添加"), string.Empty, string.Empty, "M12 5 L12 19 M5 12 L19 12", string.Empty);
    }

    public static GroupPreviewSlotViewModel RemoveAction()
    {
        return new GroupPreviewSlotViewModel("remove", string.Empty, L("移除"), string.Empty, string.Empty, "M6 12 H18", string.Empty);
    }

    /// <summary>
    /// Works the same way as the member item's BuildAvatarText: the first two UTF-16 code units, or
    /// a localized placeholder for a blank name.
    /// </summary>
    private static string BuildAvatarText(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return L("群");
        var trimmed = name.Trim();
        return trimmed.Length <= 2 ? trimmed : trimmed[..2];
    }
}
