/*
 * A reusable Avalonia control whose state is held in six styled properties, each exposed through a
 * CLR wrapper calling GetValue and SetValue, so markup can bind and style them. The class has no
 * logic of its own beyond loading its paired markup in the constructor.
 */
using System.Collections;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;

namespace QuadaLio.Controls;

public partial class ChatMemberPreviewView : UserControl
{
    /// <summary>
    /// Defaults to an empty string rather than null, so bound text is never null while unset.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<ChatMemberPreviewView, string>(nameof(Title), "");

    public static readonly StyledProperty<string> MembersTextProperty =
        AvaloniaProperty.Register<ChatMemberPreviewView, string>(nameof(MembersText), "查看全部");

    /// <summary>
    /// Registered without a default, so Slots starts as null, which the nullable wrapper type below
    /// reflects.
    /// </summary>
    public static readonly StyledProperty<IEnumerable> SlotsProperty =
        AvaloniaProperty.Register<ChatMemberPreviewView, IEnumerable>(nameof(Slots));

    /// <summary>
    /// Both command properties are nullable, so either may be left unset.
    /// </summary>
    public static readonly StyledProperty<ICommand?> SlotCommandProperty =
        AvaloniaProperty.Register<ChatMemberPreviewView, ICommand?>(nameof(SlotCommand));

    public static readonly StyledProperty<ICommand?> OpenMembersCommandProperty =
        AvaloniaProperty.Register<ChatMemberPreviewView, ICommand?>(nameof(OpenMembersCommand));

    /// <summary>
    /// Defaults to true, so the members part is shown unless a parent sets this to false.
    /// </summary>
    public static readonly StyledProperty<bool> ShowMembersProperty =
        AvaloniaProperty.Register<ChatMemberPreviewView, bool>(nameof(ShowMembers), true);

    public ChatMemberPreviewView()
    {
        // Loads the paired .axaml markup, which must happen before any of its named parts are
        // used.
        InitializeComponent();
    }

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string MembersText
    {
        get => GetValue(MembersTextProperty);
        set => SetValue(MembersTextProperty, value);
    }

    public IEnumerable? Slots
    {
        get => GetValue(SlotsProperty);
        set => SetValue(SlotsProperty, value);
    }

    public ICommand? SlotCommand
    {
        get => GetValue(SlotCommandProperty);
        set => SetValue(SlotCommandProperty, value);
    }

    public ICommand? OpenMembersCommand
    {
        get => GetValue(OpenMembersCommandProperty);
        set => SetValue(OpenMembersCommandProperty, value);
    }

    public bool ShowMembers
    {
        get => GetValue(ShowMembersProperty);
        set => SetValue(ShowMembersProperty, value);
    }
}
