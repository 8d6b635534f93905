/*
 * Holds the settable values of a chat drawer header as Avalonia styled properties, so a parent
 * view can bind or style them: title and subtitle text, two visibility flags, two sizes and two
 * commands. Each CLR property only forwards to GetValue or SetValue on its registered property, so
 * bindings, styles and direct assignment all read and write the same value store.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System.Windows.Input;

namespace QuadaLio.Views;

public partial class ChatDrawerTopHeaderView : UserControl
{
    /// <summary>
    /// The empty-string default means reads of the text give an empty value rather than null before
    /// anything is set.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<ChatDrawerTopHeaderView, string>(nameof(Title), string.Empty);

    public static readonly StyledProperty<string> SubtitleProperty =
        AvaloniaProperty.Register<ChatDrawerTopHeaderView, string>(nameof(Subtitle), string.Empty);

    /// <summary>
    /// No default is given, so the flag reads false until set. ShowBack behaves the same way.
    /// </summary>
    public static readonly StyledProperty<bool> ShowSubtitleProperty =
        AvaloniaProperty.Register<ChatDrawerTopHeaderView, bool>(nameof(ShowSubtitle));

    public static readonly StyledProperty<bool> ShowBackProperty =
        AvaloniaProperty.Register<ChatDrawerTopHeaderView, bool>(nameof(ShowBack));

    /// <summary>
    /// Width and offset both default to 330, so they start out equal until a parent sets either
    /// one.
    /// </summary>
    public static readonly StyledProperty<double> DrawerWidthProperty =
        AvaloniaProperty.Register<ChatDrawerTopHeaderView, double>(nameof(DrawerWidth), 330);

    public static readonly StyledProperty<double> DrawerOffsetProperty =
        AvaloniaProperty.Register<ChatDrawerTopHeaderView, double>(nameof(DrawerOffset), 330);

    /// <summary>
    /// Both commands default to null until a parent supplies one.
    /// </summary>
    public static readonly StyledProperty<ICommand?> BackCommandProperty =
        AvaloniaProperty.Register<ChatDrawerTopHeaderView, ICommand?>(nameof(BackCommand));

    public static readonly StyledProperty<ICommand?> CloseCommandProperty =
        AvaloniaProperty.Register<ChatDrawerTopHeaderView, ICommand?>(nameof(CloseCommand));

    public ChatDrawerTopHeaderView()
    {
        // Loads the control's content from its paired XAML. Without this call, the control shows
        // no visual content.
        InitializeComponent();
    }

    /// <summary>
    /// Assigning this directly sets a local value, which takes priority over values from style
    /// setters.
    /// </summary>
    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Subtitle
    {
        get => GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public bool ShowSubtitle
    {
        get => GetValue(ShowSubtitleProperty);
        set => SetValue(ShowSubtitleProperty, value);
    }

    public bool ShowBack
    {
        get => GetValue(ShowBackProperty);
        set => SetValue(ShowBackProperty, value);
    }

    public double DrawerWidth
    {
        get => GetValue(DrawerWidthProperty);
        set => SetValue(DrawerWidthProperty, value);
    }

    public double DrawerOffset
    {
        get => GetValue(DrawerOffsetProperty);
        set => SetValue(DrawerOffsetProperty, value);
    }

    public ICommand? BackCommand
    {
        get => GetValue(BackCommandProperty);
        set => SetValue(BackCommandProperty, value);
    }

    public ICommand? CloseCommand
    {
        get => GetValue(CloseCommandProperty);
        set => SetValue(CloseCommandProperty, value);
    }
}
