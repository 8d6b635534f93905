/*
 * Handles pointer and click input on the chat workspace and streams attachment downloads.
 * Right-presses on message items open the avatar menu, and left-presses on notice cards open a
 * payment bill or an external link. Both voice-button handlers run the same conversation and
 * composer checks. The press handler then resets the shared recording fields and captures the
 * pointer before hold recording starts, while the click handler opens a recording dialog instead.
 * The download helper writes an HTTP response into a storage file and reports progress as a ratio
 * from 0 to 1.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using QuadaLio.Localization;
using QuadaLio.Media;
using QuadaLio.ViewModels;
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace QuadaLio.Views;

public partial class ChatWorkspaceView : UserControl
{
    /// <summary>
    /// Acts only when the sender's DataContext is a message and the view's DataContext is the
    /// shell. The menu position is taken relative to RootSurface.
    /// </summary>
    private async void OnMessageListPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control container
            || container.DataContext is not ChatMessageItemViewModel message
            || DataContext is not ShellViewModel shell)
        {
            return;
        }

        var point = e.GetCurrentPoint(container);
        // Accepts either a held right button or an update kind of RightButtonPressed, so the press
        // is caught whichever property reports it.
        if (!point.Properties.IsRightButtonPressed && point.Properties.PointerUpdateKind != PointerUpdateKind.RightButtonPressed)
            return;

        // Marked handled before the await so the press stops routing while the menu opens.
        e.Handled = true;
        await ShowMessageAvatarMenuAsync(shell, message, e.GetPosition(RootSurface));
    }

    private async void OnMessageCardPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control card
            || card.DataContext is not ChatMessageItemViewModel message
            || !message.IsNoticeCardMessage)
        {
            return;
        }

        var point = e.GetCurrentPoint(card);
        if (!point.Properties.IsLeftButtonPressed)
            return;

        // Payment cards with a non-blank bill id take precedence; other notice cards fall through
        // to the link check.
        if (message.IsPaymentCardMessage && !string.IsNullOrWhiteSpace(message.PaymentBillId))
        {
            e.Handled = true;
            await ShowPaymentBillDetailAsync(message.PaymentBillId);
            return;
        }

        // Marked handled only when the link actually opened, so a failed open lets the press keep
        // routing.
        if (message.CanOpenNoticeLink && ExternalLinkService.Open(message.NoticeLinkUrl))
            e.Handled = true;
    }

    private async void OnVoiceRecordHoldPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(VoiceRecordHoldButton);
        if (!point.Properties.IsLeftButtonPressed)
            return;

        e.Handled = true;
        // The event is already handled, so a press while busy or recording is swallowed rather
        // than starting a second session.
        if (_isVoiceRecorderBusy || _isVoiceRecording)
            return;

        if (DataContext is not ShellViewModel shell || shell.SelectedConversation is null)
        {
            // Disables the button, shows a hint overlay, and hides it after 1100 ms.
            VoiceRecordHoldButton.IsEnabled = false;
            ShowVoiceRecordOverlay(LocalizedText.T("选择会话后再说话"), LocalizedText.T("先打开一个聊天窗口"));
            SetVoiceCancelHint(false, LocalizedText.T("选择会话后即可录音"));
            await HideVoiceRecordOverlayAfterAsync(1100);
            return;
        }

        if (!shell.IsComposerInputEnabled)
        {
            VoiceRecordHoldButton.IsEnabled = false;
            ShowVoiceRecordOverlay(LocalizedText.T("当前无法发送语音"), shell.ComposerWatermark);
            SetVoiceCancelHint(false, LocalizedText.T("当前会话暂不能发送语音"));
            await HideVoiceRecordOverlayAfterAsync(1400);
            return;
        }

        shell.CloseExpressionPanel();
        StopVoicePlayback(true);
        // Resets every per-press flag so a previous session's cancel or release state cannot carry
        // over. The channel is taken from the composer active at press time.
        _voicePressStartPoint = e.GetPosition(VoiceRecordOverlay);
        _recordingChannel = shell.ActiveChannelComposer;
        _voiceSlideCancelRequested = false;
        _isVoicePressActive = true;
        _voiceReleaseRequested = false;
        _voiceReleaseShouldSend = true;
        VoiceRecordHoldButton.IsEnabled = true;
        SetVoiceCancelHint(false, LocalizedText.T("下滑到 X 后取消"), 0);
        // Capture keeps later move and release events routed to the button after the pointer
        // leaves it.
        e.Pointer.Capture(VoiceRecordHoldButton);
        await BeginHoldVoiceRecordingAsync();
    }

    /// <summary>
    /// Uses the same guards as the press handler but opens the recording dialog instead of hold
    /// recording.
    /// </summary>
    private async void OnVoiceRecordHoldClick(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (_isVoiceRecorderBusy || _isVoiceRecording)
            return;

        if (DataContext is not ShellViewModel shell || shell.SelectedConversation is null)
        {
            VoiceRecordHoldButton.IsEnabled = false;
            ShowVoiceRecordOverlay(LocalizedText.T("选择会话后再说话"), LocalizedText.T("先打开一个聊天窗口"));
            SetVoiceCancelHint(false, LocalizedText.T("选择会话后即可录音"));
            await HideVoiceRecordOverlayAfterAsync(1100);
            return;
        }

        if (!shell.IsComposerInputEnabled)
        {
            VoiceRecordHoldButton.IsEnabled = false;
            ShowVoiceRecordOverlay(LocalizedText.T("当前无法发送语音"), shell.ComposerWatermark);
            SetVoiceCancelHint(false, LocalizedText.T("当前会话暂不能发送语音"));
            await HideVoiceRecordOverlayAfterAsync(1400);
            return;
        }

        shell.CloseExpressionPanel();
        StopVoicePlayback(true);
        ShowVoiceRecordDialog();
    }

    private async Task PasteAndRefocusInputAsync()
    {
        try
        {
            await PasteFromClipboardAsync();
        }
        finally
        {
            // Runs in finally, so focus returns to the message input even when pasting throws.
            MessageInput.Focus();
        }
    }

    private async Task DownloadToFileWithProgressAsync(IStorageFile target, string sourceUrl, Action<double>? progress, CancellationToken cancellationToken)
    {
        Stream destinationStream;

        try
        {
            destinationStream = await target.OpenWriteAsync();
        }
        catch
        {
            // When the storage file cannot be opened for writing, falls back to its local path. It
            // creates the parent directory and truncates any existing file, and throws if no local
            // path exists.
            var path = target.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidOperationException("无法打开下载目标文件。");

            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            destinationStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        }

        // Disposes the destination stream, however it was opened, on success, error or
        // cancellation.
        await using (destinationStream)
        {
            // ResponseHeadersRead returns once headers arrive, so the body is read in 128 KB
            // chunks rather than buffered whole.
            using var response = await MessageAttachmentHttpClient.GetAsync(sourceUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            var totalBytes = response.Content.Headers.ContentLength;
            await using var sourceStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var buffer = new byte[128 * 1024];
            long downloadedBytes = 0;

            while (true)
            {
                var readBytes = await sourceStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                if (readBytes <= 0)
                    break;

                await destinationStream.WriteAsync(buffer.AsMemory(0, readBytes), cancellationToken);
                downloadedBytes += readBytes;

                // With a ContentLength of 1,000,000 and 262,144 bytes read, the ratio is 0.262.
                // Without a positive length it stays 0 until the final 1. Math.Min caps the ratio
                // if more bytes arrive than announced.
                var ratio = totalBytes is > 0
                    ? Math.Min(1, downloadedBytes / (double)totalBytes.Value)
                    : 0;
                progress?.Invoke(ratio);
            }

            // Flushes before reporting 1, so completion is signalled only after every byte is
            // written.
            await destinationStream.FlushAsync(cancellationToken);
            progress?.Invoke(1);
        }
    }
}
