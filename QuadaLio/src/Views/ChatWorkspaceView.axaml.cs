/*
 * Code-behind for the chat workspace: the constructor fills the shared message-body template
 * selector with the Gomoku, red-packet, call, transfer and forwarded-bundle cards. It also wires
 * the composer, drag-and-drop, voice-hold and channel-post handlers, and starts the timers that
 * drive recording, the notice ticker, drop feedback and AI stream following. Attaching to the
 * visual tree sets _workspaceAttached and re-syncs popups, scrolling, focus and the ticker;
 * detaching reverses this and stops playback, recording and timers. The expression popups open
 * only while the workspace is attached and the page it serves is visible, so _viewModel,
 * _workspaceAttached and IsSessionGroupsWorkspace together decide their state. Left-clicks on
 * call, Gomoku and avatar items are handed to the ShellViewModel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Collections;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using QuadaLio.Controls;
using QuadaLio.Localization;
using QuadaLio.Media;
using QuadaLio.ViewModels;
using FluentAvalonia.UI.Controls;
using QRCoder;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace QuadaLio.Views;

public partial class ChatWorkspaceView : UserControl
{
    /// <summary>
    /// True only while SyncExpressionPopups is assigning the popups' IsOpen values; the finally
    /// block clears it even if an assignment throws.
    /// </summary>
    private bool _syncingExpressionPopups;
    /// <summary>
    /// Set by the AttachedToVisualTree handler and cleared by the DetachedFromVisualTree handler,
    /// so a detached workspace keeps both expression popups closed.
    /// </summary>
    private bool _workspaceAttached;
    private ShellViewModel? _viewModel;

    /// <summary>
    /// Chooses which page flag of the view model gates the popups: the session-groups page when
    /// true, the messages page otherwise.
    /// </summary>
    public bool IsSessionGroupsWorkspace
    {
        get => GetValue(IsSessionGroupsWorkspaceProperty);
        set => SetValue(IsSessionGroupsWorkspaceProperty, value);
    }

    private void SyncExpressionPopups()
    {
        _syncingExpressionPopups = true;
        try
        {
            // For example, with IsSessionGroupsWorkspace false and IsMessagesPageVisible true,
            // shellVisible is true only if a view model is set and the view is attached;
            // IsSessionGroupsPageVisible is then never read.
            var shellVisible = _viewModel is not null &&
                               _workspaceAttached &&
                               (IsSessionGroupsWorkspace
                                   ? _viewModel.IsSessionGroupsPageVisible
                                   : _viewModel.IsMessagesPageVisible);
            // The null-forgiving operator is reached only when shellVisible is true, and
            // shellVisible requires _viewModel to be non-null, because && stops at the first false
            // operand.
            ExpressionPopup.IsOpen = shellVisible && _viewModel!.IsExpressionPanelOpen;
            UserExpressionPreviewPopup.IsOpen = shellVisible && (_viewModel?.IsUserExpressionPreviewOpen ?? false);
        }
        finally
        {
            _syncingExpressionPopups = false;
        }
    }
    private Avalonia.Controls.ScrollViewer? _chatScrollViewer;
    private CancellationTokenSource? _expressionPreviewCloseCts;
    private readonly VoiceMessagePlaybackSession _voicePlayback = new();

    /// <summary>
    /// Ticks about eleven times a second and raises OnVoiceRecordTimerTick.
    /// </summary>
    private readonly DispatcherTimer _voiceRecordTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(90)
    };
    /// <summary>
    /// A 32 ms interval gives roughly 31 ticks a second for the scrolling notice ticker.
    /// </summary>
    private readonly DispatcherTimer _noticeTickerTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(32)
    };
    private readonly DispatcherTimer _dropUploadWatchdogTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(220)
    };
    private readonly DispatcherTimer _aiStreamFollowTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(70)
    };
    private readonly VoiceRecorderService _voiceRecorder = new();
    private ChannelsPageViewModel? _recordingChannel;
    private bool _isRestoringScrollOffset;
    private bool _isReloadingViewport;
    private bool _chatAutoFollowEnabled = true;
    private bool _aiStreamFollowPending;
    private int _scrollToBottomRequestId;
    private int _scrollMessageIntoViewRequestId;
    private int _preserveScrollRequestId;
    private DateTimeOffset _noticeTickerPausedUntil;
    private DateTimeOffset _lastMessageContextMenuOpenedAt;
    private DateTimeOffset _lastDropUploadFeedbackAt;
    private int _attachmentSaveProgressVersion;
    private readonly MessageContextFocusController _messageFocus;
    private double _noticeTickerOffset;
    private double _noticeTickerLoopWidth;
    private DateTimeOffset _voiceRecordStartedAt;
    private string? _recordedVoicePath;
    private CancellationTokenSource? _voiceRecordingStartCts;
    private int _recordedVoiceDurationSeconds;
    private bool _isVoiceRecording;
    private bool _isVoiceRecorderBusy;
    private bool _isVoicePressActive;
    private bool _voiceReleaseRequested;
    private bool _voiceReleaseShouldSend = true;
    private bool _voiceSlideCancelRequested;
    private bool _isDropUploadOverlayVisible;
    private Point _voicePressStartPoint;
    private int _voiceRecorderOverlayVersion;
    private int _voiceRecordingRequestId;
    /// <summary>
    /// Recording limits in seconds: 60 is the longest recording and 0.65 the shortest, both as
    /// whole or fractional seconds.
    /// </summary>
    private const int MaxVoiceRecordingSeconds = 60;
    private const double MinVoiceRecordingSeconds = 0.65;
    private const double VoiceSlideCancelThreshold = 58;
    private DateTimeOffset _lastInputContextMenuOpenedAt;
    private Bitmap? _clipboardBitmapReference;
    private const double ChatBottomStickThreshold = 92;
    private const double ChatBottomAutoFollowThreshold = 180;
    private bool _isChatNearBottom = true;
    private int _pendingRealtimeMessageCount;
    private bool _realtimeBottomScrollQueued;
    private int _realtimeBottomScrollTicket;

    private readonly DispatcherTimer _readViewportTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(150)
    };
    private Window? _readViewportWindow;
    private ShellViewModel? _readViewportModel;

    private bool _isScreenshotCaptureActive;
    private const double OlderMessagesMinPrefetchOffset = 360;
    private const double ScrollIntentOffsetEpsilon = 0.5;
    private bool _isOlderPagingFromScroll;
    private bool _isNewerPagingFromScroll;
    private bool _isChatScrollPointerPressed;
    private DateTimeOffset _lastChatScrollInputAtUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastChatScrollUpIntentAtUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _suppressOlderHistoryPagingUntilUtc = DateTimeOffset.MinValue;
    private const int ScrollTargetMaxAttempts = 64;

    /// <summary>
    /// _messageFocus is created before InitializeComponent, but its callback only captures this, so
    /// GroupMemberMenuHost is looked up when the callback runs, not when it is created.
    /// </summary>
    public ChatWorkspaceView()
    {
        _messageFocus = new MessageContextFocusController(() =>
        {
            GroupMemberMenuHost.Hide();
            HideMessageContextFocusOverlay(false);
        });

        // Must run before anything below, since the named controls and the view's resources exist
        // only after it loads the XAML.
        InitializeComponent();
        // The Gomoku card is declared in this view's resources; the shared body selector takes it from here.
        if (Resources.TryGetResource("SharedChatMessageBodyTemplateSelector", null, out var bodySelector) &&
            bodySelector is ChatMessageBodyTemplateSelector selector &&
            Resources.TryGetResource("GomokuMessageTemplate", null, out var gomokuTemplate))
        {
            // If the resource is not an IDataTemplate, the as cast leaves GomokuTemplate null
            // rather than throwing.
            selector.GomokuTemplate = gomokuTemplate as Avalonia.Controls.Templates.IDataTemplate;
        }
        InitializeReadViewport();
        // The assistant's suggestion cards, two by two; each sends its question.
        foreach (var suggestions in new[] { AIAssistantSuggestionsItems, AIAssistantDrawerSuggestionsItems })
        {
            // Each list gets a factory, so every items host builds its own grid panel and every
            // string item its own card.
            suggestions.ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Panel?>(() => (Panel)TemplateBuilders.BuildAISuggestionGrid(null!));
            suggestions.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<string>((_, _) => (Control)TemplateBuilders.BuildAISuggestionCard(null!));
        }
        // The shared body selector takes the red-packet and transfer bubbles this view builds.
        if (this.TryFindResource("SharedChatMessageBodyTemplateSelector", out var packetBodySelector) && packetBodySelector is ChatMessageBodyTemplateSelector packetSelector)
        {
            // The inactive artwork is stored in this view's resources before the red-packet
            // template is built.
            Resources["RedPacketBubbleInactiveArtwork"] = CreateRedPacketBubbleInactiveArtwork();
            packetSelector.RedPacketTemplate = CreateRedPacketMessageTemplate();
            // Call records: the card redials (or rejoins a group call) when clicked.
            packetSelector.CallTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<ChatMessageItemViewModel>((_, _) => BuildCallContextMenuItem());
            packetSelector.TransferTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<ChatMessageItemViewModel>((_, _) =>
            {
                // The two text lines bind to the message item that becomes the card's data
                // context, so one template serves every transfer message.
                var card = new Border
                {
                    Width = 220, Padding = new Thickness(12, 8), CornerRadius = new CornerRadius(8), Background = Brushes.DarkOrange,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { [!TextBlock.TextProperty] = new Binding("TransferAmountText"), Foreground = Brushes.White, FontSize = 16 },
                            new TextBlock { [!TextBlock.TextProperty] = new Binding("TransferStatusText"), Foreground = Brushes.White, FontSize = 11 }
                        }
                    }
                };
                // Registered for Direct and Bubble routing, so a press on the card or on either
                // text line reaches OnTransferMessagePointerPressed.
                card.AddHandler(PointerPressedEvent, OnTransferMessagePointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
                return card;
            });
            // A merged bundle shows as a text bubble of its summary lines; a click opens its preview.
            packetSelector.ForwardBundleTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<ChatMessageItemViewModel>((message, _) =>
            {
                // Builds the ordinary text bubble for the same message, so a bundle looks like a
                // normal message; this assumes StandardTemplate is already set on the selector.
                var bubble = packetSelector.StandardTemplate!.Build(message)!;
                bubble.Cursor = new Cursor(StandardCursorType.Hand);
                // handledEventsToo lets the preview open even when content inside the bubble has
                // already marked the press handled.
                bubble.AddHandler(PointerPressedEvent, OnForwardBundlePreviewPointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
                return bubble;
            });
        }
        // The tooltip names the platform's screenshot shortcut: Control+Command+A on macOS, Alt+A
        // elsewhere.
        ToolTip.SetTip(ScreenshotButton, $"{LocalizedText.T("截图")} ({(OperatingSystem.IsMacOS() ? "Control+Command+A" : "Alt+A")})");

        DataContextChanged += OnDataContextChanged;
        GroupNoticeTickerClip.PropertyChanged += OnGroupNoticeTickerClipPropertyChanged;
        // Tunnel routing runs OnMessageInputKeyDown before the TextBox processes the key itself.
        MessageInput.AddHandler(KeyDownEvent, OnMessageInputKeyDown, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, OnScreenshotShortcutKeyDown, RoutingStrategies.Tunnel);
        // Tunnel routing with handledEventsToo makes presses reach OnMessageInputPointerPressed
        // before the TextBox can consume them.
        MessageInput.AddHandler(PointerPressedEvent, OnMessageInputPointerPressed, RoutingStrategies.Tunnel, true);
        MessageInput.AddHandler(Control.ContextRequestedEvent, OnMessageInputContextRequested, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
        ChatPeerNameTextBlock.AddHandler(PointerPressedEvent, OnChatPeerNamePointerPressed, RoutingStrategies.Tunnel, true);
        ChatPeerNameTextBlock.AddHandler(Control.ContextRequestedEvent, OnChatPeerNameContextRequested, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
        // The watermark is emptied while the input has focus and restored by
        // RestoreMessageInputWatermark when focus leaves.
        MessageInput.GotFocus += (_, _) =>
        {
            MessageInput.Watermark = string.Empty;
        };
        MessageInput.LostFocus += (_, _) => RestoreMessageInputWatermark();
        MessageInput.PropertyChanged += OnMessageInputPropertyChanged;
        MessageInput.TemplateApplied += (_, args) =>
        {
            if (args.NameScope.Find<TextBlock>("PART_Watermark") is { } watermark)
            {
                // Binding to a resource observable keeps the watermark colour in step when
                // MutedInkBrush changes, for example on a theme switch.
                watermark.Bind(TextBlock.ForegroundProperty, MessageInput.GetResourceObservable("MutedInkBrush"));
            }
        };
        // Drops are accepted on the whole surface, on the composer area and on the text box
        // itself; each surface has its own enter, over, leave and drop handlers.
        DragDrop.SetAllowDrop(RootSurface, true);
        DragDrop.SetAllowDrop(ComposerInputDropSurface, true);
        DragDrop.SetAllowDrop(MessageInput, true);
        RootSurface.AddHandler(DragDrop.DragEnterEvent, OnUploadRootDragEnter, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
        RootSurface.AddHandler(DragDrop.DragOverEvent, OnUploadRootDragOver, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
        RootSurface.AddHandler(DragDrop.DragLeaveEvent, OnUploadRootDragLeave, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
        RootSurface.AddHandler(DragDrop.DropEvent, OnUploadRootDrop, RoutingStrategies.Bubble, true);
        ComposerInputDropSurface.AddHandler(DragDrop.DragEnterEvent, OnUploadInputDragEnter, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
        ComposerInputDropSurface.AddHandler(DragDrop.DragOverEvent, OnUploadInputDragOver, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
        ComposerInputDropSurface.AddHandler(DragDrop.DragLeaveEvent, OnUploadInputDragLeave, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
        ComposerInputDropSurface.AddHandler(DragDrop.DropEvent, OnUploadInputDrop, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
        GroupMemberMenuHost.MenuClosed += OnFloatingContextMenuClosed;
        VoiceRecordHoldButton.AddHandler(PointerPressedEvent, OnVoiceRecordHoldPointerPressed, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
        VoiceRecordHoldButton.AddHandler(PointerMovedEvent, OnVoiceRecordHoldPointerMoved, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
        VoiceRecordHoldButton.AddHandler(PointerReleasedEvent, OnVoiceRecordHoldPointerReleased, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
        VoiceRecordHoldButton.AddHandler(PointerCaptureLostEvent, OnVoiceRecordHoldPointerCaptureLost, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
        // AttachChatScrollViewer is called both here and on attachment to the visual tree, since
        // the list's ScrollViewer may only exist after the list has loaded.
        MessagesListBox.Loaded += (_, _) => AttachChatScrollViewer();
        MessagesListBox.AddHandler(PointerPressedEvent, OnMessagesPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        MessagesListBox.AddHandler(Control.ContextRequestedEvent, OnMessagesContextRequested, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
        ChannelPostsListBox.AddHandler(Control.ContextRequestedEvent, OnMessagesContextRequested, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
        // A channel (or discussion) is read up to its newest post while its list shows the bottom:
        // checked when the list scrolls and after its posts change (a post replacing its pending
        // copy leaves the extent as it was).
        void ReadChannelBottom()
        {
            // Two pixels of tolerance count a near-bottom position as the bottom: offset 800 with
            // viewport 400 gives 1200, which is at least 1201 − 2 = 1199, so the posts are marked
            // read.
            if (ChannelPostsListBox.Scroll is ScrollViewer viewer && viewer.Offset.Y + viewer.Viewport.Height >= viewer.Extent.Height - 2)
            {
                _viewModel?.ActiveChannelComposer?.ReadVisibleBottom();
            }
        }
        // Scrolling up at its top (by the scroll bar or the wheel) loads the channel's older posts.
        void LoadChannelHistory(bool up)
        {
            // Loads only when the move was upward, the list is within two pixels of its top, and
            // the history command can currently execute.
            if (up && ChannelPostsListBox.Scroll is ScrollViewer viewer && viewer.Offset.Y <= 2
                && _viewModel?.ActiveChannelComposer?.HistoryCommand is { } history && history.CanExecute(null))
            {
                history.Execute(null);
            }
        }
        // Each scroll first reaches OnChannelPostsScrollChanged, then the read check, then history
        // loading when OffsetDelta.Y is negative, meaning the content moved up.
        ChannelPostsListBox.AddHandler(ScrollViewer.ScrollChangedEvent, (_, e) => { OnChannelPostsScrollChanged(e); ReadChannelBottom(); LoadChannelHistory(e.OffsetDelta.Y < 0); });
        // At the top, wheeling up changes no offset and so raises no ScrollChanged; this
        // tunnelling wheel handler, which also sees handled events, still asks for history when
        // Delta.Y is positive.
        ChannelPostsListBox.AddHandler(PointerWheelChangedEvent, (_, e) => LoadChannelHistory(e.Delta.Y > 0), RoutingStrategies.Tunnel, handledEventsToo: true);
        // Posting at Background priority defers the bottom check until after layout, so it
        // measures the list's new extent rather than the old one.
        ChannelPostsListBox.Items.CollectionChanged += (_, _) => Dispatcher.UIThread.Post(ReadChannelBottom, DispatcherPriority.Background);
        _voiceRecordTimer.Tick += OnVoiceRecordTimerTick;
        _noticeTickerTimer.Tick += OnNoticeTickerTimerTick;
        _dropUploadWatchdogTimer.Tick += OnDropUploadWatchdogTimerTick;
        _aiStreamFollowTimer.Tick += OnAIAssistantStreamFollowTimerTick;
        // On attach the popups, scroll tracking, composer focus and notice ticker are restored,
        // with the attached flag set first so SyncExpressionPopups sees it.
        AttachedToVisualTree += (_, _) =>
        {
            _workspaceAttached = true;
            SyncExpressionPopups();
            AttachChatScrollViewer();
            FocusMessageInputIfReady();
            ResetNoticeTicker(true, true);
        };
        // Detaching clears the attached flag before syncing, which closes both popups, then ends
        // playback, recording, the drop overlay and every running timer.
        DetachedFromVisualTree += (_, _) =>
        {
            _workspaceAttached = false;
            SyncExpressionPopups();
            DetachChatScrollViewer();
            HideMessageContextFocusOverlay(true);
            StopVoicePlayback(true);
            CancelVoiceRecording(true);
            SetDropUploadOverlayVisible(false, false);
            _dropUploadWatchdogTimer.Stop();
            _noticeTickerTimer.Stop();
            _aiStreamFollowTimer.Stop();
            // Cleared so a pending AI stream follow does not carry over to a later attach.
            _aiStreamFollowPending = false;
        };
    }

    /// <summary>
    /// Does nothing while the view or an ancestor is hidden, and focuses the input only when
    /// DataContext is a ShellViewModel whose composer input is enabled.
    /// </summary>
    internal void FocusSharedComposer()
    {
        if (!IsEffectivelyVisible)
        {
            return;
        }

        if (DataContext is ShellViewModel shell && shell.IsComposerInputEnabled)
        {
            MessageInput.Focus();
        }
    }

    /// <summary>
    /// Only left presses on a control bound to a chat message redial; other buttons pass through
    /// untouched.
    /// </summary>
    private void OnCallMessagePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control { DataContext: ChatMessageItemViewModel chatMessage } control ||
            DataContext is not ShellViewModel shell ||
            !e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
        {
            return;
        }

        shell.RedialPrivateCall(chatMessage);
        // Marked handled so the message list does not also process the press.
        e.Handled = true;
    }

    /// <summary>
    /// Same guard as the call card: a left press on a bound message opens its Gomoku game through
    /// the shell.
    /// </summary>
    private void OnGomokuMessagePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control { DataContext: ChatMessageItemViewModel chatMessage } control ||
            DataContext is not ShellViewModel shell ||
            !e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
        {
            return;
        }

        shell.OpenGomoku(chatMessage);
        e.Handled = true;
    }

    /// <summary>
    /// Opens a group-member menu for the sender only when the shell resolves the message's sender
    /// to a group member; any other press falls through.
    /// </summary>
    internal async void OnMessageAvatarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control { DataContext: ChatMessageItemViewModel chatMessage } control ||
            DataContext is not ShellViewModel shell ||
            !e.GetCurrentPoint(control).Properties.IsLeftButtonPressed ||
            shell.ResolveMessageSenderGroupMember(chatMessage) is null)
        {
            // No group member, no menu: the press is left to the avatar button, whose click opens the sender's profile.
            return;
        }

        // The message is focused before the menu appears, so the focus overlay is showing while
        // the menu is open.
        ShowMessageContextFocus(chatMessage, control);
        // The menu position is taken relative to this whole view, not to the avatar that was
        // pressed.
        var point = e.GetCurrentPoint(this);
        await ShowMessageAvatarMenuAsync(shell, chatMessage, point.Position);
        e.Handled = true;
    }
}
