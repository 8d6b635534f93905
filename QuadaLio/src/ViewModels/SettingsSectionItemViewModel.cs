/*
 * A selectable entry in a list of settings sections. It keeps translation keys for its title and
 * description plus a parsed icon geometry, and picks its background, border, icon and title
 * brushes and title weight from IsSelected. Title and Description are translated on every read.
 * After a language change, the owner calls RefreshLocalization so that bindings read them again.
 */
using Avalonia.Media;
using QuadaLio.Appearance;

namespace QuadaLio.ViewModels;

public sealed class SettingsSectionItemViewModel : ViewModelBase
{
    /// <summary>
    /// These static brushes are resolved once at type initialization and shared by all instances.
    /// The description brush does not change with selection.
    /// </summary>
    private static readonly IBrush SelectedBackgroundBrush = ClientAppearanceManager.GetBrush("BrandBlueSoftBrush", "#EAF4FF");
    private static readonly IBrush DefaultBackgroundBrush = Brushes.Transparent;
    private static readonly IBrush SelectedBorderBrush = ClientAppearanceManager.GetBrush("BrandBlueBorderBrush", "#C8E0FF");
    private static readonly IBrush DefaultBorderBrush = Brushes.Transparent;
    private static readonly IBrush SelectedIconBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    private static readonly IBrush DefaultIconBrush = ClientAppearanceManager.GetBrush("MutedInkBrush", "#64748B");
    private static readonly IBrush SelectedTitleBrush = ClientAppearanceManager.GetBrush("BrandBlueDarkBrush", "#0B63CE");
    private static readonly IBrush DefaultTitleBrush = ClientAppearanceManager.GetBrush("InkBrush", "#111827");
    private static readonly IBrush MetaBrush = ClientAppearanceManager.GetBrush("MutedInkBrush", "#64748B");
    private bool _isSelected;

    /// <summary>
    /// The icon path is parsed once here, so the getter returns the same geometry object on every
    /// read.
    /// </summary>
    public SettingsSectionItemViewModel(string id, string title, string description, string iconPath)
    {
        Id = id;
        TitleKey = title;
        DescriptionKey = description;
        IconData = StreamGeometry.Parse(iconPath);
    }

    public string Id { get; }
    /// <summary>
    /// The keys stay private, so bindings see only translated text.
    /// </summary>
    private string TitleKey { get; }
    private string DescriptionKey { get; }
    public string Title => ClientLanguageManager.Translate(TitleKey);
    public string Description => ClientLanguageManager.Translate(DescriptionKey);
    public StreamGeometry IconData { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Only the selection-dependent properties are raised. DescriptionBrush is constant, so
            // it is not raised.
            if (SetProperty(ref _isSelected, value))
            {
                OnPropertyChanged(nameof(BackgroundBrush));
                OnPropertyChanged(nameof(BorderBrush));
                OnPropertyChanged(nameof(IconBrush));
                OnPropertyChanged(nameof(TitleBrush));
                OnPropertyChanged(nameof(TitleWeight));
            }
        }
    }

    public IBrush BackgroundBrush => IsSelected ? SelectedBackgroundBrush : DefaultBackgroundBrush;

    public IBrush BorderBrush => IsSelected ? SelectedBorderBrush : DefaultBorderBrush;

    public IBrush IconBrush => IsSelected ? SelectedIconBrush : DefaultIconBrush;

    public IBrush TitleBrush => IsSelected ? SelectedTitleBrush : DefaultTitleBrush;

    public IBrush DescriptionBrush => MetaBrush;

    public FontWeight TitleWeight => IsSelected ? FontWeight.SemiBold : FontWeight.Normal;

    /// <summary>
    /// Re-raises Title and Description so bindings fetch fresh translations. The keys themselves
    /// never change.
    /// </summary>
    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Description));
    }
}
