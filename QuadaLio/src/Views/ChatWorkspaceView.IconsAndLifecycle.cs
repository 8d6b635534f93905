using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.Animation;
using Avalonia.VisualTree;
using System.Net.Http;
using QuadaLio.Appearance;
using QuadaLio.Controls;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

public partial class ChatWorkspaceView : UserControl
{
    /// <summary>
    /// This is a styled property, so it can be set from XAML, styles or bindings rather than only
    /// from code.
    /// </summary>
    public static readonly StyledProperty<bool> IsSessionGroupsWorkspaceProperty =
        AvaloniaProperty.Register<ChatWorkspaceView, bool>(nameof(IsSessionGroupsWorkspace));
    /// <summary>
    /// These geometries are parsed once, when the type initializes, and every instance shares them.
    /// A malformed path string makes Geometry.Parse throw, which fails the whole type's
    /// initialization.
    /// </summary>
    private static readonly Geometry AdminIcon = Geometry.Parse("M12 3 L19 6 V11 C19 15.4 16.1 18.8 12 21 C7.9 18.8 5 15.4 5 11 V6 Z M9 12 L11 14 L15 10");
    private static readonly Geometry AtIcon = Geometry.Parse("M12 4 C7.6 4 4 7.6 4 12 C4 16.4 7.6 20 12 20 C13.3 20 14.6 19.7 15.7 19.1 M15.5 9 V14 C15.5 15.1 16.4 16 17.5 16 C18.9 16 20 14.2 20 12 C20 7.6 16.4 4 12 4 M15.5 12 C15.5 13.9 13.9 15.5 12 15.5 C10.1 15.5 8.5 13.9 8.5 12 C8.5 10.1 10.1 8.5 12 8.5 C13.9 8.5 15.5 10.1 15.5 12 Z");
    private static readonly Geometry MuteIcon = Geometry.Parse("M6 10 V14 H9 L14 18 V6 L9 10 H6 Z M17 9 L21 13 M21 9 L17 13");
    private static readonly Geometry RemoveMemberIcon = Geometry.Parse("M8 11 C10.2 11 12 9.2 12 7 C12 4.8 10.2 3 8 3 C5.8 3 4 4.8 4 7 C4 9.2 5.8 11 8 11 Z M3 21 C3 17.7 5.2 15 8 15 C9.1 15 10.1 15.4 10.9 16 M15 18 H21");
    private static readonly Geometry ClockIcon = Geometry.Parse("M12 5 C15.9 5 19 8.1 19 12 C19 15.9 15.9 19 12 19 C8.1 19 5 15.9 5 12 C5 8.1 8.1 5 12 5 Z M12 8 V12 L15 14");
    private static readonly Geometry ReactionIcon = Geometry.Parse("M12 4 C7.6 4 4 7.6 4 12 C4 16.4 7.6 20 12 20 C16.4 20 20 16.4 20 12 C20 7.6 16.4 4 12 4 Z M8.5 10 H8.6 M15.5 10 H15.6 M8.5 14 C10.1 16 13.9 16 15.5 14");
    internal static readonly Geometry QuoteIcon = Geometry.Parse("M6 6 H18 C19.1 6 20 6.9 20 8 V16 C20 17.1 19.1 18 18 18 H11 L6 21 V8 C6 6.9 6.9 6 8 6 Z M9 10 H16 M9 14 H14");
    internal static readonly Geometry EditIcon = Geometry.Parse("M5 19 L6 15 L16.5 4.5 C17.3 3.7 18.7 3.7 19.5 4.5 C20.3 5.3 20.3 6.7 19.5 7.5 L9 18 L5 19 Z M14.5 6.5 L17.5 9.5");
    private static readonly Geometry PinIcon = Geometry.Parse("M9 4 H17 L15.5 11 L19 15 L14 15 L12 21 L10 15 L5 15 L8.5 11 Z");
    internal static readonly Geometry RevokeIcon = Geometry.Parse("M12 5 C15.9 5 19 8.1 19 12 C19 15.9 15.9 19 12 19 C8.1 19 5 15.9 5 12 C5 8.1 8.1 5 12 5 Z M8.5 8.5 L15.5 15.5");
    private static readonly Geometry ReportIcon = Geometry.Parse("M6 4 H18 L17 14 H7 Z M7 14 V21 M7 18 H15");
    internal static readonly Geometry ForwardIcon = Geometry.Parse("M5 12 C8 7 12 6 18 6 V3 L23 8 L18 13 V10 C13 10 9 11.5 5 16 Z");
    private static readonly Geometry SelectIcon = Geometry.Parse("M5 5.5 H9.5 V10 H5 Z M6.2 7.7 L7.2 8.7 L10.2 5.7 M13 7.75 H20 M5 14 H9.5 V18.5 H5 Z M6.2 16.2 L7.2 17.2 L10.2 14.2 M13 16.25 H20");
    /// <summary>
    /// Some brushes go through ClientAppearanceManager.GetBrush with a resource key and a fallback
    /// colour. The rest are fixed colours that no key affects.
    /// </summary>
    private static readonly IBrush VoiceCancelIdleBackground = ClientAppearanceManager.GetBrush("SoftPanelBrush", "#F7FAFE");
    private static readonly IBrush VoiceCancelIdleBorder = new SolidColorBrush(Color.Parse("#E3ECF7"));
    private static readonly IBrush VoiceCancelIdleForeground = ClientAppearanceManager.GetBrush("MutedInkBrush", "#7A8798");
    private static readonly IBrush VoiceCancelActiveBackground = new SolidColorBrush(Color.Parse("#FFF1F1"));
    private static readonly IBrush VoiceCancelActiveBorder = new SolidColorBrush(Color.Parse("#FFB8B8"));
    private static readonly IBrush VoiceCancelActiveForeground = new SolidColorBrush(Color.Parse("#D83B3B"));
    private static readonly IBrush VoiceStatusIdleBackground = ClientAppearanceManager.GetBrush("HoverBrush", "#F2F8FF");
    private static readonly IBrush VoiceStatusActiveBackground = new SolidColorBrush(Color.Parse("#FFF1F1"));
    private static readonly IBrush DropUploadIdleBackground = ClientAppearanceManager.GetBrush("HoverBrush", "#F7FBFFEE");
    private static readonly IBrush DropUploadIdleBorder = new SolidColorBrush(Color.Parse("#CFE4FF"));
    private static readonly IBrush DropUploadIdleIconBackground = ClientAppearanceManager.GetBrush("BrandBlueSoftBrush", "#EAF4FF");
    private static readonly IBrush DropUploadIdleForeground = ClientAppearanceManager.GetBrush("MutedInkBrush", "#5D789A");
    private static readonly IBrush DropUploadIdleMutedForeground = ClientAppearanceManager.GetBrush("MutedInkBrush", "#8B9AB0");
    private static readonly IBrush DropUploadActiveBackground = ClientAppearanceManager.GetBrush("HoverBrush", "#EEF7FFFF");
    private static readonly IBrush DropUploadActiveBorder = new SolidColorBrush(Color.Parse("#65B5FF"));
    private static readonly IBrush DropUploadActiveIconBackground = new SolidColorBrush(Color.Parse("#DCEEFF"));
    private static readonly IBrush DropUploadActiveForeground = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    private static readonly Geometry InputCutIcon = Geometry.Parse("M6 5 L18 19 M18 5 L6 19 M7 7 C5.9 7 5 6.1 5 5 C5 3.9 5.9 3 7 3 C8.1 3 9 3.9 9 5 C9 6.1 8.1 7 7 7 Z M7 21 C5.9 21 5 20.1 5 19 C5 17.9 5.9 17 7 17 C8.1 17 9 17.9 9 19 C9 20.1 8.1 21 7 21 Z");
    private static readonly Geometry InputCopyIcon = Geometry.Parse("M8 7 H17 C18.1 7 19 7.9 19 9 V19 C19 20.1 18.1 21 17 21 H8 C6.9 21 6 20.1 6 19 V9 C6 7.9 6.9 7 8 7 Z M10 3 H16 C17.1 3 18 3.9 18 5 V6 M9 11 H16 M9 15 H16");
    private static readonly Geometry InputPasteIcon = Geometry.Parse("M9 5 H8 C6.9 5 6 5.9 6 7 V19 C6 20.1 6.9 21 8 21 H16 C17.1 21 18 20.1 18 19 V7 C18 5.9 17.1 5 16 5 H15 M9 5 C9 3.9 9.9 3 11 3 H13 C14.1 3 15 3.9 15 5 V7 H9 Z M9 12 H15 M9 16 H14");
    private static readonly Geometry InputSelectAllIcon = Geometry.Parse("M5 5 H19 V19 H5 Z M8 9 H16 M8 12 H16 M8 15 H13");
    private static readonly Geometry InputAtAllIcon = Geometry.Parse("M12 4 C7.6 4 4 7.6 4 12 C4 16.4 7.6 20 12 20 C13.3 20 14.6 19.7 15.7 19.1 M15.5 9 V14 C15.5 15.1 16.4 16 17.5 16 C18.9 16 20 14.2 20 12 C20 7.6 16.4 4 12 4 M15.5 12 C15.5 13.9 13.9 15.5 12 15.5 C10.1 15.5 8.5 13.9 8.5 12 C8.5 10.1 10.1 8.5 12 8.5 C13.9 8.5 15.5 10.1 15.5 12 Z");
    internal static readonly Geometry SaveAttachmentIcon = Geometry.Parse("M12 3 V14 M8 10 L12 14 L16 10 M5 19 H19");
    internal static readonly Geometry CopyAttachmentIcon = Geometry.Parse("M8 8 H6 C4.9 8 4 8.9 4 10 V18 C4 19.1 4.9 20 6 20 H14 C15.1 20 16 19.1 16 18 V16 M10 4 H18 C19.1 4 20 4.9 20 6 V14 C20 15.1 19.1 16 18 16 H10 C8.9 16 8 15.1 8 14 V6 C8 4.9 8.9 4 10 4 Z");
    /// <summary>
    /// One HttpClient is shared by every view instance, so connections are reused. The 30 second
    /// timeout applies to every request sent through it.
    /// </summary>
    private static readonly HttpClient MessageAttachmentHttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };
    private static readonly TimeSpan UserScrollIntentWindow = TimeSpan.FromMilliseconds(1200);
    private static readonly TimeSpan ProgrammaticScrollPagingQuietWindow = TimeSpan.FromMilliseconds(650);
    /// <summary>
    /// As a record, two anchors with the same item, offset and average height compare equal.
    /// </summary>
    private sealed record MessageScrollAnchor(object Item, double Y, double AverageItemHeight);

    private void HideFloatingMenus()
    {
        GroupMemberMenuHost.Hide();
        HideMessageContextFocusOverlay(false);
    }

    private void MessageInput_OnGotFocus(object? sender, GotFocusEventArgs e)
    {
        // The watermark is cleared while focused and restored on lost focus. Both handlers are
        // needed to keep it from staying blank.
        MessageInput.Watermark = string.Empty;
    }

    private void MessageInput_OnLostFocus(object? sender, RoutedEventArgs e)
    {
        RestoreMessageInputWatermark();
    }

    private void MessageInput_OnTemplateApplied(object? sender, TemplateAppliedEventArgs args)
    {
        // PART_Watermark exists only once the template is applied. Find returns null for a
        // template without it, hence the check.
        var watermark = args.NameScope.Find<TextBlock>("PART_Watermark");
        if (watermark is not null)
        {
            watermark.Bind(
                TextBlock.ForegroundProperty,
                MessageInput.GetResourceObservable("MutedInkBrush"));
        }
    }

    /// <summary>
    /// This can run before or after the attach handler, which also calls AttachChatScrollViewer.
    /// That method is therefore reached more than once per attachment.
    /// </summary>
    private void MessagesListBox_OnLoaded(object? sender, RoutedEventArgs e) =>
        AttachChatScrollViewer();

    private void FocusMessageInputIfReady()
    {
        // Focus is only taken when a conversation is selected and the composer is enabled.
        if (DataContext is not ShellViewModel shell ||
            !shell.HasSelectedConversation ||
            !shell.IsComposerInputEnabled)
        {
            return;
        }

        // An input that is hidden or not yet in a TopLevel cannot receive focus.
        if (!MessageInput.IsEffectivelyVisible || TopLevel.GetTopLevel(MessageInput) is null)
        {
            return;
        }

        MessageInput.Focus();
        // The caret goes to the end and the selection is collapsed, so focusing never selects
        // existing text. For "hi" all three values are 2.
        var caret = MessageInput.Text?.Length ?? 0;
        MessageInput.SelectionStart = caret;
        MessageInput.SelectionEnd = caret;
        MessageInput.CaretIndex = caret;
        MessageInput.Watermark = string.Empty;
        if (DataContext is ShellViewModel focusedShell)
        {
            // The selection was just collapsed, so the view model is told that no composer text
            // selection is active.
            focusedShell.SetComposerTextSelectionActive(false);
        }
    }

    private void ChatWorkspaceView_OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // The flag is set first so the calls below see the view as attached.
        _workspaceAttached = true;
        SyncExpressionPopups();
        AttachChatScrollViewer();
        FocusMessageInputIfReady();
        ResetNoticeTicker(true, true);
    }

    private void ChatWorkspaceView_OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // The flag is cleared first. After that, playback, recording and the drop overlay are shut
        // down, and every timer is stopped, so nothing keeps firing against a detached view. A
        // recording in progress is cancelled and its file deleted.
        _workspaceAttached = false;
        SyncExpressionPopups();
        DetachChatScrollViewer();
        HideMessageContextFocusOverlay(immediate: true);
        StopVoicePlayback(resetProgress: true);
        CancelVoiceRecording(deleteRecordedFile: true);
        SetDropUploadOverlayVisible(false, false);
        _dropUploadWatchdogTimer.Stop();
        _noticeTickerTimer.Stop();
        _aiStreamFollowTimer.Stop();
        _aiStreamFollowPending = false;
    }
}
