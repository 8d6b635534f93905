/*
 * Builds a wallet bill detail view, forwards clicks on chat message bubbles to the shell view
 * model, and handles message input keys and expression panel clicks. It also opens file pickers to
 * send images, videos and files, and manages dragging files onto the chat. Drag-and-drop uses two
 * handler sets: the root surface shows the upload overlay while files are dragged anywhere, and
 * the composer input surface accepts the drop and sends the files. A watchdog timer, a visibility
 * flag and the last feedback time are shared by all overlay calls. Drag enter and drag over
 * refresh that time, and the timer hides the overlay once feedback stops for more than 900 ms.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using QuadaLio.Infrastructure.Wallet;
using QuadaLio.Localization;
using QuadaLio.Media;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

/// <summary>
/// 聊天主工作区视图，包含输入区发送文件菜单与文件拖拽发送入口。
/// </summary>
public partial class ChatWorkspaceView : UserControl
{
    /// <summary>
    /// 构建账单详情内容。
    /// </summary>
    private static Control BuildPaymentBillDetailContent(WalletBillItem item, Window dialog)
    {
        // Change types 1 and 3 are treated as expenses and get a minus sign on the headline
        // amount. Every other change type gets a plus sign.
        var isExpense = item.ChangeType is 1 or 3;
        // The amount is parsed with the invariant culture and shown with two decimals, so "12.5"
        // becomes "12.50". If parsing fails, the raw Amount string is shown as given.
        var amountValue = decimal.TryParse(
            s: item.Amount,
            style: NumberStyles.Number,
            provider: CultureInfo.InvariantCulture,
            result: out var parsedAmount)
            ? parsedAmount.ToString("0.00", CultureInfo.InvariantCulture)
            : item.Amount;
        // A blank or whitespace-only status falls back to a fixed success text.
        var statusText = string.IsNullOrWhiteSpace(item.StatusText) ? "支付成功" : item.StatusText;
        // Every info row uses this fixed height. Long values wrap inside the row instead of making
        // it taller.
        const double statusRowHeight = 54;
        // List order is display order. Each value goes through Value, so blank fields show a
        // fallback. A blank transaction number falls back to item.Id. The time is converted to
        // local time, and a missing time shows "-".
        var ownerRows = new List<(string Label, string Value)>
        {
                ("交易类型", $"{Value(item.BizTypeText, "-")}"),
                ("支付方式", Value(item.PaymentMethod, "钱包余额")),
                ("交易时间", item.CreatedAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "-"),
                ("交易单号", Value(item.TransactionNo, item.Id)),
                ("余额", $"¥{Value(item.BalanceAfter, "0.00")}"),
                ("备注", Value(item.Remark, "无"))
        };

        var infoPanel = new StackPanel { Spacing = 0 };
        foreach (var row in ownerRows)
        {
            var label = row.Label;
            var value = row.Value;
            // The value sits in the star column, right-aligned and wrapping. The label takes the
            // Auto column, so the value gets whatever width is left.
            var valueBlock = new TextBlock
            {
                Text = value,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            // The column is set before the block is added to the grid. The label TextBlock keeps
            // the default column 0.
            Grid.SetColumn(valueBlock, 1);
            var rowGrid = new Grid
            {
                Height = statusRowHeight,
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children =
                {
                    new TextBlock
                    {
                        Text = label,
                        Foreground = new SolidColorBrush(Color.Parse("#64748B")),
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    valueBlock
                }
            };
            infoPanel.Children.Add(rowGrid);
        }

        // The card has only horizontal padding. Vertical spacing comes from the fixed row height.
        var statusCard = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderBrush = new SolidColorBrush(Color.Parse("#E5E7EB")),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 0),
            Child = infoPanel
        };

        // The stack runs from top to bottom: a summary header, an 18-pixel transparent spacer, the
        // info card, and a done button. The button's command closes the dialog passed in.
        var detailPanel = new StackPanel
        {
            Spacing = 0,
            Margin = new Thickness(28, 24),
            Children =
            {
                new Border
                {
                    // The header shows a check badge, the status text, and the signed amount. An
                    // expense of "12.5" reads "-¥12.50". Below that is DisplayText, or BizTypeText
                    // when DisplayText is blank.
                    CornerRadius = new CornerRadius(8),
                    Background = new SolidColorBrush(Color.Parse("#F7FAF9")),
                    Padding = new Thickness(24),
                    Child = new StackPanel
                    {
                        Spacing = 10,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Children =
                        {
                            new Border
                            {
                                // A 48×48 border with corner radius 24 renders as a circle.
                                Width = 48,
                                Height = 48,
                                CornerRadius = new CornerRadius(24),
                                Background = new SolidColorBrush(Color.Parse("#10A66A")),
                                Child = new TextBlock
                                {
                                    Text = "✓",
                                    Foreground = Brushes.White,
                                    FontSize = 25,
                                    FontWeight = FontWeight.Bold,
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center
                                }
                            },
                            new TextBlock
                            {
                                Text = statusText,
                                Foreground = new SolidColorBrush(Color.Parse("#64748B")),
                                HorizontalAlignment = HorizontalAlignment.Center
                            },
                            new TextBlock
                            {
                                Text = $"{(isExpense ? "-" : "+")}¥{amountValue}",
                                FontSize = 34,
                                FontWeight = FontWeight.SemiBold,
                                HorizontalAlignment = HorizontalAlignment.Center
                            },
                            new TextBlock
                            {
                                Text = string.IsNullOrWhiteSpace(item.DisplayText) ? item.BizTypeText : item.DisplayText,
                                FontSize = 16,
                                FontWeight = FontWeight.SemiBold,
                                HorizontalAlignment = HorizontalAlignment.Center
                            }
                        }
                    }
                },
                new Border { Height = 18, Background = Brushes.Transparent },
                statusCard,
                new Button
                {
                    Content = "完成",
                    Margin = new Thickness(0, 22, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Command = new RelayCommand(() => dialog.Close())
                }
            }
        };

        // The panel is wrapped in a ScrollViewer so content taller than the dialog can still be
        // reached.
        return new ScrollViewer
        {
            Content = detailPanel
        };
    }

    /// <summary>
    /// Non-blank values are trimmed, so " A1 " becomes "A1". Null, empty or whitespace-only values
    /// return the fallback, so "  " becomes "-" by default.
    /// </summary>
    private static string Value(string? value, string fallback = "-")
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    /// <summary>
    /// Returns false without opening anything when the message cannot preview notice media.
    /// Otherwise it opens the same preview URL as a video or an image, depending on
    /// IsNoticeVideoPreview, and returns true.
    /// </summary>
    private static bool TryOpenNoticeMediaPreview(
        Control? control,
        ChatMessageItemViewModel message)
    {
        if (!message.CanPreviewNoticeMedia)
        {
            return false;
        }

        if (message.IsNoticeVideoPreview)
        {
            MediaPreviewService.OpenVideo(control, message.NoticeMediaPreviewUrl);
        }
        else
        {
            MediaPreviewService.OpenImage(control, message.NoticeMediaPreviewUrl);
        }

        return true;
    }

    /// <summary>
    /// Acts only when the sender's DataContext is a forward-bundle message and this view's
    /// DataContext is the shell view model. Any other combination leaves the event untouched.
    /// </summary>
    private void OnForwardBundlePreviewPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control control
            || control.DataContext is not ChatMessageItemViewModel message
            || DataContext is not ShellViewModel viewModel
            || !message.IsForwardBundleMessage)
        {
            return;
        }

        // Presses without the left button return here with the event still unhandled.
        if (!e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
        {
            return;
        }

        viewModel.OpenForwardBundlePreview(message);
        // Marking the event handled keeps ancestor handlers from acting on the same press.
        e.Handled = true;
    }

    /// <summary>
    /// Same guard and left-button pattern as the forward bundle handler, applied to red packet
    /// messages.
    /// </summary>
    private void OnRedPacketMessagePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control control
            || control.DataContext is not ChatMessageItemViewModel message
            || DataContext is not ShellViewModel viewModel
            || !message.IsRedPacketMessage)
        {
            return;
        }

        if (!e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
        {
            return;
        }

        viewModel.OpenRedPacketMessage(message);
        e.Handled = true;
    }

    /// <summary>
    /// Same guard and left-button pattern again, applied to transfer messages.
    /// </summary>
    private void OnTransferMessagePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control control
            || control.DataContext is not ChatMessageItemViewModel message
            || DataContext is not ShellViewModel viewModel
            || !message.IsTransferMessage)
        {
            return;
        }

        if (!e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
        {
            return;
        }

        viewModel.OpenTransferMessage(message);
        e.Handled = true;
    }

    /// <summary>
    /// Declared async void because it is an event handler. It consumes the left press as soon as
    /// the message qualifies, even when nothing ends up playing.
    /// </summary>
    internal async void OnVoiceMessagePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control control
            || control.DataContext is not ChatMessageItemViewModel message
            || DataContext is not ShellViewModel viewModel
            || !message.IsVoiceMessage)
        {
            return;
        }

        if (!e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
        {
            return;
        }

        e.Handled = true;

        // Messages with no downloadable content are consumed but ignored.
        if (!message.HasDownloadableContent)
        {
            return;
        }

        // When the audio is not stored locally, one retry download is attempted if the message
        // allows it. A blank returned path means the download failed, and playback is skipped.
        if (!message.IsMediaAvailableOffline)
        {
            if (!message.CanRetryMediaDownload)
            {
                return;
            }

            var localMediaPath = await viewModel.RetryMessageMediaDownloadAsync(message);
            if (string.IsNullOrWhiteSpace(localMediaPath))
            {
                return;
            }
        }

        // Toggling goes through the shared _voicePlayback instance, so the same press either
        // starts or stops this message.
        await ToggleVoicePlaybackAsync(message);
    }

    private Task ToggleVoicePlaybackAsync(ChatMessageItemViewModel message)
    {
        return _voicePlayback.ToggleAsync(message);
    }

    /// <summary>
    /// resetProgress is passed straight through to _voicePlayback.Stop.
    /// </summary>
    private void StopVoicePlayback(bool resetProgress)
    {
        _voicePlayback.Stop(resetProgress);
    }

    /// <summary>
    /// The paste shortcut is checked first and fully takes over the key. Only plain Enter or Return
    /// sends the message.
    /// </summary>
    private async void OnMessageInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (IsPasteShortcut(e))
        {
            e.Handled = true;
            await PasteFromClipboardAsync();
            return;
        }

        if (e.Key is not (Key.Enter or Key.Return))
        {
            return;
        }

        // Enter with Ctrl or Shift is left unhandled so the text box processes the key itself.
        if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Shift)) != 0)
        {
            return;
        }

        e.Handled = true;
        // The input is refocused only when SendTextMessageAsync reports success.
        if (DataContext is ShellViewModel viewModel &&
            await viewModel.SendTextMessageAsync())
        {
            FocusMessageInputIfReady();
        }
    }

    private async void OnExpressionItemClicked(object? sender, RoutedEventArgs e)
    {
        // Only buttons carrying the "chat-input-emoji-cell" class are processed. Clicks from other
        // buttons return early.
        if (sender is not Button { Classes: var classes } button ||
            classes.All(className => className != "chat-input-emoji-cell") ||
            DataContext is not ShellViewModel viewModel)
        {
            return;
        }

        var emojiText = ExtractExpressionEmojiText(button);

        // When a button has no emoji text, its Tag is treated as a built-in id. The six selectors
        // are tried in a fixed order, and the first one that accepts the id wins. Changing the
        // order changes which action an id triggers.
        if (string.IsNullOrWhiteSpace(emojiText) &&
            button.Tag is string builtInId &&
            !string.IsNullOrWhiteSpace(builtInId))
        {
            if (viewModel.TrySelectBuiltInExpressionBurstMarker(builtInId))
            {
                e.Handled = true;
                return;
            }

            if (viewModel.TrySelectBuiltInExpressionLongForm(builtInId))
            {
                e.Handled = true;
                return;
            }

            if (viewModel.TrySelectBuiltInExpressionOmikujiMarker(builtInId))
            {
                e.Handled = true;
                return;
            }

            if (viewModel.TrySelectBuiltInExpressionGreetingMarker(builtInId))
            {
                e.Handled = true;
                return;
            }

            // Of the built-in paths, only applying a template refocuses the message input.
            var builtInApplied = viewModel.TryApplyBuiltInExpressionTemplate(builtInId);
            if (builtInApplied)
            {
                FocusMessageInputIfReady();
                e.Handled = true;
                return;
            }

            if (viewModel.TrySelectOfficialExpressionAsset(builtInId))
            {
                e.Handled = true;
                return;
            }
        }

        // If there is no emoji text and no built-in selector matched, the event is left unhandled.
        if (string.IsNullOrWhiteSpace(emojiText))
        {
            return;
        }

        var inserted = await viewModel.TryInsertExpressionFromInputAsync(emojiText);
        if (inserted)
        {
            FocusMessageInputIfReady();
        }

        // The click is marked handled whether or not the expression was inserted.
        e.Handled = true;
    }

    private void OnExpressionSectionTabClicked(object? sender, RoutedEventArgs e)
    {
        // The section id comes from the button's Tag. The command runs only if CanExecute accepts
        // that id.
        if (DataContext is ShellViewModel viewModel &&
            sender is Button { Tag: string sectionId } &&
            viewModel.SelectExpressionSectionCommand.CanExecute(sectionId))
        {
            viewModel.SelectExpressionSectionCommand.Execute(sectionId);
            e.Handled = true;
        }
    }

    /// <summary>
    /// 发送图片的选择器入口。
    /// </summary>
    private async void OnSendImageClicked(object? sender, RoutedEventArgs e)
    {
        // The picker title, a file-type filter and the view model's send method are passed
        // together. Without a ShellViewModel, no picker opens, but the click is still marked
        // handled.
        if (DataContext is ShellViewModel viewModel)
        {
            await PickAndSendMediaAsync(
                LocalizedText.T("发送图片"),
                [
                    new FilePickerFileType(LocalizedText.T("图片"))
                    {
                        // Image files are filtered three ways: by extension patterns, by Apple
                        // type identifiers, and by MIME types.
                        Patterns = ["*.jpg", "*.jpeg", "*.png", "*.gif", "*.webp", "*.bmp"],
                        AppleUniformTypeIdentifiers = ["public.image"],
                        MimeTypes = ["image/*"]
                    }
                ],
                viewModel.SendImageMessageAsync);
        }

        e.Handled = true;
    }

    /// <summary>
    /// 发送视频的选择器入口。
    /// </summary>
    private async void OnSendVideoClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ShellViewModel viewModel)
        {
            await PickAndSendMediaAsync(
                LocalizedText.T("发送视频"),
                [
                    new FilePickerFileType(LocalizedText.T("视频"))
                    {
                        // The video filter lists extensions together with both Apple movie and
                        // video type identifiers.
                        Patterns = ["*.mp4", "*.mov", "*.m4v", "*.avi", "*.wmv", "*.flv", "*.mkv", "*.webm", "*.ts", "*.3gp"],
                        AppleUniformTypeIdentifiers = ["public.movie", "public.video"],
                        MimeTypes = ["video/*"]
                    }
                ],
                viewModel.SendVideoMessageAsync);
        }

        e.Handled = true;
    }

    private async void OnSendFileClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ShellViewModel viewModel)
        {
            await PickAndSendMediaAsync(
                LocalizedText.T("发送文件"),
                [
                    new FilePickerFileType(LocalizedText.T("文件"))
                    {
                        Patterns = ["*"],
                        AppleUniformTypeIdentifiers = ["public.item"],
                        MimeTypes = ["*/*"]
                    }
                ],
                viewModel.SendFileMessageAsync);
        }

        e.Handled = true;
    }

    /// <summary>
    /// The overlay is always hidden on drop. If no earlier handler marked the drop handled, it is
    /// refused with DragDropEffects.None.
    /// </summary>
    private void OnUploadRootDrop(object? sender, DragEventArgs e)
    {
        SetDropUploadOverlayVisible(false);

        if (!e.Handled)
        {
            e.DragEffects = DragDropEffects.None;
            e.Handled = true;
        }
    }

    private void OnUploadRootDragEnter(object? sender, DragEventArgs e)
    {
        HandleUploadRootDragFeedback(e);
    }

    private void OnUploadRootDragOver(object? sender, DragEventArgs e)
    {
        HandleUploadRootDragFeedback(e);
    }

    private void OnUploadRootDragLeave(object? sender, DragEventArgs e)
    {
        // The overlay stays up while files are still being dragged and the pointer position is
        // inside RootSurface.Bounds, as checked here. Otherwise the overlay is hidden.
        if (TryGetDraggedFilePaths(e, out _) &&
            RootSurface.Bounds.Contains(e.GetPosition(RootSurface)))
        {
            return;
        }

        SetDropUploadOverlayVisible(false);
    }

    /// <summary>
    /// Position and file checks are repeated at drop time. Only a drop over a visible composer
    /// input that carries at least one existing local file is accepted.
    /// </summary>
    private async void OnUploadInputDrop(object? sender, DragEventArgs e)
    {
        SetDropUploadOverlayVisible(false);

        if (!IsDragOverComposerInput(e) || !TryGetDraggedFilePaths(e, out var filePaths))
        {
            e.DragEffects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        e.DragEffects = DragDropEffects.Copy;
        e.Handled = true;

        // All dragged paths are sent in one call. The input is refocused only when the send
        // succeeds.
        if (DataContext is ShellViewModel viewModel &&
            await viewModel.SendMediaFilesAsync(filePaths))
        {
            FocusMessageInputIfReady();
        }
    }

    private void OnUploadInputDragEnter(object? sender, DragEventArgs e)
    {
        HandleUploadInputDragFeedback(e);
    }

    private void OnUploadInputDragOver(object? sender, DragEventArgs e)
    {
        HandleUploadInputDragFeedback(e);
    }

    private void OnUploadInputDragLeave(object? sender, DragEventArgs e)
    {
        // Positions are compared with a zero-origin rectangle the size of the surface, matching
        // coordinates measured relative to that surface.
        if (new Rect(ComposerInputDropSurface.Bounds.Size).Contains(e.GetPosition(ComposerInputDropSurface)))
        {
            return;
        }

        // After leaving the input, the overlay stays visible in its idle state (isActive false) if
        // files are still being dragged. Otherwise it is hidden.
        SetDropUploadOverlayVisible(TryGetDraggedFilePaths(e, out _));
    }

    private void HandleUploadRootDragFeedback(DragEventArgs e)
    {
        // A drag carrying no usable file hides the overlay and refuses the drop.
        if (!TryGetDraggedFilePaths(e, out _))
        {
            e.DragEffects = DragDropEffects.None;
            SetDropUploadOverlayVisible(false);
            return;
        }

        // When files are dragged, the overlay always shows. It is active, with a Copy effect, only
        // over the composer input, and refuses the drop elsewhere. This handler does not mark the
        // event handled.
        var isActive = IsDragOverComposerInput(e);
        e.DragEffects = isActive ? DragDropEffects.Copy : DragDropEffects.None;
        SetDropUploadOverlayVisible(isVisible: true, isActive: isActive);
    }

    /// <summary>
    /// Input-level feedback always reports Copy and the active overlay when files are present, and
    /// marks the event handled in both branches.
    /// </summary>
    private void HandleUploadInputDragFeedback(DragEventArgs e)
    {
        if (!TryGetDraggedFilePaths(e, out _))
        {
            e.DragEffects = DragDropEffects.None;
            SetDropUploadOverlayVisible(false);
            e.Handled = true;
            return;
        }

        e.DragEffects = DragDropEffects.Copy;
        SetDropUploadOverlayVisible(isVisible: true, isActive: true);
        e.Handled = true;
    }

    /// <summary>
    /// Keeps only items that resolve to a local path of an existing file. File.Exists is false for
    /// directories, so dragging a folder and one file yields one path. A null file list gives an
    /// empty list and false.
    /// </summary>
    private static bool TryGetDraggedFilePaths(DragEventArgs e, out IReadOnlyList<string> filePaths)
    {
        var items = new List<string>();

        var storageItems = e.DataTransfer.TryGetFiles();
        if (storageItems is not null)
        {
            foreach (var item in storageItems)
            {
                var path = item.TryGetLocalPath();
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    items.Add(path);
                }
            }
        }

        filePaths = items;
        return filePaths.Count > 0;
    }

    private bool IsDragOverComposerInput(DragEventArgs e)
    {
        // A hidden or zero-sized input surface never counts as a drop target.
        if (!ComposerInputDropSurface.IsEffectivelyVisible ||
            ComposerInputDropSurface.Bounds.Width <= 0 ||
            ComposerInputDropSurface.Bounds.Height <= 0)
        {
            return false;
        }

        return new Rect(ComposerInputDropSurface.Bounds.Size).Contains(e.GetPosition(ComposerInputDropSurface));
    }

    /// <summary>
    /// Showing the overlay sets the flag, stamps the time, starts the watchdog if it is idle, makes
    /// the overlay visible at full opacity, and applies the active or idle colours.
    /// </summary>
    private void SetDropUploadOverlayVisible(bool isVisible, bool isActive = false)
    {
        if (isVisible)
        {
            _isDropUploadOverlayVisible = true;
            _lastDropUploadFeedbackAt = DateTimeOffset.UtcNow;
            if (!_dropUploadWatchdogTimer.IsEnabled)
            {
                _dropUploadWatchdogTimer.Start();
            }

            DropUploadOverlay.IsVisible = true;
            UpdateDropUploadOverlayState(isActive);
            DropUploadOverlay.Opacity = 1;
            return;
        }

        // Hiding stops the watchdog, resets to idle colours and drops opacity to 0. The control is
        // collapsed later, after a delay.
        _isDropUploadOverlayVisible = false;
        _dropUploadWatchdogTimer.Stop();
        UpdateDropUploadOverlayState(false);
        DropUploadOverlay.Opacity = 0;
        // After 140 ms the overlay collapses only if its opacity is still 0. If it was shown again
        // during that delay, opacity is back to 1 and it stays visible.
        Dispatcher.UIThread.Post(async () =>
        {
            await Task.Delay(140);
            if (DropUploadOverlay.Opacity <= 0)
            {
                DropUploadOverlay.IsVisible = false;
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// All six visual parts switch between their active and idle brushes together, keeping the
    /// overlay consistent.
    /// </summary>
    private void UpdateDropUploadOverlayState(bool isActive)
    {
        DropUploadOverlay.Background = isActive ? DropUploadActiveBackground : DropUploadIdleBackground;
        DropUploadOverlay.BorderBrush = isActive ? DropUploadActiveBorder : DropUploadIdleBorder;
        DropUploadIconShell.Background = isActive ? DropUploadActiveIconBackground : DropUploadIdleIconBackground;
        DropUploadIconPath.Stroke = isActive ? DropUploadActiveForeground : DropUploadIdleMutedForeground;
        DropUploadTitle.Foreground = isActive ? DropUploadActiveForeground : DropUploadIdleForeground;
        DropUploadSubtitle.Foreground = isActive ? DropUploadActiveForeground : DropUploadIdleMutedForeground;
    }

    private void OnDropUploadWatchdogTimerTick(object? sender, EventArgs e)
    {
        // A tick that finds the overlay already hidden stops the timer.
        if (!_isDropUploadOverlayVisible)
        {
            _dropUploadWatchdogTimer.Stop();
            return;
        }

        // Every enter or over event restamps the time. If more than 900 ms passes with no drag
        // feedback, the overlay is hidden.
        if (DateTimeOffset.UtcNow - _lastDropUploadFeedbackAt > TimeSpan.FromMilliseconds(900))
        {
            SetDropUploadOverlayVisible(false);
        }
    }
}
