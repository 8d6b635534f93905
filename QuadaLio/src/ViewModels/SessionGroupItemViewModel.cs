/*
 * A session group entry in a list. It keeps the group's name, sort order, session and unread
 * counts, a paged Conversations collection with its loading flags, and expansion and selection
 * state. Each setter raises the computed display properties that depend on it, so bindings stay
 * current. ApplySummary merges new summary values. Nothing here observes Conversations, so whoever
 * changes that collection must call RefreshConversationState afterwards.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using QuadaLio.Appearance;

namespace QuadaLio.ViewModels;

public sealed class SessionGroupItemViewModel : ViewModelBase
{
    /// <summary>
    /// These brushes are resolved once at type initialization and shared by all groups. By
    /// contrast, IconBrush and NavigationTitleBrush read their unselected values on every access.
    /// </summary>
    private static readonly IBrush SelectedBackgroundBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    private static readonly IBrush DefaultBackgroundBrush = Brushes.Transparent;
    private static readonly IBrush SelectedBorderBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    private static readonly IBrush DefaultBorderBrush = ClientAppearanceManager.GetBrush("LineBrush", "#E6F0FF");
    private static readonly IBrush HoverBorderBrushValue = ClientAppearanceManager.GetBrush("BrandBlueBorderBrush", "#B9DAFF");
    private static readonly IBrush SelectedForegroundBrush = Brushes.White;
    private static readonly IBrush DefaultForegroundBrush = ClientAppearanceManager.GetBrush("InkBrush", "#111827");
    private static readonly IBrush SelectedMetaBrush = ClientAppearanceManager.GetBrush("BrandBlueSoftBrush", "#EAF4FF");
    private static readonly IBrush DefaultMetaBrush = ClientAppearanceManager.GetBrush("MutedInkBrush", "#64748B");
    private static readonly IBrush SelectedBadgeBackgroundBrush = Brushes.White;
    private static readonly IBrush DefaultBadgeBackgroundBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    private static readonly IBrush SelectedBadgeForegroundBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    private static readonly IBrush DefaultBadgeForegroundBrush = Brushes.White;

    private bool _isSelected;
    private bool _isExpanded;
    private bool _isLoadingConversations;
    private bool _hasLoadedConversations;
    private bool _hasMoreConversations;
    private int _sessionCount;
    private int _unreadCount;
    /// <summary>
    /// Paging starts at page 1, and the ConversationPage setter keeps it at 1 or above.
    /// </summary>
    private int _conversationPage = 1;

    public ObservableCollection<ConversationItemViewModel> Conversations { get; } = [];

    /// <summary>
    /// The counts go straight into the backing fields, so construction raises no change
    /// notifications. IsVirtual is fixed for the item's lifetime.
    /// </summary>
    public SessionGroupItemViewModel(string id, string name, int sort, int sessionCount, int unreadCount, bool isVirtual = false)
    {
        Id = id;
        Name = name;
        Sort = sort;
        IsVirtual = isVirtual;
        _sessionCount = sessionCount;
        _unreadCount = unreadCount;
    }

    public string Id { get; }

    public string Name { get; private set; }

    public int Sort { get; private set; }

    public bool IsVirtual { get; }

    /// <summary>
    /// Virtual groups cannot be managed, and ApplySummary also never renames or re-sorts them.
    /// </summary>
    public bool CanManage => !IsVirtual;

    /// <summary>
    /// Chooses between two fixed path geometries, depending only on whether Id equals
    /// "__ungrouped".
    /// </summary>
    public string IconData =>
        Id == "__ungrouped"
            ? "M5 7 C5 5.9 5.9 5 7 5 H11 L13 7 H17 C18.1 7 19 7.9 19 9 V17 C19 18.1 18.1 19 17 19 H7 C5.9 19 5 18.1 5 17 V7 Z M7 11 H17"
            : "M4 7.5 C4 6.7 4.7 6 5.5 6 H10 L12 8 H18.5 C19.3 8 20 8.7 20 9.5 V17.5 C20 18.3 19.3 19 18.5 19 H5.5 C4.7 19 4 18.3 4 17.5 V7.5 Z";

    /// <summary>
    /// This can only be set through ApplySummary. A real change also raises CountText, which is
    /// built from this count.
    /// </summary>
    public int SessionCount
    {
        get => _sessionCount;
        private set
        {
            if (SetProperty(ref _sessionCount, value))
            {
                OnPropertyChanged(nameof(CountText));
            }
        }
    }

    public int UnreadCount
    {
        // A real change raises HasUnread and UnreadText, because both are derived from this count.
        get => _unreadCount;
        private set
        {
            if (SetProperty(ref _unreadCount, value))
            {
                OnPropertyChanged(nameof(HasUnread));
                OnPropertyChanged(nameof(UnreadText));
            }
        }
    }

    public bool HasUnread => UnreadCount > 0;

    /// <summary>
    /// Caps the badge text. For example, 150 gives "99+", 7 gives "7", and 0 gives "0", though
    /// HasUnread is false then.
    /// </summary>
    public string UnreadText => UnreadCount > 99 ? "99+" : UnreadCount.ToString();

    /// <summary>
    /// A count of zero or less gives the empty-state text. For example, 3 gives "3 " followed by
    /// L("个会话").
    /// </summary>
    public string CountText => SessionCount > 0 ? $"{SessionCount} {L("个会话")}" : L("暂无会话");

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (SetProperty(ref _isExpanded, value))
            {
                OnPropertyChanged(nameof(ChevronAngle));
                OnPropertyChanged(nameof(IsExpandedContentVisible));
            }
        }
    }

    /// <summary>
    /// Both empty-state and expanded-content visibility read this flag, so both are raised when it
    /// changes.
    /// </summary>
    public bool IsLoadingConversations
    {
        get => _isLoadingConversations;
        set
        {
            if (SetProperty(ref _isLoadingConversations, value))
            {
                OnPropertyChanged(nameof(IsConversationEmptyVisible));
                OnPropertyChanged(nameof(IsExpandedContentVisible));
            }
        }
    }

    public bool HasLoadedConversations
    {
        get => _hasLoadedConversations;
        set
        {
            if (SetProperty(ref _hasLoadedConversations, value))
            {
                OnPropertyChanged(nameof(IsConversationEmptyVisible));
            }
        }
    }

    public bool HasMoreConversations
    {
        get => _hasMoreConversations;
        set => SetProperty(ref _hasMoreConversations, value);
    }

    public int ConversationPage
    {
        get => _conversationPage;
        // Values of zero or less are stored as 1. For example, setting 0 or -3 leaves the page at
        // 1.
        set => SetProperty(ref _conversationPage, value <= 0 ? 1 : value);
    }

    public bool HasConversations => Conversations.Count > 0;

    /// <summary>
    /// The empty placeholder shows only while expanded, after a load has finished, when no load is
    /// running and the collection is empty. This keeps it hidden before the first load and while a
    /// load is in progress.
    /// </summary>
    public bool IsConversationEmptyVisible => IsExpanded && HasLoadedConversations && !IsLoadingConversations && Conversations.Count == 0;

    /// <summary>
    /// The content area stays visible during loading even when collapsed, so loading feedback can
    /// appear.
    /// </summary>
    public bool IsExpandedContentVisible => IsExpanded || IsLoadingConversations;

    /// <summary>
    /// Rotation in degrees: 90 when expanded, 0 when collapsed.
    /// </summary>
    public double ChevronAngle => IsExpanded ? 90 : 0;

    /// <summary>
    /// A real change re-raises all nine selection-dependent brush and weight properties.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
            {
                OnPropertyChanged(nameof(BackgroundBrush));
                OnPropertyChanged(nameof(BorderBrush));
                OnPropertyChanged(nameof(TitleBrush));
                OnPropertyChanged(nameof(NavigationTitleBrush));
                OnPropertyChanged(nameof(MetaBrush));
                OnPropertyChanged(nameof(IconBrush));
                OnPropertyChanged(nameof(BadgeBackgroundBrush));
                OnPropertyChanged(nameof(BadgeForegroundBrush));
                OnPropertyChanged(nameof(FontWeight));
            }
        }
    }

    public IBrush BackgroundBrush => IsSelected ? SelectedBackgroundBrush : DefaultBackgroundBrush;

    public IBrush BorderBrush => IsSelected ? SelectedBorderBrush : DefaultBorderBrush;

    public IBrush HoverBorderBrush => HoverBorderBrushValue;

    public IBrush TitleBrush => IsSelected ? SelectedForegroundBrush : DefaultForegroundBrush;

    /// <summary>
    /// The unselected value is read from ChatAppearanceManager.ChromeInk on each access rather than
    /// cached in a static field.
    /// </summary>
    public IBrush NavigationTitleBrush => IsSelected ? SelectedForegroundBrush : ChatAppearanceManager.ChromeInk;

    public IBrush MetaBrush => IsSelected ? SelectedMetaBrush : DefaultMetaBrush;

    public IBrush IconBrush => IsSelected ? SelectedForegroundBrush : ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");

    public IBrush BadgeBackgroundBrush => IsSelected ? SelectedBadgeBackgroundBrush : DefaultBadgeBackgroundBrush;

    public IBrush BadgeForegroundBrush => IsSelected ? SelectedBadgeForegroundBrush : DefaultBadgeForegroundBrush;

    public FontWeight FontWeight => IsSelected ? FontWeight.SemiBold : FontWeight.Medium;

    /// <summary>
    /// The name is applied only for non-virtual groups when it is non-blank and different, and the
    /// sort only for non-virtual groups when it differs. Counts are always passed to their setters,
    /// which notify only on real changes. For example, a virtual group given ("X", 5, 3, 1) updates
    /// only its session and unread counts.
    /// </summary>
    public void ApplySummary(string name, int sort, int sessionCount, int unreadCount)
    {
        if (!IsVirtual && !string.IsNullOrWhiteSpace(name) && Name != name)
        {
            Name = name;
            OnPropertyChanged(nameof(Name));
        }

        if (!IsVirtual && Sort != sort)
        {
            Sort = sort;
            OnPropertyChanged(nameof(Sort));
        }

        SessionCount = sessionCount;
        UnreadCount = unreadCount;
    }

    /// <summary>
    /// Call this after adding to or clearing Conversations, since both properties read its Count
    /// and nothing else raises them.
    /// </summary>
    public void RefreshConversationState()
    {
        OnPropertyChanged(nameof(HasConversations));
        OnPropertyChanged(nameof(IsConversationEmptyVisible));
    }
}
