/*
 * Implements clipboard copy for the chat peer name and the composer selection, the end of a voice
 * recording, and clicks on expression items, group members and message avatars. Voice recording
 * state lives in shared fields: _isVoiceRecording, _isVoiceRecorderBusy and the release flags
 * decide whether a stop call runs now or is only remembered. _voiceRecorderOverlayVersion is read
 * before a delayed overlay hide, so a stale timer leaves a newer overlay alone. Menu handlers read
 * position and permissions from ShellViewModel and pass them to menu hosts or helpers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using QuadaLio.Controls;
using QuadaLio.Localization;
using QuadaLio.Media;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

public partial class ChatWorkspaceView : UserControl
{
    /// <summary>
    /// Copies the selected part of the peer name, or the whole name when nothing is selected;
    /// whitespace-only text is skipped, and errors are swallowed.
    /// </summary>
    private async Task CopyChatPeerNameAsync()
    {
        try
        {
            var text = !string.IsNullOrEmpty(ChatPeerNameTextBlock.SelectedText)
                ? ChatPeerNameTextBlock.SelectedText
                : ChatPeerNameTextBlock.Text;
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
            {
                await clipboard.SetTextAsync(text);
            }
        }
        catch
        {
        }
        finally
        {
            // Runs on early return and on failure too, so the name block always gets focus back.
            ChatPeerNameTextBlock.Focus();
        }
    }

    /// <summary>
    /// Uses IsNullOrEmpty rather than IsNullOrWhiteSpace, so a selection of spaces is still copied,
    /// unlike the peer name above.
    /// </summary>
    private async Task CopyMessageInputSelectionAsync()
    {
        try
        {
            var text = GetMessageInputSelectedText();
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
            {
                await clipboard.SetTextAsync(text);
            }
        }
        catch
        {
        }
        finally
        {
            MessageInput.Focus();
        }
    }

    private async Task ToggleVoiceRecordingAsync(bool send)
    {
        // When no recording is active but the recorder is busy, only the release request and its
        // send choice are stored; with neither, the call does nothing.
        if (!_isVoiceRecording)
        {
            if (_isVoiceRecorderBusy)
            {
                _voiceReleaseRequested = true;
                _voiceReleaseShouldSend = send;
            }

            return;
        }

        // Flags flip before the first await, so a second call during StopAsync takes the busy
        // branch instead of stopping the recorder twice.
        _voiceRecordTimer.Stop();
        _isVoiceRecording = false;
        _isVoiceRecorderBusy = true;
        _voiceReleaseRequested = false;
        SetVoiceRecorderStatus(send ? LocalizedText.T("正在整理语音...") : LocalizedText.T("正在取消..."));
        UpdateVoiceCancelTarget(-1, false);

        try
        {
            // Measured before awaiting StopAsync, so stop latency does not count toward the
            // minimum length.
            var duration = DateTimeOffset.UtcNow - _voiceRecordStartedAt;

            var result = await _voiceRecorder.StopAsync(CancellationToken.None);

            if (duration.TotalSeconds < MinVoiceRecordingSeconds)
            {
                TryDeleteFile(result.FilePath);
                ShowVoiceRecordOverlay(LocalizedText.T("说话时间太短"), LocalizedText.T("请按住说话后再松开"));
                await HideVoiceRecordOverlayAfterAsync(900);
                return;
            }

            _recordedVoicePath = result.FilePath;
            // Clamps the reported length, e.g. 0.4 becomes 1, and anything above
            // MaxVoiceRecordingSeconds is capped.
            _recordedVoiceDurationSeconds = Math.Clamp(result.DurationSeconds, 1, MaxVoiceRecordingSeconds);
            VoiceRecorderDurationText.Text = FormatVoiceDuration(_recordedVoiceDurationSeconds);
            VoiceRecorderWaveform.Progress = 1;

            if (!send)
            {
                ShowVoiceRecordOverlay(LocalizedText.T("录音已取消"), LocalizedText.T("没有发送"));
                SetVoiceCancelHint(false, LocalizedText.T("已取消"), -1);
                await HideVoiceRecordOverlayAfterAsync(700);
                return;
            }

            // Sends only if the composer in _recordingChannel is still the active one; after a
            // switch to another chat the message is reported as failed.
            if (DataContext is not ShellViewModel shell || !ReferenceEquals(_recordingChannel, shell.ActiveChannelComposer))
            {
                ShowVoiceRecordOverlay(LocalizedText.T("发送失败"), LocalizedText.T("当前聊天窗口不可用"));
                await HideVoiceRecordOverlayAfterAsync(1200);
                return;
            }

            VoiceRecorderTitle.Text = LocalizedText.T("正在发送");
            SetVoiceRecorderStatus(LocalizedText.T("语音上传中..."));
            var sent = await shell.SendVoiceMessageAsync(_recordedVoicePath, _recordedVoiceDurationSeconds);
            if (sent)
            {
                ShowVoiceRecordOverlay(LocalizedText.T("已发送"), FormatVoiceDuration(_recordedVoiceDurationSeconds));
                await HideVoiceRecordOverlayAfterAsync(360);

                FocusMessageInputIfReady();
            }
            else
            {
                ShowVoiceRecordOverlay(LocalizedText.T("发送失败"), LocalizedText.T("请稍后再试"));
                await HideVoiceRecordOverlayAfterAsync(1200);
            }
        }
        catch (Exception ex)
        {
            // Cancels the recorder so a failed stop or send does not leave it running.
            _voiceRecorder.Cancel();
            ShowVoiceRecordOverlay(LocalizedText.T("录音失败"), FormatRecordingError(ex));
            await HideVoiceRecordOverlayAfterAsync(1600);
        }
        finally
        {
            // Every path ends here: flags return to idle, the default release action is reset to
            // send, and the recorded file is deleted whether it was sent or not.
            _isVoiceRecorderBusy = false;
            _isVoicePressActive = false;
            _voiceReleaseRequested = false;
            _voiceReleaseShouldSend = true;
            _voiceSlideCancelRequested = false;
            _isVoiceRecording = false;
            DeleteRecordedVoiceFile();
        }
    }

    /// <summary>
    /// Remembers the overlay version, waits, then hides on the UI thread only if the version is
    /// unchanged.
    /// </summary>
    private async Task HideVoiceRecordOverlayAfterAsync(int delayMilliseconds)
    {
        var version = _voiceRecorderOverlayVersion;
        await Task.Delay(delayMilliseconds);

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (version != _voiceRecorderOverlayVersion)
            {
                return;
            }

            HideVoiceRecordOverlay();
        });
    }

    /// <summary>
    /// An AddLocal item starts the local pick-and-upload flow; any other item runs
    /// UseExpressionItemCommand and refocuses the input.
    /// </summary>
    private async void OnComposerExpressionItemClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ShellViewModel shell
            || sender is not Button { Tag: ComposerExpressionItemViewModel item })
        {
            return;
        }

        if (item.Kind == ComposerExpressionKind.AddLocal)
        {
            await PickAndUploadLocalExpressionAsync(shell);
            e.Handled = true;
            return;
        }

        shell.UseExpressionItemCommand.Execute(item);
        FocusMessageInputIfReady();
        e.Handled = true;
    }

    private async void OnGroupMemberListPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not Control control
            || control.DataContext is not GroupMemberItemViewModel member
            || DataContext is not ShellViewModel shell)
        {
            return;
        }

        var point = e.GetCurrentPoint(control);
        var properties = point.Properties;
        // Only a right-button release opens the member menu; other releases pass through
        // unhandled.
        if (properties.PointerUpdateKind != PointerUpdateKind.RightButtonReleased)
        {
            return;
        }

        e.Handled = true;
        // Taken before any await, so the menu opens where the click happened even after a status
        // refresh.
        var rootPosition = e.GetPosition(RootSurface);
        var canManage = shell.CanShowGroupMemberManagementMenu(member);
        if (shell.ShouldQueryGroupMemberStatusForMenu(member))
        {
            // A null refresh result turns off the management entries instead of trusting stale
            // status.
            var refreshed = await shell.RefreshGroupMemberStatusForMenuAsync(member, true);
            if (refreshed is not null)
            {
                member = refreshed;
                canManage = shell.CanShowGroupMemberManagementMenu(member);
            }
            else
            {
                canManage = false;
            }
        }

        var items = BuildGroupMemberMenuItems(shell, member, canManage);
        GroupMemberMenuHost.ShowAt(rootPosition, items);
    }

    internal async void OnMessageAvatarContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        // Marked handled before the checks, so even an ignored request does not bubble to parent
        // controls.
        e.Handled = true;
        if (sender is not Control control
            || control.DataContext is not ChatMessageItemViewModel message
            || DataContext is not ShellViewModel shell)
        {
            return;
        }

        // Falls back to the origin of RootSurface when the request carries no pointer position,
        // such as a keyboard-triggered menu.
        var position = e.TryGetPosition(RootSurface, out var requestedPosition)
            ? requestedPosition
            : new Point(0, 0);
        await ShowMessageAvatarMenuAsync(shell, message, position);
    }
}
