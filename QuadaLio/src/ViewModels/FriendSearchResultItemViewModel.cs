/*
 * Builds a row for one user returned by a friend search, along with that user's friend-request
 * state. The constructor normalizes the raw user: it supplies fallback name and bio text, resolves
 * the avatar URL, builds a two-character avatar text and maps the gender to a known code. IsSelf
 * and IsFriend are fixed. IsApplied is the only state that changes afterwards, and it drives
 * CanApply, the action text and the title and action brushes. GenderPresentation holds the gender
 * codes and maps each one to text, icon and colours, treating any unknown code as unset.
 */
using Avalonia.Media;
using QuadaLio.Appearance;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Media;

namespace QuadaLio.ViewModels;

public sealed class FriendSearchResultItemViewModel : ViewModelBase
{
    private bool _isApplied;

    public FriendSearchResultItemViewModel(
        FriendSearchUser user,
        string apiBaseUrl,
        bool isSelf = false,
        bool isFriend = false)
    {
        UserId = user.Id;
        // A blank display name is replaced by the L result. AvatarText is built from Name after
        // this substitution.
        Name = string.IsNullOrWhiteSpace(user.DisplayName) ? L("未命名用户") : user.DisplayName;
        AccountText = user.AccountText;
        AvatarUrl = MediaUrlResolver.ResolveAvatarUrl(user.Avatar, apiBaseUrl);
        AvatarText = BuildAvatarText(Name);
        Bio = string.IsNullOrWhiteSpace(user.Bio) ? L("这个人还没有填写签名") : user.Bio.Trim();
        // Codes other than 1 to 3 are stored as Unset (0), so HasGender and the gender brushes
        // only ever see 0 to 3.
        Gender = GenderPresentation.Normalize(user.Gender);
        IsSelf = isSelf;
        IsFriend = isFriend;
    }

    public string UserId { get; }

    public string Name { get; }

    public string AccountText { get; }

    public string AvatarUrl { get; }

    public string AvatarText { get; }

    public string Bio { get; }

    public int Gender { get; }

    public string GenderText => GenderPresentation.Text(Gender, L);

    public string GenderIconText => GenderPresentation.Icon(Gender);

    public bool HasGender => Gender != GenderPresentation.Unset;

    public IBrush GenderBadgeBrush => GenderPresentation.BackgroundBrush(Gender);

    public IBrush GenderIconBrush => GenderPresentation.ForegroundBrush(Gender);

    public bool IsSelf { get; }

    public bool IsFriend { get; }

    public bool IsApplied
    {
        get => _isApplied;
        set
        {
            // Only a real change raises the dependent notifications; setting the same value again
            // does nothing.
            if (!SetProperty(ref _isApplied, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanApply));
            OnPropertyChanged(nameof(ActionText));
            OnPropertyChanged(nameof(ActionBrush));
            OnPropertyChanged(nameof(TitleBrush));
        }
    }

    /// <summary>
    /// Applying is possible only for a user who is not the viewer, not already a friend and not
    /// already applied to.
    /// </summary>
    public bool CanApply => !IsSelf && !IsFriend && !IsApplied;

    /// <summary>
    /// Precedence runs self, then friend, then applied state. For example, a friend with IsApplied
    /// set still shows the friend text.
    /// </summary>
    public string ActionText => IsSelf ? L("自己") : IsFriend ? L("已是好友") : (!IsApplied ? L("申请") : L("已申请"));

    public IBrush TitleBrush => CanApply ? DefaultTitleBrush : DisabledTitleBrush;

    public IBrush MetaBrush => IsApplied ? AppliedMetaBrush : DefaultMetaBrush;

    /// <summary>
    /// The enabled action uses white text; the disabled action reuses the disabled title brush.
    /// </summary>
    public IBrush ActionBrush => CanApply ? Brushes.White : DisabledTitleBrush;

    /// <summary>
    /// Returns the first two characters of the trimmed name, so "  Alice " gives "Al"; a null or
    /// blank name gives "IM". Substring counts UTF-16 code units, so a character outside the Basic
    /// Multilingual Plane takes up both slots.
    /// </summary>
    private static string BuildAvatarText(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "IM";
        }

        var text = name.Trim();
        return text.Length <= 2 ? text : text.Substring(0, 2);
    }

    private static readonly IBrush DefaultTitleBrush = ClientAppearanceManager.GetBrush("InkBrush", "#111827");
    private static readonly IBrush DisabledTitleBrush = ClientAppearanceManager.GetBrush("MutedInkBrush", "#94A3B8");
    private static readonly IBrush DefaultMetaBrush = ClientAppearanceManager.GetBrush("MutedInkBrush", "#64748B");
    private static readonly IBrush AppliedMetaBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
}

/// <summary>
/// Codes 1, 2 and 3 are the only recognized values. Every mapping method below normalizes first, so
/// callers may pass raw codes.
/// </summary>
internal static class GenderPresentation
{
    public const int Unset = 0;
    public const int Male = 1;
    public const int Female = 2;
    public const int Other = 3;

    public static int Normalize(int gender)
    {
        // For example, 5 or -1 becomes 0 (Unset).
        return gender is Male or Female or Other ? gender : Unset;
    }

    /// <summary>
    /// The chosen source string is passed through the caller's delegate; the search row passes its
    /// L.
    /// </summary>
    public static string Text(int gender, Func<string, string> localize)
    {
        return Normalize(gender) switch
        {
            Male => localize("男"),
            Female => localize("女"),
            Other => localize("其他"),
            _ => localize("未设置")
        };
    }

    /// <summary>
    /// Unset yields an empty string, so a bound icon shows nothing.
    /// </summary>
    public static string Icon(int gender)
    {
        return Normalize(gender) switch
        {
            Male => "♂",
            Female => "♀",
            Other => "⚧",
            _ => string.Empty
        };
    }

    public static IBrush BackgroundBrush(int gender)
    {
        return Normalize(gender) switch
        {
            Male => MaleBackgroundBrush,
            Female => FemaleBackgroundBrush,
            Other => OtherBackgroundBrush,
            _ => UnsetBackgroundBrush
        };
    }

    public static IBrush ForegroundBrush(int gender)
    {
        return Normalize(gender) switch
        {
            Male => MaleForegroundBrush,
            Female => FemaleForegroundBrush,
            Other => OtherForegroundBrush,
            _ => UnsetForegroundBrush
        };
    }

    /// <summary>
    /// Fixed-hex brushes sit alongside brushes from ClientAppearanceManager; all are created once
    /// when the type is first used.
    /// </summary>
    private static readonly IBrush MaleBackgroundBrush = new SolidColorBrush(Color.Parse("#EAF4FF"));
    private static readonly IBrush MaleForegroundBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    private static readonly IBrush FemaleBackgroundBrush = new SolidColorBrush(Color.Parse("#FFF1F8"));
    private static readonly IBrush FemaleForegroundBrush = new SolidColorBrush(Color.Parse("#DB2777"));
    private static readonly IBrush OtherBackgroundBrush = new SolidColorBrush(Color.Parse("#F3E8FF"));
    private static readonly IBrush OtherForegroundBrush = new SolidColorBrush(Color.Parse("#7E22CE"));
    private static readonly IBrush UnsetBackgroundBrush = ClientAppearanceManager.GetBrush("SoftPanelBrush", "#F1F5F9");
    private static readonly IBrush UnsetForegroundBrush = ClientAppearanceManager.GetBrush("MutedInkBrush", "#64748B");
}
