/*
 * Wraps one contact as a selectable row for picking group members: the constructor copies the
 * contact's identity and avatar values once, and IsSelected is the only state that changes
 * afterwards. Every brush property and IsCheckVisible are computed from IsSelected, so the setter
 * raises a change notification for each of them after a real change. Matches filters rows against
 * a search keyword using name, account text and id.
 */
using Avalonia.Media;
using QuadaLio.Appearance;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Media;

namespace QuadaLio.ViewModels;

public sealed class CreateGroupMemberItemViewModel : ViewModelBase
{
    /// <summary>
    /// Starts false, so each new row begins unselected.
    /// </summary>
    private bool _isSelected;

    /// <summary>
    /// The properties are get-only and assigned here once, so later changes to the source contact's
    /// properties do not show up in this row.
    /// </summary>
    public CreateGroupMemberItemViewModel(ContactFriendItemViewModel friend)
    {
        FriendId = friend.FriendId;
        Name = friend.Name;
        AccountText = friend.AccountText;
        AvatarUrl = friend.AvatarUrl;
        AvatarText = friend.AvatarText;
    }

    public string FriendId { get; }

    public string Name { get; }

    public string AccountText { get; }

    public string AvatarUrl { get; }

    public string AvatarText { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // When SetProperty reports no change, the dependent notifications are skipped. The
            // computed properties below raise nothing on their own, so without these calls a bound
            // view would keep showing the old brushes and check state.
            if (!SetProperty(ref _isSelected, value))
            {
                return;
            }

            OnPropertyChanged(nameof(BorderBrush));
            OnPropertyChanged(nameof(BackgroundBrush));
            OnPropertyChanged(nameof(CheckBackgroundBrush));
            OnPropertyChanged(nameof(CheckBorderBrush));
            OnPropertyChanged(nameof(IsCheckVisible));
        }
    }

    public IBrush BorderBrush => IsSelected ? SelectedBorderBrush : DefaultBorderBrush;

    public IBrush BackgroundBrush => IsSelected ? SelectedBackgroundBrush : DefaultBackgroundBrush;

    public IBrush CheckBackgroundBrush => IsSelected ? SelectedCheckBackgroundBrush : DefaultCheckBackgroundBrush;

    /// <summary>
    /// When selected, the check border reuses the selected check fill brush, so border and fill
    /// look the same; when unselected it has its own border brush.
    /// </summary>
    public IBrush CheckBorderBrush => IsSelected ? SelectedCheckBackgroundBrush : DefaultCheckBorderBrush;

    public bool IsCheckVisible => IsSelected;

    public bool Matches(string keyword)
    {
        // A null or whitespace keyword matches every row. Otherwise the keyword is trimmed and
        // matched case-insensitively, so "  ab " matches a Name of "Abby".
        var text = (keyword ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(text) ||
               Name.Contains(text, StringComparison.OrdinalIgnoreCase) ||
               AccountText.Contains(text, StringComparison.OrdinalIgnoreCase) ||
               FriendId.Contains(text, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// These brushes are resolved once, when the type is first initialized, and every row shares
    /// them.
    /// </summary>
    private static readonly IBrush SelectedBorderBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    private static readonly IBrush DefaultBorderBrush = ClientAppearanceManager.GetBrush("LineBrush", "#E6F0FF");
    private static readonly IBrush SelectedBackgroundBrush = ClientAppearanceManager.GetBrush("HoverBrush", "#F0F7FF");
    private static readonly IBrush DefaultBackgroundBrush = ClientAppearanceManager.GetBrush("PanelBrush", "#FFFFFF");
    private static readonly IBrush SelectedCheckBackgroundBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    private static readonly IBrush DefaultCheckBackgroundBrush = ClientAppearanceManager.GetBrush("PanelBrush", "#FFFFFF");
    private static readonly IBrush DefaultCheckBorderBrush = ClientAppearanceManager.GetBrush("LineBrush", "#CBD5E1");
}
