/*
 * Handles pointer input on the chat workspace, builds floating context menus for the message
 * composer and the peer name, and moves data through the clipboard and onto disk. Pasting tries a
 * clipboard image first and sends it as an image message; only when no image is found does it
 * insert clipboard text. Saving a message attachment resolves a local path or URL, asks for a
 * target file, and streams bytes into it while a progress overlay updates. Two right-click paths
 * share one timestamp to avoid opening a menu twice. Overlay updates are tied to a version counter
 * so a newer save overrides an older one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using QuadaLio.Controls;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Localization;
using QuadaLio.Media;
using QuadaLio.ViewModels;
using System.Net.Http;
using System.Text.Json;

namespace QuadaLio.Views;

public partial class ChatWorkspaceView : UserControl
{
    /// <summary>
    /// A left press anywhere hides the floating menu. If the expression panel is open, a press
    /// outside both its button and its popup closes it. Presses inside either of those leave the
    /// panel as it is.
    /// </summary>
    private void OnRootPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(RootSurface).Properties.IsLeftButtonPressed)
        {
            GroupMemberMenuHost.Hide();
        }

        if (DataContext is not ShellViewModel viewModel || !viewModel.IsExpressionPanelOpen)
        {
            return;
        }

        if (IsPointerInside(ExpressionButton, e) || IsPointerInside(ExpressionPopupRoot, e))
        {
            return;
        }

        viewModel.CloseExpressionPanel();
    }

    /// <summary>
    /// Handled is set even when there is no view model, so the press on the overlay never bubbles
    /// further.
    /// </summary>
    private void OnPeerDetailOverlayPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is ShellViewModel viewModel)
        {
            viewModel.ClosePeerDetailDrawerCommand.Execute(null);
        }

        e.Handled = true;
    }

    private void OnAIAssistantDrawerOverlayPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is ShellViewModel viewModel)
        {
            viewModel.CloseAIAssistantDrawerCommand.Execute(null);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Opens the avatar preview only for a left press, and only when a non-blank avatar URL exists;
    /// otherwise the event is left unhandled.
    /// </summary>
    private void OnPeerAvatarPreviewPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control previewElement
            || DataContext is not ShellViewModel viewModel
            || string.IsNullOrWhiteSpace(viewModel.PeerDetailAvatarUrl))
        {
            return;
        }

        if (!e.GetCurrentPoint(previewElement).Properties.IsLeftButtonPressed)
        {
            return;
        }

        MediaPreviewService.OpenImage(previewElement, viewModel.PeerDetailAvatarUrl);
        e.Handled = true;
    }

    /// <summary>
    /// Checks both the held-button state and the update kind, so a right press reported in either
    /// form opens the menu. Marking it handled stops the press from going further.
    /// </summary>
    private void OnMessageInputPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(MessageInput);
        if (!point.Properties.IsRightButtonPressed
            && point.Properties.PointerUpdateKind != PointerUpdateKind.RightButtonPressed)
        {
            return;
        }

        e.Handled = true;
        ShowMessageInputContextMenu(e.GetPosition(RootSurface));
    }

    /// <summary>
    /// Handled is set before the time check, so even a skipped request suppresses the default menu.
    /// The right-press handler stamps the time when it opens the menu. A request that arrives
    /// within 260 ms of that is dropped, so one right click does not open the menu twice. A request
    /// with no pointer position places the menu at the RootSurface origin.
    /// </summary>
    private void OnMessageInputContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        e.Handled = true;
        if ((DateTimeOffset.UtcNow - _lastInputContextMenuOpenedAt).TotalMilliseconds < 260)
        {
            return;
        }

        var menuPoint = e.TryGetPosition(RootSurface, out var position)
            ? position
            : new Point(0, 0);
        ShowMessageInputContextMenu(menuPoint);
    }

    /// <summary>
    /// The control's own ContextMenu is cleared so only the floating host appears. Focus is
    /// restored so the cut and copy actions work on the live selection. The timestamp field is
    /// shared with the peer-name menu, so each menu's debounce also applies to the other.
    /// </summary>
    private void ShowMessageInputContextMenu(Point menuPoint)
    {
        _lastInputContextMenuOpenedAt = DateTimeOffset.UtcNow;
        MessageInput.ContextMenu = null;
        MessageInput.Focus();
        GroupMemberMenuHost.ShowAt(menuPoint, BuildMessageInputContextMenuItems());
    }

    /// <summary>
    /// The four editing items are always present. The mention-all item is added only when the view
    /// model allows it. The async actions are started with a discard, so the menu never awaits
    /// them.
    /// </summary>
    private IReadOnlyList<FloatingContextMenuItem> BuildMessageInputContextMenuItems()
    {
        var items = new List<FloatingContextMenuItem>
        {
            new("剪切", InputCutIcon, () => _ = CutMessageInputSelectionAsync()),
            new("复制", InputCopyIcon, () => _ = CopyMessageInputSelectionAsync()),
            new("粘贴", InputPasteIcon, () => _ = PasteAndRefocusInputAsync()),
            new("全选", InputSelectAllIcon, SelectAllMessageInput)
        };

        if (DataContext is ShellViewModel viewModel && viewModel.CanMentionAllFromComposer)
        {
            items.Add(new FloatingContextMenuItem("@所有人", InputAtAllIcon, viewModel.InsertMentionAllFromComposer));
        }

        return items;
    }

    private void OnChatPeerNamePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(ChatPeerNameTextBlock);
        if (!point.Properties.IsRightButtonPressed
            && point.Properties.PointerUpdateKind != PointerUpdateKind.RightButtonPressed)
        {
            return;
        }

        e.Handled = true;
        ShowChatPeerNameContextMenu(e.GetPosition(RootSurface));
    }

    private void OnChatPeerNameContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        e.Handled = true;
        if ((DateTimeOffset.UtcNow - _lastInputContextMenuOpenedAt).TotalMilliseconds < 260)
        {
            return;
        }

        var menuPoint = e.TryGetPosition(RootSurface, out var position)
            ? position
            : new Point(0, 0);
        ShowChatPeerNameContextMenu(menuPoint);
    }

    private void ShowChatPeerNameContextMenu(Point menuPoint)
    {
        _lastInputContextMenuOpenedAt = DateTimeOffset.UtcNow;
        ChatPeerNameTextBlock.ContextMenu = null;
        ChatPeerNameTextBlock.Focus();
        GroupMemberMenuHost.ShowAt(menuPoint, BuildChatPeerNameContextMenuItems());
    }

    private IReadOnlyList<FloatingContextMenuItem> BuildChatPeerNameContextMenuItems()
    {
        return
        [
            new FloatingContextMenuItem("复制", InputCopyIcon, () => _ = CopyChatPeerNameSelectionAsync()),
            new FloatingContextMenuItem("全选", InputSelectAllIcon, SelectAllChatPeerName)
        ];
    }

    /// <summary>
    /// Copies the selected part of the name. If the selection is blank, it copies the whole name.
    /// The result is trimmed, and a null name becomes an empty string on the clipboard.
    /// </summary>
    private async Task CopyChatPeerNameSelectionAsync()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        var clipboard = topLevel?.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        var selectedText = ChatPeerNameTextBlock.SelectedText;
        var textToCopy = string.IsNullOrWhiteSpace(selectedText)
            ? ChatPeerNameTextBlock.Text
            : selectedText;
        await clipboard.SetTextAsync(textToCopy?.Trim() ?? string.Empty);
    }

    private void SelectAllChatPeerName()
    {
        ChatPeerNameTextBlock.Focus();
        ChatPeerNameTextBlock.SelectAll();
    }

    /// <summary>
    /// Does nothing without a clipboard or with an empty selection.
    /// </summary>
    private async Task CutMessageInputSelectionAsync()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        var clipboard = topLevel?.Clipboard;
        var editor = MessageInput;
        if (clipboard is null || editor.SelectionStart == editor.SelectionEnd)
        {
            return;
        }

        // The caret is captured before the text is replaced, because setting Text can move it.
        var caretIndex = editor.CaretIndex;
        // The selection can run backwards, with start greater than end, so it is normalised. For
        // example, start 8 and end 3 give selectionStart 3 and selectionLength 5.
        var selectionStart = Math.Min(editor.SelectionStart, editor.SelectionEnd);
        var selectionLength = Math.Abs(editor.SelectionEnd - editor.SelectionStart);
        var currentText = editor.Text ?? string.Empty;
        var selectedText = currentText.Substring(selectionStart, selectionLength);
        if (string.IsNullOrEmpty(selectedText))
        {
            return;
        }

        // The clipboard is written before the text is removed, so a failed clipboard write leaves
        // the input unchanged.
        await clipboard.SetTextAsync(selectedText);
        editor.Text = currentText.Remove(selectionStart, selectionLength);
        // The view model picks the new caret from the original text, the selection's end offset
        // and the old caret. Without a view model, the old caret index is kept.
        editor.CaretIndex = DataContext is ShellViewModel viewModel
            ? viewModel.ResolveDeleteCaretIndex(currentText, selectionStart + selectionLength, caretIndex)
            : caretIndex;
        editor.Focus();
        UpdateComposerSelectionState();
    }

    private void SelectAllMessageInput()
    {
        MessageInput.Focus();
        MessageInput.SelectAll();
        UpdateComposerSelectionState();
    }

    /// <summary>
    /// Each item depends on its own static predicate, so a message can offer any mix of text copy,
    /// image copy and save.
    /// </summary>
    private void AppendMessageAttachmentMenuItems(List<FloatingContextMenuItem> items, ChatMessageItemViewModel message)
    {
        if (CanCopyMessageText(message))
        {
            items.Add(new FloatingContextMenuItem("复制", CopyAttachmentIcon, () => _ = CopyMessageTextAsync(message)));
        }

        if (CanCopyMessageImage(message))
        {
            items.Add(new FloatingContextMenuItem("复制图片", CopyAttachmentIcon, () => _ = CopyMessageImageAsync(message)));
        }

        if (CanSaveMessageAttachment(message))
        {
            items.Add(new FloatingContextMenuItem("另存为", SaveAttachmentIcon, () => _ = SaveMessageAttachmentAsync(message)));
        }
    }

    private async Task CopyMessageTextAsync(ChatMessageItemViewModel message)
    {
        var textToCopy = BuildCopyableMessageText(message);
        var topLevel = TopLevel.GetTopLevel(this);
        var clipboard = topLevel?.Clipboard;
        if (clipboard is null || string.IsNullOrWhiteSpace(textToCopy))
        {
            return;
        }

        await clipboard.SetTextAsync(textToCopy);
    }

    /// <summary>
    /// A remote image source is first resolved to a local file through
    /// EnsureMessageAttachmentPathAsync. Nothing is copied if no existing file results.
    /// </summary>
    private async Task CopyMessageImageAsync(ChatMessageItemViewModel message)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        var clipboard = topLevel?.Clipboard;
        var imageSource = FirstNonEmpty(message.MediaPreviewUrl, message.PreviewImageUrl);
        if (clipboard is null || string.IsNullOrWhiteSpace(imageSource))
        {
            return;
        }

        var localPath = await EnsureMessageAttachmentPathAsync(imageSource);
        if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
        {
            return;
        }

        await using var stream = File.OpenRead(localPath);
        var bitmap = new Avalonia.Media.Imaging.Bitmap(stream);
        await clipboard.SetBitmapAsync(bitmap);

        // The new bitmap stays in the field and the one held before is disposed, so this view
        // holds at most one clipboard bitmap at a time.
        _clipboardBitmapReference?.Dispose();
        _clipboardBitmapReference = bitmap;
    }

    /// <summary>
    /// A blank URL, a missing storage provider or a cancelled picker ends the method silently.
    /// After the picker returns a file, every outcome, including an exception, ends in
    /// CompleteAttachmentSaveProgress, so the overlay always finishes.
    /// </summary>
    private async Task SaveMessageAttachmentAsync(ChatMessageItemViewModel message)
    {
        var sourceUrl = ResolveMessageAttachmentUrl(message);
        if (string.IsNullOrWhiteSpace(sourceUrl))
        {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider is null)
        {
            return;
        }

        var saveOptions = new FilePickerSaveOptions
        {
            Title = LocalizedText.T("另存为"),
            SuggestedFileName = BuildSuggestedAttachmentName(message, sourceUrl)
        };

        var file = await topLevel.StorageProvider.SaveFilePickerAsync(saveOptions);
        if (file is null)
        {
            return;
        }

        var progressVersion = BeginAttachmentSaveProgress(
            LocalizedText.T("正在保存文件"),
            message.MessageType == 6 ? message.FileName : LocalizedText.T("正在准备下载"));
        try
        {
            await SaveAttachmentToTargetAsync(sourceUrl, file, progressVersion);
            CompleteAttachmentSaveProgress(progressVersion, LocalizedText.T("保存完成"), LocalizedText.T("文件已保存到你选择的位置"));
        }
        catch (Exception ex)
        {
            CompleteAttachmentSaveProgress(progressVersion, LocalizedText.T("保存失败"), FormatAttachmentSaveError(ex));
        }
    }

    /// <summary>
    /// Any exception from clipboard access, temp-file writing or sending is swallowed, so a failed
    /// paste leaves the composer unchanged.
    /// </summary>
    private async Task PasteFromClipboardAsync()
    {
        GroupMemberMenuHost.Hide();

        var topLevel = TopLevel.GetTopLevel(this);
        var clipboard = topLevel?.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        try
        {
            // An image, whether a file path or a bitmap, takes precedence. Text is inserted only
            // when no image was found.
            if (await TrySendClipboardImageAsync(clipboard))
            {
                return;
            }

            var text = await clipboard.TryGetTextAsync();
            if (!string.IsNullOrEmpty(text))
            {
                ReplaceMessageInputSelection(text);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns true once an image path exists, even if the send itself reports failure. This stops
    /// the caller from falling back to pasting text. The input is refocused only after a successful
    /// send.
    /// </summary>
    private async Task<bool> TrySendClipboardImageAsync(IClipboard clipboard)
    {
        if (DataContext is not ShellViewModel viewModel)
        {
            return false;
        }

        var filePath = await TryGetClipboardImageFilePathAsync(clipboard);
        if (string.IsNullOrWhiteSpace(filePath))
        {
            filePath = await SaveClipboardBitmapToTempFileAsync(clipboard);
        }

        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        try
        {
            if (await viewModel.SendImageMessageAsync(filePath))
            {
                FocusMessageInputIfReady();
            }

            return true;
        }
        finally
        {
            // Runs even if sending throws. DeleteTempClipboardImage removes only files inside the
            // temp clipboard folder, so a user's own file taken from the clipboard file list is
            // left alone.
            DeleteTempClipboardImage(filePath);
        }
    }

    /// <summary>
    /// Returns the first file item that has a local path and passes IsSupportedPasteImage. An empty
    /// string means no file qualified.
    /// </summary>
    private static async Task<string> TryGetClipboardImageFilePathAsync(IClipboard clipboard)
    {
        var items = await clipboard.TryGetFilesAsync();
        if (items is null)
        {
            return string.Empty;
        }

        foreach (var item in items)
        {
            var localPath = item.TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(localPath) && IsSupportedPasteImage(localPath))
            {
                return localPath;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Writes the clipboard bitmap as a PNG with a GUID name under the temp clipboard folder, so
    /// concurrent pastes do not collide. The save runs on the UI thread at background priority.
    /// </summary>
    private static async Task<string> SaveClipboardBitmapToTempFileAsync(IClipboard clipboard)
    {
        var bitmap = await clipboard.TryGetBitmapAsync();
        if (bitmap is null)
        {
            return string.Empty;
        }

        var directory = Path.Combine(Path.GetTempPath(), "IMPC", "clipboard");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, $"paste-{Guid.NewGuid():N}.png");
        await Dispatcher.UIThread.InvokeAsync(() => bitmap.Save(path), DispatcherPriority.Background);
        return path;
    }

    /// <summary>
    /// The folder prefix check ignores case. Any error during deletion is ignored.
    /// </summary>
    private static void DeleteTempClipboardImage(string path)
    {
        try
        {
            var directory = Path.Combine(Path.GetTempPath(), "IMPC", "clipboard");
            if (path.StartsWith(directory, StringComparison.OrdinalIgnoreCase) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Message types 1, 7 and 15, or notice cards, qualify, but only when the derived copy text is
    /// not blank.
    /// </summary>
    internal static bool CanCopyMessageText(ChatMessageItemViewModel message)
    {
        var supportsRichText = message.MessageType is 1 or 7 or 15;
        return (supportsRichText || message.IsNoticeCardMessage) && !string.IsNullOrWhiteSpace(BuildCopyableMessageText(message));
    }

    /// <summary>
    /// Only message type 3 offers image copy, and only when it has a preview or media URL.
    /// </summary>
    internal static bool CanCopyMessageImage(ChatMessageItemViewModel message)
    {
        return message.MessageType == 3 && !string.IsNullOrWhiteSpace(FirstNonEmpty(message.MediaPreviewUrl, message.PreviewImageUrl));
    }

    /// <summary>
    /// Message types 3, 5 and 6 can be saved when a URL resolves, either directly or from the raw
    /// JSON.
    /// </summary>
    internal static bool CanSaveMessageAttachment(ChatMessageItemViewModel message)
    {
        return message.MessageType is 3 or 5 or 6 && !string.IsNullOrWhiteSpace(ResolveMessageAttachmentUrl(message));
    }

    /// <summary>
    /// Candidates are passed in the order Content, then SecondaryText, then MetaText.
    /// </summary>
    internal static string BuildCopyableMessageText(ChatMessageItemViewModel message)
    {
        return FirstNonEmpty(message.Content, message.SecondaryText, message.MetaText);
    }

    /// <summary>
    /// Type 3 passes MediaPreviewUrl before PreviewImageUrl, while types 5 and 6 use only
    /// MediaPreviewUrl. A blank direct URL falls through to parsing RawContent.
    /// </summary>
    internal static string ResolveMessageAttachmentUrl(ChatMessageItemViewModel message)
    {
        var directUrl = message.MessageType switch
        {
            3 => FirstNonEmpty(message.MediaPreviewUrl, message.PreviewImageUrl),
            5 => message.MediaPreviewUrl,
            6 => message.MediaPreviewUrl,
            _ => string.Empty
        };

        return string.IsNullOrWhiteSpace(directUrl)
            ? ResolveMessageAttachmentUrlFromRawContent(message)
            : directUrl;
    }

    /// <summary>
    /// Returns an empty string for blank or malformed JSON, for a root that is not an object, and
    /// for types other than 3, 5 and 6.
    /// </summary>
    private static string ResolveMessageAttachmentUrlFromRawContent(ChatMessageItemViewModel message)
    {
        if (string.IsNullOrWhiteSpace(message.RawContent))
        {
            return string.Empty;
        }

        try
        {
            using var payload = JsonDocument.Parse(message.RawContent);
            var root = payload.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return string.Empty;
            }

            // Each type passes its own list of candidate keys, and type 3 includes thumb_url.
            var raw = message.MessageType switch
            {
                3 => ReadFirstJsonString(payload.RootElement, "url", "thumb_url", "path"),
                5 => ReadFirstJsonString(payload.RootElement, "url", "file_url", "download_url", "path"),
                6 => ReadFirstJsonString(payload.RootElement, "url", "file_url", "download_url", "path"),
                _ => string.Empty
            };

            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            // A value that resolves to a local path is returned as that path. Anything else is
            // resolved against the message's ApiBaseUrl.
            return TryResolveLocalPath(raw, out var localPath)
                ? localPath
                : MediaUrlResolver.ResolveMediaUrl(raw, message.ApiBaseUrl);
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Binds the progress callback to this save's overlay version, so reports from an older save
    /// are ignored.
    /// </summary>
    private async Task SaveAttachmentToTargetAsync(string sourceUrl, IStorageFile target, int progressVersion, CancellationToken cancellationToken = default)
    {
        await SaveAttachmentToTargetAsync(
            sourceUrl,
            target,
            progress => SetAttachmentSaveProgress(progressVersion, progress, LocalizedText.T("正在保存文件")),
            cancellationToken);
    }

    /// <summary>
    /// Copies from a local file when the source resolves to one, and otherwise downloads it over
    /// HTTP. HTTP error statuses throw through EnsureSuccessStatusCode, and the caller turns them
    /// into a failure message.
    /// </summary>
    internal static async Task SaveAttachmentToTargetAsync(
        string sourceUrl,
        IStorageFile target,
        Action<double> progress,
        CancellationToken cancellationToken = default)
    {
        if (TryResolveLocalPath(sourceUrl, out var localPath))
        {
            await using var sourceStream = File.OpenRead(localPath);
            await using var destinationStream = await target.OpenWriteAsync();
            // Truncates the target so that overwriting a longer existing file leaves no old bytes
            // at the end.
            destinationStream.SetLength(0);
            var totalBytes = sourceStream.CanSeek ? sourceStream.Length : 0L;
            await CopyStreamWithProgressAsync(sourceStream, destinationStream, totalBytes, progress, cancellationToken);
            return;
        }

        // ResponseHeadersRead lets the body stream while it copies instead of being buffered in
        // full first.
        using var response = await MessageAttachmentHttpClient.GetAsync(sourceUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var remoteStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var targetStream = await target.OpenWriteAsync();
        targetStream.SetLength(0);
        // A missing Content-Length becomes 0. The copy then makes no intermediate reports and only
        // signals completion at the end.
        var contentLength = response.Content.Headers.ContentLength ?? 0L;
        await CopyStreamWithProgressAsync(remoteStream, targetStream, contentLength, progress, cancellationToken);
    }

    /// <summary>
    /// Copies in 81920-byte chunks. After each chunk it reports copiedBytes divided by totalBytes,
    /// clamped to 0 to 1; for example, 40960 of 163840 bytes reports 0.25. It always reports 1
    /// after flushing, even when the total was unknown.
    /// </summary>
    private static async Task CopyStreamWithProgressAsync(
        Stream source,
        Stream destination,
        long totalBytes,
        Action<double> reportProgress,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[81920];
        long copiedBytes = 0;

        while (true)
        {
            var read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
            if (read <= 0)
            {
                break;
            }

            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            copiedBytes += read;

            if (totalBytes > 0)
            {
                reportProgress(Math.Clamp((double)copiedBytes / totalBytes, 0d, 1d));
            }
        }

        await destination.FlushAsync(cancellationToken);
        reportProgress(1d);
    }

    /// <summary>
    /// Returns a local path as it is. A remote URL goes through MediaDiskCache with the shared
    /// attachment HTTP client.
    /// </summary>
    internal static async Task<string> EnsureMessageAttachmentPathAsync(string sourceUrl, CancellationToken cancellationToken = default)
    {
        if (TryResolveLocalPath(sourceUrl, out var localPath))
        {
            return localPath;
        }

        return await MediaDiskCache.GetFilePathAsync(sourceUrl, MessageAttachmentHttpClient, cancellationToken);
    }

    /// <summary>
    /// Incrementing the version claims the overlay for this save. Progress, completion and hide
    /// calls that carry an older version then do nothing.
    /// </summary>
    private int BeginAttachmentSaveProgress(string title, string subtitle)
    {
        var version = ++_attachmentSaveProgressVersion;
        AttachmentSaveProgressOverlay.IsVisible = true;
        AttachmentSaveProgressOverlay.Opacity = 1;
        AttachmentSaveProgressTitle.Text = title;
        AttachmentSaveProgressSubtitle.Text = string.IsNullOrWhiteSpace(subtitle)
            ? LocalizedText.T("正在准备下载")
            : subtitle.Trim();
        AttachmentSaveProgressPercent.Text = "0%";
        AttachmentSaveProgressBar.IsIndeterminate = false;
        AttachmentSaveProgressBar.Value = 0;
        return version;
    }

    /// <summary>
    /// The version is checked before posting and again inside the posted callback, because a new
    /// save may start while the update waits on the dispatcher. A negative progress switches to the
    /// indeterminate bar. Otherwise the value is rounded to a percent, so 0.456 shows as 46%.
    /// </summary>
    private void SetAttachmentSaveProgress(int version, double progress, string subtitle)
    {
        if (version != _attachmentSaveProgressVersion)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (version != _attachmentSaveProgressVersion)
            {
                return;
            }

            AttachmentSaveProgressSubtitle.Text = subtitle;
            if (progress < 0)
            {
                AttachmentSaveProgressBar.IsIndeterminate = true;
                AttachmentSaveProgressPercent.Text = LocalizedText.T("下载中");
                return;
            }

            var clamped = Math.Clamp(progress, 0d, 1d);
            AttachmentSaveProgressBar.IsIndeterminate = false;
            AttachmentSaveProgressBar.Value = clamped;
            AttachmentSaveProgressPercent.Text = $"{Math.Round(clamped * 100):0}%";
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Failure is recognised by the failure word in the title, in either Chinese or English. A
    /// failure shows a failure label and stays visible for 1800 ms instead of 900 ms.
    /// </summary>
    private void CompleteAttachmentSaveProgress(int version, string title, string subtitle)
    {
        if (version != _attachmentSaveProgressVersion)
        {
            return;
        }

        AttachmentSaveProgressTitle.Text = title;
        AttachmentSaveProgressSubtitle.Text = subtitle;
        AttachmentSaveProgressBar.IsIndeterminate = false;
        AttachmentSaveProgressBar.Value = 1;
        var failed = title.Contains("失败", StringComparison.Ordinal)
                     || title.Contains("failed", StringComparison.OrdinalIgnoreCase);
        AttachmentSaveProgressPercent.Text = failed ? LocalizedText.T("失败") : "100%";
        _ = HideAttachmentSaveProgressLaterAsync(version, failed ? 1800 : 900);
    }

    /// <summary>
    /// Fades the overlay out, then hides it 180 ms later. Both steps re-check the version, so a
    /// save started during either delay keeps the overlay visible.
    /// </summary>
    private async Task HideAttachmentSaveProgressLaterAsync(int version, int delayMilliseconds)
    {
        await Task.Delay(delayMilliseconds);
        if (version != _attachmentSaveProgressVersion)
        {
            return;
        }

        AttachmentSaveProgressOverlay.Opacity = 0;
        await Task.Delay(180);
        if (version == _attachmentSaveProgressVersion)
        {
            AttachmentSaveProgressOverlay.IsVisible = false;
        }
    }

    /// <summary>
    /// Network, cancellation and permission errors map to fixed localized texts. An IOException or
    /// any other exception shows its own message when that is not blank, and otherwise a generic
    /// text.
    /// </summary>
    private static string FormatAttachmentSaveError(Exception ex)
    {
        return ex switch
        {
            HttpRequestException => LocalizedText.T("网络连接失败，请稍后重试"),
            TaskCanceledException => LocalizedText.T("下载超时，请稍后重试"),
            UnauthorizedAccessException => LocalizedText.T("没有权限写入该位置"),
            IOException io when !string.IsNullOrWhiteSpace(io.Message) => io.Message,
            _ when !string.IsNullOrWhiteSpace(ex.Message) => ex.Message,
            _ => LocalizedText.T("文件保存失败，请稍后重试")
        };
    }

    /// <summary>
    /// Type 6 prefers its own file name. The extension comes from the source location, and when
    /// that has none, it falls back to .png for type 3, .mp4 for type 5 and .bin otherwise. For
    /// example, a type 5 URL without an extension yields video- plus a local yyyyMMdd-HHmmss stamp
    /// plus .mp4. SanitizeFileName receives the chosen name together with that extension.
    /// </summary>
    internal static string BuildSuggestedAttachmentName(ChatMessageItemViewModel message, string sourceLocation)
    {
        var explicitName = message.MessageType == 6 ? message.FileName : string.Empty;
        var extension = ResolveAttachmentExtension(sourceLocation);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = message.MessageType switch
            {
                3 => ".png",
                5 => ".mp4",
                _ => ".bin"
            };
        }

        var fallback = message.MessageType switch
        {
            3 => $"image-{DateTime.Now:yyyyMMdd-HHmmss}{extension}",
            5 => $"video-{DateTime.Now:yyyyMMdd-HHmmss}{extension}",
            _ => $"file-{DateTime.Now:yyyyMMdd-HHmmss}{extension}"
        };

        return SanitizeFileName(FirstNonEmpty(explicitName, fallback), extension);
    }

    /// <summary>
    /// For an absolute URI, it uses the local path for file URIs and the path part otherwise, so
    /// the query is excluded. For other strings it cuts at the first ? or #. For example,
    /// files/a.pdf?v=2 yields .pdf.
    /// </summary>
    private static string ResolveAttachmentExtension(string sourceLocation)
    {
        if (Uri.TryCreate(sourceLocation, UriKind.Absolute, out var uri))
        {
            return Path.GetExtension(uri.IsFile ? uri.LocalPath : uri.AbsolutePath);
        }

        return Path.GetExtension(sourceLocation.Split('?', '#')[0]);
    }

}
