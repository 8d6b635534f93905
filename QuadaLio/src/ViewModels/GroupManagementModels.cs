/*
 * Two selectable list-item view models. The first holds a remembered account and password and
 * exposes select and delete commands that hand the item back to callbacks supplied by its owner.
 * The second copies a group member's identity and role fields once and derives its border,
 * background and check-mark brushes from its IsSelected flag. It also offers keyword matching for
 * filtering.
 */
using System.Text.Json;
using Avalonia.Media;
using QuadaLio.Appearance;

namespace QuadaLio.ViewModels;

public sealed class RememberedLoginAccountItemViewModel : ViewModelBase
{
    private bool _isSelected;

    /// <summary>
    /// The owner supplies the select and delete callbacks. Each command ignores its parameter and
    /// passes this item to its callback, so what selecting or deleting does is decided by the
    /// owner.
    /// </summary>
    public RememberedLoginAccountItemViewModel(
        string account,
        string password,
        DateTimeOffset updatedAt,
        Action<RememberedLoginAccountItemViewModel> select,
        Action<RememberedLoginAccountItemViewModel> delete)
    {
        Account = account;
        Password = password;
        UpdatedAt = updatedAt;
        SelectCommand = new RelayCommand(_ => select(this));
        DeleteCommand = new RelayCommand(_ => delete(this));
    }

    public string Account { get; }

    public string Password { get; }

    public DateTimeOffset UpdatedAt { get; }

    public string PasswordHint => "已保存密码";

    public RelayCommand SelectCommand { get; }

    public RelayCommand DeleteCommand { get; }

    /// <summary>
    /// No other property depends on this flag, so only its own change is raised.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}

public sealed class RemoveGroupMemberItemViewModel : ViewModelBase
{
    private bool _isSelected;

    /// <summary>
    /// Values are read from the member once. All of them are get-only here, so this item does not
    /// follow later changes to the source member.
    /// </summary>
    public RemoveGroupMemberItemViewModel(GroupMemberItemViewModel member)
    {
        UserId = member.UserId;
        DisplayName = member.DisplayName;
        AvatarUrl = member.AvatarUrl;
        AvatarText = member.AvatarText;
        RoleLabel = member.RoleLabel;
        RoleCapsuleBrush = member.RoleCapsuleBrush;
        RoleTextBrush = member.RoleTextBrush;
    }

    public string UserId { get; }
    public string DisplayName { get; }
    public string AvatarUrl { get; }
    public string AvatarText { get; }
    public string RoleLabel { get; }
    /// <summary>
    /// RoleDisplayText is recomputed from the raw RoleLabel on each read.
    /// </summary>
    public string RoleDisplayText => L(RoleLabel);
    public IBrush RoleCapsuleBrush { get; }
    public IBrush RoleTextBrush { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Returning early when the value is unchanged skips the five dependent notifications
            // below. Those notifications are needed because the brushes and check visibility are
            // computed from IsSelected and have no setters of their own.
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
    /// When selected, the check border uses the same brush as the check background, so the box and
    /// its border share one colour.
    /// </summary>
    public IBrush CheckBorderBrush => IsSelected ? SelectedCheckBackgroundBrush : DefaultCheckBorderBrush;

    public bool IsCheckVisible => IsSelected;

    /// <summary>
    /// Null becomes empty and the keyword is trimmed. A blank keyword matches every item. Otherwise
    /// it is a case-insensitive substring test on DisplayName, UserId and the raw RoleLabel, not
    /// the translated text. For example, " adm " becomes "adm" and matches a RoleLabel of "Admin".
    /// </summary>
    public bool Matches(string keyword)
    {
        var normalizedKeyword = (keyword ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(normalizedKeyword)
               || DisplayName.Contains(normalizedKeyword, StringComparison.OrdinalIgnoreCase)
               || UserId.Contains(normalizedKeyword, StringComparison.OrdinalIgnoreCase)
               || RoleLabel.Contains(normalizedKeyword, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// These static brushes are created once at type initialization and shared by every instance.
    /// The selected brushes are fixed colours, and the defaults come from ClientAppearanceManager.
    /// </summary>
    private static readonly IBrush SelectedBorderBrush = new SolidColorBrush(Color.Parse("#FCA5A5"));
    private static readonly IBrush DefaultBorderBrush = ClientAppearanceManager.GetBrush("LineBrush", "#E6F0FF");
    private static readonly IBrush SelectedBackgroundBrush = new SolidColorBrush(Color.Parse("#FFF1F2"));
    private static readonly IBrush DefaultBackgroundBrush = ClientAppearanceManager.GetBrush("PanelBrush", "#FFFFFF");
    private static readonly IBrush SelectedCheckBackgroundBrush = new SolidColorBrush(Color.Parse("#EF4444"));
    private static readonly IBrush DefaultCheckBackgroundBrush = ClientAppearanceManager.GetBrush("PanelBrush", "#FFFFFF");
    private static readonly IBrush DefaultCheckBorderBrush = ClientAppearanceManager.GetBrush("LineBrush", "#CBD5E1");
}
