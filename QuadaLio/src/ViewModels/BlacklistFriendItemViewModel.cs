/*
 * Holds display fields for one blacklisted friend, all computed in the constructor and read-only
 * afterwards. The id is trimmed, the name falls back to the id, and the avatar initials fall back
 * to "IM".
 */
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Media;

namespace QuadaLio.ViewModels;

/// <summary>
/// 黑名单好友列表项，封装已拉黑好友的展示字段，供黑名单页直接渲染与二次操作使用。
/// 不在此处修改拉黑状态，所有变更仍由上层通讯层统一发起。
/// </summary>
public sealed class BlacklistFriendItemViewModel : ViewModelBase
{
    public BlacklistFriendItemViewModel(FriendListItem item, string? apiBaseUrl)
    {
        FriendId = Normalize(item.FriendId);
        // If both DisplayName and FriendId are blank, Name ends up empty and BuildAvatarText
        // returns "IM".
        Name = string.IsNullOrWhiteSpace(item.DisplayName) ? FriendId : item.DisplayName.Trim();
        // The fallback uses the already trimmed id, but a supplied AccountText is kept untrimmed.
        AccountText = string.IsNullOrWhiteSpace(item.AccountText) ? $"ID：{FriendId}" : item.AccountText;
        AvatarUrl = MediaUrlResolver.ResolveAvatarUrl(item.Avatar, apiBaseUrl);
        AvatarText = BuildAvatarText(Name);
        IsOnline = item.IsOnline;
        IsMuted = item.IsMuted;
        IsPinned = item.IsPinned;
    }

    public string FriendId { get; }

    public string Name { get; }

    public string AccountText { get; }

    public string AvatarUrl { get; }

    public string AvatarText { get; }

    public bool IsOnline { get; }

    public string OnlineText => IsOnline ? "在线" : "离线";

    public bool IsMuted { get; }

    public bool IsPinned { get; }

    private static string BuildAvatarText(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "IM";
        }

        var trimmed = name.Trim();
        return trimmed.Length <= 2 ? trimmed : trimmed[..2];
    }

    private static string Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }
}
