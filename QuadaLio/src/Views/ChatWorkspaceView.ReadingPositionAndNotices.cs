/*
 * Keeps the chat message list's reading position and scroll state, makes the channel post list
 * follow its newest post, runs the scrolling group notice ticker, and connects view-model events
 * to the view. Before older history is inserted, a visible message is captured as an anchor.
 * PreserveReadingPositionAsync later moves the offset so that message returns to the same screen
 * position, retrying across layout passes. Shared request ids let a newer request or a reload make
 * older async scroll work give up. OnDataContextChanged moves every view-model subscription from
 * the old ShellViewModel to the new one, so handlers only serve the current context.
 */
using Avalonia.Controls;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LibVLCSharp.Avalonia;
using QuadaLio.ViewModels;
using QuadaLio.Controls;
using QuadaLio.Behaviors;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Updates;
using System.Linq;
using System.ComponentModel;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System;
using FluentUi = FluentAvalonia.UI.Controls;
using ZXing;
using ZXing.Common;

namespace QuadaLio.Views;

public partial class ChatWorkspaceView : UserControl
{
    /// <summary>
    /// The request id is read before the first wait, and every later check compares it to the
    /// field. Any increment elsewhere, such as a reload, makes this call return without touching
    /// the offset. The first 40 ms wait lets the list realize and measure the inserted items.
    /// </summary>
    private async Task PreserveReadingPositionAsync(
        MessageScrollAnchor anchor,
        double previousExtentHeight,
        Vector previousOffset,
        int insertedCount)
    {
        var requestId = _preserveScrollRequestId;

        await Task.Delay(40);

        // A restore already in progress wins, and this call gives up.
        if (requestId != _preserveScrollRequestId || _isRestoringScrollOffset || _chatScrollViewer is null)
        {
            return;
        }

        // The finally block clears this flag even when the loop returns early because the request
        // went stale.
        _isRestoringScrollOffset = true;

        try
        {
            var restored = false;

            // There are at most eight attempts 40 ms apart, each forcing layout first, so the wait
            // is about 360 ms before falling back.
            for (var attempt = 0; attempt < 8; attempt++)
            {
                _chatScrollViewer.UpdateLayout();

                var container = FindMessageContainer(anchor.Item);
                if (container is not null)
                {
                    var point = container.TranslatePoint(new Point(0, 0), _chatScrollViewer);
                    if (point.HasValue)
                    {
                        // The anchor's old top was 10 and its container now sits at 410 after
                        // insertion. The delta is 400, so the offset grows by 400 and the message
                        // is back at 10.
                        var delta = point.Value.Y - anchor.Y;
                        _chatScrollViewer.Offset = ClampChatOffset(new Vector(
                            _chatScrollViewer.Offset.X,
                            _chatScrollViewer.Offset.Y + delta));
                        restored = true;
                        break;
                    }
                }

                // This fallback runs only when the anchor is not realized and the view sat at the
                // very top (offset under 2) while the extent grew.
                var heightDelta = Math.Max(0, _chatScrollViewer.Extent.Height - previousExtentHeight);
                if (heightDelta > 1 && previousOffset.Y < 2)
                {
                    // The per-item height has a floor of 52. For example, 20 inserted items at an
                    // average of 70 give an estimate of 1400. If the extent grew by only 900, the
                    // offset moves by 900.
                    var estimatedOlderHistoryHeight = insertedCount * Math.Max(anchor.AverageItemHeight, 52.0);
                    _chatScrollViewer.Offset = ClampChatOffset(new Vector(
                        _chatScrollViewer.Offset.X,
                        previousOffset.Y + Math.Min(heightDelta, estimatedOlderHistoryHeight)));
                    restored = true;
                    break;
                }

                await Task.Delay(40);

                // Only staleness is rechecked here, because the restoring flag now belongs to this
                // call.
                if (requestId != _preserveScrollRequestId || _chatScrollViewer is null)
                {
                    return;
                }
            }

            // If neither the anchor nor the estimate worked, the old offset is reapplied, clamped
            // to the new extent.
            if (!restored)
            {
                _chatScrollViewer.Offset = ClampChatOffset(previousOffset);
            }
        }
        finally
        {
            _isRestoringScrollOffset = false;
        }
    }

    /// <summary>
    /// Only realized message containers that overlap the viewport are considered. The topmost
    /// container whose top is at or below the viewport edge (with 2 px tolerance) is preferred.
    /// Otherwise the partly hidden container closest to the top edge is used. Returns null when
    /// nothing qualifies.
    /// </summary>
    private MessageScrollAnchor? CaptureFirstVisibleMessageAnchor(ScrollViewer scrollViewer)
    {
        ListBoxItem? firstPartiallyVisible = null;
        var firstPartiallyVisibleTop = double.MaxValue;
        ListBoxItem? lastPartiallyAboveViewport = null;
        var lastPartiallyAboveViewportTop = double.MinValue;
        var heightSum = 0.0;
        var heightCount = 0;
        foreach (var container in MessagesListBox.GetRealizedContainers().OfType<ListBoxItem>())
        {
            if (container.DataContext is not ChatMessageItemViewModel)
            {
                continue;
            }

            var point = container.TranslatePoint(new Point(0, 0), scrollViewer);
            if (!point.HasValue)
            {
                continue;
            }

            var top = point.Value.Y;
            // Skips containers lying wholly above the viewport.
            if (top + container.Bounds.Height < 0)
            {
                continue;
            }

            if (top > scrollViewer.Viewport.Height)
            {
                continue;
            }

            // Heights of overlapping containers feed the average used by the fallback estimate.
            // The average defaults to 86 when none had a height.
            if (container.Bounds.Height > 0)
            {
                heightSum += container.Bounds.Height;
                heightCount++;
            }

            // A top of -1.5 still counts as visible, so sub-pixel scrolling does not push the
            // anchor onto the item above.
            if (top >= -2 && top < firstPartiallyVisibleTop)
            {
                firstPartiallyVisibleTop = top;
                firstPartiallyVisible = container;
                continue;
            }

            if (top < -2 && top > lastPartiallyAboveViewportTop)
            {
                lastPartiallyAboveViewportTop = top;
                lastPartiallyAboveViewport = container;
            }
        }

        var anchorContainer = firstPartiallyVisible ?? lastPartiallyAboveViewport;

        if (anchorContainer?.DataContext is null)
        {
            return null;
        }

        var anchorPoint = anchorContainer.TranslatePoint(new Point(0, 0), scrollViewer);
        var averageHeight = heightCount > 0 ? heightSum / heightCount : 86.0;
        // The anchor stores the item rather than the container, because containers can be
        // recycled. Its Y falls back to 0 if the point cannot be translated.
        return new MessageScrollAnchor(anchorContainer.DataContext, anchorPoint?.Y ?? 0, averageHeight);
    }

    /// <summary>
    /// Tries the list's own item-to-container lookup first, then scans realized containers for one
    /// whose DataContext is the same object. Returns null when the item is not realized.
    /// </summary>
    private ListBoxItem? FindMessageContainer(object item)
    {
        if (MessagesListBox.ContainerFromItem(item) is ListBoxItem directContainer)
        {
            return directContainer;
        }

        foreach (var container in MessagesListBox.GetRealizedContainers().OfType<ListBoxItem>())
        {
            if (container.DataContext == item)
            {
                return container;
            }
        }

        return null;
    }

    /// <summary>
    /// With an extent of 3000 and a viewport of 600, Y is limited to 0..2400, so a request for 2600
    /// becomes 2400. When the content fits, the only allowed value is 0.
    /// </summary>
    private Vector ClampChatOffset(Vector offset)
    {
        if (_chatScrollViewer is null)
        {
            return offset;
        }

        var maxX = Math.Max(0, _chatScrollViewer.Extent.Width - _chatScrollViewer.Viewport.Width);
        var maxY = Math.Max(0, _chatScrollViewer.Extent.Height - _chatScrollViewer.Viewport.Height);
        return new Vector(Math.Clamp(offset.X, 0, maxX), Math.Clamp(offset.Y, 0, maxY));
    }

    /// <summary>
    /// Does nothing once a viewer is attached. The viewer is the first ScrollViewer inside the
    /// list's template, so the template must already be applied.
    /// </summary>
    private void AttachChatScrollViewer()
    {
        if (_chatScrollViewer is not null)
        {
            return;
        }

        var scrollViewer = MessagesListBox
            .GetVisualDescendants()
            .OfType<ScrollViewer>()
            .FirstOrDefault();

        if (scrollViewer is null || ReferenceEquals(scrollViewer, _chatScrollViewer))
        {
            return;
        }

        DetachChatScrollViewer();
        _chatScrollViewer = scrollViewer;
        _chatScrollViewer.ScrollChanged += OnChatScrollChanged;
        // Tunnel routing with handledEventsToo lets these handlers see wheel, pointer and key
        // input before inner controls, even if those controls mark it handled.
        _chatScrollViewer.AddHandler(InputElement.PointerWheelChangedEvent, OnChatPointerWheelChanged, RoutingStrategies.Tunnel, handledEventsToo: true);
        _chatScrollViewer.AddHandler(InputElement.PointerPressedEvent, OnChatScrollPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        _chatScrollViewer.AddHandler(InputElement.PointerReleasedEvent, OnChatScrollPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
        _chatScrollViewer.AddHandler(InputElement.PointerCaptureLostEvent, OnChatScrollPointerCaptureLost, RoutingStrategies.Tunnel, handledEventsToo: true);
        _chatScrollViewer.AddHandler(InputElement.KeyDownEvent, OnChatKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    /// <summary>
    /// Removes every handler that AttachChatScrollViewer added. It also clears the pressed flag, so
    /// a press begun on the old viewer is not remembered.
    /// </summary>
    private void DetachChatScrollViewer()
    {
        if (_chatScrollViewer is null)
        {
            return;
        }

        _chatScrollViewer.ScrollChanged -= OnChatScrollChanged;
        _chatScrollViewer.RemoveHandler(InputElement.PointerWheelChangedEvent, OnChatPointerWheelChanged);
        _chatScrollViewer.RemoveHandler(InputElement.PointerPressedEvent, OnChatScrollPointerPressed);
        _chatScrollViewer.RemoveHandler(InputElement.PointerReleasedEvent, OnChatScrollPointerReleased);
        _chatScrollViewer.RemoveHandler(InputElement.PointerCaptureLostEvent, OnChatScrollPointerCaptureLost);
        _chatScrollViewer.RemoveHandler(InputElement.KeyDownEvent, OnChatKeyDown);
        _chatScrollViewer = null;
        _isChatScrollPointerPressed = false;
    }

    /// <summary>
    /// Has no effect when there are no messages or the DataContext is not a ShellViewModel.
    /// </summary>
    private void ScrollLastMessageIntoView()
    {
        if (DataContext is ShellViewModel viewModel &&
            viewModel.Messages is { Count: > 0 } messages)
        {
            MessagesListBox.ScrollIntoView(messages[^1]);
        }
    }

    /// <summary>
    /// Paging is suppressed before the jump. Only Y changes, and X is kept.
    /// </summary>
    private void SetScrollViewerToBottom()
    {
        if (_chatScrollViewer is null)
        {
            return;
        }

        SuppressOlderHistoryPaging();

        var offset = GetBottomOffset();
        _chatScrollViewer.Offset = new Vector(_chatScrollViewer.Offset.X, offset);
    }

    /// <summary>
    /// Returns extent minus viewport, or 0 when the content fits or no viewer is attached.
    /// </summary>
    private double GetBottomOffset()
    {
        return _chatScrollViewer is null
            ? 0
            : Math.Max(0, _chatScrollViewer.Extent.Height - _chatScrollViewer.Viewport.Height);
    }

    private void OnFloatingContextMenuClosed(object? sender, EventArgs e)
    {
        HideMessageContextFocusOverlay(false);
    }

    /// <summary>
    /// Only selection changes matter. The view model learns whether a non-empty range is selected,
    /// whatever its direction.
    /// </summary>
    private void OnMessageInputPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == TextBox.SelectionStartProperty ||
            e.Property == TextBox.SelectionEndProperty)
        {
            UpdateComposerSelectionState();
        }
    }

    /// <summary>
    /// On a resize the ticker restarts without the initial pause and keeps its current offset, so
    /// it continues from where it was.
    /// </summary>
    private void OnGroupNoticeTickerClipPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == BoundsProperty)
        {
            ResetNoticeTicker(pauseBeforeScroll: false, resetOffset: false);
        }
    }

    private void UpdateComposerSelectionState()
    {
        if (DataContext is ShellViewModel viewModel)
        {
            viewModel.SetComposerTextSelectionActive(MessageInput.SelectionStart != MessageInput.SelectionEnd);
        }
    }

    // The channel list follows its newest post while it shows the bottom (an opened channel, and
    // one returned to from a discussion, starts there), and after the user publishes.
    private bool _channelPostsAtBottom;

    /// <summary>
    /// The list counts as at the bottom when it has no ScrollViewer, or when its lower edge is
    /// within 2 px of the extent. For example, 1400 + 600 reaches 1999 for an extent of 2001.
    /// </summary>
    private void OnChannelPostsUpdating(object? sender, EventArgs e)
        => _channelPostsAtBottom = ChannelPostsListBox.Scroll is not ScrollViewer viewer || viewer.Offset.Y + viewer.Viewport.Height >= viewer.Extent.Height - 2;

    // A scroll to the end lands on the list's size of that moment, before the posts it brings in
    // have their true height or the title button has left after a discussion. So while the list
    // follows, a change of its extent or viewport that did not move it up scrolls to the end
    // again; any other change (a scroll by the user) tells anew whether it shows the bottom.
    private void OnChannelPostsScrollChanged(ScrollChangedEventArgs e)
    {
        if (_channelPostsAtBottom && e.OffsetDelta.Y >= 0 && (e.ExtentDelta.Y != 0 || e.ViewportDelta.Y != 0))
        {
            (ChannelPostsListBox.Scroll as ScrollViewer)?.ScrollToEnd();
        }
        else
        {
            // Reuses the bottom test with the scroll event as the EventArgs.
            OnChannelPostsUpdating(this, e);
        }
    }

    /// <summary>
    /// After posts update, the view jumps to the end only if it showed the bottom before the
    /// update.
    /// </summary>
    private void OnChannelPostsUpdated(object? sender, EventArgs e)
    {
        if (_channelPostsAtBottom)
        {
            OnChannelPublished(sender, e);
        }
    }

    private void OnChannelPublished(object? sender, EventArgs e)
    {
        _channelPostsAtBottom = true;
        // Background priority runs the scroll after pending layout work, so posts that were just
        // added have been measured first.
        Dispatcher.UIThread.Post(() => (ChannelPostsListBox.Scroll as ScrollViewer)?.ScrollToEnd(), DispatcherPriority.Background);
    }

    /// <summary>
    /// Each subscription is removed from the old view model before the field is replaced. Reversing
    /// this order would lose the reference and leave the old handlers attached.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        CancelQueuedRealtimeBottomScroll();
        GroupMemberMenuHost.Hide();
        HideMessageContextFocusOverlay(true);
        if (_viewModel is not null)
        {
            _viewModel.PrepareMessagesReloadRequested -= OnPrepareMessagesReloadRequested;
            _viewModel.ScrollMessagesToBottomRequested -= OnScrollMessagesToBottomRequested;
            _viewModel.RealtimeMessageAppendedRequested -= OnRealtimeMessageAppendedRequested;
            _viewModel.AIAssistantStreamUpdatedRequested -= OnAIAssistantStreamUpdatedRequested;
            _viewModel.ScrollMessageIntoViewRequested -= OnScrollMessageIntoViewRequested;
            _viewModel.ShowMessagesRequested -= OnShowMessagesRequested;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            if (_viewModel.Channels is { } channels)
            {
                channels.PostsUpdating -= OnChannelPostsUpdating;
                channels.PostsUpdated -= OnChannelPostsUpdated;
                channels.Published -= OnChannelPublished;
            }
        }

        _viewModel = DataContext as ShellViewModel;
        if (_viewModel is not null)
        {
            _viewModel.PrepareMessagesReloadRequested += OnPrepareMessagesReloadRequested;
            _viewModel.ScrollMessagesToBottomRequested += OnScrollMessagesToBottomRequested;
            _viewModel.RealtimeMessageAppendedRequested += OnRealtimeMessageAppendedRequested;
            _viewModel.AIAssistantStreamUpdatedRequested += OnAIAssistantStreamUpdatedRequested;
            _viewModel.ScrollMessageIntoViewRequested += OnScrollMessageIntoViewRequested;
            _viewModel.ShowMessagesRequested += OnShowMessagesRequested;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            if (_viewModel.Channels is { } channels)
            {
                channels.PostsUpdating += OnChannelPostsUpdating;
                channels.PostsUpdated += OnChannelPostsUpdated;
                channels.Published += OnChannelPublished;
            }
        }

        // Restarts the ticker and resyncs the popups so they reflect the new context.
        ResetNoticeTicker();
        SyncExpressionPopups();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ShellViewModel.IsExpressionPanelOpen) or nameof(ShellViewModel.IsUserExpressionPreviewOpen) or nameof(ShellViewModel.SelectedMenuItem))
        {
            SyncExpressionPopups();
        }

        if (e.PropertyName is nameof(ShellViewModel.ChatGroupNoticeTickerText) or nameof(ShellViewModel.IsGroupNoticeBannerVisible))
        {
            ResetNoticeTicker();
        }

        // The placeholder follows the chat (a discussion's, a channel's, a chat's) while the input is not focused.
        if (e.PropertyName == nameof(ShellViewModel.ComposerWatermark) && !MessageInput.IsFocused)
        {
            RestoreMessageInputWatermark();
        }

        // Switching conversation clears overlays, cancels send animations and cancels any voice
        // recording.
        if (e.PropertyName == nameof(ShellViewModel.SelectedConversation))
        {
            GroupMemberMenuHost.Hide();
            HideMessageContextFocusOverlay(true);
            MessageSendMotion.CancelWithin(MessagesListBox);
            CancelVoiceRecording(true);
        }

        // The list swaps to a discussion's posts and back: each starts at its newest post, as an opened channel does.
        if (e.PropertyName == nameof(ShellViewModel.ActiveChannelComposer))
        {
            OnChannelPublished(sender, e);
        }

        // A recording survives a composer change only while the composer is still the one it began
        // in.
        if (e.PropertyName == nameof(ShellViewModel.ActiveChannelComposer) &&
            (_isVoicePressActive || _isVoiceRecording || _isVoiceRecorderBusy || VoiceRecordOverlay.IsVisible) &&
            !ReferenceEquals(_recordingChannel, _viewModel?.ActiveChannelComposer))
        {
            CancelVoiceRecording(true);
        }
    }

    /// <summary>
    /// Stops the timer and by default pauses scrolling for 1400 ms. The loop width is cleared and
    /// the gap and clone are hidden until the next metrics pass. The restart is posted at
    /// Background priority so layout for the new text runs before the first tick measures it. The
    /// timer restarts only while the banner is visible.
    /// </summary>
    private void ResetNoticeTicker(bool pauseBeforeScroll = true, bool resetOffset = true)
    {
        _noticeTickerTimer.Stop();
        _noticeTickerPausedUntil = pauseBeforeScroll
            ? DateTimeOffset.Now.AddMilliseconds(1400)
            : DateTimeOffset.Now;

        if (resetOffset)
        {
            _noticeTickerOffset = 0;
            SetNoticeTickerTransformX(0);
        }

        _noticeTickerLoopWidth = 0;
        GroupNoticeTickerGap.IsVisible = false;
        GroupNoticeTickerCloneTextBlock.IsVisible = false;
        Dispatcher.UIThread.Post(() =>
        {
            if (_viewModel?.IsGroupNoticeBannerVisible == true)
            {
                _noticeTickerTimer.Start();
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Stops when the banner is hidden or the text fits. Metrics are updated before the pause
    /// check, so clone visibility is correct during the pause.
    /// </summary>
    private void OnNoticeTickerTimerTick(object? sender, EventArgs e)
    {
        if (_viewModel?.IsGroupNoticeBannerVisible != true)
        {
            _noticeTickerTimer.Stop();
            return;
        }

        if (!TryUpdateNoticeTickerMetrics())
        {
            SetNoticeTickerTransformX(0);
            _noticeTickerTimer.Stop();
            return;
        }

        if (DateTimeOffset.Now < _noticeTickerPausedUntil)
        {
            return;
        }

        // The content moves 0.55 px per tick. With a loop width of 300, an offset of 299.8 becomes
        // 300.35 and then wraps to 0.35. The shift back is exactly one text-and-gap span.
        _noticeTickerOffset += 0.55;
        if (_noticeTickerOffset >= _noticeTickerLoopWidth)
        {
            _noticeTickerOffset -= _noticeTickerLoopWidth;
        }

        SetNoticeTickerTransformX(-_noticeTickerOffset);
    }

    /// <summary>
    /// Returns true without measuring while the clip has no real width yet, so the timer keeps
    /// ticking until layout gives it one.
    /// </summary>
    private bool TryUpdateNoticeTickerMetrics()
    {
        var viewportWidth = GroupNoticeTickerClip.Bounds.Width;
        if (viewportWidth <= 1)
        {
            return true;
        }

        // Measuring with unbounded space gives the text's natural width, not a width limited by
        // the clip. The larger of that and the current bounds is used.
        GroupNoticeTickerTextBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        var textWidth = Math.Max(
            GroupNoticeTickerTextBlock.DesiredSize.Width,
            GroupNoticeTickerTextBlock.Bounds.Width);
        // There is 2 px of tolerance, so text 241 px wide in a 240 px clip stays still and does
        // not scroll.
        if (textWidth <= viewportWidth + 2)
        {
            GroupNoticeTickerGap.IsVisible = false;
            GroupNoticeTickerCloneTextBlock.IsVisible = false;
            _noticeTickerOffset = 0;
            _noticeTickerLoopWidth = 0;
            return false;
        }

        GroupNoticeTickerGap.IsVisible = true;
        GroupNoticeTickerCloneTextBlock.IsVisible = true;
        // Text 400 px wide with a 40 px gap gives a loop width of 440.
        _noticeTickerLoopWidth = textWidth + GroupNoticeTickerGap.Width;
        return _noticeTickerLoopWidth > 1;
    }

    /// <summary>
    /// Reuses an existing TranslateTransform. Any other RenderTransform is replaced with a new one.
    /// </summary>
    private void SetNoticeTickerTransformX(double x)
    {
        if (GroupNoticeTickerContent.RenderTransform is not TranslateTransform transform)
        {
            transform = new TranslateTransform();
            GroupNoticeTickerContent.RenderTransform = transform;
        }

        transform.X = x;
    }

    /// <summary>
    /// Bumping all three request ids makes in-flight bottom scrolls, into-view scrolls and
    /// reading-position restores stale. The list is hidden with zero opacity and reset to the top
    /// until OnShowMessagesRequested reveals it.
    /// </summary>
    private void OnPrepareMessagesReloadRequested(object? sender, EventArgs e)
    {
        CancelQueuedRealtimeBottomScroll();
        HideNewMessagesTip();
        HideJumpLatestButton();
        SuppressOlderHistoryPaging(TimeSpan.FromMilliseconds(1000));
        _isReloadingViewport = true;
        _chatAutoFollowEnabled = true;
        _aiStreamFollowPending = false;
        _aiStreamFollowTimer.Stop();
        _scrollToBottomRequestId++;
        _scrollMessageIntoViewRequestId++;
        _preserveScrollRequestId++;
        _isRestoringScrollOffset = false;
        MessagesListBox.SelectedItem = null;
        MessagesListBox.Opacity = 0;
        AttachChatScrollViewer();

        if (_chatScrollViewer is not null)
        {
            _chatScrollViewer.Offset = default;
        }
    }

    /// <summary>
    /// Each request takes a fresh id, and the async scroll runs without being awaited. A later
    /// request makes earlier ones stale.
    /// </summary>
    private void OnScrollMessagesToBottomRequested(object? sender, EventArgs e)
    {
        CancelQueuedRealtimeBottomScroll();
        _chatAutoFollowEnabled = true;
        HideNewMessagesTip();
        HideJumpLatestButton();
        SuppressOlderHistoryPaging();
        var requestId = ++_scrollToBottomRequestId;
        _ = ScrollMessagesToBottomAsync(requestId);
    }

    /// <summary>
    /// Each path calls e.Complete once: with false for a blank id or any exception, otherwise with
    /// the scroll result.
    /// </summary>
    private async void OnScrollMessageIntoViewRequested(object? sender, MessageScrollTargetEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(e.MessageId))
        {
            e.Complete(false);
            return;
        }

        try
        {
            var requestId = ++_scrollMessageIntoViewRequestId;
            var completed = await ScrollMessageIntoViewAsync(e.MessageId, requestId);
            e.Complete(completed);
        }
        catch
        {
            e.Complete(false);
        }
    }

    /// <summary>
    /// While a reload is under way and messages exist, the list stays hidden. Otherwise the reload
    /// state ends and the list becomes visible.
    /// </summary>
    private void OnShowMessagesRequested(object? sender, EventArgs e)
    {
        if (_isReloadingViewport && DataContext is ShellViewModel viewModel && viewModel.HasMessages)
        {
            return;
        }

        _isReloadingViewport = false;
        MessagesListBox.Opacity = 1;
    }

    /// <summary>
    /// Reacts only to a left press on a message with previewable media. The event is marked handled
    /// only if a preview actually opened, so otherwise it keeps routing.
    /// </summary>
    private void OnNoticeCoverPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control control ||
            control.DataContext is not ChatMessageItemViewModel message ||
            !message.CanPreviewNoticeMedia)
        {
            return;
        }

        if (!e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
        {
            return;
        }

        if (TryOpenNoticeMediaPreview(control, message))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Modes are matched case-insensitively. "Preview" needs previewable media, and "Bill" needs a
    /// non-blank bill id. Any other mode does nothing.
    /// </summary>
    private async void OnNoticeActionPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control control ||
            control.DataContext is not ChatMessageItemViewModel message ||
            !message.HasNoticeAction)
        {
            return;
        }

        if (!e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
        {
            return;
        }

        if (string.Equals(message.NoticeActionMode, "Preview", StringComparison.OrdinalIgnoreCase) &&
            message.CanPreviewNoticeMedia)
        {
            if (TryOpenNoticeMediaPreview(control, message))
            {
                e.Handled = true;
            }
            return;
        }

        if (string.Equals(message.NoticeActionMode, "Bill", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(message.NoticeActionBillId))
        {
            // Handled is set before the await, because an async void handler returns to the event
            // route at its first await.
            e.Handled = true;
            await ShowPaymentBillDetailAsync(message.NoticeActionBillId!);
        }
    }

    /// <summary>
    /// Shows the bill dialog modally, owned by the window. Nothing is shown when the top level is
    /// not a Window.
    /// </summary>
    private async Task ShowPaymentBillDetailAsync(string billId)
    {
        if (TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }

        var dialog = new PaymentBillDetailDialog(billId);
        await dialog.ShowDialog<object?>(window);
    }
}
