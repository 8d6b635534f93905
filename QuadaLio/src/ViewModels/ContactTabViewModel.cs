/*
 * Models one tab in the contacts tab strip. The constructor fixes the id, keeps the title as a key
 * that Title translates on every read, and picks icon path data by id. IsSelected drives four
 * visual properties, and SetBadge stores a capped count string whose presence sets HasBadge. Title
 * stores no value of its own, so callers must call RefreshLocalization after a language change for
 * bound views to re-read it.
 */
using Avalonia.Media;
using QuadaLio.Appearance;

namespace QuadaLio.ViewModels;

public sealed class ContactTabViewModel : ViewModelBase
{
    private static readonly IBrush SelectedBackgroundBrush = ClientAppearanceManager.GetBrush("BrandBlueSoftBrush", "#EAF4FF");
    private static readonly IBrush DefaultBackgroundBrush = Brushes.Transparent;
    private static readonly IBrush SelectedBorderBrush = new SolidColorBrush(Color.Parse("#9BCBFF"));
    private static readonly IBrush DefaultBorderBrush = ClientAppearanceManager.GetBrush("LineBrush", "#E6F0FF");
    private static readonly IBrush SelectedForegroundBrush = ClientAppearanceManager.GetBrush("BrandBlueDarkBrush", "#0B63CE");
    private static readonly IBrush DefaultForegroundBrush = ClientAppearanceManager.GetBrush("MutedInkBrush", "#64748B");
    private bool _isSelected;
    private string _badge = string.Empty;

    public ContactTabViewModel(string id, string title)
    {
        Id = id;
        // The raw title is kept as a lookup key rather than translated here, so a later language
        // switch only needs a re-read through Title.
        TitleKey = title;
        // Four known ids get their own path data. Any other id, including an empty one, falls back
        // to the default path.
        IconData = id switch
        {
            "groups" => "M8 11 C9.7 11 11 9.7 11 8 C11 6.3 9.7 5 8 5 C6.3 5 5 6.3 5 8 C5 9.7 6.3 11 8 11 Z M16 11 C17.7 11 19 9.7 19 8 C19 6.3 17.7 5 16 5 C14.3 5 13 6.3 13 8 C13 9.7 14.3 11 16 11 Z M3 20 C3 16.7 5.7 14 9 14 C10.1 14 11.1 14.3 12 14.8 C12.9 14.3 13.9 14 15 14 C18.3 14 21 16.7 21 20 H3 Z",
            "applications" => "M12 4 C14.2 4 16 5.8 16 8 C16 10.2 14.2 12 12 12 C9.8 12 8 10.2 8 8 C8 5.8 9.8 4 12 4 Z M5 21 C5 17.1 8.1 14 12 14 C15.9 14 19 17.1 19 21 H5 Z M18 4 V8 M16 6 H20",
            "tags" => "M4 6 C4 4.9 4.9 4 6 4 H12.2 C12.8 4 13.4 4.3 13.8 4.8 L20 12 L13.1 19.1 C12.3 19.9 11 19.9 10.2 19.1 L4.9 13.8 C4.3 13.2 4 12.4 4 11.6 V6 Z M8 8.6 C8 9.5 8.7 10.2 9.6 10.2 C10.5 10.2 11.2 9.5 11.2 8.6 C11.2 7.7 10.5 7 9.6 7 C8.7 7 8 7.7 8 8.6 Z",
            "batch-send" => "M4 6 H20 V18 H4 Z M7 9 H14 M7 12 H17 M7 15 H12 M17 8 L21 12 L17 16",
            _ => "M12 12 C14.2 12 16 10.2 16 8 C16 5.8 14.2 4 12 4 C9.8 4 8 5.8 8 8 C8 10.2 9.8 12 12 12 Z M5 21 C5 17.1 8.1 14 12 14 C15.9 14 19 17.1 19 21 H5 Z"
        };
    }

    public string Id { get; }

    private string TitleKey { get; }

    public string Title => ClientLanguageManager.Translate(TitleKey);

    public string IconData { get; }

    public string Badge
    {
        get => _badge;
        // The setter is private, so SetBadge is the only way to change the badge. A real change
        // also re-announces HasBadge.
        private set
        {
            if (SetProperty(ref _badge, value))
            {
                OnPropertyChanged(nameof(HasBadge));
            }
        }
    }

    public bool HasBadge => !string.IsNullOrWhiteSpace(Badge);

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Notifications fire only on an actual change. They cover every property that depends
            // on selection, including FontWeight, which switches between SemiBold and Medium.
            if (SetProperty(ref _isSelected, value))
            {
                OnPropertyChanged(nameof(BackgroundBrush));
                OnPropertyChanged(nameof(BorderBrush));
                OnPropertyChanged(nameof(ForegroundBrush));
                OnPropertyChanged(nameof(FontWeight));
            }
        }
    }

    public IBrush BackgroundBrush => IsSelected ? SelectedBackgroundBrush : DefaultBackgroundBrush;

    public IBrush BorderBrush => IsSelected ? SelectedBorderBrush : DefaultBorderBrush;

    public IBrush ForegroundBrush => IsSelected ? SelectedForegroundBrush : DefaultForegroundBrush;

    public FontWeight FontWeight => IsSelected ? FontWeight.SemiBold : FontWeight.Medium;

    public void SetBadge(int count)
    {
        // Zero or a negative count clears the badge, so HasBadge becomes false. Counts from 1 to
        // 99 show the number, for example 7 gives "7", and 100 or more shows "99+".
        Badge = count <= 0 ? string.Empty : count > 99 ? "99+" : count.ToString();
    }

    /// <summary>
    /// Raises only a Title notification, since Id, IconData and Badge do not depend on the
    /// language.
    /// </summary>
    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Title));
    }
}
