/*
 * Shows one friend in the contact list, with normalized display fields, online-state brushes and a
 * selected look driven by IsActive. Everything except IsActive and ShowInitialHeader is fixed at
 * construction. Changing IsActive renotifies the three selection brushes. ShowInitialHeader
 * changes only through SetInitialHeaderVisible, so the letter group header can be turned on or off
 * after the items are built. Gender passes through GenderPresentation.Normalize once, and all of
 * the badge properties read that stored value.
 */
using Avalonia.Media;
using QuadaLio.Appearance;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Media;

namespace QuadaLio.ViewModels;

public sealed class ContactFriendItemViewModel : ViewModelBase
{
    /// <summary>
    /// These static brushes are created once for the type and shared by every instance.
    /// </summary>
    private static readonly IBrush OnlineStateBrush = new SolidColorBrush(Color.Parse("#16A34A"));
    private static readonly IBrush OfflineStateBrush = ClientAppearanceManager.GetBrush("MutedInkBrush", "#94A3B8");
    private static readonly IBrush OnlineCapsuleBackgroundBrush = new SolidColorBrush(Color.Parse("#EAFBF1"));
    private static readonly IBrush OfflineCapsuleBackgroundBrush = ClientAppearanceManager.GetBrush("SoftPanelBrush", "#F1F5F9");
    private static readonly IBrush OnlineCapsuleForegroundBrush = new SolidColorBrush(Color.Parse("#15803D"));
    private static readonly IBrush OfflineCapsuleForegroundBrush = ClientAppearanceManager.GetBrush("MutedInkBrush", "#64748B");

    private static readonly IBrush SelectedBackgroundBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    private static readonly IBrush DefaultBackgroundBrush = Brushes.Transparent;
    private static readonly IBrush SelectedTitleBrush = Brushes.White;
    private static readonly IBrush DefaultTitleBrush = ClientAppearanceManager.GetBrush("InkBrush", "#111827");
    private static readonly IBrush SelectedMetaBrush = ClientAppearanceManager.GetBrush("BrandBlueSoftBrush", "#EAF4FF");
    private static readonly IBrush DefaultMetaBrush = ClientAppearanceManager.GetBrush("MutedInkBrush", "#64748B");

    private bool _isActive;
    private bool _showInitialHeader;

    public ContactFriendItemViewModel(FriendListItem item, string apiBaseUrl, bool showInitialHeader = false)
    {
        FriendId = item.FriendId;
        Name = item.DisplayName;
        AccountText = item.AccountText;
        AvatarUrl = MediaUrlResolver.ResolveAvatarUrl(item.Avatar, apiBaseUrl);
        AvatarText = BuildAvatarText(Name);
        // Blank initials group under "#"; others are trimmed and upper-cased invariantly, so " b"
        // becomes "B".
        Initial = string.IsNullOrWhiteSpace(item.Initial) ? "#" : item.Initial.Trim().ToUpperInvariant();
        _showInitialHeader = showInitialHeader;
        IsOnline = item.IsOnline;
        // Blank optional fields are replaced for display: bio and nickname with placeholder text,
        // mobile and remark with "-".
        Bio = string.IsNullOrWhiteSpace(item.Bio) ? L("这个人还没有填写签名") : item.Bio.Trim();
        Mobile = string.IsNullOrWhiteSpace(item.Mobile) ? "-" : item.Mobile.Trim();
        Remark = string.IsNullOrWhiteSpace(item.Remark) ? "-" : item.Remark.Trim();
        Nickname = string.IsNullOrWhiteSpace(item.Nickname) ? L("暂无昵称") : item.Nickname.Trim();
        // Unlike the fields around it, the username is kept exactly as given, with no trimming or
        // fallback.
        Username = item.Username;
        Gender = GenderPresentation.Normalize(item.Gender);
        IsMuted = item.IsMuted;
        IsPinned = item.IsPinned;
        IsBlack = item.IsBlack;
    }

    public string FriendId { get; }

    public string Name { get; }

    public string AccountText { get; }

    public string AvatarUrl { get; }

    public string AvatarText { get; }

    public string Initial { get; }

    public bool ShowInitialHeader
    {
        get => _showInitialHeader;
        private set => SetProperty(ref _showInitialHeader, value);
    }

    public bool IsOnline { get; }

    public string OnlineText => IsOnline ? L("在线") : L("离线");

    public IBrush OnlineBrush => IsOnline ? OnlineStateBrush : OfflineStateBrush;

    public IBrush OnlineCapsuleBrush => IsOnline ? OnlineCapsuleBackgroundBrush : OfflineCapsuleBackgroundBrush;

    public IBrush OnlineTextBrush => IsOnline ? OnlineCapsuleForegroundBrush : OfflineCapsuleForegroundBrush;

    public string Bio { get; }

    public string Mobile { get; }

    public string Remark { get; }

    public string Nickname { get; }

    public string Username { get; }

    public int Gender { get; }

    public string GenderText => GenderPresentation.Text(Gender, L);

    public string GenderIconText => GenderPresentation.Icon(Gender);

    /// <summary>
    /// A normalized gender of 0 hides the gender badge.
    /// </summary>
    public bool HasGender => Gender != 0;

    public IBrush GenderBadgeBrush => GenderPresentation.BackgroundBrush(Gender);

    public IBrush GenderIconBrush => GenderPresentation.ForegroundBrush(Gender);

    public bool IsMuted { get; }

    public bool IsPinned { get; }

    public bool IsBlack { get; }

    public bool IsActive
    {
        get => _isActive;
        set
        {
            // Only an actual change renotifies the brushes that depend on IsActive.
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
    /// The setter is private, so this method is the only way to change the header flag after
    /// construction, and it goes through SetProperty so bindings see the change.
    /// </summary>
    public void SetInitialHeaderVisible(bool visible)
    {
        ShowInitialHeader = visible;
    }

    private static string BuildAvatarText(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "IM";
        }

        var trimmed = name.Trim();
        // Same rule as the application row: the first two UTF-16 chars of the trimmed name, "IM"
        // when blank, and a two-letter name such as "Li" is kept whole.
        return trimmed.Length <= 2 ? trimmed : trimmed[..2];
    }
}
