/*
 * Opens context menus for chat messages, sender avatars and group-member mute durations, handles
 * the composer's cut, copy, paste and select-all commands, and scrolls the message list to its
 * last message. Right-clicks and context requests walk up the Parent chain from the event source
 * to find the message row and its surface. The menu item lists are then built from the view
 * model's permission checks and shown through GroupMemberMenuHost. The pointer and context-request
 * handlers share _lastMessageContextMenuOpenedAt: a context request that comes within 260 ms of a
 * menu opening is consumed without reopening the menu. Scrolling to the bottom runs through
 * several dispatcher hops and timed retries, and each pass checks its request id against
 * _scrollToBottomRequestId, so a newer request makes older ones stop.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using QuadaLio.Controls;
using QuadaLio.Localization;
using QuadaLio.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QuadaLio.Views;

public partial class ChatWorkspaceView : UserControl
{
    /// <summary>
    /// Finds the sender as a group member and decides whether management entries may appear. When
    /// the view model asks for a status query, the refreshed member replaces the original and
    /// permissions are checked again on it. If the refresh returns null, the stale member is kept
    /// but every management entry is dropped, so only the mention entry remains.
    /// </summary>
    private async Task ShowMessageAvatarMenuAsync(ShellViewModel viewModel, ChatMessageItemViewModel message, Point menuPoint)
    {
        GroupMemberItemViewModel? member = viewModel.ResolveMessageSenderGroupMember(message);
        // A sender that can't be resolved to a group member gets no menu at all.
        if (member is null)
        {
            return;
        }

        bool includeManagement = viewModel.CanShowGroupMemberManagementMenu(member);
        if (viewModel.ShouldQueryGroupMemberStatusForMenu(member))
        {
            GroupMemberItemViewModel? refreshedMember = await viewModel.RefreshGroupMemberStatusForMenuAsync(member, true);
            if (refreshedMember is not null)
            {
                member = refreshedMember;
                includeManagement = viewModel.CanShowGroupMemberManagementMenu(member);
            }
            else
            {
                includeManagement = false;
            }
        }

        IReadOnlyList<FloatingContextMenuItem> items = BuildMessageAvatarMenuItems(
            viewModel,
            member,
            includeManagement);
        GroupMemberMenuHost.ShowAt(menuPoint, items);
    }

    private void OnMessagesPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(MessagesListBox);
        // Passes either while the right button is held or when this event is the right-button
        // press itself; any other button returns early without handling the event.
        if (!point.Properties.IsRightButtonPressed
            && point.Properties.PointerUpdateKind != PointerUpdateKind.RightButtonPressed)
        {
            return;
        }

        ShellViewModel? viewModel = DataContext as ShellViewModel;
        if (viewModel is null
            || !TryResolveMessageFromSource(e.Source, out ChatMessageItemViewModel? message, out Control? messageSurface))
        {
            return;
        }

        // Marking the event handled before opening stops the press from routing further. The
        // timestamp set while opening then makes a context request within 260 ms do nothing.
        e.Handled = true;
        ShowMessageBubbleContextMenu(viewModel, message, messageSurface, e.GetPosition(RootSurface));
    }

    /// <summary>
    /// A context request from inside an avatar is rejected by TryResolveMessageContextRequest and
    /// stays unhandled, so avatar handling is left to other code.
    /// </summary>
    private void OnMessagesContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        ShellViewModel? viewModel = DataContext as ShellViewModel;
        if (viewModel is null
            || !TryResolveMessageContextRequest(e, out ChatMessageItemViewModel? message, out Control? messageSurface, out Point menuPoint))
        {
            return;
        }

        e.Handled = true;
        // Example: a right press opens the menu at t = 0 and the context request arrives at t =
        // 200 ms. 200 < 260, so the request is marked handled and no second menu opens.
        if ((DateTimeOffset.UtcNow - _lastMessageContextMenuOpenedAt).TotalMilliseconds < 260)
        {
            return;
        }

        ShowMessageBubbleContextMenu(viewModel, message, messageSurface, menuPoint);
    }

    /// <summary>
    /// Opens only when at least one item exists, so an empty list changes neither the timestamp nor
    /// the focus overlay. Any open menu is hidden first, then the focus overlay is placed on the
    /// message surface, and only then is the new menu shown at the point.
    /// </summary>
    private void ShowMessageBubbleContextMenu(
        ShellViewModel viewModel,
        ChatMessageItemViewModel? message,
        Control? messageSurface,
        Point menuPoint)
    {
        IReadOnlyList<FloatingContextMenuItem> items = BuildMessageBubbleMenuItems(viewModel, message);
        if (items.Count == 0)
        {
            return;
        }

        _lastMessageContextMenuOpenedAt = DateTimeOffset.UtcNow;
        GroupMemberMenuHost.Hide();
        ShowMessageContextFocus(message, messageSurface);
        GroupMemberMenuHost.ShowAt(menuPoint, items);
    }

    private bool TryResolveMessageContextRequest(
        ContextRequestedEventArgs e,
        out ChatMessageItemViewModel? message,
        out Control? messageSurface,
        out Point menuPoint)
    {
        message = null;
        messageSurface = null;
        // A request without a position falls back to (0, 0), which opens the menu at the root
        // surface's top-left corner.
        if (!e.TryGetPosition(RootSurface, out menuPoint))
        {
            menuPoint = new Point();
        }

        if (IsSourceInsideMessageAvatar(e.Source))
        {
            return false;
        }

        return TryResolveMessageFromSource(e.Source, out message, out messageSurface);
    }

    /// <summary>
    /// Climbs from the source through Parent links. A row counts only after an element with the
    /// context-surface class has been seen on the path, and the innermost such surface is kept as
    /// messageSurface. The search succeeds at the first Control at or above that surface whose
    /// DataContext is a message item with IsMessageRow set. A source that is not a StyledElement,
    /// or a path without a surface, yields false with both outputs null.
    /// </summary>
    private static bool TryResolveMessageFromSource(
        object? source,
        out ChatMessageItemViewModel? message,
        out Control? messageSurface)
    {
        message = null;
        messageSurface = null;
        if (IsSourceInsideMessageAvatar(source))
        {
            return false;
        }

        StyledElement? current = source as StyledElement;
        bool seenMessageSurface = false;
        while (current is not null)
        {
            // Reaching an avatar element while climbing ends the search with no message.
            if (IsMessageAvatarElement(current))
            {
                return false;
            }

            if (IsMessageContextSurfaceElement(current))
            {
                seenMessageSurface = true;
                if (messageSurface is null
                    && current is Control control)
                {
                    messageSurface = control;
                }
            }

            // A row-typed DataContext below the surface is ignored until the surface has been
            // passed, so matches come only from the surface or its ancestors.
            if (seenMessageSurface
                && current is Control
                && current.DataContext is ChatMessageItemViewModel item
                && item.IsMessageRow)
            {
                message = item;
                return true;
            }

            current = current.Parent;
        }

        return false;
    }

    /// <summary>
    /// True when the source or any of its ancestors carries one of the avatar classes; a source
    /// that is not a StyledElement is never inside an avatar.
    /// </summary>
    private static bool IsSourceInsideMessageAvatar(object? source)
    {
        StyledElement? current = source as StyledElement;
        while (current is not null)
        {
            if (IsMessageAvatarElement(current))
            {
                return true;
            }

            current = current.Parent;
        }

        return false;
    }

    /// <summary>
    /// Detection relies only on style class names, so these strings must match the classes that the
    /// avatar controls carry.
    /// </summary>
    private static bool IsMessageAvatarElement(StyledElement element)
    {
        return element.Classes.Contains("message-avatar-button")
               || element.Classes.Contains("message-avatar-view");
    }

    private static bool IsMessageContextSurfaceElement(StyledElement element)
    {
        return element.Classes.Contains("message-context-surface");
    }

    private void ShowMessageContextFocus(ChatMessageItemViewModel? message, Control? messageSurface)
    {
        // Without a ShellViewModel as DataContext, no focus overlay is shown.
        if (DataContext is ShellViewModel viewModel)
        {
            // The hole is kept within the list that shows the message: the chat list is hidden (and
            // keeps its last size) while a channel's posts are listed.
            _messageFocus.Show(this, MessagesListBox.IsVisible ? MessagesListBox : ChannelPostsListBox, messageSurface, message, viewModel.Messages);
        }
    }

    private void HideMessageContextFocusOverlay(bool immediate = false)
    {
        _messageFocus.Hide(immediate);
    }

    /// <summary>
    /// The mention entry appears only when CanMentionGroupMember allows it. Each management entry
    /// needs includeManagement plus its own permission check. The admin entry's label and target
    /// value both come from the current IsAdmin, so it toggles that state. A muted member gets a
    /// single unmute action, while an unmuted one gets a submenu of mute durations.
    /// </summary>
    private static IReadOnlyList<FloatingContextMenuItem> BuildGroupMemberMenuItems(
        ShellViewModel viewModel,
        GroupMemberItemViewModel member,
        bool includeManagement)
    {
        List<FloatingContextMenuItem> items = new();

        if (viewModel.CanMentionGroupMember(member))
        {
            items.Add(new FloatingContextMenuItem("@ " + member.DisplayName, AtIcon, () => viewModel.MentionGroupMember(member)));
        }

        if (includeManagement && viewModel.CanSetGroupMemberAdmin(member))
        {
            items.Add(new FloatingContextMenuItem(member.IsAdmin ? "取消管理员" : "设置管理员", AdminIcon, () => viewModel.SetGroupMemberAdmin(member, !member.IsAdmin)));
        }

        if (includeManagement && viewModel.CanMuteGroupMember(member))
        {
            items.Add(member.IsMuted
                ? new FloatingContextMenuItem("解除禁言", MuteIcon, () => viewModel.ClearGroupMemberSendMute(member))
                : new FloatingContextMenuItem(
                    "禁言",
                    MuteIcon,
                    BuildGroupMemberMuteMenuItems(viewModel, member)));
        }

        if (includeManagement && viewModel.CanRemoveGroupMemberAction(member))
        {
            items.Add(new FloatingContextMenuItem("移除群聊", RemoveMemberIcon, () => viewModel.RequestRemoveGroupMember(member)));
        }

        return items;
    }

    /// <summary>
    /// Unlike BuildGroupMemberMenuItems, this always adds the mention entry and has no
    /// remove-member entry, so the returned list is never empty.
    /// </summary>
    private static IReadOnlyList<FloatingContextMenuItem> BuildMessageAvatarMenuItems(
        ShellViewModel viewModel,
        GroupMemberItemViewModel member,
        bool includeManagement)
    {
        List<FloatingContextMenuItem> items = new()
        {
            new FloatingContextMenuItem("@ " + member.DisplayName, AtIcon, () => viewModel.MentionGroupMember(member))
        };

        if (includeManagement && viewModel.CanSetGroupMemberAdmin(member))
        {
            items.Add(new FloatingContextMenuItem(member.IsAdmin ? "取消管理员" : "设置管理员", AdminIcon, () => viewModel.SetGroupMemberAdmin(member, !member.IsAdmin)));
        }

        if (includeManagement && viewModel.CanMuteGroupMember(member))
        {
            items.Add(member.IsMuted
                ? new FloatingContextMenuItem("解除禁言", MuteIcon, () => viewModel.ClearGroupMemberSendMute(member))
                : new FloatingContextMenuItem(
                    "禁言",
                    MuteIcon,
                    BuildGroupMemberMuteMenuItems(viewModel, member)));
        }

        return items;
    }

    /// <summary>
    /// The order in which items are added is the order shown: attachment items, the quick
    /// reactions, then quote, edit, pin, revoke, report, and finally forward together with select.
    /// </summary>
    private IReadOnlyList<FloatingContextMenuItem> BuildMessageBubbleMenuItems(ShellViewModel viewModel, ChatMessageItemViewModel? message)
    {
        List<FloatingContextMenuItem> items = new();
        // A channel post, or a comment in its open discussion, is quoted, forwarded, edited and revoked through the page listing it.
        if (viewModel.SelectedConversation?.ChatType == 3)
        {
            var channel = viewModel.ActiveChannelComposer;
            // The row is matched by reference identity between its bubble and the clicked message.
            // A message not found in the composer's Posts gives a null row, and every check below
            // then fails, so an empty list is returned and no menu opens.
            ChannelPostRow? row = channel?.Posts.FirstOrDefault(post => ReferenceEquals(post.Bubble, message));
            // A non-null row came from channel.Posts, so channel is non-null wherever row is.
            if (row is not null && channel!.CanQuote(row))
            {
                items.Add(new FloatingContextMenuItem("引用消息", QuoteIcon, () =>
                {
                    channel.StartQuote(row);
                    FocusMessageInput();
                }));
            }

            // Forwarding is offered only for the current post and only when its post can be
            // forwarded; CapturePostAction is called inside the lambda, so it runs when the item
            // is clicked.
            if (row is not null && channel!.IsCurrentPost(row) && QuadaLio.Infrastructure.Channels.ChannelPostActions.CanForward(row.Post))
            {
                items.Add(new FloatingContextMenuItem("转发", ForwardIcon, () => viewModel.OpenChannelForwardTargetDialog(row.Bubble, channel.CapturePostAction(row))));
            }

            if (row?.CanEdit == true)
            {
                items.Add(new FloatingContextMenuItem("编辑消息", EditIcon, () => channel!.OpenEdit(row)));
            }

            if (row?.CanDelete == true)
            {
                items.Add(new FloatingContextMenuItem("撤回消息", RevokeIcon, () => channel!.OpenDelete(row)));
            }

            return items;
        }

        // The channel branch above skips this check; for all other conversations a false result
        // returns the empty list, so no menu opens.
        if (!viewModel.CanShowMessageContextMenu(message))
        {
            return items;
        }

        // Sender or conversation notices get at most copy and forward; the remaining menu is built
        // only for ordinary messages.
        if (message!.IsSystemNoticeSender || viewModel.IsSelectedSystemNoticeConversation)
        {
            if (CanCopyMessageText(message))
            {
                // The copy task is discarded, so the menu action returns at once and the copy
                // finishes afterwards.
                items.Add(new FloatingContextMenuItem("复制", CopyAttachmentIcon, () => _ = CopyMessageTextAsync(message!)));
            }

            if (viewModel.CanForwardMessage(message))
            {
                items.Add(new FloatingContextMenuItem("转发", ForwardIcon, () => viewModel.ForwardMessage(message)));
            }

            return items;
        }

        AppendMessageAttachmentMenuItems(items, message);
        items.AddRange(BuildMessageReactionMenuItems(viewModel, message));

        if (viewModel.CanQuoteMessage(message))
        {
            items.Add(new FloatingContextMenuItem("引用消息", QuoteIcon, () =>
            {
                viewModel.StartQuoteMessage(message);
                FocusMessageInput();
            }));
        }

        if (viewModel.CanEditMessage(message))
        {
            items.Add(new FloatingContextMenuItem("编辑消息", EditIcon, () => viewModel.StartEditMessage(message)));
        }

        if (viewModel.CanPinMessage(message))
        {
            items.Add(new FloatingContextMenuItem(viewModel.GetPinMessageMenuText(message), PinIcon, () => viewModel.PinMessage(message)));
        }

        if (viewModel.CanRevokeMessage(message))
        {
            items.Add(new FloatingContextMenuItem("撤回消息", RevokeIcon, () => viewModel.RequestRevokeMessage(message)));
        }

        if (viewModel.CanReportMessage(message))
        {
            items.Add(new FloatingContextMenuItem("举报消息", ReportIcon, () => viewModel.ReportMessage(message)));
        }

        // Forward and select share a single permission check, so they always appear or disappear
        // together.
        if (viewModel.CanForwardMessage(message))
        {
            items.Add(new FloatingContextMenuItem("转发", ForwardIcon, () => viewModel.ForwardMessage(message)));
            items.Add(new FloatingContextMenuItem("选择", SelectIcon, () => viewModel.SelectForwardMessages(message)));
        }

        return items;
    }

    /// <summary>
    /// Seven quick-reaction entries, always in this order, with at most the one equal to the user's
    /// own reaction marked. The first item flagged IsMine supplies that reaction, and an empty
    /// string when none exists leaves every entry unmarked. The comparison is ordinal, so the
    /// stored reaction must match the emoji string exactly, including the variation selector on the
    /// heart. Each toggle is started without awaiting.
    /// </summary>
    private static IReadOnlyList<FloatingContextMenuItem> BuildMessageReactionMenuItems(
        ShellViewModel viewModel,
        ChatMessageItemViewModel message)
    {
        string myReaction = message.ReactionItems
            .FirstOrDefault(item => item.IsMine)
            ?.Reaction ?? string.Empty;

        FloatingContextMenuItem BuildReaction(string emoji)
        {
            return FloatingContextMenuItem.QuickReaction(
                emoji,
                string.Equals(myReaction, emoji, StringComparison.Ordinal),
                () => _ = viewModel.ToggleMessageReactionAsync(message, emoji));
        }

        return
        [
            BuildReaction("👍"),
            BuildReaction("❤\uFE0F"),
            BuildReaction("😂"),
            BuildReaction("😮"),
            BuildReaction("😢"),
            BuildReaction("🙏"),
            BuildReaction("👎")
        ];
    }

    private static IReadOnlyList<FloatingContextMenuItem> BuildGroupMemberMuteMenuItems(
        ShellViewModel viewModel,
        GroupMemberItemViewModel member)
    {
        // A preset is marked only when the member has an expiry value, isn't permanently muted,
        // and the stored MuteExpireTime equals, ordinally, the string MapMuteExpiresAt returns for
        // that preset's duration.
        FloatingContextMenuItem BuildMuteItem(string header, TimeSpan? duration)
        {
            string expectedMuteExpiresAt = GroupMemberItemViewModel.MapMuteExpiresAt(duration);
            bool isSelected = GroupMemberItemViewModel.HasMuteExpireValue(member.MuteExpireTime)
                              && !member.IsPermanentlyMuted
                              && string.Equals(member.MuteExpireTime, expectedMuteExpiresAt, StringComparison.Ordinal);
            return new FloatingContextMenuItem(
                header,
                ClockIcon,
                () => viewModel.SetMemberMute(member, duration),
                false,
                isSelected: isSelected);
        }

        return new[]
        {
            BuildMuteItem("5分钟", TimeSpan.FromMinutes(5)),
            BuildMuteItem("10分钟", TimeSpan.FromMinutes(10)),
            BuildMuteItem("30分钟", TimeSpan.FromMinutes(30)),
            BuildMuteItem("1个小时", TimeSpan.FromHours(1)),
            BuildMuteItem("3个小时", TimeSpan.FromHours(3)),
            BuildMuteItem("6个小时", TimeSpan.FromHours(6)),
            BuildMuteItem("24小时", TimeSpan.FromHours(24)),
            BuildMuteItem("3天", TimeSpan.FromDays(3)),
            BuildMuteItem("7天", TimeSpan.FromDays(7)),
            BuildMuteItem("30天", TimeSpan.FromDays(30)),
            new FloatingContextMenuItem("永久禁言", ClockIcon, () => viewModel.SetMemberMute(member, null))
        };
    }

    private void OnExpressionPopupClosed(object? sender, EventArgs e)
    {
        // When _syncingExpressionPopups is set, the close comes from this view's own popup
        // syncing, so the view model's panel state is left alone. The pending preview close is
        // cancelled in both cases.
        if (!_syncingExpressionPopups)
        {
            (DataContext as ShellViewModel)?.CloseExpressionPanel();
        }

        CancelExpressionPreviewClose();
    }

    private void OnPinnedMessageClicked(object? sender, RoutedEventArgs e)
    {
        (DataContext as ShellViewModel)?.OpenCurrentPinnedMessageAsync();
        e.Handled = true;
    }

    /// <summary>
    /// Hidden or zero-sized controls never contain the pointer. The edges count as inside: for a
    /// control 100 wide, X = 100 is inside and X = 100.1 is not.
    /// </summary>
    private static bool IsPointerInside(Control control, PointerEventArgs e)
    {
        if (!control.IsEffectivelyVisible || control.Bounds.Width <= 0 || control.Bounds.Height <= 0)
        {
            return false;
        }

        Point point = e.GetPosition(control);
        return point.X >= 0 && point.Y >= 0 && point.X <= control.Bounds.Width && point.Y <= control.Bounds.Height;
    }

    private void FocusMessageInput()
    {
        // Posting at Background priority defers the focus until higher-priority dispatcher work
        // such as layout has run. The guards are checked at that later time, so a conversation or
        // input state that changed in between is respected.
        Dispatcher.UIThread.Post(() =>
        {
            if (DataContext is not ShellViewModel viewModel
                || !viewModel.HasSelectedConversation
                || !viewModel.IsComposerInputEnabled
                || !MessageInput.IsEffectivelyVisible
                || TopLevel.GetTopLevel(MessageInput) is null)
            {
                return;
            }

            // The selection is collapsed at the end of the text so typing appends. The watermark
            // is cleared here and RestoreMessageInputWatermark puts it back when the text is
            // blank.
            MessageInput.Focus();
            int caretIndex = MessageInput.Text?.Length ?? 0;
            MessageInput.SelectionStart = caretIndex;
            MessageInput.SelectionEnd = caretIndex;
            MessageInput.CaretIndex = caretIndex;
            MessageInput.Watermark = string.Empty;
            if (DataContext is ShellViewModel shellViewModel)
            {
                shellViewModel.SetComposerTextSelectionActive(false);
            }
        }, DispatcherPriority.Background);
    }

    private void RestoreMessageInputWatermark()
    {
        // Text containing only whitespace also counts as blank and gets the watermark back.
        if (string.IsNullOrWhiteSpace(MessageInput.Text))
        {
            MessageInput.Watermark = DataContext is ShellViewModel viewModel
                ? viewModel.ComposerWatermark
                : LocalizedText.T("输入消息，按 Enter 发送");
        }
    }

    private async void OnInputCutClicked(object? sender, RoutedEventArgs e)
    {
        string selectedText = GetMessageInputSelectedText();
        // An empty selection returns without marking the event handled.
        if (string.IsNullOrEmpty(selectedText))
        {
            return;
        }

        IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(selectedText);
        }

        ReplaceMessageInputSelection(string.Empty);
        e.Handled = true;
    }

    private async void OnInputCopyClicked(object? sender, RoutedEventArgs e)
    {
        string selectedText = GetMessageInputSelectedText();
        if (string.IsNullOrEmpty(selectedText))
        {
            return;
        }

        IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(selectedText);
        }

        e.Handled = true;
    }

    private async void OnInputPasteClicked(object? sender, RoutedEventArgs e)
    {
        await PasteFromClipboardAsync();
        e.Handled = true;
    }

    private void OnInputSelectAllClicked(object? sender, RoutedEventArgs e)
    {
        MessageInput.Focus();
        MessageInput.SelectAll();
        UpdateComposerSelectionState();
        e.Handled = true;
    }

    private string GetMessageInputSelectedText()
    {
        string text = MessageInput.Text ?? string.Empty;
        // The selection ends may come in either order, so min and max put them in order and both
        // are clamped to the text length. Example: for "hello" with SelectionStart 4 and
        // SelectionEnd 1, start is 1 and end is 4, giving "ell"; a SelectionEnd of 9 would be
        // clamped to 5.
        int start = Math.Clamp(Math.Min(MessageInput.SelectionStart, MessageInput.SelectionEnd), 0, text.Length);
        int end = Math.Clamp(Math.Max(MessageInput.SelectionStart, MessageInput.SelectionEnd), 0, text.Length);
        return end <= start ? string.Empty : text[start..end];
    }

    /// <summary>
    /// Rebuilds the text around the clamped selection and puts the caret after the inserted text.
    /// Example: "hello" with selection 1..4 replaced by an empty string gives "ho" with the caret
    /// at 1. Text is assigned before the caret fields so they index into the new text.
    /// </summary>
    private void ReplaceMessageInputSelection(string replacement)
    {
        string text = MessageInput.Text ?? string.Empty;
        int start = Math.Clamp(Math.Min(MessageInput.SelectionStart, MessageInput.SelectionEnd), 0, text.Length);
        int end = Math.Clamp(Math.Max(MessageInput.SelectionStart, MessageInput.SelectionEnd), 0, text.Length);
        string nextText = text[..start] + replacement + text[end..];
        int caretIndex = start + replacement.Length;

        MessageInput.Text = nextText;
        MessageInput.Focus();
        MessageInput.SelectionStart = caretIndex;
        MessageInput.SelectionEnd = caretIndex;
        MessageInput.CaretIndex = caretIndex;
        UpdateComposerSelectionState();
    }

    private async Task ScrollMessagesToBottomAsync(int requestId)
    {
        // Captured before anything changes: the list is brought back to full opacity at the end
        // only if it was hidden or a viewport reload was in progress.
        bool revealAfterSettling = _isReloadingViewport || MessagesListBox.Opacity < 0.99;
        // Older-history paging is suppressed and the restoring flag is raised for the whole
        // sequence, so the scrolling done here is not taken as user scrolling toward older
        // messages.
        _isRestoringScrollOffset = true;
        SuppressOlderHistoryPaging();
        try
        {
            // The last message's key is captured after Loaded-priority work. The later fallback
            // compares against it to detect a newer last message.
            string targetLastMessageKey = await Dispatcher.UIThread.InvokeAsync(CaptureLastMessageTimeKey, DispatcherPriority.Loaded);
            // The empty invocation yields once more at Loaded priority so queued layout work runs
            // before the next step.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Loaded);
            if (requestId != _scrollToBottomRequestId)
            {
                return;
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                AttachChatScrollViewer();
                // First the last item is brought into view so its container is realized; a later
                // pass then sets the exact bottom offset.
                ScrollLastMessageIntoView();
            }, DispatcherPriority.Render);
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
            if (requestId != _scrollToBottomRequestId)
            {
                return;
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                AttachChatScrollViewer();
                SetScrollViewerToBottom();
                UpdateChatBottomState();
            }, DispatcherPriority.Render);
            await SettleBottomOffsetAsync(requestId);
            await EnsureLastMessageBottomFallbackAsync(requestId, targetLastMessageKey);
        }
        finally
        {
            // Only the request that is still current resets the shared flags and turns auto-follow
            // on; a superseded request leaves that to its successor. After settling, a pending AI
            // stream follow is resumed if its timer isn't already running.
            if (requestId == _scrollToBottomRequestId)
            {
                _isRestoringScrollOffset = false;
                _isReloadingViewport = false;
                _chatAutoFollowEnabled = true;
                if (revealAfterSettling)
                {
                    MessagesListBox.Opacity = 1;
                }

                UpdateChatBottomState();
                SuppressOlderHistoryPaging();

                if (_aiStreamFollowPending
                    && DataContext is ShellViewModel viewModel
                    && viewModel.IsAIAssistantConversation
                    && !_aiStreamFollowTimer.IsEnabled)
                {
                    _aiStreamFollowTimer.Start();
                }
            }
        }
    }

    /// <summary>
    /// Up to four extra passes after delays of 40, 80, 120 and 180 ms, about 420 ms in total. An
    /// empty key, meaning no messages, skips them. A pass ends the loop when the request was
    /// superseded, the last message key changed, or the last message already sits at the bottom.
    /// Otherwise it scrolls again and ends the loop only if that worked; timedOut true means stop.
    /// </summary>
    private async Task EnsureLastMessageBottomFallbackAsync(int requestId, string targetLastMessageKey)
    {
        if (string.IsNullOrWhiteSpace(targetLastMessageKey))
        {
            return;
        }

        int[] delays = [40, 80, 120, 180];
        for (int pass = 0; pass < delays.Length; pass++)
        {
            await Task.Delay(delays[pass]);
            if (requestId != _scrollToBottomRequestId)
            {
                return;
            }

            bool timedOut = await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (requestId != _scrollToBottomRequestId
                    || !string.Equals(CaptureLastMessageTimeKey(), targetLastMessageKey, StringComparison.Ordinal))
                {
                    return true;
                }

                AttachChatScrollViewer();
                if (IsLastMessageVisuallyAtBottom())
                {
                    return true;
                }

                ScrollLastMessageIntoView();
                SetScrollViewerToBottom();
                UpdateChatBottomState();
                return IsLastMessageVisuallyAtBottom();
            }, DispatcherPriority.Render);
            if (timedOut)
            {
                return;
            }
        }
    }

    private string CaptureLastMessageTimeKey()
    {
        if (DataContext is ShellViewModel viewModel
            && viewModel.Messages?.Count > 0)
        {
            ChatMessageItemViewModel last = viewModel.Messages[^1];
            // The key joins the id, or an empty string when the id is null, with the send time: id
            // "m1" gives "m1|" followed by the send time.
            return (last.MessageId ?? string.Empty) + "|" + last.SendTime;
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns true when there is nothing to measure, so callers stop retrying. Being within 1.5 px
    /// of the bottom offset counts as at the bottom. Otherwise the last item's container is
    /// located: if it isn't realized, a scroll to it is requested and false is returned. The bottom
    /// of the item in viewer coordinates must lie within 3 px of the viewport. Example: viewport
    /// 600, item top 540 and height 62 give bottom 602 ≤ 603, so true.
    /// </summary>
    private bool IsLastMessageVisuallyAtBottom()
    {
        if (_chatScrollViewer is null
            || DataContext is not ShellViewModel viewModel
            || viewModel.Messages is not { Count: > 0 })
        {
            return true;
        }

        if (GetBottomOffset() - _chatScrollViewer.Offset.Y <= 1.5)
        {
            return true;
        }

        ChatMessageItemViewModel last = viewModel.Messages[^1];
        ListBoxItem? messageItem = FindMessageContainer(last);
        if (messageItem is null)
        {
            MessagesListBox.ScrollIntoView(last);
            return false;
        }

        Point? topLeft = messageItem.TranslatePoint(new Point(0, 0), _chatScrollViewer);
        if (topLeft is null)
        {
            return false;
        }

        double bottom = topLeft.Value.Y + messageItem.Bounds.Height;
        return bottom <= _chatScrollViewer.Viewport.Height + 3 && bottom >= -3;
    }

    /// <summary>
    /// Up to eight passes with growing delays (16 to 280 ms, 938 ms in total). Each pass reads the
    /// bottom offset, jumps to it, and measures how far the actual offset landed from it. A pass is
    /// stable when the bottom offset moved less than 0.5 from the last recorded value and the
    /// landing error is under 1. Two stable passes in a row end the loop; an unstable pass resets
    /// the count and records the new offset.
    /// </summary>
    private async Task SettleBottomOffsetAsync(int requestId)
    {
        int stablePasses = 0;
        // Starting at -1 means any first reading above -0.5 counts as unstable, so at least two
        // further passes are needed before the loop can stop.
        double lastBottomOffset = -1;
        int[] delays = [16, 32, 48, 72, 110, 160, 220, 280];
        for (int pass = 0; pass < delays.Length; pass++)
        {
            await Task.Delay(delays[pass]);
            if (requestId != _scrollToBottomRequestId)
            {
                return;
            }

            (double bottomOffset, double delta) = await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (requestId != _scrollToBottomRequestId)
                {
                    // A superseded request returns zeros without scrolling; the request check
                    // after the next delay, or the end of the loop, then ends the method.
                    return (0d, 0d);
                }

                AttachChatScrollViewer();
                double value = GetBottomOffset();
                SetScrollViewerToBottom();
                UpdateChatBottomState();
                double settleDelta = _chatScrollViewer is null ? 0 : Math.Abs(value - _chatScrollViewer.Offset.Y);
                return (value, settleDelta);
            }, DispatcherPriority.Render);

            if (Math.Abs(bottomOffset - lastBottomOffset) < 0.5 && delta < 1.0)
            {
                if (++stablePasses >= 2)
                {
                    break;
                }
            }
            else
            {
                stablePasses = 0;
                lastBottomOffset = bottomOffset;
            }
        }
    }
}
