/*
 * Represents one sidebar menu entry for binding: a fixed id, a translation key resolved each time
 * Title is read, an icon geometry parsed once, and a badge string. Selection picks the brushes and
 * font weight, and each setter raises change notifications for the computed properties that depend
 * on it so bindings refresh.
 */
using Avalonia.Media;
using QuadaLio.Appearance;
using QuadaLio.Localization;

namespace QuadaLio.ViewModels
{
public sealed class MenuItemViewModel : ViewModelBase
{
    private static readonly IBrush TransparentBrush = Brushes.Transparent;
    private static readonly IBrush SelectedBackgroundBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    private static readonly IBrush SelectedBorderBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    private static readonly IBrush SelectedIconBrush = Brushes.White;
    private static readonly IBrush DefaultIconBrush = ChatAppearanceManager.ChromeMuted;
    private static readonly IBrush SelectedTextBrush = Brushes.White;
    private static readonly IBrush DefaultTextBrush = ChatAppearanceManager.ChromeMuted;

    private bool _isSelected;
    private string _badge = string.Empty;

    public MenuItemViewModel(string id, string title, string iconPath, string badge = "")
    {
        Id     = id;
        TitleKey = title;
        // The path is parsed in the constructor, so a malformed path string throws here and the
        // item is never created.
        IconData = StreamGeometry.Parse(iconPath);
        // The field is written directly, so no notification is raised and the badge is stored as
        // given, not capped the way SetBadge caps it.
        _badge   = badge;
    }

    public string         Id        { get; }
    private string        TitleKey  { get; }
    /// <summary>
    /// Title is translated on every read, so RefreshLocalization only needs to raise a notification
    /// for bindings to fetch the current language.
    /// </summary>
    public string         Title     => ClientLanguageManager.Translate(TitleKey);
    public StreamGeometry IconData  { get; }

    /// <summary>
    /// 角标文本。通过 SetBadge 设置未读数，UI 侧有内容时才显示。
    /// </summary>
    public string Badge
    {
        get => _badge;
        private set
        {
            if (SetProperty(ref _badge, value))
            {
                // HasBadge is derived from Badge, so it is notified only when the badge text
                // actually changes.
                OnPropertyChanged(nameof(HasBadge));
            }
        }
    }

    public bool HasBadge => !string.IsNullOrWhiteSpace(Badge);

    public void SetBadge(int count)
    {
        // For example, 0 or -3 gives an empty string (no badge shown), 42 gives "42", and 150
        // gives "99+".
        Badge = count <= 0 ? string.Empty : count > 99 ? "99+" : count.ToString();
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Every property that depends on selection must be listed below, or its binding keeps
            // showing the old state.
            if (SetProperty(ref _isSelected, value))
            {
                OnPropertyChanged(nameof(IconBrush));
                OnPropertyChanged(nameof(LabelBrush));
                OnPropertyChanged(nameof(LabelWeight));
                OnPropertyChanged(nameof(ItemBackground));
                OnPropertyChanged(nameof(ItemBorderBrush));
            }
        }
    }

    /// <summary>侧边栏药丸背景：选中时亮色品牌蓝，未选中透明。</summary>
    public IBrush ItemBackground => IsSelected ? SelectedBackgroundBrush : TransparentBrush;
    /// <summary>侧边栏药丸描边：与背景对应亮色。</summary>
    public IBrush ItemBorderBrush => IsSelected ? SelectedBorderBrush : TransparentBrush;
    public IBrush IconBrush  => IsSelected ? SelectedIconBrush : DefaultIconBrush;
    public IBrush LabelBrush => IsSelected ? SelectedTextBrush : DefaultTextBrush;
    public FontWeight LabelWeight => IsSelected ? FontWeight.SemiBold : FontWeight.Normal;

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Title));
    }
}
}
