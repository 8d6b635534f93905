/*
 * Drives the forward-message dialog: it fills three lists of candidate targets (recent
 * conversations, friends and groups), keeps selections in step across them, and sends the chosen
 * message or message bundle to every selected target. Candidates are built as
 * CardShareItemViewModel objects whose selection callback routes back into
 * OnForwardTargetSelectionChanged, so any tick updates mirrored items and the counters bound by
 * the view. Sending reads the current forward picker scope, revalidates it before and during the
 * per-target loop, and folds each returned message back into the conversation list and open chat.
 * NormalizeConversationMessageOrder separately restores sequence order in the visible message
 * list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Rebuilds the recent tab from Conversations, keeping only chat types 1 and 2 with a target
    /// id, newest first and ties broken by name.
    /// </summary>
    private void LoadRecentForwardTargets()
    {
        // Cleared first so a reload never leaves items from an earlier call behind.
        ForwardTargetRecentItems.Clear();
        // GroupBy keeps the first conversation per type:id key, which after the ordering above is
        // the newest one; at most 100 targets are taken. ToArray runs the query before any Add.
        foreach (var item in Conversations
            .Where(conversation => conversation.ChatType is 1 or 2 &&
                !string.IsNullOrWhiteSpace(conversation.TargetId))
            .OrderByDescending(conversation => conversation.LatestTimestamp)
            .ThenBy(conversation => conversation.Name)
            .GroupBy(
                conversation => $"{conversation.ChatType}:{conversation.TargetId}",
                StringComparer.Ordinal)
            .Select(group => group.First())
            .Take(100)
            .Select(BuildRecentForwardTargetItem)
            .ToArray())
        {
            ForwardTargetRecentItems.Add(item);
        }
    }

    /// <summary>
    /// Friends are fetched into the shared picker cache first; binding then projects them into
    /// ForwardTargetFriendItems, carrying IsSelected across rebuilt items and calling
    /// RefreshForwardPickerFriends afterwards.
    /// </summary>
    private async Task LoadAllForwardFriendsAsync(FriendPickerScope scope)
    {
        await EnsurePickerFriendsAsync(scope);
        await BindFriendPickerAsync(
            scope,
            ForwardTargetFriendItems,
            item => item.Id,
            BuildFriendForwardTargetItem,
            item => item.IsSelected,
            (item, value) => item.IsSelected = value,
            RefreshForwardPickerFriends);
    }

    /// <summary>
    /// Swaps each friend entry in the recent tab for a fresh item built from the latest cached
    /// profile, so names and avatars match the friend tab, then reapplies the search filter.
    /// </summary>
    private void RefreshForwardPickerFriends()
    {
        ApplyPickerSelectionUpdate(() =>
        {
            for (var index = 0; index < ForwardTargetRecentItems.Count; index++)
            {
                var old = ForwardTargetRecentItems[index];
                // Group entries and friends missing from the picker cache keep their existing
                // item.
                if (old.IsGroup || !_pickerFriends.TryGetValue(old.Id, out var friend))
                    continue;

                var refreshed = BuildFriendForwardTargetItem(MergeListFriendProfile(friend));
                // The target counts as selected if either the old recent item or the matching
                // friend-tab item was ticked, captured before the old item is cleared.
                var oldSelected = old.IsSelected || ForwardTargetFriendItems.Any(
                    item => item.Id == old.Id && item.IsSelected);
                // The old item is deselected before being replaced and the captured state is only
                // then set on the new one, so the selection moves to the new object.
                old.IsSelected = false;
                ForwardTargetRecentItems[index] = refreshed;
                refreshed.IsSelected = oldSelected;
            }
        });
        ApplyForwardTargetFilter();
    }

    /// <summary>
    /// Groups always pass; a friend passes if the picker still reports it available or a
    /// conversation of the same type and id exists.
    /// </summary>
    private bool IsForwardTargetAvailable(CardShareItemViewModel target)
    {
        return target.IsGroup ||
            IsPickerFriendAvailable(FriendPickerKind.Forward, target.Id) ||
            Conversations.Any(x => x.ChatType == target.CardType && x.TargetId == target.Id);
    }

    /// <summary>
    /// Pages through the user's groups 100 at a time until the service reports no more, reporting
    /// progress after each page and publishing the list only once at the end.
    /// </summary>
    private async Task LoadAllForwardGroupsAsync(FriendPickerScope scope)
    {
        var loaded = new List<CardShareItemViewModel>();
        var pageIndex = 1;
        var total = 0;
        var hasMore = true;
        while (hasMore)
        {
            var page = await _groupService.GetMyGroupsPageAsync(_session, pageIndex, 100, scope.Token);
            // Max keeps the largest total seen, so a page reporting a smaller or zero total cannot
            // shrink the denominator.
            total = Math.Max(total, page.PageInfo.Total);
            loaded.AddRange(page.Groups
                .Where(group => !string.IsNullOrWhiteSpace(group.Id))
                .Select(BuildGroupForwardTargetItem));
            hasMore = page.HasMore;
            pageIndex++;
            // With a known total, progress is the loaded fraction: 100 of 250 gives 0.4. Without
            // one it grows by 0.1 per page up to 0.95 while pages remain, and is 1 once they stop.
            var progress = total > 0 ? Math.Clamp(loaded.Count / (double)total, 0, 1) :
                hasMore ? Math.Min(0.95, pageIndex / 10d) : 1;
            await OnFriendPickerUiAsync(scope, () =>
            {
                // Maps group progress into the upper half, capped at 0.99: 0.4 becomes 0.7.
                ForwardTargetLoadProgress = Math.Min(0.99, 0.5 + progress * 0.5);
                _forwardTargetStatusText = $"{T("正在加载群聊")} {ForwardTargetLoadProgressText}";
                OnPropertyChanged(nameof(ForwardTargetStatusText));
            });
        }

        await OnFriendPickerUiAsync(scope, () =>
        {
            ForwardTargetGroupItems.Clear();
            // Duplicate group ids across pages are collapsed, keeping the first occurrence.
            foreach (var item in loaded.GroupBy(item => item.Id, StringComparer.Ordinal)
                .Select(group => group.First()))
            {
                ForwardTargetGroupItems.Add(item);
            }
        });
    }


    /// <summary>
    /// Single-click send: clears every other selection so only this target is sent to.
    /// </summary>
    private async void SendForwardToTarget(object? parameter)
    {
        if (parameter is not CardShareItemViewModel target || IsForwardSending) return;
        ClearForwardTargets();
        target.IsSelected = true;
        await SendForwardToSelectedTargetsAsync();
    }

    /// <summary>
    /// Ignored while a send is running so the target set cannot change mid-send.
    /// </summary>
    private void ToggleForwardTargetSelection(object? parameter)
    {
        if (parameter is CardShareItemViewModel target && !IsForwardSending)
            target.IsSelected = !target.IsSelected;
    }

    /// <summary>
    /// Affects only the items visible under the current tab and search filter.
    /// </summary>
    private void SetForwardVisibleTargets(bool selected)
    {
        foreach (var target in FilteredForwardTargetItems) target.IsSelected = selected;
        RefreshForwardTargetSelectionState();
    }

    private void ClearForwardTargets()
    {
        foreach (var target in EnumerateAllForwardTargets()) target.IsSelected = false;
        RefreshForwardTargetSelectionState();
    }

    /// <summary>
    /// Sends to every selected target in turn, collecting per-target failures instead of stopping,
    /// and reports a summary on the UI thread.
    /// </summary>
    private async Task SendForwardToSelectedTargetsAsync()
    {
        var scope = CurrentFriendPicker(FriendPickerKind.Forward);
        // Submitting on the scope plus IsForwardSending stop a second send from starting while one
        // is in progress; both are reset in finally.
        if (IsForwardSending || IsForwardTargetLoading || scope is null || scope.Submitting) return;
        scope.Submitting = true;
        IsForwardSending = true;
        // Targets, source conversation and selected messages are snapshotted up front so later UI
        // changes do not alter what this send uses.
        var targets = EnumerateSelectedForwardTargets().ToArray();
        var sourceConversation = _forwardSourceConversation ?? SelectedConversation;
        var singleMessage = _singleForwardMessage;
        var selectedMessages = Messages.Where(x => x.IsForwardSelected && CanForwardMessage(x)).ToList();
        // Bundle mode is used when the dialog was opened for bundling or any message is ticked for
        // forwarding; otherwise the single stored message is sent.
        var bundle = _isForwardBundleMode || selectedMessages.Count > 0;
        try
        {
            if (targets.Length == 0)
            {
                _showToast(T("请选择要转发的对象"));
                return;
            }
            // Rejects a missing source conversation, a bundle with nothing forwardable, or a
            // single message that cannot be forwarded.
            if (sourceConversation is null || bundle && selectedMessages.Count == 0 ||
                !bundle && (singleMessage is null || !CanForwardSourceMessage(singleMessage)))
            {
                _showToast(T("当前消息不可转发")); return;
            }
            // Content validation runs before anything is sent, so an invalid message fails once
            // through the outer catch rather than once per target.
            if (!bundle && singleMessage is not null)
            {
                TextMessagePolicy.ValidateMessageContent(singleMessage.MessageType, BuildSingleForwardContent(singleMessage));
            }
            // A failed revalidation ends the send silently; an unavailable target aborts the whole
            // batch before any message goes out.
            if (!await RevalidateFriendPickerAsync(scope)) return;
            if (targets.Any(target => !IsForwardTargetAvailable(target)))
                throw new InvalidOperationException(T("所选对象已变化，请重新确认选择"));
            var successCount = 0;
            var failedTargets = new List<string>();
            for (var index = 0; index < targets.Length; index++)
            {
                // If the picker was replaced or closed mid-loop, remaining targets are skipped;
                // finally still clears the sending flags.
                if (!IsCurrentFriendPicker(scope)) return;
                var target = targets[index];
                try
                {
                    if (!await RevalidateFriendPickerAsync(scope)) return;
                    if (!bundle && (singleMessage is null || !CanForwardSourceMessage(singleMessage)))
                        throw new InvalidOperationException(T("当前消息不可转发"));
                    // Per-target failures here are caught below and added to failedTargets as
                    // "title：reason", while cancellation propagates and ends the whole send
                    // quietly.
                    if (!IsForwardTargetAvailable(target)) throw new InvalidOperationException(T("好友已不可用"));
                    _forwardTargetStatusText = $"{T("正在发送")} {index + 1}/{targets.Length}";
                    OnPropertyChanged(nameof(ForwardTargetStatusText));
                    var message = bundle
                        ? await SendForwardBundleAsync(sourceConversation, target, selectedMessages, scope.Token)
                        : await SendSingleForwardAsync(target, singleMessage, scope.Token);
                    successCount++;
                    // Each success is applied to conversations immediately, before the next target
                    // is sent.
                    await OnFriendPickerUiAsync(scope, () => ApplySentForwardMessage(target, message));
                }
                catch (OperationCanceledException)
                { throw; }
                catch (Exception exception)
                { failedTargets.Add($"{target.Title}：{FormatExceptionMessage(exception)}"); }
            }
            // The dialog closes if at least one target succeeded; with failures, the first failure
            // text stays in the status line next to the success and failure counts.
            await OnFriendPickerUiAsync(scope, () =>
            {
                IsForwardSending = false;
                if (successCount > 0)
                {
                    if (bundle) CancelForwardSelection(false);
                    CloseForwardDialog();
                }
                if (failedTargets.Count > 0)
                {
                    _showToast($"{T("转发完成")}：{T("成功")} {successCount}，{T("失败")} {failedTargets.Count}");
                    _forwardTargetStatusText = failedTargets[0]; OnPropertyChanged(nameof(ForwardTargetStatusText));
                }
                else if (successCount > 0) _showToast(T("转发成功"));
            });
        }
        catch (OperationCanceledException)
        { }
        catch (Exception exception)
        {
            // Errors raised before the loop, such as content validation or a changed selection,
            // surface here.
            await OnFriendPickerUiAsync(scope, () => NotifySendFailure(exception));
        }
        finally
        {
            // Runs on every exit path, including early returns inside the loop.
            scope.Submitting = false;
            await OnFriendPickerUiAsync(scope, () => IsForwardSending = false);
        }
    }

    /// <summary>
    /// Sends one message over the TCP client using the same message type and the content chosen by
    /// BuildSingleForwardContent.
    /// </summary>
    private Task<HistoryMessageItem?> SendSingleForwardAsync(
        CardShareItemViewModel target,
        ChatMessageItemViewModel message,
        CancellationToken cancellationToken)
    {
        return _tcpMessageClient.SendMessageAsync(
            _session,
            target.CardType,
            target.Id,
            message.MessageType,
            BuildSingleForwardContent(message),
            cancellationToken);
    }

    /// <summary>
    /// Asks the message service to forward messages from the source conversation by id rather than
    /// resending their content.
    /// </summary>
    private Task<HistoryMessageItem?> SendForwardBundleAsync(
        ConversationItemViewModel sourceConversation,
        CardShareItemViewModel target,
        IReadOnlyList<ChatMessageItemViewModel> selectedMessages,
        CancellationToken cancellationToken)
    {
        // Only forwardable messages with non-blank ids are sent, each id once.
        var selectedMessageIds = selectedMessages
            .Where(CanForwardMessage).Select(message => message.MessageId)
            .Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray();

        // The request id is new for each target call: Unix milliseconds plus a GUID in 32-digit N
        // format.
        return _messageService.ForwardBundleAsync(
            _session,
            sourceConversation.ChatType,
            sourceConversation.TargetId,
            target.CardType,
            target.Id,
            selectedMessageIds,
            $"pc_forward_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{Guid.NewGuid():N}",
            cancellationToken);
    }

    /// <summary>
    /// The same friend or conversation can appear in more than one of these lists as separate
    /// objects.
    /// </summary>
    private IEnumerable<CardShareItemViewModel> EnumerateAllForwardTargets()
    {
        return ForwardTargetRecentItems.Concat(ForwardTargetFriendItems)
            .Concat(ForwardTargetGroupItems);
    }

    /// <summary>
    /// Deduplicated by type:id, so a target ticked in both the recent and friend tabs is sent to
    /// once.
    /// </summary>
    private IEnumerable<CardShareItemViewModel> EnumerateSelectedForwardTargets()
    {
        return EnumerateAllForwardTargets()
            .Where(target => target.IsSelected)
            .GroupBy(target => $"{target.CardType}:{target.Id}", StringComparer.Ordinal)
            .Select(group => group.First());
    }

    /// <summary>
    /// Mirrors a selection change onto every other item with the same type and id across all three
    /// lists, then refreshes the counters.
    /// </summary>
    private void OnForwardTargetSelectionChanged(CardShareItemViewModel changedTarget)
    {
        // While picker items are being rebuilt, selection changes are projection side effects and
        // are ignored.
        if (_applyingFriendPickerProjection)
            return;

        // The flag stops re-entrant calls caused by setting IsSelected on mirrored items from
        // mirroring again; those calls only refresh counts.
        if (!_syncingForwardTargetSelection)
        {
            _syncingForwardTargetSelection = true;
            try
            {
                foreach (var target in EnumerateAllForwardTargets())
                {
                    if (ReferenceEquals(target, changedTarget) ||
                        target.CardType != changedTarget.CardType ||
                        !string.Equals(target.Id, changedTarget.Id, StringComparison.Ordinal))
                        continue;
                    target.IsSelected = changedTarget.IsSelected;
                }
            }
            finally
            {
                _syncingForwardTargetSelection = false;
            }
        }

        RefreshForwardTargetSelectionState();
    }

    /// <summary>
    /// Projects the active tab's list through the search text into FilteredForwardTargetItems and
    /// picks the status line; any tab value other than groups or friends shows recent.
    /// </summary>
    private void ApplyForwardTargetFilter()
    {
        var source = _selectedForwardTargetTab == "groups"
            ? ForwardTargetGroupItems
            : _selectedForwardTargetTab == "friends"
                ? ForwardTargetFriendItems
                : ForwardTargetRecentItems;

        // Friends also match when the cached picker profile matches, since the card may not carry
        // every searchable field.
        ReplacePickerItems(FilteredForwardTargetItems,
            source.Where(item => item.Matches(ForwardTargetSearchText) ||
                (!item.IsGroup && MatchesPickerFriend(item.Id, ForwardTargetSearchText))));

        // A picker error takes priority; otherwise an empty source list, an empty filter result,
        // or the normal prompt is shown, in that order.
        _forwardTargetStatusText = FriendPickerError(FriendPickerKind.Forward) ??
            (source.Count == 0
                ? (_selectedForwardTargetTab == "groups"
                    ? T("暂无可转发的群聊")
                    : _selectedForwardTargetTab == "friends"
                        ? T("暂无可转发的好友")
                        : T("暂无最近会话"))
                : FilteredForwardTargetItems.Count == 0
                    ? T("没有匹配的对象")
                    : T("选择要发送给谁"));

        OnPropertyChanged(nameof(ForwardTargetStatusText));
        RefreshForwardTargetState();
    }

    /// <summary>
    /// Folds a sent message into local state: finds or creates the conversation, updates its
    /// preview and order, and appends the message if that chat is open.
    /// </summary>
    private void ApplySentForwardMessage(
        CardShareItemViewModel target,
        HistoryMessageItem message)
    {
        var key = $"{target.CardType}:{target.Id}";
        // Lookup uses the same type:id key format as the target lists.
        var conversation = FindConversationByIdentity(key);
        if (conversation is null)
        {
            conversation = new ConversationItemViewModel(
                target.Title,
                target.AvatarText,
                target.AvatarUrl,
                BuildConversationPreview(message),
                TimeLabelFormatter.FormatConversationTime(message.SendTimestamp),
                message.SendTimestamp,
                target.CardType,
                target.Id,
                message.ConversationId,
                unreadCount: 0,
                muted: false,
                pinned: false,
                conversationSeq: 0L,
                mentioned: false,
                messageType: message.MessageType,
                rawContent: message.RawContent);
            Conversations.Add(conversation);
            _loadedConversationKeys.Add(GetConversationCacheKey(conversation));
        }

        // Badge data is added before the message is stored so both the list cache and the bubble
        // see it.
        message = EnsureGroupMessageRoleBadgeData(message, conversation);
        var isVisibleConversation = IsChatWorkspacePageVisible &&
            ReferenceEquals(SelectedConversation, conversation);
        RememberListMessage(conversation, message, isVisibleConversation);
        conversation.ApplyLatest(
            BuildConversationPreview(message),
            TimeLabelFormatter.FormatConversationTime(message.SendTimestamp),
            message.SendTimestamp,
            BuildMessageHighlightedMentions(message, _session.UserId),
            ParseConversationSeq(message.ConversationSeq));
        conversation.ApplyGameSummary(message.MessageType, message.RawContent);
        MoveConversationToTop(conversation);
        RefreshConversationState();

        // Appended only when the conversation is on screen and RememberMessage accepts it, which
        // keeps the message out of Messages when RememberMessage returns false.
        if (isVisibleConversation && RememberMessage(message))
        {
            message = ApplyRedPacketStatusOverride(message);
            var item = CreateChatMessageViewModel(message, _session.UserId);
            item.MarkOutgoingEntrance();
            Messages.Add(item);
            MessageStatusText = string.Empty;
            RefreshMessageState();
            ScrollMessagesToBottomRequested?.Invoke(this, EventArgs.Empty);
        }

        // The cached first page for this conversation is dropped so the next open reloads with the
        // new message.
        _firstPageMessageCache.Remove(GetConversationCacheKey(conversation));
        PersistMessageCursorAsync(message, CancellationToken.None);
    }

    private void RefreshForwardSelectionState()
    {
        OnPropertyChanged(nameof(ForwardSelectedCount)); OnPropertyChanged(nameof(ForwardSelectionStatusText));
        OnPropertyChanged(nameof(ForwardDialogSubtitle)); OnPropertyChanged(nameof(HasForwardSelectedMessages));
        OnPropertyChanged(nameof(CanSubmitForwardSelection));
    }

    private void RefreshForwardTargetState()
    {
        OnPropertyChanged(nameof(IsForwardRecentTabSelected));
        OnPropertyChanged(nameof(IsForwardFriendsTabSelected));
        OnPropertyChanged(nameof(IsForwardGroupsTabSelected));
        OnPropertyChanged(nameof(HasForwardTargetItems));
        OnPropertyChanged(nameof(IsForwardTargetEmptyVisible));
        RefreshForwardTargetSelectionState();
    }

    private void RefreshForwardTargetSelectionState()
    {
        OnPropertyChanged(nameof(ForwardSelectedTargetCount));
        OnPropertyChanged(nameof(ForwardSelectedTargetCountText));
        OnPropertyChanged(nameof(AreAllVisibleForwardTargetsSelected));
        OnPropertyChanged(nameof(CanSendForwardTargets));
        OnPropertyChanged(nameof(ForwardSendButtonText));
    }

    private void RefreshForwardDialogState()
    {
        OnPropertyChanged(nameof(IsForwardSelectionStepVisible));
        OnPropertyChanged(nameof(IsForwardTargetStepVisible));
        OnPropertyChanged(nameof(ForwardDialogTitle));
        OnPropertyChanged(nameof(ForwardDialogSubtitle));
        RefreshForwardSelectionState();
        RefreshForwardTargetState();
    }

    /// <summary>
    /// Friend cards use chat type 1; the display name falls back from remark to nickname, username,
    /// then friend id.
    /// </summary>
    private CardShareItemViewModel BuildFriendForwardTargetItem(FriendListItem friend)
    {
        // The subtitle is "@username" with surrounding spaces and leading @ signs removed, e.g. "
        // @@amy" gives "@amy", or the account text when no username exists.
        var name = FirstNonEmpty(friend.Remark, friend.Nickname, friend.Username, friend.FriendId);
        var subtitle = string.IsNullOrWhiteSpace(friend.Username)
            ? friend.AccountText
            : $"@{friend.Username.Trim().TrimStart('@')}";
        return new CardShareItemViewModel(
            1,
            friend.FriendId,
            name,
            subtitle,
            string.IsNullOrWhiteSpace(friend.Bio) ? T("好友") : friend.Bio,
            MediaUrlResolver.ResolveAvatarUrl(friend.Avatar, _session.ApiBaseUrl),
            name,
            friend.Username,
            OnForwardTargetSelectionChanged);
    }

    /// <summary>
    /// Group cards use chat type 2; the subtitle joins non-blank member count, type label and role
    /// label with " · ".
    /// </summary>
    private CardShareItemViewModel BuildGroupForwardTargetItem(GroupListItem group)
    {
        var name = string.IsNullOrWhiteSpace(group.Name) ? T("未命名群聊") : group.Name.Trim();
        var memberText = string.IsNullOrWhiteSpace(group.MemberCount) ? string.Empty : $"{group.MemberCount} {T("人")}";
        var subtitle = string.Join(" · ", new[] { memberText, group.GroupTypeLabel, group.RoleLabel }
            .Where(text => !string.IsNullOrWhiteSpace(text)));
        return new CardShareItemViewModel(
            2,
            group.Id,
            name,
            subtitle,
            string.IsNullOrWhiteSpace(group.Description) ? T("群聊") : group.Description,
            MediaUrlResolver.ResolveAvatarUrl(group.Avatar, _session.ApiBaseUrl),
            name,
            "",
            OnForwardTargetSelectionChanged);
    }

    /// <summary>
    /// Recent cards keep the conversation's own type; the preview falls back to a group or friend
    /// label by chat type, and the subtitle prefixes the time when one exists.
    /// </summary>
    private CardShareItemViewModel BuildRecentForwardTargetItem(ConversationItemViewModel conversation)
    {
        var preview = string.IsNullOrWhiteSpace(conversation.DisplayLastMessage)
            ? conversation.ChatType == 2 ? T("群聊") : T("好友")
            : conversation.DisplayLastMessage;
        var subtitle = string.IsNullOrWhiteSpace(conversation.Time)
            ? preview
            : $"{conversation.Time} · {preview}";
        return new CardShareItemViewModel(
            conversation.ChatType,
            conversation.TargetId,
            conversation.Name,
            subtitle,
            preview,
            conversation.AvatarUrl,
            conversation.AvatarText,
            "",
            OnForwardTargetSelectionChanged);
    }

    /// <summary>
    /// Type 1 messages forward their displayed content; other types prefer the raw payload and fall
    /// back to a quote snapshot when it is blank.
    /// </summary>
    private static string BuildSingleForwardContent(ChatMessageItemViewModel message)
    {
        if (message.MessageType == 1)
            return message.Content;

        if (!string.IsNullOrWhiteSpace(message.RawContent))
            return message.RawContent;

        return message.BuildQuoteContentSnapshot();
    }

    /// <summary>
    /// A message is treated as unconfirmed when it has no positive sequence, a non-numeric id, and
    /// is not the history-end marker.
    /// </summary>
    private static bool IsUnconfirmedLocalMessage(ChatMessageItemViewModel item) =>
        ParseConversationSeq(item.ConversationSeq) <= 0 &&
        !long.TryParse(item.MessageId, out _) &&
        item.MessageId != "history-end-tip";

    /// <summary>
    /// Reorders Messages only when needed: the history-end marker must be first, confirmed messages
    /// ascending by sequence, and unconfirmed local messages last.
    /// </summary>
    private void NormalizeConversationMessageOrder()
    {
        if (Messages.Count < 2)
            return;

        var previousSeq = 0L;
        var hasUnconfirmedLocalTail = false;
        var needsNormalization = false;
        for (var index = 0; index < Messages.Count; index++)
        {
            var message = Messages[index];
            // A marker anywhere but index 0 forces a reorder.
            if (message.MessageId == "history-end-tip")
            {
                needsNormalization |= index != 0;
                continue;
            }
            if (IsUnconfirmedLocalMessage(message))
            {
                hasUnconfirmedLocalTail = true;
                continue;
            }

            // A non-local message appearing after an unconfirmed local one means the local tail is
            // broken.
            needsNormalization |= hasUnconfirmedLocalTail;
            var seq = ParseConversationSeq(message.ConversationSeq);
            if (seq <= 0)
                continue;

            needsNormalization |= seq < previousSeq;
            previousSeq = seq;
        }

        if (!needsNormalization)
            return;

        // Confirmed messages are sorted by sequence and then dealt back into the slots that held
        // confirmed messages, while messages without a positive sequence keep their relative
        // slots. For [tip, A(5), L, B(3)] the result is [tip, B, A, L].
        var confirmed = new Queue<ChatMessageItemViewModel>(Messages
            .Where(item => ParseConversationSeq(item.ConversationSeq) > 0)
            .OrderBy(item => ParseConversationSeq(item.ConversationSeq)));
        var ordered = new List<ChatMessageItemViewModel>(Messages.Count);
        ordered.AddRange(Messages.Where(item => item.MessageId == "history-end-tip"));
        foreach (var message in Messages)
        {
            if (message.MessageId == "history-end-tip" || IsUnconfirmedLocalMessage(message))
                continue;
            ordered.Add(ParseConversationSeq(message.ConversationSeq) > 0
                ? confirmed.Dequeue() : message);
        }
        ordered.AddRange(Messages.Where(IsUnconfirmedLocalMessage));

        // Moves are applied in place, one slot at a time, rather than by clearing and refilling
        // the list.
        for (var targetIndex = 0; targetIndex < ordered.Count; targetIndex++)
        {
            if (!ReferenceEquals(Messages[targetIndex], ordered[targetIndex]))
            {
                var sourceIndex = Messages.IndexOf(ordered[targetIndex]);
                if (sourceIndex >= 0)
                    Messages.Move(sourceIndex, targetIndex);
            }
        }
    }

    /// <summary>
    /// Clicking a reaction chip on a bubble toggles that reaction on the chip's message.
    /// </summary>
    private void ToggleMessageReactionFromBubble(object? parameter)
    {
        if (parameter is not ChatMessageReactionItemViewModel item)
            return;
        SetMessageReactionInternalAsync(item.Message, item.Reaction, true);
    }
}
