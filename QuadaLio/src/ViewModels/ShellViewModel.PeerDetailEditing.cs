/*
 * Handles edits made from the chat's detail drawer, each following a start, cancel and save
 * pattern over an edit-text property and an editing flag. Every save trims the input, returns
 * early while its own saving flag is set, and hands a fire-and-forget task to
 * SaveFriendDetailAsync or SaveGroupInfoAsync. Those helpers turn the saving flag on, call the
 * server, close the editor and show the returned detail on the UI thread, show a toast on failure,
 * and always clear the flag. Clearing history, deleting a friend and leaving or dissolving a group
 * first go through ShowConfirmDialog and only run their async work from its confirm action.
 */
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Messages;

namespace QuadaLio.ViewModels;

/// <summary>
/// Edits made from the chat's detail drawer: the friend's remark and tags, the group's
/// description and notice, and leaving, dissolving or deleting.
/// </summary>
public sealed partial class ShellViewModel
{
    private void StartPeerRemarkEdit()
    {
        if (SelectedConversation is not { ChatType: 1 })
        {
            return;
        }

        // The edit box is seeded from the last loaded remark, so editing starts from the current
        // value.
        PeerRemarkEditText = _chatPeerRemark;
        IsPeerRemarkEditing = true;
    }

    private void SavePeerRemark()
    {
        var conversation = SelectedConversation;
        // The saving flag stops a second request while one is in flight; SaveFriendDetailAsync
        // clears it in its finally block.
        if (conversation is not { ChatType: 1 } || IsPeerRemarkSaving)
        {
            return;
        }

        var remark = (PeerRemarkEditText ?? string.Empty).Trim();
        // The comparison runs after trimming, so "  Ann " against a stored "Ann" just closes the
        // editor without a server call.
        if (string.Equals(remark, _chatPeerRemark, StringComparison.Ordinal))
        {
            IsPeerRemarkEditing = false;
            return;
        }

        // The conversation captured here is the one the request goes to, even if the selection
        // changes before the request finishes.
        _ = SaveFriendDetailAsync(
            conversation,
            token => _friendService.UpdateRemarkAsync(_session, conversation.TargetId, remark, token),
            saving => IsPeerRemarkSaving = saving,
            () => IsPeerRemarkEditing = false);
    }

    private void StartPeerTagsEdit()
    {
        if (SelectedConversation is not { ChatType: 1 })
        {
            return;
        }

        PeerTagsEditText = _chatPeerTagsText;
        IsPeerTagsEditing = true;
    }

    private void CancelPeerTagsEdit()
    {
        IsPeerTagsEditing = false;
        // Cancelling puts back the last loaded tags text, so the next edit starts from the saved
        // tags.
        PeerTagsEditText = _chatPeerTagsText;
    }

    /// <summary>
    /// Tags are typed separated by commas (either width) or "、".
    /// </summary>
    private void SavePeerTags()
    {
        var conversation = SelectedConversation;
        if (conversation is not { ChatType: 1 } || IsPeerTagsSaving)
        {
            return;
        }

        // For example, "a, b，a、 " becomes ["a", "b"]: pieces are trimmed, empty ones dropped, and
        // duplicates removed case-sensitively. Unlike the remark, there is no unchanged check, so
        // an empty box still sends an empty tag list.
        var tags = (PeerTagsEditText ?? string.Empty)
            .Split([',', '，', '、'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        _ = SaveFriendDetailAsync(
            conversation,
            token => _friendService.UpdateTagsAsync(_session, conversation.TargetId, tags, token),
            saving => IsPeerTagsSaving = saving,
            () => IsPeerTagsEditing = false);
    }

    /// <summary>
    /// Saves a friend field and shows the friend detail the server returns.
    /// </summary>
    private async Task SaveFriendDetailAsync(
        ConversationItemViewModel conversation,
        Func<CancellationToken, Task<FriendDetail>> save,
        Action<bool> setSaving,
        Action closeEditor)
    {
        // The flag is set before the request and cleared on the UI thread in finally, whether the
        // save succeeds or throws.
        setSaving(true);
        try
        {
            await save(ShellLifetimeToken);
            // The editor closes only after the server accepts the change; on failure it stays open
            // with the typed text so the user can retry.
            await RunOnUiThreadAsync(closeEditor);
            // The peer detail is reloaded so the drawer shows the values the server now holds, and
            // the friends list refresh runs without being awaited.
            await LoadChatPeerDetailOnceAsync(conversation, ShellLifetimeToken);
            _ = RefreshAccountListAsync("friends", false);
        }
        catch (Exception exception)
        {
            _showToast(FormatExceptionMessage(exception));
        }
        finally
        {
            await RunOnUiThreadAsync(() => setSaving(false));
        }
    }

    private void StartGroupDescriptionEdit()
    {
        if (!CanEditGroupDescription)
        {
            return;
        }

        GroupDescriptionEditText = _chatGroupDescription;
        IsGroupDescriptionEditing = true;
    }

    private void CancelGroupDescriptionEdit()
    {
        IsGroupDescriptionEditing = false;
        // The text is cleared here because StartGroupDescriptionEdit seeds it again from the
        // stored description.
        GroupDescriptionEditText = string.Empty;
    }

    private void SaveGroupDescription()
    {
        var conversation = SelectedConversation;
        if (!CanEditGroupDescription || conversation is null || IsGroupDescriptionSaving)
        {
            return;
        }

        var description = (GroupDescriptionEditText ?? string.Empty).Trim();
        // The payload holds only the edited field, named after the local variable, so only the
        // description is sent.
        _ = SaveGroupInfoAsync(
            conversation,
            new { description },
            saving => IsGroupDescriptionSaving = saving,
            CancelGroupDescriptionEdit);
    }

    private void OpenGroupNoticeDialog()
    {
        if (SelectedConversation?.ChatType != ConversationChatType.Group)
        {
            return;
        }

        // The dialog always opens in read mode, with the edit text reset to the current notice.
        IsGroupNoticeEditing = false;
        GroupNoticeEditText = _chatGroupNotice;
        IsGroupNoticeDialogVisible = true;
    }

    private void CloseGroupNoticeDialog()
    {
        // While the notice is being saved, the dialog cannot be closed, so the save result still
        // lands in an open dialog.
        if (IsGroupNoticeSaving)
        {
            return;
        }

        IsGroupNoticeEditing = false;
        IsGroupNoticeDialogVisible = false;
    }

    private void StartGroupNoticeEdit()
    {
        if (!CanEditGroupNotice)
        {
            return;
        }

        GroupNoticeEditText = _chatGroupNotice;
        IsGroupNoticeEditing = true;
    }

    private void CancelGroupNoticeEdit()
    {
        IsGroupNoticeEditing = false;
        GroupNoticeEditText = _chatGroupNotice;
    }

    private void SaveGroupNotice()
    {
        var conversation = SelectedConversation;
        if (!CanEditGroupNotice || conversation is null || IsGroupNoticeSaving)
        {
            return;
        }

        var notice = (GroupNoticeEditText ?? string.Empty).Trim();
        // The close action only leaves edit mode, so the dialog stays open and shows the notice
        // the server returns.
        _ = SaveGroupInfoAsync(
            conversation,
            new { notice },
            saving => IsGroupNoticeSaving = saving,
            () => IsGroupNoticeEditing = false);
    }

    /// <summary>
    /// Saves group fields and shows the group detail the server returns.
    /// </summary>
    private async Task SaveGroupInfoAsync(
        ConversationItemViewModel conversation,
        object payload,
        Action<bool> setSaving,
        Action closeEditor)
    {
        setSaving(true);
        try
        {
            // The group detail returned by the update is applied in the same UI dispatch that
            // closes the editor, so the drawer never shows the old value in read mode.
            var detail = await _groupService.UpdateInfoAsync(_session, conversation.TargetId, payload, ShellLifetimeToken);
            await RunOnUiThreadAsync(() =>
            {
                closeEditor();
                ApplyChatGroupDetail(detail, conversation);
            });
        }
        catch (Exception exception)
        {
            _showToast(FormatExceptionMessage(exception));
        }
        finally
        {
            await RunOnUiThreadAsync(() => setSaving(false));
        }
    }

    /// <summary>
    /// Asks before clearing the open chat's history. The server records the clear point for this
    /// account; applying it to the clear store removes the cleared messages from the view and the
    /// local store (see OnConversationHistoryCleared), here and on the account's other devices.
    /// </summary>
    private void RequestClearChatHistory()
    {
        var conversation = SelectedConversation;
        // Only ChatType 1 or 2 conversations that are not the AI assistant can be cleared.
        if (conversation is not { ChatType: 1 or 2, IsAIAssistant: false })
        {
            return;
        }

        ShowConfirmDialog(
            T("清空聊天记录"),
            string.Format(T("确定清空与“{0}”的聊天记录吗？清空后无法恢复。"), FirstNonEmpty(ChatPeerDisplayName, conversation.Name)),
            T("清空"),
            () => ClearChatHistoryAsync(conversation));
    }

    private async Task ClearChatHistoryAsync(ConversationItemViewModel conversation)
    {
        // The session is copied before the awaits, so the clear point is applied to the account
        // that started the request.
        var session = _session;
        try
        {
            var clearSeq = await _sessionService.ClearHistoryAsync(session, conversation.ChatType, conversation.TargetId, ShellLifetimeToken);
            // A server without a clear point in its reply clears through what the list knows.
            if (clearSeq <= 0)
            {
                // For example, a reply of 0 with LatestSeq 120 records 120 as the clear point.
                clearSeq = conversation.LatestSeq;
            }

            ConversationClearStore.Apply(session, conversation.ChatType, conversation.TargetId, clearSeq);
            await RunOnUiThreadAsync(() =>
            {
                // The list row is rewritten with empty text fields and a zero, keeping its time,
                // timestamp and latest sequence.
                conversation.ApplySessionSnapshot(string.Empty, conversation.Time, conversation.LatestTimestamp, 0, string.Empty, conversation.LatestSeq);
                RefreshConversationState();
                _showToast(T("聊天记录已清空"));
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            var message = FormatExceptionMessage(exception);
            await RunOnUiThreadAsync(() => _showToast(message));
        }
    }

    private void RequestDeleteFriend()
    {
        var conversation = SelectedConversation;
        if (conversation is not { ChatType: 1, IsSystemNotice: false, IsAIAssistant: false })
        {
            return;
        }

        // The id is copied before the dialog opens, so the confirm action deletes the friend the
        // user was asked about, even if the selection changes.
        var friendId = conversation.TargetId;
        ShowConfirmDialog(
            "删除好友",
            "确定删除好友“" + FirstNonEmpty(ChatPeerDisplayName, conversation.Name) + "”吗？删除后会话会从消息列表移除。",
            "删除",
            () => DeleteMemberProfileFriendAsync(friendId));
    }

    /// <summary>
    /// The owner dissolves the group; everyone else leaves it.
    /// </summary>
    private void RequestLeaveOrDissolveGroup()
    {
        var conversation = SelectedConversation;
        if (conversation?.ChatType != ConversationChatType.Group)
        {
            return;
        }

        // The role is read when the dialog is built, and the captured flag makes the action match
        // the wording the user confirmed.
        var dissolve = _chatGroupRole == (int)GroupRole.Owner;
        ShowConfirmDialog(
            dissolve ? T("解散群聊") : T("退出群聊"),
            dissolve
                ? string.Format(T("确定解散“{0}”吗？解散后所有成员将被移出。"), conversation.Name)
                : string.Format(T("确定退出“{0}”吗？"), conversation.Name),
            dissolve ? T("解散") : T("退出"),
            () => LeaveOrDissolveGroupAsync(conversation, dissolve));
    }

    private async Task LeaveOrDissolveGroupAsync(ConversationItemViewModel conversation, bool dissolve)
    {
        if (dissolve)
        {
            await _groupService.DissolveAsync(_session, conversation.TargetId, ShellLifetimeToken);
        }
        else
        {
            await _groupService.LeaveAsync(_session, conversation.TargetId, ShellLifetimeToken);
        }

        await RunOnUiThreadAsync(() =>
        {
            // The drawer closes and the conversation leaves the list only after the server call
            // returns; the contact groups are then reloaded without being awaited.
            ClosePeerDetailDrawer();
            RemoveConversationLocally(conversation, selectContactPlaceholderWhenSelected: false);
        });
        _ = LoadContactGroupsAsync(reset: true, ShellLifetimeToken);
    }
}
