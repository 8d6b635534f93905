/*
 * Keeps the chat message list following new content, pages history in both directions from
 * scrolling, and reports which messages are on screen to the shell view model for read tracking.
 * Wheel, key, pointer and offset-delta handlers clear _chatAutoFollowEnabled and stamp
 * _lastChatScrollUpIntentAtUtc. Realtime appends and AI stream updates scroll to the bottom only
 * while that flag holds; otherwise they raise the new-messages tip and the jump button.
 * Older-history paging needs a recent upward intent and an expired quiet window, and holds
 * _isRestoringScrollOffset while it loads so that the scroll-changed handler and the stream-follow
 * timer stand aside. The read viewport is republished on attach, window activation, window state
 * changes, data context changes and timer ticks, and released whenever the workspace is not really
 * visible.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using QuadaLio.Behaviors;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

public partial class ChatWorkspaceView : UserControl
{
    /// <summary>
    /// Splits on the platform's invalid file name characters, drops the empty pieces and joins the
    /// rest with underscores, so "a//b" becomes "a_b". An extension is added only when the result
    /// has none: "report" with ".png" gives "report.png", while "photo.jpg" stays as it is.
    /// </summary>
    private static string SanitizeFileName(string fileName, string extension)
    {
        var sanitized = string.Join("_", fileName.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Trim();
        if (string.IsNullOrWhiteSpace(sanitized))
        {
            // The fallback already ends with the extension, so the check below finds one and adds
            // nothing more.
            sanitized = $"media-{DateTime.Now:yyyyMMdd-HHmmss}{extension}";
        }
        if (string.IsNullOrWhiteSpace(Path.GetExtension(sanitized)) && !string.IsNullOrWhiteSpace(extension))
        {
            sanitized += extension;
        }
        return sanitized;
    }

    /// <summary>
    /// Accepts either an absolute file URI that points at an existing file, returning its local
    /// path, or a plain path that exists. Any exception thrown while parsing or probing gives false
    /// with an empty path.
    /// </summary>
    private static bool TryResolveLocalPath(string value, out string localPath)
    {
        localPath = string.Empty;
        try
        {
            if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.IsFile && File.Exists(uri.LocalPath))
            {
                localPath = uri.LocalPath;
                return true;
            }
            if (File.Exists(value))
            {
                localPath = value;
                return true;
            }
        }
        catch
        {
            return false;
        }
        return false;
    }

    /// <summary>
    /// Tries the names in order and returns the first property whose value is not blank, trimmed.
    /// Non-string values are rendered as text, so a number 42 gives "42". Returns empty when
    /// nothing matches. TryGetProperty throws unless root is a JSON object.
    /// </summary>
    private static string ReadFirstJsonString(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var element))
            {
                continue;
            }
            var value = element.ValueKind == JsonValueKind.String ? element.GetString() : element.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// GetExtension keeps the leading dot, and the match ignores case, so "IMG.PNG" passes. A path
    /// with no extension gives an empty string and fails.
    /// </summary>
    private static bool IsSupportedPasteImage(string path)
    {
        var extension = Path.GetExtension(path);
        return new[] { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp", ".avif" }.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// V with Command on macOS and Ctrl elsewhere. Only the required bit is masked, so Shift+Ctrl+V
    /// still counts as a paste.
    /// </summary>
    private static bool IsPasteShortcut(KeyEventArgs e)
    {
        if (e.Key != Key.V)
        {
            return false;
        }
        var modifier = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
        return (e.KeyModifiers & modifier) == modifier;
    }

    /// <summary>
    /// Nulls and whitespace-only entries are skipped. The first usable value comes back trimmed,
    /// and empty is returned if none is usable.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Follows only while auto-follow is on and the view is at the bottom, by the cached flag or a
    /// fresh check against the looser auto-follow threshold. Otherwise the append is counted into
    /// the tip.
    /// </summary>
    private void OnRealtimeMessageAppendedRequested(object? sender, EventArgs e)
    {
        if (_chatAutoFollowEnabled &&
            (_isChatNearBottom || IsChatNearBottom(ChatBottomAutoFollowThreshold)))
        {
            HideNewMessagesTip();
            HideJumpLatestButton();
            QueueRealtimeBottomScroll();
            return;
        }

        ShowNewMessagesTip();
        ShowJumpLatestButton();
    }

    private void CancelQueuedRealtimeBottomScroll()
    {
        // Raising the ticket makes any callback that is already posted see a mismatch and return.
        // Clearing the flag lets a later append queue again.
        _realtimeBottomScrollQueued = false;
        _realtimeBottomScrollTicket++;
    }

    private void QueueRealtimeBottomScroll()
    {
        // Coalesces bursts: while one scroll is posted, later appends add nothing, and the single
        // posted callback scrolls to the bottom once for all of them.
        if (_realtimeBottomScrollQueued)
        {
            return;
        }

        _realtimeBottomScrollQueued = true;
        var ticket = ++_realtimeBottomScrollTicket;
        // The view model and conversation are captured now so that the callback can tell whether
        // either was switched before it ran.
        var vm = _viewModel;
        var conversation = vm?.SelectedConversation;
        // Wait until the appended item has actually been measured/rendered,
        // then scroll to its real bottom.
        Dispatcher.UIThread.Post(async () =>
        {
            if (ticket != _realtimeBottomScrollTicket)
            {
                return;
            }
            _realtimeBottomScrollQueued = false;
            // Skips the scroll if the view model or conversation changed, the view is hidden, or
            // follow was turned off meanwhile, for example by a wheel-up between posting and
            // running.
            if (!ReferenceEquals(vm, _viewModel) ||
                !ReferenceEquals(conversation, vm?.SelectedConversation) ||
                !IsEffectivelyVisible ||
                !_chatAutoFollowEnabled)
            {
                return;
            }

            var requestId = ++_scrollToBottomRequestId;
            await ScrollMessagesToBottomAsync(requestId);
        }, DispatcherPriority.Render);
    }

    /// <summary>
    /// Both this handler and OnJumpLatestClicked switch follow back on, clear the tip and its
    /// count, and scroll with a fresh id from the shared request counter.
    /// </summary>
    private async void OnNewMessagesTipClicked(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        _chatAutoFollowEnabled = true;
        HideNewMessagesTip();
        HideJumpLatestButton();
        var requestId = ++_scrollToBottomRequestId;
        await ScrollMessagesToBottomAsync(requestId);
    }

    private async void OnJumpLatestClicked(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        _chatAutoFollowEnabled = true;
        HideNewMessagesTip();
        HideJumpLatestButton();
        var requestId = ++_scrollToBottomRequestId;
        await ScrollMessagesToBottomAsync(requestId);
    }

    private void UpdateChatBottomState()
    {
        // With no conversation or no messages, the view is treated as being at the bottom and both
        // indicators are hidden.
        var vm = DataContext as ShellViewModel;
        if (vm == null || !vm.HasSelectedConversation || !vm.HasMessages)
        {
            _isChatNearBottom = true;
            HideNewMessagesTip();
            HideJumpLatestButton();
            return;
        }

        _isChatNearBottom = IsChatNearBottom(ChatBottomStickThreshold);
        if (_isChatNearBottom)
        {
            // Reaching the bottom turns follow back on only once the last upward intent is older
            // than UserScrollIntentWindow. This keeps a small upward scroll that still lies within
            // the stick threshold from re-enabling follow at once.
            if (DateTimeOffset.UtcNow - _lastChatScrollUpIntentAtUtc > UserScrollIntentWindow)
            {
                _chatAutoFollowEnabled = true;
            }
            HideNewMessagesTip();
            HideJumpLatestButton();
        }
        else
        {
            // Away from the bottom only the jump button is shown; the tip is raised only by
            // realtime appends.
            ShowJumpLatestButton();
        }
    }

    private void OnAIAssistantStreamUpdatedRequested(object? sender, EventArgs e)
    {
        // Stream updates may arrive on other threads, so they are reposted to the UI thread before
        // any state is touched.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnAIAssistantStreamUpdatedRequested(sender, e));
            return;
        }
        if (!_chatAutoFollowEnabled || DataContext is not ShellViewModel vm || !vm.IsAIAssistantConversation)
        {
            return;
        }

        // The update is recorded before the reload check, but the timer is not started while a
        // reload or offset restore is running.
        _aiStreamFollowPending = true;
        if (_isReloadingViewport || _isRestoringScrollOffset)
        {
            return;
        }

        // The timer throttles the stream: any number of updates between ticks produce a single
        // scroll at the next tick.
        if (!_aiStreamFollowTimer.IsEnabled)
        {
            _aiStreamFollowTimer.Start();
        }
    }

    /// <summary>
    /// Stops itself when a reload or restore is active, when nothing is pending, or when follow is
    /// off. Otherwise it clears the pending flag and keeps running, so it stops on the first tick
    /// after updates cease.
    /// </summary>
    private void OnAIAssistantStreamFollowTimerTick(object? sender, EventArgs e)
    {
        if (_isReloadingViewport || _isRestoringScrollOffset)
        {
            _aiStreamFollowTimer.Stop();
            return;
        }
        if (!_aiStreamFollowPending)
        {
            _aiStreamFollowTimer.Stop();
            return;
        }
        _aiStreamFollowPending = false;
        if (!_chatAutoFollowEnabled)
        {
            _aiStreamFollowTimer.Stop();
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            // Conditions are checked again because follow or the conversation may change before
            // this posted work runs.
            if (_chatAutoFollowEnabled && DataContext is ShellViewModel vm && vm.IsAIAssistantConversation)
            {
                AttachChatScrollViewer();
                SetScrollViewerToBottom();
                UpdateChatBottomState();
            }
        }, DispatcherPriority.Render);
    }

    private bool IsChatNearBottom(double threshold)
    {
        AttachChatScrollViewer();
        if (_chatScrollViewer == null)
        {
            return true;
        }

        // The maximum offset is clamped at zero, so content shorter than the viewport always
        // counts as near the bottom. Example: extent 2000, viewport 600, offset 1380 gives a
        // maximum of 1400 and a gap of 20. With no scroll viewer the method answers true.
        var maxOffsetY = Math.Max(0, _chatScrollViewer.Extent.Height - _chatScrollViewer.Viewport.Height);
        return maxOffsetY - _chatScrollViewer.Offset.Y <= threshold;
    }

    private void ShowNewMessagesTip()
    {
        // The count grows with each call until a hide resets it. A count above one shows the
        // number with one localized text; a single message uses a second text.
        _pendingRealtimeMessageCount++;
        NewMessagesTipText.Text = _pendingRealtimeMessageCount > 1
            ? $"{_pendingRealtimeMessageCount} {QuadaLio.Localization.LocalizedText.T("条新消息")}"
            : QuadaLio.Localization.LocalizedText.T("有新消息");
        NewMessagesTipButton.IsVisible = true;
    }

    private void HideNewMessagesTip()
    {
        _pendingRealtimeMessageCount = 0;
        // The named controls are null-checked because the hide helpers can run before the
        // template's controls exist.
        if (NewMessagesTipButton != null)
        {
            NewMessagesTipButton.IsVisible = false;
        }
    }

    private void ShowJumpLatestButton()
    {
        if (JumpLatestButton != null)
        {
            JumpLatestButton.IsVisible = true;
        }
    }

    private void HideJumpLatestButton()
    {
        if (JumpLatestButton != null)
        {
            JumpLatestButton.IsVisible = false;
        }
    }

    private void InitializeReadViewport()
    {
        // Attach captures the model and window, subscribes to window events, starts the timer and
        // publishes. Detach releases first, while the model is still known, then stops the timer
        // and unsubscribes through the stored window.
        _readViewportTimer.Tick += (_, _) => PublishReadViewport();

        AttachedToVisualTree += (_, _) =>
        {
            _readViewportModel = DataContext as ShellViewModel;
            _readViewportWindow = TopLevel.GetTopLevel(this) as Window;
            if (_readViewportWindow is { } window)
            {
                window.Activated += OnReadWindowActivated;
                window.Deactivated += OnReadWindowDeactivated;
                window.PropertyChanged += OnReadWindowPropertyChanged;
            }
            _readViewportTimer.Start();
            PublishReadViewport();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            ReleaseReadViewport();
            _readViewportTimer.Stop();
            if (_readViewportWindow is { } window)
            {
                window.Activated -= OnReadWindowActivated;
                window.Deactivated -= OnReadWindowDeactivated;
                window.PropertyChanged -= OnReadWindowPropertyChanged;
            }
            _readViewportWindow = null;
        };
        DataContextChanged += (_, _) =>
        {
            // Release must come before the model is reassigned; otherwise the old model would keep
            // this view's last active report.
            ReleaseReadViewport();
            _readViewportModel = DataContext as ShellViewModel;
            PublishReadViewport();
        };
    }

    private void OnReadWindowActivated(object? sender, EventArgs e) => PublishReadViewport();
    /// <summary>
    /// Deactivation releases the viewport. Activation, window state and visibility changes
    /// republish it, and publishing itself releases when the window is minimized or hidden.
    /// </summary>
    private void OnReadWindowDeactivated(object? sender, EventArgs e) => ReleaseReadViewport();
    private void OnReadWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Window.WindowStateProperty || e.Property == IsVisibleProperty)
        {
            PublishReadViewport();
        }
    }

    /// <summary>
    /// Reports this view with no conversation, inactive, sequence 0, no ids and not near the
    /// bottom.
    /// </summary>
    private void ReleaseReadViewport() =>
        _readViewportModel?.UpdateConversationReadViewport(this, null, false, 0, Array.Empty<string>(), false);

    private void PublishReadViewport()
    {
        var viewModel = _readViewportModel;
        if (viewModel == null)
        {
            return;
        }

        var window = _readViewportWindow;
        var viewer = _chatScrollViewer;
        // The null-conditional comparisons are false for a null window or viewer, so
        // short-circuiting means window.IsVisible and viewer.Viewport.Width are reached only when
        // those objects exist. Which page must be visible depends on IsSessionGroupsWorkspace.
        var workspaceVisible = _workspaceAttached &&
                               IsEffectivelyVisible &&
                               window?.IsActive == true &&
                               window.IsVisible &&
                               window.WindowState != WindowState.Minimized &&
                               viewModel.IsChatWorkspacePageVisible &&
                               (IsSessionGroupsWorkspace ? viewModel.IsSessionGroupsPageVisible : viewModel.IsMessagesPageVisible) &&
                               viewer?.Viewport.Height > 0 &&
                               viewer.Viewport.Width > 0;
        if (!workspaceVisible || viewer == null || viewModel.SelectedConversation == null)
        {
            ReleaseReadViewport();
            return;
        }

        var messageIds = new HashSet<string>(StringComparer.Ordinal);
        long maxVisibleSeq = 0;
        // Only realized containers are walked. Hidden items, non-message data, items no longer in
        // Messages and the history end tip row are skipped.
        foreach (var container in MessagesListBox.GetRealizedContainers().OfType<ListBoxItem>())
        {
            if (!container.IsEffectivelyVisible ||
                container.DataContext is not ChatMessageItemViewModel message ||
                !viewModel.Messages.Contains(message) ||
                message.MessageId == "history-end-tip")
            {
                continue;
            }
            var position = container.TranslatePoint(default, viewer);
            if (position is not { } point)
            {
                continue;
            }
            var height = container.Bounds.Height;
            // Clamps the item's span to the viewport. For a 600 px viewport and an item at 580
            // with height 100: min(600, 680) − max(0, 580) = 20, which meets the required min(12,
            // 30) = 12. A 20 px item needs only 6 px showing.
            var visibleHeight = Math.Min(viewer.Viewport.Height, point.Y + height) - Math.Max(0, point.Y);
            if (visibleHeight < Math.Min(12, height * 0.3) ||
                point.X >= viewer.Viewport.Width ||
                point.X + container.Bounds.Width <= 0)
            {
                continue;
            }
            // Tracks the highest visible ConversationSeq. Values that do not parse are ignored,
            // and 0 is reported if none parse.
            if (long.TryParse(message.ConversationSeq, out var seq) && seq > maxVisibleSeq)
            {
                maxVisibleSeq = seq;
            }
            if (ReadViewportMessageId(message) is { } messageId)
            {
                messageIds.Add(messageId);
            }
        }
        // Uses a fixed 24 px. Without clamping, content shorter than the viewport gives a negative
        // gap, which still counts as near the bottom.
        var nearBottom = viewer.Extent.Height - viewer.Viewport.Height - viewer.Offset.Y <= 24;
        viewModel.UpdateConversationReadViewport(
            this,
            viewModel.SelectedConversation,
            active: true,
            maxVisibleSeq,
            messageIds,
            nearBottom);
    }

    /// <summary>
    /// Only message rows whose id parses as a positive long are reported: "1024" is kept, while
    /// "0", "-5" or a non-numeric id give null.
    /// </summary>
    private static string? ReadViewportMessageId(ChatMessageItemViewModel message)
    {
        return message.IsMessageRow &&
               long.TryParse(message.MessageId, out var persistedSeq) &&
               persistedSeq > 0
            ? message.MessageId
            : null;
    }

    private async void OnScreenshotClicked(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        await CaptureScreenshotAsync();
    }

    private void OnScreenshotOptionsClicked(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        ScreenshotOptionsPopup.IsOpen = !ScreenshotOptionsPopup.IsOpen;
    }

    /// <summary>
    /// A with the screenshot modifiers starts a capture without awaiting it; the key is marked
    /// handled first.
    /// </summary>
    private void OnScreenshotShortcutKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.A || !IsScreenshotShortcut(e.KeyModifiers))
        {
            return;
        }

        e.Handled = true;
        _ = CaptureScreenshotAsync();
    }

    /// <summary>
    /// A missing file does nothing. If SetBitmapAsync throws, the new bitmap is never stored and
    /// the previous one stays. On success the previous bitmap is disposed only after the new one is
    /// on the clipboard, and the new one is kept in the field.
    /// </summary>
    private async System.Threading.Tasks.Task CopyScreenshotToClipboardAsync(IClipboard clipboard, string filePath)
    {
        if (!File.Exists(filePath))
        {
            return;
        }

        await using var stream = File.OpenRead(filePath);
        var bitmap = new Bitmap(stream);
        await clipboard.SetBitmapAsync(bitmap);

        _clipboardBitmapReference?.Dispose();
        _clipboardBitmapReference = bitmap;
    }

    private static bool IsScreenshotShortcut(KeyModifiers modifiers)
    {
        // macOS needs both Control and Command; other systems need Alt. Extra modifiers still
        // match.
        var primary = OperatingSystem.IsMacOS() ? KeyModifiers.Control | KeyModifiers.Meta : KeyModifiers.Alt;
        return (modifiers & primary) == primary;
    }

    private void OnChatPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        MessageSendMotion.CancelWithin(MessagesListBox);
        var now = DateTimeOffset.UtcNow;
        _lastChatScrollInputAtUtc = now;
        // Wheel up means older content. It turns follow off, drops any pending stream follow and
        // stamps a fresh intent, so the paging attempt below passes its intent check unless a
        // quiet window is active.
        if (e.Delta.Y > 0)
        {
            _chatAutoFollowEnabled = false;
            _aiStreamFollowPending = false;
            _lastChatScrollUpIntentAtUtc = now;
            if (sender is ScrollViewer wheelScrollViewer)
            {
                _ = TryLoadOlderMessagesFromScrollAsync(wheelScrollViewer, now);
            }
        }
    }

    private void OnChatScrollPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        MessageSendMotion.CancelWithin(MessagesListBox);
        // While pressed, upward offset changes count as user intent in
        // RememberUserScrollIntentFromOffsetDelta, for example a drag of the scrollbar thumb.
        _isChatScrollPointerPressed = true;
        _lastChatScrollInputAtUtc = DateTimeOffset.UtcNow;
    }

    private void OnChatScrollPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _isChatScrollPointerPressed = false;
    }

    private void OnChatScrollPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // Capture loss clears the flag as release does, so a lost capture cannot leave every later
        // offset change treated as user input.
        _isChatScrollPointerPressed = false;
    }

    private void OnChatKeyDown(object? sender, KeyEventArgs e)
    {
        // PageDown and End turn follow back on at once and leave the intent timestamps alone.
        // PageUp, Up and Home act like a wheel-up, and other keys are ignored.
        if (e.Key is Key.PageDown or Key.End)
        {
            _chatAutoFollowEnabled = true;
            return;
        }

        if (e.Key is not (Key.PageUp or Key.Up or Key.Home))
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        _chatAutoFollowEnabled = false;
        _aiStreamFollowPending = false;
        _lastChatScrollInputAtUtc = now;
        _lastChatScrollUpIntentAtUtc = now;
        if (sender is ScrollViewer keyScrollViewer)
        {
            _ = TryLoadOlderMessagesFromScrollAsync(keyScrollViewer, now);
        }
    }

    private async void OnChatScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer)
        {
            return;
        }

        if (DataContext is not ShellViewModel vm || !vm.HasSelectedConversation)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // Intent is recorded before UpdateChatBottomState so that its intent-window check already
        // sees this upward move and does not re-enable follow.
        RememberUserScrollIntentFromOffsetDelta(e, now);
        UpdateChatBottomState();

        if (_isRestoringScrollOffset || _isReloadingViewport)
        {
            // Loading a conversation and program-initiated scroll correction are not history
            // requests, even when their resulting offset is near the top.
            SuppressOlderHistoryPaging();
            return;
        }

        // Older paging takes priority; once it starts, newer paging is skipped for this event.
        if (await TryLoadOlderMessagesFromScrollAsync(scrollViewer, now))
        {
            return;
        }

        var maxOffsetY = Math.Max(0, scrollViewer.Extent.Height - scrollViewer.Viewport.Height);
        if (maxOffsetY - scrollViewer.Offset.Y <= 24 && !_isNewerPagingFromScroll)
        {
            // Load newer messages once the user scrolls back near the bottom.
            try
            {
                // The flag stops overlapping loads while scroll events keep arriving during the
                // await, and finally clears it even if the load throws.
                _isNewerPagingFromScroll = true;
                await vm.LoadNewerMessagesAsync();
            }
            finally
            {
                _isNewerPagingFromScroll = false;
            }
        }
    }

    /// <summary>
    /// Returns false when no load started: a restore, reload or older page is already running, no
    /// conversation is selected, the offset is past the threshold, or paging is not allowed yet.
    /// Returns true once a load starts, even if it adds nothing.
    /// </summary>
    private async Task<bool> TryLoadOlderMessagesFromScrollAsync(ScrollViewer scrollViewer, DateTimeOffset now)
    {
        if (_isRestoringScrollOffset ||
            _isReloadingViewport ||
            _isOlderPagingFromScroll ||
            DataContext is not ShellViewModel vm ||
            !vm.HasSelectedConversation)
        {
            return false;
        }

        // With an 800 px viewport the second term is 360, so loading starts within 360 px of the
        // top unless OlderMessagesMinPrefetchOffset is larger.
        var prefetchThreshold = Math.Max(OlderMessagesMinPrefetchOffset, scrollViewer.Viewport.Height * 0.45);
        if (scrollViewer.Offset.Y > prefetchThreshold || !CanLoadOlderHistoryFromCurrentScroll(now))
        {
            return false;
        }

        try
        {
            _isOlderPagingFromScroll = true;
            // Clearing the intent consumes it, so one gesture pages at most once and the next page
            // needs fresh upward input.
            _lastChatScrollUpIntentAtUtc = DateTimeOffset.MinValue;
            // The anchor, extent and offset are captured before the await, because the load grows
            // the extent.
            var anchor = CaptureFirstVisibleMessageAnchor(scrollViewer);
            var previousExtentHeight = scrollViewer.Extent.Height;
            var previousOffset = scrollViewer.Offset;
            // Held across the await, this flag makes scroll events during the load skip intent
            // tracking and paging, and stops the stream-follow timer.
            _isRestoringScrollOffset = true;
            SuppressOlderHistoryPaging();

            var loadedCount = await vm.LoadOlderMessagesAsync();
            if (loadedCount <= 0)
            {
                return true;
            }

            // The rows went in above the one being read, which is scrolled out of reach; the
            // preservation step moves the view by the grown extent, then puts that row back where
            // it was. (PreserveReadingPositionAsync did nothing while this flag was held, and only
            // used the growth at the very top.)
            var preserve = CreateScrollPreservationStep(++_preserveScrollRequestId, previousExtentHeight, loadedCount, anchor, previousOffset);
            // Runs up to eight render passes, applying the step after each. It stops once the step
            // returns 0.5 or less, but never on the first pass, so at least two passes run.
            for (var attempt = 0; attempt < 8; attempt++)
            {
                await WaitForChatRenderAsync();
                if (preserve() <= 0.5 && attempt > 0)
                {
                    break;
                }
            }
        }
        finally
        {
            _isOlderPagingFromScroll = false;
            _isRestoringScrollOffset = false;
            // A fresh quiet window starts after the flags clear, so offsets that settle near the
            // top do not trigger another page at once.
            SuppressOlderHistoryPaging();
        }

        return true;
    }

    private void RememberUserScrollIntentFromOffsetDelta(ScrollChangedEventArgs e, DateTimeOffset now)
    {
        if (_isRestoringScrollOffset || _isReloadingViewport)
        {
            return;
        }

        // An upward move of more than half a pixel counts as user intent only while the pointer is
        // pressed or within UserScrollIntentWindow of the last wheel, key or press. Program moves
        // without recent input are ignored.
        if (e.OffsetDelta.Y < -0.5 && (_isChatScrollPointerPressed || now - _lastChatScrollInputAtUtc <= UserScrollIntentWindow))
        {
            _lastChatScrollUpIntentAtUtc = now;
            _chatAutoFollowEnabled = false;
            _aiStreamFollowPending = false;
        }
    }

    private bool CanLoadOlderHistoryFromCurrentScroll(DateTimeOffset now)
    {
        // Both conditions must hold. Because suppression also clears the intent, this stays false
        // until new upward input arrives after the quiet window ends.
        return now >= _suppressOlderHistoryPagingUntilUtc &&
               now - _lastChatScrollUpIntentAtUtc <= UserScrollIntentWindow;
    }

    private void SuppressOlderHistoryPaging()
    {
        SuppressOlderHistoryPaging(ProgrammaticScrollPagingQuietWindow);
    }

    private void SuppressOlderHistoryPaging(TimeSpan duration)
    {
        var until = DateTimeOffset.UtcNow + duration;
        // The quiet window can only be extended: a shorter request never moves an existing later
        // deadline earlier. The intent is cleared either way.
        if (until > _suppressOlderHistoryPagingUntilUtc)
        {
            _suppressOlderHistoryPagingUntilUtc = until;
        }
        _lastChatScrollUpIntentAtUtc = DateTimeOffset.MinValue;
    }

    private static Task WaitForChatRenderAsync()
    {
        // Awaits an empty action queued at Render priority, so dispatcher work queued at higher
        // priority can run before the caller continues.
        return Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render).GetTask();
    }

    private void CenterMessageContainer(ListBoxItem container)
    {
        AttachChatScrollViewer();
        if (_chatScrollViewer == null)
        {
            // Without a viewer or a usable translation, BringIntoView is used instead of
            // centering.
            container.BringIntoView();
            return;
        }

        var position = container.TranslatePoint(default, _chatScrollViewer);
        if (position is not { } point)
        {
            container.BringIntoView();
            return;
        }

        var currentOffset = _chatScrollViewer.Offset;
        var centeredTop = Math.Max(0, (_chatScrollViewer.Viewport.Height - container.Bounds.Height) / 2);
        // Example: viewport 600 and item height 100 give centeredTop 250. With the item at 900 and
        // offset 1000, the target is 1650, which puts the item's top at 250. An item taller than
        // the viewport is aligned to the top.
        var targetOffsetY = currentOffset.Y + point.Y - centeredTop;
        // Suppression stops a programmatic jump near the top from being taken as a request for
        // older history.
        SuppressOlderHistoryPaging();
        _chatScrollViewer.Offset = ClampChatOffset(new Vector(currentOffset.X, targetOffsetY));
    }

    private bool IsMessageContainerVisible(ListBoxItem container)
    {
        AttachChatScrollViewer();
        if (_chatScrollViewer == null)
        {
            return true;
        }

        var position = container.TranslatePoint(default, _chatScrollViewer);
        if (position is not { } point)
        {
            return false;
        }

        var top = point.Y;
        var bottom = top + container.Bounds.Height;
        // Any overlap counts, even a touching edge. With no viewer the answer is true, and an item
        // that cannot be translated is not visible.
        return bottom >= 0 && top <= _chatScrollViewer.Viewport.Height;
    }

    private static ChatMessageItemViewModel? ResolveMessageById(ShellViewModel viewModel, string messageId)
    {
        // Stored ids are trimmed before the ordinal comparison but messageId is not, so callers
        // pass an already trimmed id; " 42 " stored matches "42".
        return viewModel.Messages.FirstOrDefault(message =>
            message.IsMessageRow && string.Equals(NormalizeMessageId(message.MessageId), messageId, StringComparison.Ordinal));
    }

    private ListBoxItem? FindMessageContainerByMessageId(string messageId, ChatMessageItemViewModel? target)
    {
        // The target's own container is tried first and checked against the id. Otherwise realized
        // containers are scanned, and null means the row is not realized.
        if (target != null &&
            MessagesListBox.ContainerFromItem(target) is ListBoxItem targetContainer &&
            IsMessageContainerForMessage(targetContainer, messageId))
        {
            return targetContainer;
        }

        return MessagesListBox.GetRealizedContainers()
            .OfType<ListBoxItem>()
            .FirstOrDefault(container => IsMessageContainerForMessage(container, messageId));
    }

    private static bool IsMessageContainerForMessage(ListBoxItem? container, string messageId)
    {
        return container?.DataContext is ChatMessageItemViewModel message &&
               message.IsMessageRow &&
               string.Equals(NormalizeMessageId(message.MessageId), messageId, StringComparison.Ordinal);
    }

    private static string NormalizeMessageId(string? messageId) => (messageId ?? string.Empty).Trim();
}
