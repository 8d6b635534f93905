/*
 * Keeps the chat view's visible messages in place after items are inserted, runs a hold-to-talk
 * voice recording start, closes the expression preview after a short delay, and takes a region
 * screenshot that is edited and sent as an image. These flows share view fields: request ids and
 * overlay versions are captured when a flow starts and compared again after each await, so a newer
 * request makes an older one stop without touching shared state. The scroll code returns a step
 * function rather than acting once, and each call reports how far the anchored message still had
 * to be corrected.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using QuadaLio.Localization;
using QuadaLio.Media;
using QuadaLio.ViewModels;
using QuadaLio.Windows;

namespace QuadaLio.Views;

public partial class ChatWorkspaceView : UserControl
{
    // ==================================================
    // Scroll position preservation
    // ==================================================

    private Func<double> CreateScrollPreservationStep(
        int requestId,
        double previousExtentHeight,
        int insertedCount,
        MessageScrollAnchor? anchor,
        Vector previousOffset)
    {
        // Captured by the closure, so only the first call applies the extent-based shift and later
        // calls only do anchor correction.
        bool fallbackApplied = false;
        return () =>
        {
            // A newer preservation request replaced this one, so this stale step changes nothing.
            if (requestId != _preserveScrollRequestId)
            {
                return 0;
            }

            AttachChatScrollViewer();
            if (_chatScrollViewer is null)
            {
                return 0;
            }

            if (!fallbackApplied)
            {
                // Example: extent grew from 2000 to 2600, so the shift is 600. If layout has not
                // grown yet, 5 inserted items with an anchor average of 30 give 5 × 48 = 240,
                // since the height is floored at 48, and with no anchor they give 5 × 86 = 430.
                double extentGrowth = Math.Max(0, _chatScrollViewer.Extent.Height - previousExtentHeight);
                double estimatedGrowth = Math.Max(0, insertedCount) * Math.Max(48, anchor?.AverageItemHeight ?? 86);
                double shift = extentGrowth > 0.5 ? extentGrowth : estimatedGrowth;
                if (shift > 0.5)
                {
                    Vector target = ClampChatOffset(new Vector(previousOffset.X, previousOffset.Y + shift));
                    // Sub-half-pixel differences are ignored so the offset is not reassigned for
                    // rounding noise.
                    if (Math.Abs(_chatScrollViewer.Offset.Y - target.Y) > 0.5)
                    {
                        _chatScrollViewer.Offset = target;
                    }
                }

                fallbackApplied = true;
            }

            if (anchor is not null)
            {
                // The anchored message's container is measured relative to the scroll viewer. If
                // its top is now at 150 but was recorded at anchor.Y 120, delta is 30 and the
                // offset grows by 30 to move it back.
                ListBoxItem? container = FindMessageContainer(anchor.Item);
                Point? position = container?.TranslatePoint(new Point(0, 0), _chatScrollViewer);
                // An unrealized container gives no position, so the step falls through and reports
                // 0.
                if (position.HasValue)
                {
                    double delta = position.Value.Y - anchor.Y;
                    if (Math.Abs(delta) > 0.5)
                    {
                        _chatScrollViewer.Offset = ClampChatOffset(new Vector(_chatScrollViewer.Offset.X, _chatScrollViewer.Offset.Y + delta));
                    }

                    // Reports the correction made on this call, measured before it was applied.
                    return Math.Abs(delta);
                }
            }

            return 0;
        };
    }

    private static Func<ListBoxItem, bool> IsContainerForMessage(string messageId)
    {
        return container => IsMessageContainerForMessage(container, messageId);
    }

    private static Action CreateCloseDialogAction(Window dialog)
    {
        return () => dialog.Close();
    }

    // ==================================================
    // Voice recording
    // ==================================================

    private async Task FadeOutVoiceRecordOverlayAsync(int version)
    {
        // A newer overlay version or a resumed recording means this fade no longer applies.
        if (version != _voiceRecorderOverlayVersion || _isVoiceRecording)
        {
            return;
        }

        VoiceRecordOverlay.Opacity = 0;
        await Task.Delay(170);
        // State is checked again because another recording may have started during the 170 ms
        // wait; the hold button is re-enabled only once the overlay is hidden.
        if (version == _voiceRecorderOverlayVersion && !_isVoiceRecording)
        {
            VoiceRecordOverlay.IsVisible = false;
            VoiceRecordHoldButton.IsEnabled = true;
        }
    }

    private async Task StartHoldVoiceRecordingAsync()
    {
        // Bumping the id and cancelling the previous start token supersedes any start still
        // awaiting the microphone.
        int requestId = ++_voiceRecordingRequestId;
        _voiceRecordingStartCts?.Cancel();
        _voiceRecordingStartCts?.Dispose();
        var cts = new CancellationTokenSource();
        _voiceRecordingStartCts = cts;
        // Any file left from the previous recording is deleted before a new attempt.
        DeleteRecordedVoiceFile();
        _isVoiceRecorderBusy = true;
        ShowVoiceRecordOverlay(LocalizedText.T("正在启动麦克风"), LocalizedText.T("请允许麦克风权限"));
        SetVoiceCancelHint(false, LocalizedText.T("下滑到 X 后取消"), 0);
        ResetVoiceOverlayVisuals();

        try
        {
            await _voiceRecorder.StartAsync(cts.Token);
            // A newer start began while this one awaited the recorder, so this one cancels the
            // recorder and leaves the overlay alone.
            if (requestId != _voiceRecordingRequestId)
            {
                _voiceRecorder.Cancel();
                return;
            }

            // The press ended or the start was cancelled while the microphone was starting, so
            // nothing is recorded.
            if (!_isVoicePressActive || cts.IsCancellationRequested)
            {
                _voiceRecorder.Cancel();
                ShowVoiceRecordOverlay(LocalizedText.T("录音已取消"), LocalizedText.T("没有开始录音"));
                await HideVoiceRecordOverlayAfterAsync(650);
                return;
            }

            _voiceRecordStartedAt = DateTimeOffset.UtcNow;
            _recordedVoiceDurationSeconds = 0;
            _isVoiceRecording = true;
            _isVoiceRecorderBusy = false;
            VoiceRecorderTitle.Text = LocalizedText.T("正在录音");
            VoiceRecorderDurationText.Text = "0''";
            VoiceRecorderWaveform.Progress = 0;
            VoiceRecorderWaveform.DurationSeconds = 1;
            SetVoiceRecorderStatus(_voiceSlideCancelRequested
                ? LocalizedText.T("松手后取消发送")
                : LocalizedText.T("松开发送，下滑到 X 后取消"));
            SetVoiceCancelHint(
                _voiceSlideCancelRequested,
                _voiceSlideCancelRequested ? LocalizedText.T("松手后取消发送") : LocalizedText.T("下滑到 X 后取消"),
                _voiceSlideCancelRequested ? 1 : 0);
            _voiceRecordTimer.Start();

            // A release that arrived during startup was only recorded in flags. It is completed
            // now, and sends only if the release asked to send and no slide-cancel is pending.
            if (_voiceReleaseRequested || !_isVoicePressActive)
            {
                await ToggleVoiceRecordingAsync(_voiceReleaseShouldSend && !_voiceSlideCancelRequested);
            }
        }
        catch (OperationCanceledException)
        {
            // A newer start request owns the recorder, flags and overlay; this one leaves them alone.
            if (requestId != _voiceRecordingRequestId)
            {
                return;
            }

            // Press flags return to idle defaults; the send flag defaults back to true.
            _voiceRecorder.Cancel();
            _isVoicePressActive = false;
            _voiceReleaseRequested = false;
            _voiceReleaseShouldSend = true;
            _voiceSlideCancelRequested = false;
            _isVoiceRecording = false;
            _isVoiceRecorderBusy = false;
            UpdateVoiceCancelTarget(-1, false);
            ShowVoiceRecordOverlay(LocalizedText.T("录音已取消"), LocalizedText.T("没有开始录音"));
            await HideVoiceRecordOverlayAfterAsync(650);
        }
        catch (Exception ex)
        {
            // Same reset as cancellation, but without the request-id check, and the error text
            // stays for 1800 ms instead of 650.
            _voiceRecorder.Cancel();
            _isVoicePressActive = false;
            _voiceReleaseRequested = false;
            _voiceReleaseShouldSend = true;
            _voiceSlideCancelRequested = false;
            _isVoiceRecording = false;
            _isVoiceRecorderBusy = false;
            UpdateVoiceCancelTarget(-1, false);
            ShowVoiceRecordOverlay(LocalizedText.T("录音失败"), FormatRecordingError(ex));
            await HideVoiceRecordOverlayAfterAsync(1800);
        }
        finally
        {
            // The field is cleared only if it still holds this token, because a newer start may
            // already own it; this token is disposed either way.
            if (ReferenceEquals(_voiceRecordingStartCts, cts))
            {
                _voiceRecordingStartCts = null;
            }

            cts.Dispose();
        }
    }

    // ==================================================
    // Expression preview
    // ==================================================

    private async Task CloseUserExpressionPreviewAfterDelayAsync(CancellationTokenSource cts)
    {
        try
        {
            // Cancelling the token during the 180 ms wait calls off the close.
            await Task.Delay(180, cts.Token);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Cancellation is checked again on the UI thread, since the token may be cancelled
            // after the delay finished.
            if (!cts.IsCancellationRequested && DataContext is ShellViewModel vm)
            {
                vm.CloseUserExpressionPreview();
            }
        });
    }

    // ==================================================
    // Screenshot capture
    // ==================================================

    private async Task CaptureScreenshotAsync()
    {
        // Prevents overlapping captures and requires a shell view model whose composer accepts
        // input.
        if (_isScreenshotCaptureActive || DataContext is not ShellViewModel vm || !vm.IsComposerInputEnabled)
        {
            return;
        }

        TopLevel? topLevel = TopLevel.GetTopLevel(this);
        var clipboard = topLevel?.Clipboard;
        if (clipboard is null)
        {
            // The capture service needs the clipboard, so without one the user gets the generic
            // failure message.
            vm.ShowUserMessage(LocalizedText.T("截图失败，请稍后重试"));
            return;
        }

        _isScreenshotCaptureActive = true;
        // The conversation and channel composer are remembered to detect a switch before sending.
        ConversationItemViewModel? conversation = vm.SelectedConversation;
        ChannelsPageViewModel? channelComposer = vm.ActiveChannelComposer;
        ScreenshotButton.IsEnabled = false;
        ScreenshotOptionsButton.IsEnabled = false;
        ScreenshotOptionsPopup.IsOpen = false;
        Window? window = topLevel as Window;
        WindowState previousWindowState = window?.WindowState ?? WindowState.Normal;
        bool windowMinimized = false;

        ScreenshotCaptureResult capture;
        try
        {
            // Yields at Background priority so pending UI work, such as closing the options popup,
            // runs before capture; macOS gets an extra 80 ms.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            if (OperatingSystem.IsMacOS())
            {
                await Task.Delay(80);
            }

            if (vm.HideWindowWhenTakingScreenshot && window is not null)
            {
                window.WindowState = WindowState.Minimized;
                windowMinimized = true;
                // Gives the minimize time to take effect, longer on macOS.
                await Task.Delay(OperatingSystem.IsMacOS() ? 360 : 180);
            }

            capture = await ScreenshotCaptureService.CaptureRegionAsync(window, clipboard, CancellationToken.None);
        }
        finally
        {
            // Runs even if capture throws: the window state is restored, the buttons are
            // re-enabled and the window is reactivated.
            if (window is not null && windowMinimized)
            {
                window.WindowState = previousWindowState;
            }

            _isScreenshotCaptureActive = false;
            ScreenshotButton.IsEnabled = true;
            ScreenshotOptionsButton.IsEnabled = true;
            window?.Activate();
        }

        // A user cancel only returns focus to the input, with no message.
        if (capture.Status == ScreenshotCaptureStatus.Cancelled)
        {
            FocusMessageInputIfReady();
            return;
        }

        // Any non-captured status or empty path shows the service's error, or the generic text
        // when the error is blank.
        if (capture.Status != ScreenshotCaptureStatus.Captured || string.IsNullOrWhiteSpace(capture.FilePath))
        {
            vm.ShowUserMessage(string.IsNullOrWhiteSpace(capture.ErrorMessage)
                ? LocalizedText.T("截图失败，请稍后重试")
                : capture.ErrorMessage);
            return;
        }

        string imagePath = capture.FilePath;
        try
        {
            if (window is not null)
            {
                // With a window, the editor dialog decides; a false result or an empty output path
                // abandons the send. Without a window, the raw capture is used.
                var editor = new ScreenshotEditorWindow(capture.FilePath);
                if (!await editor.ShowDialog<bool>(window) || string.IsNullOrWhiteSpace(editor.OutputFilePath))
                {
                    return;
                }

                imagePath = editor.OutputFilePath;
            }

            await CopyScreenshotToClipboardAsync(clipboard, imagePath);
            // The image is already on the clipboard, but it is not sent if the view model,
            // conversation or channel changed during editing.
            if (DataContext != vm || conversation != vm.SelectedConversation || channelComposer != vm.ActiveChannelComposer)
            {
                return;
            }

            if (await vm.SendImageMessageAsync(imagePath))
            {
                FocusMessageInputIfReady();
            }
        }
        finally
        {
            // Runs on every path, including early returns. It deletes the capture, and also the
            // edited file when its path differs, compared case-insensitively.
            ScreenshotCaptureService.DeleteTemporaryCapture(capture.FilePath);
            if (!string.Equals(imagePath, capture.FilePath, StringComparison.OrdinalIgnoreCase))
            {
                ScreenshotCaptureService.DeleteTemporaryCapture(imagePath);
            }
        }
    }
}
