/*
 * Turns one GroupListItem from the group list into a row model whose text is fixed once in the
 * constructor. Text fields are trimmed and replaced with placeholder labels when blank, the avatar
 * URL is resolved against the API base, and the group type and role are turned into labels. The
 * only mutable state is IsActive, which callers toggle to mark the selected row. Its setter
 * re-announces the three brushes that depend on it. The capsule brushes are picked from the
 * numeric GroupType and Role codes, and every brush is a static field shared by all rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using QuadaLio.Appearance;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Media;

namespace QuadaLio.ViewModels;

public sealed class ContactGroupItemViewModel : ViewModelBase
{
    /// <summary>
    /// These static brushes are created once, when the type is first initialized, and every row
    /// reuses the same instances instead of allocating its own.
    /// </summary>
    private static readonly IBrush SelectedBackgroundBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    private static readonly IBrush DefaultBackgroundBrush = Brushes.Transparent;
    private static readonly IBrush SelectedTitleBrush = Brushes.White;
    private static readonly IBrush DefaultTitleBrush = ClientAppearanceManager.GetBrush("InkBrush", "#111827");
    private static readonly IBrush SelectedMetaBrush = ClientAppearanceManager.GetBrush("BrandBlueSoftBrush", "#EAF4FF");
    private static readonly IBrush DefaultMetaBrush = ClientAppearanceManager.GetBrush("MutedInkBrush", "#64748B");
    private static readonly IBrush PublicGroupCapsuleBrush = ClientAppearanceManager.GetBrush("BrandBlueSoftBrush", "#EAF4FF");
    private static readonly IBrush PublicGroupTextBrush = ClientAppearanceManager.GetBrush("BrandBlueDarkBrush", "#0B63CE");
    private static readonly IBrush PrivateGroupCapsuleBrush = new SolidColorBrush(Color.Parse("#FFF7ED"));
    private static readonly IBrush PrivateGroupTextBrush = new SolidColorBrush(Color.Parse("#C2410C"));
    private static readonly IBrush OwnerCapsuleBrush = new SolidColorBrush(Color.Parse("#FFF7ED"));
    private static readonly IBrush OwnerTextBrush = new SolidColorBrush(Color.Parse("#C2410C"));
    private static readonly IBrush ManagerCapsuleBrush = new SolidColorBrush(Color.Parse("#EEF2FF"));
    private static readonly IBrush ManagerTextBrush = new SolidColorBrush(Color.Parse("#4F46E5"));
    private static readonly IBrush MemberCapsuleBrush = ClientAppearanceManager.GetBrush("SoftPanelBrush", "#F1F5F9");
    private static readonly IBrush MemberTextBrush = ClientAppearanceManager.GetBrush("MutedInkBrush", "#475569");
    /// <summary>
    /// Backs IsActive. It starts false, so a new row shows the default, unselected brushes.
    /// </summary>
    private bool _isActive;

    public ContactGroupItemViewModel(GroupListItem item, string apiBaseUrl)
    {
        GroupId = item.Id;
        // The name is trimmed before use, and a blank or whitespace-only name is replaced by a
        // placeholder label passed through L.
        Name = string.IsNullOrWhiteSpace(item.Name) ? L("未命名群组") : item.Name.Trim();
        AvatarUrl = MediaUrlResolver.ResolveAvatarUrl(item.Avatar, apiBaseUrl);
        // Must run after Name is assigned, because the avatar initials are cut from the final
        // display name, including the placeholder.
        AvatarText = BuildAvatarText(Name);
        Description = string.IsNullOrWhiteSpace(item.Description) ? L("暂无群简介") : item.Description.Trim();
        Notice = string.IsNullOrWhiteSpace(item.Notice) ? L("暂无群公告") : item.Notice.Trim();
        OwnerId = item.OwnerId;
        GroupType = item.GroupType;
        Role = item.Role;
        // A non-blank server label wins. Otherwise the label comes from the numeric type, where 2
        // gives the private label and any other value gives the public one.
        GroupTypeText = string.IsNullOrWhiteSpace(item.GroupTypeLabel) ? ResolveGroupTypeText(item.GroupType) : item.GroupTypeLabel.Trim();
        // Whether the role label comes from the server or from ResolveRoleText, it goes through
        // NormalizeRoleText. An unknown role code with no label ends up as an empty string, which
        // MetaText then leaves out.
        RoleText = NormalizeRoleText(string.IsNullOrWhiteSpace(item.RoleLabel) ? ResolveRoleText(item.Role) : item.RoleLabel.Trim());
        // A positive limit such as 200 gives the label, the number and the unit joined by spaces.
        // Zero or a negative value shows the "not set" text.
        MemberLimitText = item.MemberLimit > 0 ? $"{L("上限")} {item.MemberLimit} {L("人")}" : L("人数上限未设置");
        // Only status 1 shows the normal text; every other code shows the unavailable text.
        StateText = item.Status == 1 ? L("正常") : L("不可用");
        IsMuted = item.IsMuted;
        IsPinned = item.IsPinned;
        UpdatedAtText = FormatTime(item.UpdatedAt);
    }

    public string GroupId { get; }

    public string Name { get; }

    public string AvatarUrl { get; }

    public string AvatarText { get; }

    public string Description { get; }

    public string Notice { get; }

    public string OwnerId { get; }

    public int GroupType { get; }

    public int Role { get; }

    public string GroupTypeText { get; }

    public string RoleText { get; }

    public string MemberLimitText { get; }

    public string StateText { get; }

    public bool IsMuted { get; }

    public bool IsPinned { get; }

    public string UpdatedAtText { get; }

    /// <summary>
    /// Joins the type and role texts with " · ". When the role text is empty, for example for an
    /// unknown role code, only the type text is shown.
    /// </summary>
    public string MetaText => string.IsNullOrWhiteSpace(RoleText) ? GroupTypeText : $"{GroupTypeText} · {RoleText}";

    /// <summary>
    /// Recomputed on every read. Pinned comes before muted: both flags give two labels joined by "
    /// · ", and with neither flag the default-notification label is shown.
    /// </summary>
    public string FlagsText
    {
        get
        {
            var labels = new List<string>();
            if (IsPinned)
            {
                labels.Add(L("置顶"));
            }

            if (IsMuted)
            {
                labels.Add(L("免打扰"));
            }

            return labels.Count == 0 ? L("默认通知") : string.Join(" · ", labels);
        }
    }

    public bool IsActive
    {
        get => _isActive;
        set
        {
            // The brush properties are computed and store nothing, so bound views only learn of a
            // change through these calls. They fire only when SetProperty reports a change, so
            // assigning the same value again raises nothing.
            if (SetProperty(ref _isActive, value))
            {
                OnPropertyChanged(nameof(BackgroundBrush));
                OnPropertyChanged(nameof(TitleBrush));
                OnPropertyChanged(nameof(MetaBrush));
            }
        }
    }

    public IBrush BackgroundBrush => IsActive ? SelectedBackgroundBrush : DefaultBackgroundBrush;

    public IBrush TitleBrush => IsActive ? SelectedTitleBrush : DefaultTitleBrush;

    public IBrush MetaBrush => IsActive ? SelectedMetaBrush : DefaultMetaBrush;

    /// <summary>
    /// Only GroupType 2 gets the private colours. Every other value, including unknown ones, uses
    /// the public colours, matching ResolveGroupTypeText.
    /// </summary>
    public IBrush GroupTypeCapsuleBrush => GroupType == 2 ? PrivateGroupCapsuleBrush : PublicGroupCapsuleBrush;

    public IBrush GroupTypeTextBrush => GroupType == 2 ? PrivateGroupTextBrush : PublicGroupTextBrush;

    /// <summary>
    /// 3 picks the owner colours and 2 the manager colours. 1 and any other code get the member
    /// colours, even though ResolveRoleText returns no text for unknown codes.
    /// </summary>
    public IBrush RoleCapsuleBrush => Role switch
    {
        3 => OwnerCapsuleBrush,
        2 => ManagerCapsuleBrush,
        _ => MemberCapsuleBrush
    };

    public IBrush RoleTextBrush => Role switch
    {
        3 => OwnerTextBrush,
        2 => ManagerTextBrush,
        _ => MemberTextBrush
    };

    /// <summary>
    /// Maps role codes 3, 2 and 1 to the owner, manager and member labels. Any other code gives an
    /// empty string.
    /// </summary>
    private static string ResolveRoleText(int role)
    {
        return role switch
        {
            3 => L("群主"),
            2 => L("群管理"),
            1 => L("群成员"),
            _ => string.Empty
        };
    }

    private static string ResolveGroupTypeText(int groupType)
    {
        return groupType == 2 ? L("私密群聊") : L("公开群聊");
    }

    /// <summary>
    /// Matching is exact, so only the two listed strings are replaced by the labels ResolveRoleText
    /// produces. Any other text, including an empty one, passes through unchanged.
    /// </summary>
    private static string NormalizeRoleText(string roleText)
    {
        return roleText switch
        {
            "管理员" => L("群管理"),
            "成员" => L("群成员"),
            _ => roleText
        };
    }

    /// <summary>
    /// Returns at most the first two characters of the trimmed name. A five-character name gives
    /// its first two, and a one-character name is returned whole. A blank name gives the
    /// single-character fallback.
    /// </summary>
    private static string BuildAvatarText(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return L("群");
        }

        var trimmed = name.Trim();
        return trimmed.Length <= 2 ? trimmed : trimmed.Substring(0, 2);
    }

    /// <summary>
    /// A missing time shows "-". Otherwise the time is converted to local time, and the year is
    /// dropped when it matches the current local year. An update this year shows as MM-dd HH:mm,
    /// while one from an earlier year shows as yyyy-MM-dd HH:mm.
    /// </summary>
    private static string FormatTime(DateTimeOffset? time)
    {
        if (time == null)
        {
            return "-";
        }

        var local = time.Value.ToLocalTime();
        return local.Year == DateTimeOffset.Now.Year
            ? local.ToString("MM-dd HH:mm")
            : local.ToString("yyyy-MM-dd HH:mm");
    }
}
