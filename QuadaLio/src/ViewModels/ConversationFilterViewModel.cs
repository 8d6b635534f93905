/*
 * Represents one conversation filter chip with a selection state and an unread badge. IsSelected
 * swaps five brushes at once. The selected chip gets a white badge with brand-blue text, and an
 * unselected chip gets the reverse. BadgeCount is clamped to zero or more and drives both the
 * badge text and its visibility. The filter whose id is "all" never shows a badge, whatever count
 * it is given.
 */
using Avalonia.Media;
using QuadaLio.Appearance;

namespace QuadaLio.ViewModels;

public sealed class ConversationFilterViewModel : ViewModelBase
{
    private static readonly IBrush SelectedBackgroundBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    /// <summary>
    /// The default background, border and foreground come from ChatAppearanceManager rather than
    /// GetBrush. Like every brush here, they are read once, when the type is initialized.
    /// </summary>
    private static readonly IBrush DefaultBackgroundBrush = ChatAppearanceManager.ChromeControl;
    private static readonly IBrush SelectedBorderBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    private static readonly IBrush DefaultBorderBrush = ChatAppearanceManager.ApplicationSeparator;
    private static readonly IBrush SelectedForegroundBrush = Brushes.White;
    private static readonly IBrush DefaultForegroundBrush = ChatAppearanceManager.ChromeMuted;
    private static readonly IBrush SelectedBadgeBackgroundBrush = Brushes.White;
    private static readonly IBrush DefaultBadgeBackgroundBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    private static readonly IBrush SelectedBadgeForegroundBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    private static readonly IBrush DefaultBadgeForegroundBrush = Brushes.White;
    private int _badgeCount;
    private bool _isSelected;

    public ConversationFilterViewModel(string id, string title)
    {
        Id = id;
        Title = title;
    }

    public string Id { get; }

    public string Title { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
            {
                OnPropertyChanged(nameof(BackgroundBrush));
                OnPropertyChanged(nameof(BorderBrush));
                OnPropertyChanged(nameof(ForegroundBrush));
                OnPropertyChanged(nameof(BadgeBackgroundBrush));
                OnPropertyChanged(nameof(BadgeForegroundBrush));
            }
        }
    }

    public int BadgeCount
    {
        get => _badgeCount;
        set
        {
            // Negative counts are stored as 0. For example, setting -5 when the count is already 0
            // changes nothing and raises no notifications.
            var normalized = value < 0 ? 0 : value;
            if (SetProperty(ref _badgeCount, normalized))
            {
                OnPropertyChanged(nameof(BadgeText));
                OnPropertyChanged(nameof(IsBadgeVisible));
            }
        }
    }

    /// <summary>
    /// The cap applies only to the text: a count of 150 shows "99+" while BadgeCount keeps 150.
    /// </summary>
    public string BadgeText => BadgeCount > 99 ? "99+" : BadgeCount.ToString();

    /// <summary>
    /// Hidden for the "all" filter and whenever the count is zero, so the "0" that BadgeText would
    /// produce is never shown.
    /// </summary>
    public bool IsBadgeVisible => Id != "all" && BadgeCount > 0;

    public IBrush BackgroundBrush => IsSelected ? SelectedBackgroundBrush : DefaultBackgroundBrush;

    public IBrush BorderBrush => IsSelected ? SelectedBorderBrush : DefaultBorderBrush;

    public IBrush ForegroundBrush => IsSelected ? SelectedForegroundBrush : DefaultForegroundBrush;

    public IBrush BadgeBackgroundBrush => IsSelected ? SelectedBadgeBackgroundBrush : DefaultBadgeBackgroundBrush;

    public IBrush BadgeForegroundBrush => IsSelected ? SelectedBadgeForegroundBrush : DefaultBadgeForegroundBrush;
}
