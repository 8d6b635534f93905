using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using QuadaLio.ViewModels;
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Threading.Tasks;

namespace QuadaLio.Views;

public partial class ChatWorkspaceView : UserControl
{
#if FOREIGN_MESSAGE_LIST // another program's message list and chat list; their types and view model members are declared nowhere here
    private const double ScrollFollowThreshold = 48;
    private const int OlderPageRemeasureAttempts = 5;
    private const int OlderPageInitialAlignmentPasses = 3;
    private const int OlderPageFinalAlignmentPasses = 2;
    private const double OlderPageMeasureMinTail = 1400;
    private const double OlderPageMeasureMaxTail = 12000;
    private const double OlderPageMeasureTailPadding = 96;
    private const double OlderPageAlignmentTolerance = 2;

    private ScrollViewer? _messageScrollViewer;
    private AvaloniaList<ChatMessage>? _trackedMessages;
    private INotifyCollectionChanged? _chatMessageNotifier;
    private bool _initialScrollPending = true;
    private bool _autoFollowEnabled;
    private int _observedMessageCount;
    private int _olderHistoryAlignmentGeneration;
    private ChatAttachment? _pressedAttachment;
    private Point _lastMessageContextPoint;
    private bool _messageContextKeyboardOpen;

    private void OnViewModelChanged(object? sender, EventArgs e)
    {
        // DataContext can be set again to the same view model. Re-subscribing would double every
        // handler.
        if (ReferenceEquals(_viewModel, DataContext))
            return;

        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.PropertyChanged -= OnOlderPageRemeasurementPropertyChanged;
            _viewModel.PreOlderHistoryPrepending -= OnPreOlderHistoryPrepending;
            _viewModel.OlderHistoryPrepended -= OnOlderHistoryPrepended;
            _viewModel.OlderHistoryPrependRequested -= OnOlderHistoryPrependRequested;
        }
        UnsubscribeMessageContextScroll();
        UnsubscribeExpandedVideoTileResize();
        UnsubscribeChatListNavigation();

        _viewModel = DataContext as ShellViewModel;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            _viewModel.PropertyChanged += OnOlderPageRemeasurementPropertyChanged;
            _viewModel.PreOlderHistoryPrepending += OnPreOlderHistoryPrepending;
            _viewModel.OlderHistoryPrepended += OnOlderHistoryPrepended;
            _viewModel.OlderHistoryPrependRequested += OnOlderHistoryPrependRequested;
        }

        SubscribeMessageChanges();
        SubscribeChatListNavigation();
        // When the view model changes after load, Loaded will not fire again, so the bottom scroll
        // is prepared here.
        if (IsLoaded)
            PrepareInitialMessageBottom();
    }

    private void OnViewLoaded(object? sender, RoutedEventArgs e)
    {
        _messageScrollViewer ??= this.FindControl<ScrollViewer>("MessageScrollViewer");
        SubscribeMessageContextScroll();
        PrepareInitialMessageBottom();
    }

    private void OnViewUnloaded(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.PropertyChanged -= OnOlderPageRemeasurementPropertyChanged;
            _viewModel.PreOlderHistoryPrepending -= OnPreOlderHistoryPrepending;
            _viewModel.OlderHistoryPrepended -= OnOlderHistoryPrepended;
            _viewModel.OlderHistoryPrependRequested -= OnOlderHistoryPrependRequested;
        }

        UnsubscribeChatListNavigation();
        UnsubscribeMessageChanges();
        UnsubscribeMessageContextScroll();
        UnsubscribeExpandedVideoTileResize();
        _initialScrollPending = true;
        _autoFollowEnabled = false;
        _observedMessageCount = 0;
        // Bumping the generation cancels any alignment run still awaiting, so it cannot touch a
        // detached scroll viewer after unload.
        _olderHistoryAlignmentGeneration++;
    }

    private void OnChatMessagesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Counts as an append only if an Add event also grew the list past the last seen count.
        // Other Add events leave the scroll position alone and just refresh the count.
        bool appendedMessage = e.Action == NotifyCollectionChangedAction.Add
            && e.NewItems is { Count: > 0 }
            && (_trackedMessages?.Count ?? 0) > _observedMessageCount;
        _observedMessageCount = _trackedMessages?.Count ?? 0;

        if (appendedMessage && (_autoFollowEnabled || _initialScrollPending))
            ScrollMessageListToBottom();
    }

    /// <summary>
    /// Scrolls now and again after the Loaded-priority post. The second scroll is skipped if any
    /// scroll already cleared the pending flag.
    /// </summary>
    private void PrepareInitialMessageBottom()
    {
        if (_viewModel is null || !IsLoaded || (_messageScrollViewer ?? this.FindControl<ScrollViewer>("MessageScrollViewer")) is null)
            return;

        _initialScrollPending = true;
        ScrollMessageListToBottom();
        Dispatcher.UIThread.Post(() =>
        {
            if (_initialScrollPending)
                ScrollMessageListToBottom();
        }, DispatcherPriority.Loaded);
    }

    private void OnOlderPageRemeasurementPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != "OlderHistoryPagePrependCompleted")
            return;

        // Posted at Background priority so the prepended items are laid out before measuring. The
        // token is read when the post runs, not when the property changes.
        Dispatcher.UIThread.Post(() =>
        {
            ScheduleOlderHistoryAlignment(
                _viewModel?.PendingOlderHistoryPageId,
                requireTopAlignment: true,
                requireTailMeasurement: true);
        }, DispatcherPriority.Background);
    }

    private void OnPreOlderHistoryPrepending()
    {
        CancelOlderHistoryAlignment();
    }

    private void OnOlderHistoryPrependRequested()
    {
        CancelOlderHistoryAlignment();
    }

    private void CancelOlderHistoryAlignment()
    {
        // Pre-prepend and prepend-requested both land here. Any running alignment stops before the
        // collection changes under it.
        _olderHistoryAlignmentGeneration++;
    }

    private void ScheduleOlderHistoryAlignment(
        int? historyTransitionToken,
        bool requireTopAlignment,
        bool requireTailMeasurement)
    {
        // A zero token means no transition to align. A null token passes here but fails the
        // transition check inside the run, so that run stops at its first check.
        if (historyTransitionToken == 0)
            return;

        // Top-aligned runs start only for the transition the view model still calls current. A
        // late Background post for an older page is dropped here.
        if (requireTopAlignment && !IsCurrentOlderHistoryAlignmentTransition(historyTransitionToken))
            return;

        // Incrementing the generation invalidates any run still in flight. Only the run holding
        // the latest generation may move the scroll position.
        int generation = ++_olderHistoryAlignmentGeneration;
        _ = RestoreOlderHistoryPageAlignmentAsync(
            historyTransitionToken,
            requireTopAlignment,
            requireTailMeasurement,
            generation);
    }

    private async Task RestoreOlderHistoryPageAlignmentAsync(
        int? historyTransitionToken,
        bool requireTopAlignment,
        bool requireTailMeasurement,
        int generation)
    {
        // Runs up to three align passes, one unforced tail measurement, a stability wait, then two
        // final passes. Every await re-checks the generation and transition token, so a newer
        // prepend or an unload ends the run early instead of scrolling a stale layout.
        try
        {
            for (int pass = 1; pass <= OlderPageInitialAlignmentPasses; pass++)
            {
                await MeasureRestoredOlderPageTailAsync(requireTopAlignment || requireTailMeasurement);
                if (!IsCurrentOlderHistoryAlignmentPass(historyTransitionToken, generation, requireTopAlignment))
                    return;

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (!IsCurrentOlderHistoryAlignmentPass(historyTransitionToken, generation, requireTopAlignment))
                        return;

                    _messageScrollViewer ??= this.FindControl<ScrollViewer>("MessageScrollViewer");
                    if (_messageScrollViewer is not null)
                        ApplyOlderHistoryTopAlignment(_messageScrollViewer);
                    MarkOlderHistoryLayoutPassCompleted(requireTopAlignment);
                }, DispatcherPriority.Render);
            }

            if (requireTopAlignment)
            {
                await MeasureRestoredOlderPageTailAsync(requireTopAlignment: false);
                if (!IsCurrentOlderHistoryAlignmentPass(historyTransitionToken, generation, requireTopAlignment: false))
                    return;
            }

            await WaitForOlderHistoryAlignmentStabilityAsync(
                historyTransitionToken,
                generation,
                requireTopAlignment);
            if (!IsCurrentOlderHistoryAlignmentPass(historyTransitionToken, generation, requireTopAlignment))
                return;

            for (int pass = 1; pass <= OlderPageFinalAlignmentPasses; pass++)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (!IsCurrentOlderHistoryAlignmentPass(historyTransitionToken, generation, requireTopAlignment))
                        return;

                    _messageScrollViewer ??= this.FindControl<ScrollViewer>("MessageScrollViewer");
                    if (_messageScrollViewer is not null)
                        ApplyOlderHistoryTopAlignment(_messageScrollViewer);
                    MarkOlderHistoryLayoutPassCompleted(requireTopAlignment);
                }, DispatcherPriority.Render);
            }
        }
        finally
        {
            // Completion is reported only by the run that is still current, only for a top-aligned
            // transition with a real token. Cancelled or superseded runs must not tell the view
            // model the page is aligned.
            if (generation == _olderHistoryAlignmentGeneration &&
                historyTransitionToken is int completedTransitionToken &&
                requireTopAlignment &&
                _viewModel is not null)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _viewModel.CompleteOlderHistoryPageAlignment(completedTransitionToken);
                }, DispatcherPriority.Background);
            }
        }
    }

    private bool IsCurrentOlderHistoryAlignmentPass(
        int? historyTransitionToken,
        int generation,
        bool requireTopAlignment)
    {
        // A top-aligned run also needs the view model to keep the older-history popup blocked.
        // Once that flag clears, the run stops even if the generation and token still match.
        return generation == _olderHistoryAlignmentGeneration
            && IsCurrentOlderHistoryAlignmentTransition(historyTransitionToken)
            && (!requireTopAlignment || _viewModel?.OlderHistoryPopupBlocked == true);
    }

    private bool IsCurrentOlderHistoryAlignmentTransition(int? token)
    {
        return token is int observedToken && _viewModel?.IsCurrentOlderHistoryPageAlignmentTransition(observedToken) == true;
    }

    private void MarkOlderHistoryLayoutPassCompleted(bool requiresTopAlignment)
    {
        if (requiresTopAlignment)
            _viewModel?.MarkOlderHistoryPageLayoutPassCompleted();
    }

    private async Task MeasureRestoredOlderPageTailAsync(bool requireTopAlignment)
    {
        ScrollViewer? scrollViewer = null;
        double tailHeight = 0;
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            scrollViewer = _messageScrollViewer ?? this.FindControl<ScrollViewer>("MessageScrollViewer");
            if (scrollViewer is null)
                return;
            // The tail height is the viewport plus 96, clamped to 1400..12000. For example, a 700
            // viewport gives 796, which is raised to 1400, and a 13000 viewport is cut to 12000.
            // MinHeight only grows here and is cleared again by RestoreMeasurementMinHeightAsync.
            tailHeight = Math.Clamp(
                scrollViewer.Viewport.Height + OlderPageMeasureTailPadding,
                OlderPageMeasureMinTail,
                OlderPageMeasureMaxTail);
            scrollViewer.MinHeight = Math.Max(scrollViewer.MinHeight, tailHeight);
        }, DispatcherPriority.Render);
        if (scrollViewer is null)
            return;

        await Dispatcher.UIThread.InvokeAsync(
            () => { scrollViewer.UpdateLayout(); },
            DispatcherPriority.Render);

        (bool tailMeasured, Rect focusedBounds) = await TryMeasureRestoredOlderPageTailAsync();
        // The reveal runs only if at least one refocus attempt returned non-empty bounds. When the
        // list component or its service is missing, measurement is skipped but MinHeight is still
        // restored.
        if (tailMeasured && !focusedBounds.IsEmpty)
            await RevealOlderPageBoundaryInFocusedLineAsync(requireTopAlignment, focusedBounds);
        await RestoreMeasurementMinHeightAsync(scrollViewer);
    }

    private async Task<(bool Measured, Rect FocusedBounds)> TryMeasureRestoredOlderPageTailAsync()
    {
        Rect capturedBounds = default;
        // Up to five refocus attempts, with a layout pass and a 25 ms pause between them, so
        // late-sizing items settle. The last non-empty bounds win, and empty results never
        // overwrite earlier ones.
        for (int attempt = 1; attempt <= OlderPageRemeasureAttempts; attempt++)
        {
            _messageScrollViewer ??= this.FindControl<ScrollViewer>("MessageScrollViewer");
            IMessageListInteractionService? interaction = MessageListComponent?.InteractionService;
            if (_messageScrollViewer is null || interaction is null)
            {
                return (false, default);
            }

            Rect bounds = default;
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                bounds = await interaction.RefocusLatestMessageAsync(_messageScrollViewer);
            }, DispatcherPriority.Render);

            if (!bounds.IsEmpty)
                capturedBounds = bounds;

            if (attempt < OlderPageRemeasureAttempts)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _messageScrollViewer ??= this.FindControl<ScrollViewer>("MessageScrollViewer");
                    _messageScrollViewer?.UpdateLayout();
                }, DispatcherPriority.Render);
                await Task.Delay(25);
            }
        }

        return (true, capturedBounds);
    }

    private async Task RevealOlderPageBoundaryInFocusedLineAsync(bool requireTopAlignment, Rect focusedBounds)
    {
        // Continuations run asynchronously, so the awaiting code never resumes inside the
        // scroll-settle handler on the dispatcher stack.
        TaskCompletionSource<bool> revealCompleted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _messageScrollViewer ??= this.FindControl<ScrollViewer>("MessageScrollViewer");
            IMessageListInteractionService? interaction = MessageListComponent?.InteractionService;
            if (_messageScrollViewer is null || interaction is null)
            {
                revealCompleted.TrySetResult(false);
                return;
            }

            EventHandler<VectorEventArgs>? handler = null;
            handler = (_, _) =>
            {
                _messageScrollViewer?.UpdateLayout();
                if (requireTopAlignment)
                    _viewModel?.DriveOlderHistoryPageAlignment();

                // The view model is driven a second time after a Render-priority post, so the
                // alignment sees layout that finished after the settle event.
                Dispatcher.UIThread.Post(() =>
                {
                    _messageScrollViewer?.UpdateLayout();
                    if (requireTopAlignment)
                        _viewModel?.DriveOlderHistoryPageAlignment();
                    revealCompleted.TrySetResult(true);
                }, DispatcherPriority.Render);
            };

            interaction.RevealMessageBounds(_messageScrollViewer, focusedBounds);
            // If no settle is pending, the reveal completes at once. Otherwise the handler sets
            // the result.
            if (interaction.RequestMessageScrollSettle(_messageScrollViewer, handler))
                _messageScrollViewer?.UpdateLayout();
            else
                revealCompleted.TrySetResult(true);
        }, DispatcherPriority.Render);

        // Waits at most 700 ms. If the settle handler never fires, alignment still proceeds.
        await Task.WhenAny(revealCompleted.Task, Task.Delay(700));
    }

    private async Task WaitForOlderHistoryAlignmentStabilityAsync(
        int? historyTransitionToken,
        int generation,
        bool requireTopAlignment)
    {
        // The previous values start at zero, so the first pass is stable only when the extent,
        // viewport and offset are all within 2 of zero.
        double previousHeight = 0;
        double previousViewport = 0;
        double previousOffset = 0;
        TimeSpan? currentSegmentStart = null;
        TimeSpan endLimit = TimeSpan.FromMilliseconds(3500);
        TimeSpan minimumStableDuration = TimeSpan.FromMilliseconds(450);
        Stopwatch elapsed = Stopwatch.StartNew();

        // At most nine passes, and no pass starts once 3500 ms have elapsed. The wait ends early
        // once the geometry has held within 2 px for 450 ms.
        for (int pass = 0; pass < 9; pass++)
        {
            TimeSpan passStarted = default;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (!IsCurrentOlderHistoryAlignmentPass(historyTransitionToken, generation, requireTopAlignment))
                    return;

                _messageScrollViewer ??= this.FindControl<ScrollViewer>("MessageScrollViewer");
                if (_messageScrollViewer is not null)
                    ApplyOlderHistoryTopAlignment(_messageScrollViewer);
            }, DispatcherPriority.Render);
            if (!IsCurrentOlderHistoryAlignmentPass(historyTransitionToken, generation, requireTopAlignment))
                return;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _messageScrollViewer ??= this.FindControl<ScrollViewer>("MessageScrollViewer");
                _messageScrollViewer?.UpdateLayout();
                passStarted = elapsed.Elapsed;
            }, DispatcherPriority.Render);

            if (!IsCurrentOlderHistoryAlignmentPass(historyTransitionToken, generation, requireTopAlignment))
                return;

            if (passStarted >= endLimit)
                return;

            double height = _messageScrollViewer?.Extent.Height ?? 0;
            double viewport = _messageScrollViewer?.Viewport.Height ?? 0;
            double offset = _messageScrollViewer?.Offset.Y ?? 0;
            bool geometryStable =
                Math.Abs(height - previousHeight) <= OlderPageAlignmentTolerance &&
                Math.Abs(viewport - previousViewport) <= OlderPageAlignmentTolerance &&
                Math.Abs(offset - previousOffset) <= OlderPageAlignmentTolerance;

            if (geometryStable)
            {
                currentSegmentStart ??= passStarted;
                TimeSpan remainingUntilEndLimit = endLimit - passStarted;
                // Sleeps only for the rest of the stable window, capped by the time left before
                // 3500 ms. For example, a segment started at 300 ms with the pass at 500 ms sleeps
                // 250 ms.
                TimeSpan remainingStableDuration = minimumStableDuration - (passStarted - currentSegmentStart.Value);
                TimeSpan delay = remainingUntilEndLimit < remainingStableDuration
                    ? remainingUntilEndLimit
                    : remainingStableDuration;
                if (delay > TimeSpan.Zero)
                    await Task.Delay(delay);
                if (!IsCurrentOlderHistoryAlignmentPass(historyTransitionToken, generation, requireTopAlignment))
                    return;

                if (elapsed.Elapsed - currentSegmentStart.Value
                    >= minimumStableDuration)
                    return;

                continue;
            }

            // Any change beyond tolerance restarts the 450 ms stability window from the new
            // baseline.
            currentSegmentStart = null;
            previousHeight = height;
            previousViewport = viewport;
            previousOffset = offset;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _messageScrollViewer ??= this.FindControl<ScrollViewer>("MessageScrollViewer");
                _messageScrollViewer?.UpdateLayout();
            }, DispatcherPriority.Render);
        }
    }

    private async Task RestoreMeasurementMinHeightAsync(ScrollViewer scrollViewer)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // MinHeight is cleared only if the viewer is still the one that was raised. A replaced
            // viewer keeps its own value.
            if (_messageScrollViewer is null ||
                !ReferenceEquals(_messageScrollViewer, scrollViewer))
            {
                return;
            }

            scrollViewer.ClearValue(ScrollViewer.MinHeightProperty);
        }, DispatcherPriority.Render);
    }

    private void SubscribeMessageChanges()
    {
        // Skips re-subscribing when the collection instance is unchanged and already hooked. A
        // replaced collection is unhooked first, so the old one stops driving scrolls.
        if (ReferenceEquals(_trackedMessages, CurrentMessages) && _chatMessageNotifier is not null)
            return;

        UnsubscribeMessageChanges();

        _trackedMessages = CurrentMessages;
        _chatMessageNotifier = CurrentMessages;
        if (_chatMessageNotifier is not null)
            _chatMessageNotifier.CollectionChanged += OnChatMessagesCollectionChanged;
    }

    private void UnsubscribeMessageChanges()
    {
        if (_chatMessageNotifier is not null)
            _chatMessageNotifier.CollectionChanged -= OnChatMessagesCollectionChanged;
        _chatMessageNotifier = null;
        _trackedMessages = null;
    }

    private void OnChatListItemClicked(object? sender, PointerPressedEventArgs e)
    {
        // Deferred to Input priority so the view model opens the chat after the press finishes,
        // and focus is moved to the new selection.
        StyledElement? source = e.Source as StyledElement;
        Dispatcher.UIThread.Post(() =>
        {
            if (source is { DataContext: ChatSummary chat })
            {
                _viewModel?.OpenChat(chat);
                FocusSelectedChatListItem();
            }
        }, DispatcherPriority.Input);
    }

    private void OnChatListKeyDown(object? sender, KeyEventArgs e)
    {
        if (_viewModel is null || e.Key is not (Key.Up or Key.Down or Key.Home or Key.End))
            return;

        // With no selection, IndexOf on an empty string is expected to give -1. Down then requests
        // index 0 and Up requests -2, which SelectChatByIndex may reject.
        int selectedIndex = _viewModel.Items.IndexOf(_viewModel.SelectedItem ?? string.Empty);
        int requestedIndex = e.Key switch
        {
            Key.Up => selectedIndex - 1,
            Key.Down => selectedIndex + 1,
            Key.Home => 0,
            _ => _viewModel.Items.Count - 1
        };

        // Only a selection the view model accepts consumes the key. Out-of-range requests bubble
        // on.
        if (!_viewModel.SelectChatByIndex(requestedIndex))
            return;

        e.Handled = true;
        Dispatcher.UIThread.Post(FocusSelectedChatListItem, DispatcherPriority.Input);
    }

    private void SubscribeChatListNavigation()
    {
        if (ChatListPanel is null)
            return;

        // handledEventsToo is set so presses and keys still arrive after the list items have
        // handled them.
        ChatListPanel.AddHandler(
            PointerPressedEvent,
            OnChatListItemClicked,
            RoutingStrategies.Bubble,
            handledEventsToo: true);
        ChatListPanel.AddHandler(
            KeyDownEvent,
            OnChatListKeyDown,
            RoutingStrategies.Bubble,
            handledEventsToo: true);
    }

    private void UnsubscribeChatListNavigation()
    {
        if (ChatListPanel is null)
            return;

        ChatListPanel.RemoveHandler(PointerPressedEvent, OnChatListItemClicked);
        ChatListPanel.RemoveHandler(KeyDownEvent, OnChatListKeyDown);
    }

    private void FocusSelectedChatListItem()
    {
        if (_viewModel?.SelectedItem is null)
            return;

        int index = _viewModel.Items.IndexOf(_viewModel.SelectedItem);
        if (index < 0 || ChatListPanel.ContainerFromIndex(index) is not Control container)
            return;

        container.BringIntoView();
        container.Focus();
    }

    private void OnMessageViewportSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // While following, a resize keeps the latest message pinned. Otherwise the interaction
        // service decides whether to re-anchor.
        if (_autoFollowEnabled && IsLatestMessageVisibleAfterLayout())
        {
            ScrollMessageListToBottom();
            return;
        }

        if (MessageListComponent?.InteractionService.PrepareViewportSizeChanged(_messageScrollViewer!) == true)
            ReanchorLatestMessageAfterLayoutAsync();
    }

    private void OnMessageViewportPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        // Only a downward wheel is counted, and following is re-enabled only near the bottom,
        // within 48 px. Upward scrolls leave the flag as it is.
        if (e.Delta.Y < 0 && _messageScrollViewer is not null)
            _autoFollowEnabled = IsNearBottom(_messageScrollViewer);
    }

    private bool IsNearBottom(ScrollViewer scrollViewer)
    {
        return MessageListComponent?.InteractionService.IsFollowingBottom(scrollViewer, ScrollFollowThreshold) == true;
    }

    private bool IsLatestMessageVisibleAfterLayout()
    {
        if (_messageScrollViewer is null)
            return false;

        _messageScrollViewer.UpdateLayout();
        return MessageListComponent?.InteractionService.IsFollowingBottom(_messageScrollViewer, ScrollFollowThreshold) == true;
    }

    private void ScrollMessageListToBottom()
    {
        if (_messageScrollViewer is null)
            return;

        _messageScrollViewer.UpdateLayout();
        MessageListComponent?.InteractionService.ScrollToLatest(_messageScrollViewer);
        _autoFollowEnabled = true;
        _initialScrollPending = false;
    }

    /// <summary>
    /// Once the older-page viewport anchor owns the scroll region, this view must never pull
    /// the reader back to the latest message.
    /// </summary>
    private void ApplyOlderHistoryTopAlignment(ScrollViewer scrollViewer)
    {
        // Both flags are cleared so that later appends and initial-scroll posts cannot pull the
        // reader back to the bottom.
        _autoFollowEnabled = false;
        _initialScrollPending = false;
        MessageListComponent?.InteractionService.ApplyRestoredTopAlignment(scrollViewer);
    }

    private async void ReanchorLatestMessageAfterLayoutAsync()
    {
        if (_messageScrollViewer is null || MessageListComponent is null)
            return;

        _messageScrollViewer.UpdateLayout();
        double beforeHeight = _messageScrollViewer.Extent.Height;
        int extentUpdates = 0;
        _messageScrollViewer.PropertyChanged += CountExtentUpdate;
        await Task.Delay(80);
        _messageScrollViewer.PropertyChanged -= CountExtentUpdate;

        // Re-anchors only when the extent changed by more than 1 px with fewer than two extent
        // updates in 80 ms. More updates suggest the layout is still changing.
        if (extentUpdates < 2 && Math.Abs(_messageScrollViewer.Extent.Height - beforeHeight) > 1)
            MessageListComponent.InteractionService.ScrollToLatest(_messageScrollViewer);
        // The explicit return keeps the local handler out of the normal flow.
        return;

        void CountExtentUpdate(object? sender, AvaloniaPropertyChangedEventArgs propertyArgs)
        {
            if (propertyArgs.Property == ScrollViewer.ExtentProperty)
                extentUpdates++;
        }
    }
#endif

    private static ImageBrush CreateRedPacketBubbleInactiveArtwork()
    {
        return new ImageBrush
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://QuadaLio.Presentation/Assets/Chat/red-packet-bubble-inactive.jpg"))),
            Stretch = Stretch.Fill
        };
    }

    private FuncDataTemplate<ChatMessageItemViewModel> CreateRedPacketMessageTemplate()
    {
        return new FuncDataTemplate<ChatMessageItemViewModel>((_, _) => BuildRedPacketMessageBubble());
    }

    private Border BuildRedPacketMessageBubble()
    {
        var inactiveOverlay = new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("IsRedPacketDimmed"),
            Background = this.FindResource("RedPacketBubbleInactiveArtwork") as IBrush,
            CornerRadius = new CornerRadius(8),
            IsHitTestVisible = false
        };

        var titleText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("RedPacketGreeting"),
            FontSize = 12,
            LineHeight = 16,
            FontWeight = FontWeight.Normal,
            [!TextBlock.ForegroundProperty] = new Binding("RedPacketTextBrushValue"),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!ToolTip.TipProperty] = new Binding("RedPacketGreeting")
        };

        var statusText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("RedPacketStatusText"),
            FontSize = 10.5,
            LineHeight = 14,
            FontWeight = FontWeight.Normal,
            [!TextBlock.ForegroundProperty] = new Binding("RedPacketStatusBrushValue"),
            MaxLines = 1,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!ToolTip.TipProperty] = new Binding("RedPacketStatusText")
        };

        var headerPanel = new StackPanel
        {
            Margin = new Thickness(47, 5, 12, 5),
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        headerPanel.Children.Add(titleText);
        headerPanel.Children.Add(statusText);

        var divider = new Border
        {
            Height = 0.5,
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Bottom,
            [!Border.BackgroundProperty] = new Binding("RedPacketDividerBrushValue")
        };

        var footerText = new TextBlock
        {
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("RedPacketBrandText"),
            FontSize = 10,
            LineHeight = 13,
            FontWeight = FontWeight.Normal,
            [!TextBlock.ForegroundProperty] = new Binding("RedPacketBrandBrushValue"),
            MaxLines = 1,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetRow(footerText, 1);

        // The header row is 62 high and the footer row 22, which adds up to the bubble's fixed
        // height of 84. The divider sits at the bottom of row 0.
        var contentGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("62,22")
        };
        contentGrid.Children.Add(headerPanel);
        contentGrid.Children.Add(divider);
        contentGrid.Children.Add(footerText);

        var layoutGrid = new Grid();
        // The inactive artwork comes first, so it draws under the text. It ignores hit testing, so
        // presses reach the bubble handler.
        layoutGrid.Children.Add(inactiveOverlay);
        layoutGrid.Children.Add(contentGrid);

        var bubble = new Border
        {
            Width = 196,
            Height = 84,
            CornerRadius = new CornerRadius(8),
            [!Border.BackgroundProperty] = new Binding("RedPacketCardBrushValue"),
            ClipToBounds = true,
            [!Layoutable.HorizontalAlignmentProperty] = new Binding("BubbleAlignment"),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = layoutGrid
        };
        // The class marks the bubble as a surface for the message context menu.
        bubble.Classes.Add("message-context-surface");
        // Direct and Bubble routing let presses on the bubble itself and on its children both
        // reach the handler.
        bubble.AddHandler(
            PointerPressedEvent,
            OnRedPacketMessagePointerPressed,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        return bubble;
    }

#if FOREIGN_MESSAGE_LIST // another program's message list and chat list; their types and view model members are declared nowhere here
    private FuncDataTemplate<ChatMessageItemViewModel> CreateChatMessageTemplate()
    {
        return new FuncDataTemplate<ChatMessageItemViewModel>((_, _) => BuildChatMessageTemplateContent());
    }
#endif
}
