/*
 * Maps each friend-picker kind to the search text of that picker's box; unknown kinds, null texts
 * and a missing Channels object all give an empty string, so callers can filter without null
 * checks.
 */
namespace QuadaLio.ViewModels;

/// <summary>
/// The search box each friend picker filters by.
/// </summary>
public sealed partial class ShellViewModel
{
    private string PickerKeyword(FriendPickerKind kind)
    {
        return kind switch
        {
            FriendPickerKind.Invite => AddGroupMemberSearchText,
            FriendPickerKind.Card => CardShareSearchText,
            FriendPickerKind.Forward => ForwardTargetSearchText,
            FriendPickerKind.Batch => BatchSendTargetSearchText,
            FriendPickerKind.Moments => MomentAudienceSearchText,
            FriendPickerKind.CreateGroup => CreateGroupMemberSearchText,
            FriendPickerKind.Channel => Channels?.InviteSearch ?? string.Empty,
            _ => string.Empty
        } ?? string.Empty;
    }
}
