/*
 * Wraps one GroupMemberItem for display. The constructor works out the display name, avatar URL,
 * initials, normalized role label and join-time text once. It also keeps the raw avatar, role
 * label and join time, so that WithSendMute and WithStatus can build a new instance through the
 * same constructor instead of changing this one. Only DisplayName changes in place, and it raises
 * a property change when it does. Mute state is checked against the clock on every read, so
 * IsMuted and MuteExpireTime can change without any notification.
 */
using Avalonia.Media;
using QuadaLio.Appearance;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Media;

namespace QuadaLio.ViewModels;

public sealed class GroupMemberItemViewModel : ViewModelBase
{
    public GroupMemberItemViewModel(GroupMemberItem item, string apiBaseUrl)
    {
        _apiBaseUrl = apiBaseUrl;
        _joinedAt = item.JoinedAt;
        _rawAvatar = item.Avatar;
        _rawRoleLabel = item.RoleLabel;
        UserId = item.UserId;
        // A blank or whitespace nickname falls back to the user ID; any other nickname is trimmed.
        DisplayName = string.IsNullOrWhiteSpace(item.Nickname) ? item.UserId : item.Nickname.Trim();
        AvatarUrl = MediaUrlResolver.ResolveAvatarUrl(item.Avatar, apiBaseUrl);
        AvatarText = BuildAvatarText(DisplayName);
        Role = item.Role;
        // An explicit label takes priority over the numeric role. Both paths go through
        // NormalizeRoleText, so other wordings end up as the labels that ResolveRoleText produces,
        // which are the labels IsOwner, IsAdmin and the brush switches compare against.
        RoleLabel = NormalizeRoleText(string.IsNullOrWhiteSpace(item.RoleLabel) ? ResolveRoleText(item.Role) : item.RoleLabel.Trim());
        JoinedAtText = FormatJoinedAt(item.JoinedAt);
        SendMutedUntil = item.SendMutedUntil;
        SendMuteReason = item.SendMuteReason;
    }

    public string UserId { get; }

    public string DisplayName { get; private set; }

    public void ApplyNickname(string nickname)
    {
        // Blank names are ignored. The new name is stored untrimmed, and AvatarText is not
        // rebuilt, so the initials still come from the previous name.
        if (string.IsNullOrWhiteSpace(nickname) || nickname == DisplayName)
            return;
        DisplayName = nickname;
        OnPropertyChanged(nameof(DisplayName));
    }

    public string AvatarUrl { get; }

    public string AvatarText { get; }

    public int Role { get; }

    public string RoleLabel { get; }

    public string RoleDisplayText => L(RoleLabel);

    public string JoinedAtText { get; }

    public DateTimeOffset? SendMutedUntil { get; }

    public string SendMuteReason { get; }

    /// <summary>
    /// True if either the numeric role or the normalized label matches, so one source is enough.
    /// </summary>
    public bool IsOwner => Role == 3 || RoleLabel == "群主";

    public bool IsAdmin => Role == 2 || RoleLabel == "群管理";

    /// <summary>
    /// Checked against the current time on each read; nothing raises a change event when the mute
    /// runs out.
    /// </summary>
    public bool IsMuted => SendMutedUntil.HasValue && SendMutedUntil.Value.ToLocalTime() > DateTimeOffset.Now;

    /// <summary>
    /// Rebuilding through the constructor re-derives every display field; a null reason becomes
    /// empty.
    /// </summary>
    /// <summary>
    /// A mute that ends more than ten years ahead is a permanent one (the server stores those far
    /// in the future).
    /// </summary>
    public bool IsPermanentlyMuted => IsMuted && SendMutedUntil!.Value - DateTimeOffset.Now > TimeSpan.FromDays(3650);

    /// <summary>
    /// The rest of the mute as a duration code ("45m", "6h", "3d"), rounded to the largest whole
    /// unit; "permanent" for a permanent mute and empty when not muted.
    /// </summary>
    public string MuteExpireTime => !IsMuted
        ? string.Empty
        : IsPermanentlyMuted
            ? "permanent"
            : MapMuteExpiresAt(SendMutedUntil!.Value - DateTimeOffset.Now);

    public static bool HasMuteExpireValue(string? muteExpireTime) => !string.IsNullOrWhiteSpace(muteExpireTime);

    /// <summary>
    /// The duration code of a mute length: whole days from one day, whole hours from one hour,
    /// else minutes rounded up; "permanent" without a length.
    /// </summary>
    public static string MapMuteExpiresAt(TimeSpan? duration)
    {
        // A null duration means there is no end, so it maps to "permanent".
        if (duration is not { } value)
        {
            return "permanent";
        }

        // Math.Round uses round-half-to-even here, so 36 hours (1.5 days) gives "2d" and 2.5 days
        // also gives "2d"; the same applies to hours, where 90 minutes gives "2h".
        if (value >= TimeSpan.FromDays(1))
        {
            return $"{Math.Round(value.TotalDays):0}d";
        }

        if (value >= TimeSpan.FromHours(1))
        {
            return $"{Math.Round(value.TotalHours):0}h";
        }

        // Anything under an hour is rounded up, with a floor of one. For example, 10 seconds gives
        // "1m", and zero or a negative length also gives "1m".
        return $"{Math.Max(1, Math.Ceiling(value.TotalMinutes)):0}m";
    }

    public GroupMemberItemViewModel WithSendMute(DateTimeOffset? sendMutedUntil, string sendMuteReason)
    {
        // The current DisplayName is passed as the nickname, so a name set through ApplyNickname
        // survives the rebuild.
        return new GroupMemberItemViewModel(new GroupMemberItem
        {
            UserId = UserId,
            Nickname = DisplayName,
            Avatar = _rawAvatar,
            Role = Role,
            RoleLabel = _rawRoleLabel,
            JoinedAt = _joinedAt,
            SendMutedUntil = sendMutedUntil,
            SendMuteReason = sendMuteReason ?? string.Empty
        }, _apiBaseUrl);
    }

    public GroupMemberItemViewModel WithStatus(GroupMemberStatus status)
    {
        // Resolves the role from the status, falling back to this member's current role if the
        // status gives none.
        var role = ResolveStatusRole(status);
        var sendMutedUntil = status.EffectiveSendMutedUntil;
        // A blank status label falls back to the label for the resolved role. The mute reason is
        // cleared when the status has no effective mute end.
        return new GroupMemberItemViewModel(new GroupMemberItem
        {
            UserId = string.IsNullOrWhiteSpace(status.UserId) ? UserId : status.UserId,
            Nickname = DisplayName,
            Avatar = _rawAvatar,
            Role = role,
            RoleLabel = string.IsNullOrWhiteSpace(status.RoleLabel) ? ResolveRoleText(role) : status.RoleLabel,
            JoinedAt = _joinedAt,
            SendMutedUntil = sendMutedUntil,
            SendMuteReason = sendMutedUntil.HasValue ? status.SendMuteReason : string.Empty
        }, _apiBaseUrl);
    }

    public bool Matches(string keyword)
    {
        // A null keyword is treated as empty, and an empty keyword matches every member.
        var normalized = (keyword ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            return true;

        // Does an ordinal, case-insensitive substring search over the texts the user sees,
        // including the formatted join time.
        return Contains(DisplayName, normalized)
               || Contains(UserId, normalized)
               || Contains(RoleLabel, normalized)
               || Contains(JoinedAtText, normalized);
    }

    private static readonly IBrush OwnerRoleCapsuleBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#FFF1E6"));
    private static readonly IBrush OwnerRoleTextBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#C2410C"));
    private static readonly IBrush ManagerRoleCapsuleBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#EEF2FF"));
    private static readonly IBrush ManagerRoleTextBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#4F46E5"));
    private static readonly IBrush MemberRoleCapsuleBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#EFF6FF"));
    /// <summary>
    /// These static brushes are shared by every instance.
    /// </summary>
    private static readonly IBrush MemberRoleTextBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");

    /// <summary>
    /// Only the normalized owner and admin labels get their own colors; every other label,
    /// including custom ones, uses the member colors.
    /// </summary>
    public IBrush RoleCapsuleBrush => RoleLabel switch
    {
        "群主" => OwnerRoleCapsuleBrush,
        "群管理" => ManagerRoleCapsuleBrush,
        _ => MemberRoleCapsuleBrush
    };

    public IBrush RoleTextBrush => RoleLabel switch
    {
        "群主" => OwnerRoleTextBrush,
        "群管理" => ManagerRoleTextBrush,
        _ => MemberRoleTextBrush
    };

    /// <summary>
    /// Takes the first two UTF-16 code units of the trimmed name. A blank name gets a localized
    /// placeholder.
    /// </summary>
    private static string BuildAvatarText(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return L("群");
        var trimmed = name.Trim();
        return trimmed.Length <= 2 ? trimmed : trimmed[..2];
    }

    private static string ResolveRoleText(int role)
    {
        return role switch
        {
            2 => "群管理",
            3 => "群主",
            _ => "群成员"
        };
    }

    /// <summary>
    /// Checks in this order: a positive explicit role, then the owner flag, then the admin flag,
    /// then the current role, and finally 1 as the default.
    /// </summary>
    private int ResolveStatusRole(GroupMemberStatus status)
    {
        if (status.Role > 0)
            return status.Role;
        if (status.IsOwner)
            return 3;
        if (status.IsAdmin)
            return 2;
        return Role > 0 ? Role : 1;
    }

    /// <summary>
    /// Maps the short admin and member wordings onto the labels that ResolveRoleText returns; all
    /// other text passes through unchanged.
    /// </summary>
    private static string NormalizeRoleText(string roleText)
    {
        return roleText switch
        {
            "管理员" => "群管理",
            "成员" => "群成员",
            _ => roleText
        };
    }

    /// <summary>
    /// A missing join time gives a localized "unknown" text instead of a date.
    /// </summary>
    private static string FormatJoinedAt(DateTimeOffset? joinedAt)
    {
        if (!joinedAt.HasValue)
            return L("入群时间未知");

        var localValue = joinedAt.Value.ToLocalTime();
        // The year is compared in local time. A join in the current year shows as "03-14 09:05",
        // while an earlier year shows as "2021-03-14 09:05".
        return localValue.Year == DateTimeOffset.Now.Year
            ? $"{L("入群于")} {localValue:MM-dd HH:mm}"
            : $"{L("入群于")} {localValue:yyyy-MM-dd HH:mm}";
    }

    private static bool Contains(string value, string keyword)
    {
        return !string.IsNullOrWhiteSpace(value)
               && value.Contains(keyword, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The raw item values below are kept only so that WithSendMute and WithStatus can rebuild the
    /// instance.
    /// </summary>
    private readonly string _apiBaseUrl;

    private readonly DateTimeOffset? _joinedAt;

    private readonly string _rawAvatar;

    private readonly string _rawRoleLabel;
}
