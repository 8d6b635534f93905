/*
 * Runs the hold-to-talk voice overlay and several chat-view helpers. Pointer press, move and
 * release drive the recorder through starting, recording, and then send or cancel. These steps
 * share the press, recording, busy and pending-release flags, a request id and a startup
 * cancellation source, so a stale startup can detect that it was superseded. A timer animates the
 * overlay and ends a recording at 60 seconds. The remaining handlers run the sticker preview popup
 * and its delayed close, copy the chat name, and open file pickers for stickers, group avatars and
 * media. One handler renders the group QR card to a PNG file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using QuadaLio.Localization;
using QuadaLio.Controls;
using QuadaLio.ViewModels;
using System.Threading;
using System.Threading.Tasks;
using LibVLCSharp.Shared;

namespace QuadaLio.Views;

public partial class ChatWorkspaceView : UserControl
{
    /// <summary>
    /// Only works while a press is active and the recorder is recording or starting. Downward drag,
    /// divided by VoiceSlideCancelThreshold and clamped to 0..1, sets the cancel progress, and
    /// reaching 1 arms the cancel.
    /// </summary>
    private void OnVoiceRecordHoldPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isVoicePressActive || (!_isVoiceRecording && !_isVoiceRecorderBusy))
        {
            return;
        }

        e.Handled = true;
        var position = e.GetPosition(VoiceRecordOverlay);
        // Moving above the start point gives a negative delta, which is clamped to 0, so an upward
        // drag never counts toward cancelling.
        var dragDistance = Math.Max(0, position.Y - _voicePressStartPoint.Y);
        var progress = Math.Clamp(dragDistance / VoiceSlideCancelThreshold, 0, 1);
        var shouldCancel = progress >= 1;
        // This is recomputed on every move, so dragging back above the threshold disarms a cancel
        // before the pointer is released.
        _voiceSlideCancelRequested = shouldCancel;
        UpdateVoiceCancelTarget(progress, shouldCancel);

        if (shouldCancel)
        {
            VoiceRecorderTitle.Text = LocalizedText.T("正在录音");
            SetVoiceRecorderStatus(LocalizedText.T("松手后取消发送"));
            SetVoiceCancelHint(isCancelState: true, text: LocalizedText.T("松手后取消发送"), progress: progress);
        }
        else
        {
            // While the microphone is still starting, the title and status ask for permission
            // instead of showing the recording prompt.
            VoiceRecorderTitle.Text = _isVoiceRecording
                ? LocalizedText.T("正在录音")
                : LocalizedText.T("正在启动麦克风");
            SetVoiceRecorderStatus(_isVoiceRecording
                ? LocalizedText.T("松开发送，下滑到 X 后取消")
                : LocalizedText.T("请允许麦克风权限"));
            SetVoiceCancelHint(isCancelState: false, text: LocalizedText.T("继续下滑到 X"), progress: progress);
        }
    }

    /// <summary>
    /// The send-or-cancel choice comes from the cancel flag left by the last pointer move.
    /// </summary>
    private async void OnVoiceRecordHoldPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_isVoicePressActive && !_isVoiceRecording && !_isVoiceRecorderBusy)
        {
            return;
        }

        e.Handled = true;
        e.Pointer.Capture(null);

        var shouldSend = !_voiceSlideCancelRequested;
        _isVoicePressActive = false;
        // If the pointer is released before the recorder has started, the startup is aborted and
        // nothing is recorded. The two messages differ only by whether the user had slid to
        // cancel.
        if (_isVoiceRecorderBusy && !_isVoiceRecording)
        {
            await CancelVoiceRecordingStartupAsync(shouldSend
                ? LocalizedText.T("已松开，录音取消")
                : LocalizedText.T("录音已取消"));
            return;
        }

        // When recording has begun, finishing goes through ToggleVoiceRecordingAsync, with
        // shouldSend choosing between send and discard.
        await ToggleVoiceRecordingAsync(shouldSend);
    }

    /// <summary>
    /// Losing capture during a press is handled like a release and keeps the slide-cancel decision.
    /// A startup that is still pending is always aborted.
    /// </summary>
    private async void OnVoiceRecordHoldPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (!_isVoicePressActive)
        {
            return;
        }

        var shouldSend = !_voiceSlideCancelRequested;
        _isVoicePressActive = false;
        if (_isVoiceRecorderBusy && !_isVoiceRecording)
        {
            await CancelVoiceRecordingStartupAsync(LocalizedText.T("录音已取消"));
            return;
        }

        await ToggleVoiceRecordingAsync(shouldSend);
    }

    /// <summary>
    /// The busy flag prevents overlapping starts. Each start gets its own cancellation source and
    /// request id, so code after the await can tell whether it was cancelled or superseded.
    /// Example: a start takes id 3, the user releases, and CancelVoiceRecordingStartupAsync raises
    /// the id to 4; the check after StartAsync then sees the mismatch and releases the recorder.
    /// </summary>
    private async Task BeginHoldVoiceRecordingAsync()
    {
        if (_isVoiceRecorderBusy)
        {
            return;
        }

        _isVoiceRecorderBusy = true;
        var startupCts = new CancellationTokenSource();
        _voiceRecordingStartCts = startupCts;
        int requestId = ++_voiceRecordingRequestId;
        ShowVoiceRecordDialog();
        VoiceRecorderTitle.Text = LocalizedText.T("正在启动麦克风");
        SetVoiceRecorderStatus(LocalizedText.T("请允许麦克风权限"));

        try
        {
            await _voiceRecorder.StartAsync(startupCts.Token);
            // Any one of these means the recording is no longer wanted: the token was cancelled,
            // the press ended, or the id has moved on.
            if (startupCts.IsCancellationRequested || !_isVoicePressActive || requestId != _voiceRecordingRequestId)
            {
                _voiceRecorder.Cancel();
                // A newer start that replaced this one's source owns the flags and the overlay;
                // this one only releases the recorder.
                if (!ReferenceEquals(_voiceRecordingStartCts, startupCts))
                {
                    return;
                }

                _isVoiceRecording = false;
                _isVoicePressActive = false;
                _voiceReleaseRequested = false;
                _voiceReleaseShouldSend = true;
                ResetVoiceOverlayVisuals();
                VoiceRecorderTitle.Text = LocalizedText.T("录音已取消");
                SetVoiceRecorderStatus(LocalizedText.T("录音已取消"));
                await HideVoiceRecordOverlayAfterAsync(650);
                return;
            }

            // The previous recording's path and duration are cleared so that an old file cannot be
            // taken for this one.
            _recordedVoicePath = null;
            _recordedVoiceDurationSeconds = 0;
            // The timer tick measures elapsed time and the 60-second cap from this start time.
            _voiceRecordStartedAt = DateTimeOffset.UtcNow;
            _isVoiceRecording = true;
            // The pointer was released while the microphone was starting.
            // ToggleVoiceRecordingAsync stored that intent instead of acting on it, so it is
            // applied now that recording has really begun.
            if (_voiceReleaseRequested)
            {
                await ToggleVoiceRecordingAsync(_voiceReleaseShouldSend);
                return;
            }
            VoiceRecorderTitle.Text = LocalizedText.T("正在录音");
            VoiceRecorderDurationText.Text = "0''";
            VoiceRecorderWaveform.Progress = 0;
            SetVoiceRecorderStatus(LocalizedText.T("松开发送，下滑到 X 后取消"));
            // The timer starts only after the recorder is really running.
            _voiceRecordTimer.Start();
        }
        catch (Exception ex)
        {
            // An exception after cancellation is the result of the abort, so it is shown as a
            // cancel rather than as a failure.
            if (startupCts.IsCancellationRequested)
            {
                _voiceRecorder.Cancel();
                if (!ReferenceEquals(_voiceRecordingStartCts, startupCts))
                {
                    return;
                }

                _isVoiceRecording = false;
                _isVoicePressActive = false;
                _voiceReleaseRequested = false;
                _voiceReleaseShouldSend = true;
                ResetVoiceOverlayVisuals();
                VoiceRecorderTitle.Text = LocalizedText.T("录音已取消");
                SetVoiceRecorderStatus(LocalizedText.T("录音已取消"));
                await HideVoiceRecordOverlayAfterAsync(650);
                return;
            }

            // On a real failure, every press and recording flag is reset. The error text stays
            // visible for 900 ms, longer than the 650 ms used for a cancel.
            _voiceReleaseRequested = false;
            _voiceReleaseShouldSend = true;
            _isVoicePressActive = false;
            _voiceRecorder.Cancel();
            _voiceRecordTimer.Stop();
            _isVoiceRecording = false;
            VoiceRecorderTitle.Text = LocalizedText.T("录音失败");
            SetVoiceRecorderStatus(FormatRecordingError(ex));
            await HideVoiceRecordOverlayAfterAsync(900);
        }
        finally
        {
            // While the field still holds this start's source, the field and the busy flag are
            // cleared on every path (success, cancel or failure), so the next press can start
            // again; a newer start that replaced the source owns the flag.
            if (ReferenceEquals(_voiceRecordingStartCts, startupCts))
            {
                _voiceRecordingStartCts = null;
                _isVoiceRecorderBusy = false;
            }

            // The source is disposed on every path, after the field stops pointing at it whenever
            // it still pointed at this start's source.
            startupCts.Dispose();
        }
    }

    /// <summary>
    /// Elapsed time drives the duration text, the waveform and the pulsing dot. Example: at 2.5 s
    /// the text reads 2'', the waveform duration is 2, and the waveform progress is (2500 % 1200) /
    /// 1200, about 0.083.
    /// </summary>
    private void OnVoiceRecordTimerTick(object? sender, EventArgs e)
    {
        if (!_isVoiceRecording)
        {
            return;
        }

        var elapsed = DateTimeOffset.UtcNow - _voiceRecordStartedAt;
        // The cap ends the press and finishes the recording, which is sent unless the slide-cancel
        // is armed.
        if (elapsed.TotalSeconds >= 60)
        {
            _isVoicePressActive = false;
            // The press flag is cleared first, so the capture-lost handler, which needs an active
            // press, returns early. The task is not awaited because this handler is synchronous.
            _ = ToggleVoiceRecordingAsync(!_voiceSlideCancelRequested);
            return;
        }

        var seconds = Math.Max(0, (int)Math.Floor(elapsed.TotalSeconds));
        VoiceRecorderDurationText.Text = FormatVoiceDuration(seconds);
        // The waveform duration has a floor of 1, so it is never zero during the first second.
        VoiceRecorderWaveform.DurationSeconds = Math.Max(1, seconds);
        VoiceRecorderWaveform.Progress = (elapsed.TotalMilliseconds % 1200) / 1200.0;
        // Dot opacity swings between 0.32 and 1, and pulse opacity between 0.06 and 0.14, each on
        // its own sine period.
        VoiceRecordingDot.Opacity = 0.32 + 0.68 * Math.Abs(Math.Sin(elapsed.TotalMilliseconds / 240.0));
        VoiceRecordingPulse.Opacity = 0.06 + 0.08 * Math.Abs(Math.Sin(elapsed.TotalMilliseconds / 320.0));
        // The status is rewritten only while cancel is not armed, so the tick does not overwrite
        // the cancel warning set by the move handler.
        if (!_voiceSlideCancelRequested)
        {
            SetVoiceRecorderStatus(LocalizedText.T("松开发送，下滑到 X 后取消"));
        }

        // The pulse scales between 1 and 1.08 using the same sine as its opacity, so size and fade
        // stay in step. It scales only when its transform is a ScaleTransform.
        if (VoiceRecordingPulse.RenderTransform is ScaleTransform scale)
        {
            var wave = 1 + 0.08 * Math.Abs(Math.Sin(elapsed.TotalMilliseconds / 320.0));
            scale.ScaleX = wave;
            scale.ScaleY = wave;
        }
    }

    /// <summary>
    /// The version counter goes up on every show and hide, so each appearance of the overlay gets a
    /// distinct number.
    /// </summary>
    private void ShowVoiceRecordOverlay(string title, string status)
    {
        _voiceRecorderOverlayVersion++;
        VoiceRecordOverlay.IsVisible = true;
        VoiceRecordOverlay.Opacity = 1;
        VoiceRecorderTitle.Text = title;
        VoiceRecorderStatusText.Text = status;
    }

    /// <summary>
    /// Clears any slide-cancel and pending release, and defaults the choice to send. With progress
    /// -1, SetVoiceCancelHint shows the cancel target at rest when called during a startup, because
    /// busy is already true by then.
    /// </summary>
    private void ShowVoiceRecordDialog()
    {
        _voiceSlideCancelRequested = false;
        _voiceReleaseRequested = false;
        _voiceReleaseShouldSend = true;
        VoiceRecordHoldButton.IsEnabled = true;
        ResetVoiceOverlayVisuals();
        ShowVoiceRecordOverlay(LocalizedText.T("按住说话"), LocalizedText.T("按住按钮开始录音"));
        SetVoiceCancelHint(isCancelState: false, text: LocalizedText.T("录音时下滑到 X 后取消"), progress: -1);
    }

    /// <summary>
    /// Presses inside the card are left to its own controls. A backdrop press is consumed, and it
    /// closes the overlay only when nothing is recording or starting.
    /// </summary>
    private void OnVoiceRecordOverlayPressed(object? sender, PointerPressedEventArgs e)
    {
        if (IsPointerInside(VoiceRecordCard, e))
        {
            return;
        }

        e.Handled = true;
        if (_isVoiceRecording || _isVoiceRecorderBusy)
        {
            return;
        }

        HideVoiceRecordOverlay();
    }

    private void OnVoiceRecordCloseClicked(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // While a recording is running or starting, the close button does nothing, so the overlay
        // cannot disappear while the recorder is active.
        if (_isVoiceRecording || _isVoiceRecorderBusy)
        {
            return;
        }

        HideVoiceRecordOverlay();
    }

    /// <summary>
    /// Hides only the visuals and leaves the recorder and its flags as they are.
    /// </summary>
    private void HideVoiceRecordOverlay()
    {
        _voiceRecorderOverlayVersion++;
        VoiceRecordOverlay.Opacity = 0;
        VoiceRecordOverlay.IsVisible = false;
        VoiceRecordHoldButton.IsEnabled = true;
    }

    /// <summary>
    /// Raising the id and cancelling the source both make the check after
    /// BeginHoldVoiceRecordingAsync's await fail. Busy is cleared here so a new press can start at
    /// once.
    /// </summary>
    private async Task CancelVoiceRecordingStartupAsync(string status)
    {
        _voiceRecordingRequestId++;
        _voiceRecordingStartCts?.Cancel();
        _voiceRecorder.Cancel();
        _voiceRecordTimer.Stop();
        _isVoicePressActive = false;
        _voiceReleaseRequested = false;
        _voiceReleaseShouldSend = true;
        _voiceSlideCancelRequested = false;
        _isVoiceRecording = false;
        _isVoiceRecorderBusy = false;
        // Progress -1 hides the cancel target and gives back the close button.
        UpdateVoiceCancelTarget(-1, false);
        ShowVoiceRecordOverlay(LocalizedText.T("录音已取消"), status);
        await HideVoiceRecordOverlayAfterAsync(650);
    }

    /// <summary>
    /// Tears everything down without a message and hides the overlay immediately. When asked, it
    /// also deletes the recorded file.
    /// </summary>
    private void CancelVoiceRecording(bool deleteRecordedFile)
    {
        _voiceRecordingRequestId++;
        _voiceRecordingStartCts?.Cancel();
        _voiceRecordTimer.Stop();
        _isVoicePressActive = false;
        _voiceReleaseRequested = false;
        _voiceReleaseShouldSend = true;
        _voiceSlideCancelRequested = false;
        _isVoiceRecording = false;
        _isVoiceRecorderBusy = false;
        _voiceRecorder.Cancel();
        ResetVoiceOverlayVisuals();
        VoiceRecordOverlay.Opacity = 0;
        VoiceRecordOverlay.IsVisible = false;
        VoiceRecordHoldButton.IsEnabled = true;

        if (deleteRecordedFile)
        {
            DeleteRecordedVoiceFile();
        }
    }

    /// <summary>
    /// Puts the animated parts back at the resting values the timer tick starts from.
    /// </summary>
    private void ResetVoiceOverlayVisuals()
    {
        VoiceRecordingDot.Opacity = 0;
        VoiceRecordingPulse.Opacity = 0.08;

        if (VoiceRecordingPulse.RenderTransform is ScaleTransform scale)
        {
            scale.ScaleX = 1;
            scale.ScaleY = 1;
        }

        VoiceRecorderWaveform.Progress = 0;
        VoiceRecorderWaveform.DurationSeconds = 1;
        VoiceRecorderDurationText.Text = "0''";
        SetVoiceCancelHint(isCancelState: false, text: LocalizedText.T("录音时下滑到 X 后取消"), progress: -1);
    }

    private void SetVoiceRecorderStatus(string text)
    {
        VoiceRecorderStatusText.Text = text;
    }

    /// <summary>
    /// A progress below zero means none was given. While a press, recording or startup is active,
    /// the target is then shown at 0, or at 1 in the cancel state; otherwise -1 hides it.
    /// </summary>
    private void SetVoiceCancelHint(bool isCancelState, string text, double progress = -1)
    {
        VoiceRecordCancelHintText.Text = text;
        VoiceRecordCancelHint.Background = isCancelState
            ? VoiceCancelActiveBackground
            : VoiceCancelIdleBackground;
        VoiceRecordCancelHintText.Foreground = isCancelState
            ? VoiceCancelActiveForeground
            : VoiceCancelIdleForeground;
        VoiceRecordStatusPill.Background = isCancelState
            ? VoiceStatusActiveBackground
            : VoiceStatusIdleBackground;
        VoiceRecorderStatusText.Foreground = isCancelState
            ? VoiceCancelActiveForeground
            : VoiceCancelIdleForeground;

        var showTarget = _isVoicePressActive || _isVoiceRecording || _isVoiceRecorderBusy;
        var normalized = progress >= 0
            ? progress
            : (showTarget ? (isCancelState ? 1 : 0) : -1);
        UpdateVoiceCancelTarget(normalized, isCancelState);
    }

    /// <summary>
    /// A negative progress hides the target and restores the close button. Otherwise the close
    /// button is hidden, and the target grows from 48 to 58, rises from offset 14 to -4 and fades
    /// in from 0.52 to 1. Example: at progress 0.5 the size is 53, the corner radius 26.5, the
    /// offset 5 and the opacity 0.76.
    /// </summary>
    private void UpdateVoiceCancelTarget(double progress, bool isCancelState)
    {
        if (progress < 0)
        {
            VoiceRecordCloseButton.IsEnabled = true;
            VoiceRecordCloseButton.Opacity = 1;
            VoiceRecordCancelTarget.Opacity = 0;
            VoiceRecordCancelTarget.Width = 48;
            VoiceRecordCancelTarget.Height = 48;
            VoiceRecordCancelTarget.CornerRadius = new CornerRadius(24);
            SetVoiceCancelTargetOffset(14);
            VoiceRecordCancelTarget.Background = VoiceCancelIdleBackground;
            VoiceRecordCancelTarget.BorderBrush = VoiceCancelIdleBorder;
            VoiceRecordCancelIcon.Stroke = VoiceCancelIdleForeground;
            return;
        }

        progress = Math.Clamp(progress, 0, 1);
        VoiceRecordCloseButton.IsEnabled = false;
        VoiceRecordCloseButton.Opacity = 0;

        // Setting the corner radius to half the size keeps the target a circle at every size.
        var size = 48 + progress * 10;
        VoiceRecordCancelTarget.Opacity = 0.52 + progress * 0.48;
        VoiceRecordCancelTarget.Width = size;
        VoiceRecordCancelTarget.Height = size;
        VoiceRecordCancelTarget.CornerRadius = new CornerRadius(size / 2);
        SetVoiceCancelTargetOffset(14.0 - progress * 18);
        VoiceRecordCancelTarget.Background = isCancelState
            ? VoiceCancelActiveBackground
            : VoiceCancelIdleBackground;
        VoiceRecordCancelTarget.BorderBrush = isCancelState
            ? VoiceCancelActiveBorder
            : VoiceCancelIdleBorder;
        VoiceRecordCancelIcon.Stroke = isCancelState
            ? VoiceCancelActiveForeground
            : VoiceCancelIdleForeground;
    }

    /// <summary>
    /// The offset is applied only when the target's RenderTransform is a TranslateTransform;
    /// otherwise it is skipped silently.
    /// </summary>
    private void SetVoiceCancelTargetOffset(double y)
    {
        if (VoiceRecordCancelTarget.RenderTransform is TranslateTransform transform)
        {
            transform.Y = y;
        }
    }

    /// <summary>
    /// Path and duration are reset even when the delete fails, because TryDeleteFile swallows
    /// errors.
    /// </summary>
    private void DeleteRecordedVoiceFile()
    {
        TryDeleteFile(_recordedVoicePath);
        _recordedVoicePath = null;
        _recordedVoiceDurationSeconds = 0;
    }

    /// <summary>
    /// Values below 0 show as 0 and values above MaxVoiceRecordingSeconds show as that maximum,
    /// followed by two apostrophes.
    /// </summary>
    private static string FormatVoiceDuration(int seconds)
    {
        var clamped = Math.Clamp(seconds, 0, MaxVoiceRecordingSeconds);
        return $"{clamped}''";
    }

    private static string FormatRecordingError(Exception ex)
    {
        // A null or blank exception message falls back to a fixed message about microphone
        // permission.
        var message = ex.Message?.Trim();
        return string.IsNullOrWhiteSpace(message)
            ? "录音失败，请检查麦克风权限。"
            : message;
    }

    /// <summary>
    /// A blank path is ignored, a missing file is skipped, and any exception from the delete is
    /// swallowed.
    /// </summary>
    private static void TryDeleteFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only user-sticker buttons open the preview, anchored to the hovered button. Any pending
    /// close is cancelled first, so moving between stickers keeps the popup open.
    /// </summary>
    private void OnMyExpressionPointerEntered(object? sender, PointerEventArgs e)
    {
        if (DataContext is not ShellViewModel viewModel ||
            sender is not Button button ||
            button.Tag is not ComposerExpressionItemViewModel expression ||
            expression.Kind != ComposerExpressionKind.UserSticker)
        {
            return;
        }

        CancelExpressionPreviewClose();
        UserExpressionPreviewPopup.PlacementTarget = button;
        viewModel.ShowUserExpressionPreview(expression);
    }

    private void OnExpressionPreviewPointerEntered(object? sender, PointerEventArgs e)
    {
        CancelExpressionPreviewClose();
    }

    private void OnExpressionPreviewPointerExited(object? sender, PointerEventArgs e)
    {
        // Leaving the preview starts a 180 ms close. Entering the preview or a sticker within that
        // time cancels it.
        ScheduleExpressionPreviewClose();
    }

    /// <summary>
    /// Releasing the right button opens a one-item delete menu at the pointer. Releasing the left
    /// button outside any button closes the preview, while buttons inside it keep their own clicks.
    /// </summary>
    private void OnUserExpressionPreviewPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (DataContext is not ShellViewModel viewModel)
        {
            return;
        }

        var point = e.GetCurrentPoint(UserExpressionPreviewRoot);
        if (point.Properties.PointerUpdateKind == PointerUpdateKind.RightButtonReleased)
        {
            // The pending close is cancelled so the preview stays open while the menu is shown.
            CancelExpressionPreviewClose();
            GroupMemberMenuHost.ShowAt(
                e.GetPosition(RootSurface),
                [
                    new FloatingContextMenuItem(
                        "删除",
                        RevokeIcon,
                        () => _ = viewModel.DeletePreviewUserExpressionAsync())
                ]);
            e.Handled = true;
            return;
        }

        if (point.Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonReleased &&
            !IsSourceInsideButton(e.Source))
        {
            viewModel.CloseUserExpressionPreview();
            e.Handled = true;
        }
    }

    private async void OnDeletePreviewExpressionClicked(object? sender, RoutedEventArgs e)
    {
        // The pending close is cancelled first, so the preview cannot close while the delete is
        // running.
        CancelExpressionPreviewClose();
        if (DataContext is ShellViewModel viewModel)
        {
            await viewModel.DeletePreviewUserExpressionAsync();
        }

        e.Handled = true;
    }

    /// <summary>
    /// Blank text or a missing clipboard does nothing. The early returns leave the event unhandled.
    /// </summary>
    private async void OnCopyChatNameClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ShellViewModel viewModel)
        {
            return;
        }

        var text = viewModel.ChatCopyText?.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(text);
        }

        e.Handled = true;
    }

    /// <summary>
    /// The source is cancelled and dropped from the field but not disposed.
    /// </summary>
    private void CancelExpressionPreviewClose()
    {
        _expressionPreviewCloseCts?.Cancel();
        _expressionPreviewCloseCts = null;
    }

    /// <summary>
    /// Each call replaces the previous pending close. The delay runs on the thread pool and then
    /// posts to the UI thread.
    /// </summary>
    private void ScheduleExpressionPreviewClose()
    {
        CancelExpressionPreviewClose();
        var cts = new System.Threading.CancellationTokenSource();
        _expressionPreviewCloseCts = cts;
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(180), cts.Token);
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // The check is repeated on the UI thread, because a cancel can arrive after
                    // the delay ends but before the posted work runs.
                    if (cts.IsCancellationRequested)
                    {
                        return;
                    }

                    // The close happens only when the view model has no PreviewUserExpression.
                    if (DataContext is ShellViewModel viewModel &&
                        viewModel.PreviewUserExpression is null)
                    {
                        viewModel.CloseUserExpressionPreview();
                    }
                });
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    /// <summary>
    /// Only a picked file that has a local path is uploaded; entries without one are ignored.
    /// </summary>
    private async Task PickAndUploadLocalExpressionAsync(ShellViewModel viewModel)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider is not { } storage)
        {
            return;
        }

        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = QuadaLio.Localization.LocalizedText.T("添加本地表情"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(QuadaLio.Localization.LocalizedText.T("图片"))
                {
                    Patterns = ["*.jpg", "*.jpeg", "*.png", "*.gif", "*.webp", "*.bmp", "*.avif"],
                    AppleUniformTypeIdentifiers = ["public.image"],
                    MimeTypes = ["image/*"]
                }
            ]
        });

        var filePath = files.FirstOrDefault()?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(filePath))
        {
            await viewModel.UploadLocalExpressionAsync(filePath);
        }
    }

    /// <summary>
    /// Walks up from the event source through its visual parents and returns true if the source or
    /// any ancestor is a Button.
    /// </summary>
    private static bool IsSourceInsideButton(object? source)
    {
        for (Visual? visual = source as Visual; visual is not null; visual = visual.GetVisualParent() as Visual)
        {
            if (visual is Button)
            {
                return true;
            }
        }

        return false;
    }

    private async void OnUploadGroupAvatarClicked(object? sender, RoutedEventArgs e)
    {
        // The event is marked handled before any check, so the click does not bubble up even when
        // nothing happens.
        e.Handled = true;

        if (DataContext is not ShellViewModel viewModel)
        {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider is not { } storage)
        {
            return;
        }

        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = QuadaLio.Localization.LocalizedText.T("修改群头像"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(QuadaLio.Localization.LocalizedText.T("图片"))
                {
                    // This list accepts heic and heif but not avif, unlike the sticker picker's
                    // list.
                    Patterns = ["*.jpg", "*.jpeg", "*.png", "*.webp", "*.bmp", "*.gif", "*.heic", "*.heif"],
                    AppleUniformTypeIdentifiers = ["public.image"],
                    MimeTypes = ["image/*"]
                }
            ]
        });

        var filePath = files.FirstOrDefault()?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(filePath))
        {
            await viewModel.UploadGroupAvatarAsync(filePath);
        }
    }

    /// <summary>
    /// Saves the QR card as it is currently rendered. This needs visible QR content and a card with
    /// laid-out, non-zero bounds.
    /// </summary>
    private async void OnDownloadGroupQrClicked(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;

        if (DataContext is not ShellViewModel viewModel ||
            !viewModel.IsGroupQrContentVisible)
        {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider is null ||
            GroupQrCard.Bounds.Width <= 0 ||
            GroupQrCard.Bounds.Height <= 0)
        {
            return;
        }

        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = QuadaLio.Localization.LocalizedText.T("保存群二维码"),
            SuggestedFileName = viewModel.GroupQrDownloadFileName,
            DefaultExtension = "png",
            FileTypeChoices =
            [
                new FilePickerFileType(QuadaLio.Localization.LocalizedText.T("PNG 图片"))
                {
                    Patterns = ["*.png"],
                    AppleUniformTypeIdentifiers = ["public.png"],
                    MimeTypes = ["image/png"]
                }
            ]
        });
        if (file is null)
        {
            return;
        }

        // Bounds are rounded up with a minimum of 1 and rendered at 96 DPI, one pixel per unit.
        // Example: 240.3 × 300 gives a 241 × 300 bitmap.
        var pixelSize = new PixelSize(
            Math.Max(1, (int)Math.Ceiling(GroupQrCard.Bounds.Width)),
            Math.Max(1, (int)Math.Ceiling(GroupQrCard.Bounds.Height)));
        using var bitmap = new RenderTargetBitmap(pixelSize, new Vector(96, 96));
        bitmap.Render(GroupQrCard);

        await using var stream = await file.OpenWriteAsync();
        if (stream.CanSeek)
        {
            // The stream is truncated first, so replacing a larger file leaves no old bytes after
            // the PNG.
            stream.SetLength(0);
        }

        bitmap.Save(stream);
    }

    /// <summary>
    /// The view model, conversation and channel composer are captured before the picker opens. If
    /// any of them has changed by the time a file is picked, the file is dropped so it is not sent
    /// to another chat. Input focus returns only when sendAsync reports success.
    /// </summary>
    private async Task PickAndSendMediaAsync(
        string title,
        IReadOnlyList<FilePickerFileType> fileTypes,
        Func<string, Task<bool>> sendAsync)
    {
        var vm = DataContext as ShellViewModel;
        var target = vm?.SelectedConversation;
        var channel = vm?.ActiveChannelComposer;
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider is not { } storage)
        {
            return;
        }

        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = fileTypes
        });

        var filePath = files.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(filePath) ||
            !ReferenceEquals(vm, DataContext) ||
            !ReferenceEquals(target, vm?.SelectedConversation) ||
            !ReferenceEquals(channel, vm?.ActiveChannelComposer))
        {
            return;
        }

        if (await sendAsync(filePath))
        {
            FocusMessageInputIfReady();
        }
    }
}
