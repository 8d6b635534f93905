/*
 * These nested classes hold the state that deferred steps of the shell view model need, such as a
 * captured version, selected conversation, session or pending message, together with the small
 * methods that act on it later. Most methods first compare the captured version, conversation or
 * session with the view model's current one and return early if they differ, so a late result
 * never overwrites newer state. The friend picker helpers rebuild, upsert, remove or validate
 * items in a FriendPickerProjection while keeping their selection and reporting dropped selections
 * as invalidated. The remaining classes apply friend profile merges, text sends, reactions,
 * session refreshes, delayed composer refreshes, incremental sync bounds and read-page merges.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using FluentAvalonia.UI.Controls;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Infrastructure.Sessions;
using LibVLCSharp.Shared;
using QRCoder;
using ImageSharpImage = SixLabors.ImageSharp.Image;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    private sealed partial class PickerRenderState<T>
        where T : class
    {
        internal void Apply()
        {
            // Returns untouched when a newer picker projection version has started since this
            // render state was made, so a stale snapshot never replaces fresher items.
            if (version != projection.owner._pickerProjectionVersion) return;
            // When no isFriend delegate is set, every item counts as a friend and others ends up
            // empty.
            var oldFriends = projection.items.Where(x => projection.isFriend?.Invoke(x) ?? true).ToArray();
            // Selected friend keys are captured before deselection so selection can be restored on
            // new items that share a key.
            var selectedIds = oldFriends.Where(projection.selected).Select(projection.key).ToHashSet(StringComparer.Ordinal);
            var others = projection.items.Where(x => !(projection.isFriend?.Invoke(x) ?? true)).ToArray();
            // Deselection, index rebuild, item replacement and reselection are passed together as
            // one action to ApplyPickerSelectionUpdate.
            projection.owner.ApplyPickerSelectionUpdate(
                () =>
                {
                    foreach (var item in oldFriends.Where(projection.selected))
                        projection.select(item, false);
                    // The index is rebuilt from next alone with ordinal keys; ToDictionary throws
                    // if next holds two items with the same key.
                    projection.index = next.ToDictionary(projection.key, StringComparer.Ordinal);
                    // Example: selected ids {a, b} and next holding a and c: b is reported as
                    // invalidated here and only a is reselected below.
                    foreach (var id in selectedIds.Where(id => !projection.index.ContainsKey(id)))
                        projection.owner.MarkPickerSelectionInvalidated(projection.scope.Kind, id);
                    // Non-friend items keep their relative order but always follow all friend
                    // items.
                    ReplacePickerItems(projection.items, next.Concat(others));
                    foreach (var item in next)
                        if (selectedIds.Contains(projection.key(item)))
                            projection.select(item, true);
                });
            // filtered runs only after the whole update, and renderedVersion records the version
            // now shown.
            projection.filtered();
            projection.renderedVersion = version;
            // applied is set only on the path where the version check passed and the update ran.
            applied = true;
        }
    }

    /// <summary>
    /// Adds, replaces or removes picker items for given friend ids, keeping the item list, the key
    /// index and selection in step.
    /// </summary>
    private sealed class ObservablePickerFriendUpserter<T>
        where T : class
    {
        public string[] ids;
        public FriendPickerProjection<T> picker;

        internal void Upsert()
        {
            foreach (var id in ids)
            {
                // old stays null when the id has no item yet.
                picker.index.TryGetValue(id, out var old);
                // A friend no longer available for this scope's kind is dropped; if selected, the
                // loss is reported as invalidated before the item is deselected and removed from
                // both the list and the index.
                if (!picker.owner.IsPickerFriendAvailable(picker.scope.Kind, id))
                {
                    if (old != null)
                    {
                        if (picker.selected(old))
                            picker.owner.MarkPickerSelectionInvalidated(picker.scope.Kind, id);
                        picker.select(old, false);
                        picker.items.Remove(old);
                        picker.index.Remove(id);
                    }

                    continue;
                }

                // The lookup into _pickerFriends is reached only for ids that passed the
                // availability check.
                var profile = picker.owner.MergeListFriendProfile(picker.owner._pickerFriends[id]);
                var nextItem = picker.create(profile);
                if (old == null)
                    picker.items.Add(nextItem);
                else
                {
                    // An existing item is replaced at the same list position, and its selected
                    // state carries over to the new item.
                    var wasSelected = picker.selected(old);
                    picker.select(old, false);
                    picker.items[picker.items.IndexOf(old)] = nextItem;
                    picker.select(nextItem, wasSelected);
                }

                // The index points at the newest item for the id, whether it was added or
                // replaced.
                picker.index[id] = nextItem;
            }
        }
    }

    private sealed class ObservablePickerFriendRemover<T>
        where T : class
    {
        public string[] ids;
        public FriendPickerProjection<T> picker;

        internal void Remove()
        {
            // Removal is handed entirely to the projection's ApplyDirtyIds with the same id list.
            picker.ApplyDirtyIds(ids);
        }
    }

    /// <summary>
    /// Deselects picker items whose friend became unavailable, without removing them from the list.
    /// </summary>
    private sealed class ObservablePickerFriendSync<T>
        where T : class
    {
        public IReadOnlyCollection<string>? ids;
        public FriendPickerProjection<T> picker;

        internal void Sync()
        {
            // A null id list means every indexed id is checked.
            var changedIds = ids ?? picker.index.Keys.ToArray();
            foreach (var id in changedIds)
            {
                // Ids without an item, unselected items and friends that are still available are
                // skipped; only a selected, now unavailable item is reported and deselected.
                if (!picker.index.TryGetValue(id, out var item) || !picker.selected(item) || picker.owner.IsPickerFriendAvailable(picker.scope.Kind, id))
                    continue;
                picker.owner.MarkPickerSelectionInvalidated(picker.scope.Kind, id);
                picker.select(item, false);
            }
        }
    }

    /// <summary>
    /// Shared state for merging fresh friend and session profiles into the open contact list.
    /// </summary>
    private sealed class MergeOpenFriendsProfileLocal
    {
        public ShellViewModel vm;
        public Dictionary<string, FriendListItem> friendProfiles;
        public Dictionary<string, SessionItem> sessionProfiles;
        public Func<ContactFriendItemViewModel, (ContactFriendItemViewModel Row, JsonElement? Raw)>? rowCapture;

        /// <summary>
        /// Pairs each contact row with its stored raw JSON from _friendListRows, or with null when
        /// none is stored for that friend id.
        /// </summary>
        internal (ContactFriendItemViewModel Row, JsonElement? Raw) CaptureRow(ContactFriendItemViewModel vm)
            => (vm, this.vm._friendListRows.TryGetValue(vm.FriendId, out var raw) ? raw : (JsonElement?)null);
    }

    private sealed class MergeOpenFriendsProfileLocal0
    {
        public (ContactFriendItemViewModel Row, JsonElement? Raw)[]? input;
        public string? api;
        public ContactFriendItemViewModel[]? rows;
        public MergeOpenFriendsProfileLocal locals;
        public Func<(ContactFriendItemViewModel Row, JsonElement? Raw), ContactFriendItemViewModel>? rowMerger;

        internal void CaptureInput()
        {
            // input stays null when the list can't be applied; otherwise the snapshot taken here
            // is what ApplyRows later compares against.
            if (!locals.vm.CanApplyList) return;
            // rowCapture is created on first use and reused afterwards.
            input = locals.vm.ContactFriends.Select(locals.rowCapture ??= locals.CaptureRow).ToArray();
        }

        /// <summary>
        /// Merged rows are sorted by initial ignoring case, then by name with the current culture.
        /// </summary>
        internal ContactFriendItemViewModel[] BuildRows()
            => input!.Select(rowMerger ??= MergeRow)
                .OrderBy(Selectors.Instance.Initial, StringComparer.OrdinalIgnoreCase)
                .ThenBy(Selectors.Instance.Name, StringComparer.CurrentCulture)
                .ToArray();

        internal ContactFriendItemViewModel MergeRow((ContactFriendItemViewModel Row, JsonElement? Raw) entry)
        {
            // A friend with no new profile keeps its existing row object unchanged.
            if (!locals.friendProfiles.TryGetValue(entry.Row.FriendId, out var profile))
                return entry.Row;
            // With a raw JSON row present, it is deserialized and merged with the new profile;
            // otherwise the new profile alone builds the row.
            var raw = entry.Raw.HasValue
                ? JsonSerializer.Deserialize<FriendListItem>(entry.Raw.GetValueOrDefault())
                : null;
            return new ContactFriendItemViewModel(raw == null ? profile : ShellViewModel.MergeListFriendProfile(raw, profile), api, false);
        }

        internal void ApplyRows()
        {
            var vm = locals.vm;
            // Rows are applied only if the contact list still holds the same row objects in the
            // same order as when input was captured; any change in between drops this result.
            if (!vm.CanApplyList || !vm.ContactFriends.SequenceEqual(input!.Select(entry => entry.Row))) return;
            var friendProfiles = locals.friendProfiles;
            var sessionProfiles = locals.sessionProfiles;
            // Both profile maps are stored before the visible conversations take their name and
            // avatar from the session profiles.
            vm._listSessionProfiles = sessionProfiles;
            vm._listFriendProfiles = friendProfiles;
            foreach (var conv in vm.Conversations)
                if (sessionProfiles.TryGetValue(GetConversationCacheKey(conv), out var profile))
                    conv.ApplyProfileSnapshot(profile.Name, profile.AvatarText, profile.AvatarUrl);
            var array = rows!;
            // The selected friend id is read before ReplaceAll so selection moves to the new row
            // with that id, or clears when none matches.
            var selection = new MergeOpenFriendsProfileLocal1 { selectedId = vm.SelectedContactFriend?.FriendId };
            ((BulkObservableCollection<ContactFriendItemViewModel>)vm.ContactFriends).ReplaceAll(array);
            vm.SelectedContactFriend = array.FirstOrDefault(selection.Matches);
            // The search filter and the friend pickers are refreshed after the swap, the pickers
            // for every id in the new profile map.
            vm.ApplyContactSearchFilter();
            vm.UpdateFriendPickers(friendProfiles.Keys.ToArray());
        }
    }

    private sealed class MergeOpenFriendsProfileLocal1
    {
        public string? selectedId;

        internal bool Matches(ContactFriendItemViewModel x) => x.FriendId == selectedId;
    }

    private sealed class DeliverConversationMessageLocal
    {
        public int chatType;
        public ShellViewModel vm;
        public string? targetId;
        public long throughSequence;

        /// <summary>
        /// Matches messages with the same chat type and resolved target whose parsed conversation
        /// sequence is at or below throughSequence.
        /// </summary>
        internal bool Matches(HistoryMessageItem message)
            => message.ChatType == chatType
               && vm.ResolveRealtimeConversationTargetId(message) == targetId
               && ParseConversationSeq(message.ConversationSeq) <= throughSequence;
    }

    private sealed class ScheduleInitialScrollLocal
    {
        public int version;
        public ShellViewModel vm;
        public ConversationItemViewModel? conversation;
        public string? firstUnreadMessageId;

        internal void ShowIfCurrent()
        {
            // Skips everything when messages were reloaded or another conversation was selected
            // after this was scheduled.
            if (version != vm._messageLoadVersion || vm.SelectedConversation != conversation) return;
            vm.ShowMessagesRequested?.Invoke(vm, EventArgs.Empty);
            // The view is shown either way; only the bottom scroll can be held back. A chat with
            // unread messages opens at the first of them instead.
            if (!string.IsNullOrEmpty(firstUnreadMessageId))
                _ = vm.RequestScrollMessageIntoViewAsync(firstUnreadMessageId);
            else if (!vm.ShouldDeferInitialMessageScroll(conversation))
                vm.ScrollMessagesToBottomRequested?.Invoke(vm, EventArgs.Empty);
        }
    }

    private sealed class PostText
    {
        public ShellViewModel vm;
        public ConversationItemViewModel? conversation;
        public HistoryMessageItem? pendingMessage;
        public ChatMessageItemViewModel? pendingViewModel;

        internal void ShowPending()
        {
            // Does nothing when the chat page is hidden or another conversation is selected.
            if (!vm.IsChatWorkspacePageVisible || vm.SelectedConversation != conversation) return;
            vm.RemoveHistoryEndTip();
            // The pending bubble is added only when RememberMessage returns true; the status,
            // state refresh and scroll below run either way.
            if (vm.RememberMessage(pendingMessage!))
            {
                pendingViewModel!.MarkOutgoingEntrance();
                vm.Messages.Add(pendingViewModel);
            }

            vm.MessageStatusText = string.Empty;
            vm.RefreshMessageState();
            vm.ScrollMessagesToBottomRequested?.Invoke(vm, EventArgs.Empty);
        }

        internal void DiscardPending()
        {
            vm.RemovePendingMessage(pendingMessage!);
            vm.RefreshMessageState();
        }

        internal void DiscardPendingAfterError()
        {
            // Same cleanup as DiscardPending: the pending message is removed and the message state
            // refreshed.
            vm.RemovePendingMessage(pendingMessage!);
            vm.RefreshMessageState();
        }
    }

    private sealed class ApplyMessageReaction
    {
        public ShellViewModel vm;
        public MessageReactionNotification notification;
        public Func<ChatMessageItemViewModel, bool>? targetMatcher;

        internal void Apply()
        {
            var conversation = vm.SelectedConversation;
            // Ignored unless a conversation is selected and the notification belongs to it.
            if (conversation == null ||
                !vm.IsReactionForConversation(notification, conversation))
                return;
            var item = vm.Messages.FirstOrDefault(targetMatcher ??= IsTargetMessage);
            if (item == null)
            {
                // When the message isn't loaded, reactions for just its id are requested with the
                // current load version; the returned task is not awaited.
                vm.LoadMessageReactionsAsync(conversation, new[] { notification.MessageId }, vm._messageLoadVersion,
                    vm.ShellLifetimeToken);
                return;
            }
            // A missing summary is replaced by an empty one for the message id before the reacting
            // user's avatar is attached.
            var summary = ShellViewModel.WithReactionAvatar(notification.Summary ?? new MessageReactionSummaryItem
            {
                MessageId = notification.MessageId,
                Counts = Array.Empty<MessageReactionCountItem>()
            }, notification.Reaction, notification.UserAvatarUrl);
            // A notice is created only for reactions by other users, compared ordinally with the
            // session user id.
            var createNotice = !string.Equals(notification.UserId, vm._session.UserId, StringComparison.Ordinal);
            vm.ApplyReactionSummary(item, summary, createNotice, true);
        }

        internal bool IsTargetMessage(ChatMessageItemViewModel item)
            => string.Equals(item.MessageId, notification.MessageId, StringComparison.Ordinal);
    }

    private sealed class HandleSessionTokenRefreshedAsyncLocal
    {
        public ShellViewModel vm;
        public SessionTokenRefreshedEventArgs e;

        internal void ApplyRefreshedSession()
        {
            // The refreshed session is applied only if disposal hasn't started, the list store is
            // current, the current token equals the one the refresh replaced, and user and device
            // match; otherwise it is dropped.
            if (Volatile.Read(ref vm._disposeStarted) != 0 ||
                !vm._listSync.Store.IsCurrent ||
                !string.Equals(vm._session.Token, e.PreviousToken, StringComparison.Ordinal) ||
                !string.Equals(vm._session.UserId, e.Session.UserId, StringComparison.Ordinal) ||
                !string.Equals(vm._session.DeviceId, e.Session.DeviceId, StringComparison.Ordinal)) return;
            // The session is replaced first so the scope refresh, the SessionToken change notice
            // and the _sessionUpdated callback all see the new session.
            vm._session = e.Session;
            vm.RefreshDoudizhuScope();
            vm.OnPropertyChanged(nameof(SessionToken));
            vm._sessionUpdated(vm._session);
        }
    }

    private sealed class HandleAuthenticationInvalidatedLocal
    {
        public ShellViewModel vm;
        public string? title;
        public string message;

        internal void RequestForcedLogout()
        {
            // Endpoint auto recovery is cancelled before the forced logout callback runs.
            vm.CancelEndpointAutoRecoveryForAuthInvalidation();
            vm._forcedLogoutRequested(title, message);
        }
    }

    private sealed class DelayedRefreshGroupComposerLocal
    {
        public TimeSpan delay;
        public CancellationToken token;
        public ShellViewModel vm;
        public string groupId;
        public Action? refreshComposer;

        internal async Task RefreshAfterDelayAsync()
        {
            try
            {
                // Cancellation during the delay or the UI dispatch is swallowed only when this
                // token is cancelled; other exceptions propagate.
                await Task.Delay(delay, token);
                await vm.RunOnUiThreadAsync(refreshComposer ??= RefreshComposer);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
        }

        internal void RefreshComposer()
        {
            // The token is checked again because cancellation can arrive after the delay ended;
            // the refresh runs only for a selected group chat, type 2, with this group id.
            if (token.IsCancellationRequested) return;
            if (vm.SelectedConversation?.ChatType == 2 &&
                string.Equals(vm.SelectedConversation.TargetId, groupId, StringComparison.Ordinal))
                vm.RefreshComposerPermissionState();
        }
    }

    private sealed class IncrementalSyncLocal
    {
        public int version;
        public ShellViewModel vm;
        public ConversationItemViewModel conversation;
        public bool needsGroupBootstrap;
        public long afterSeqValue;
        public MessageSyncProgress groupProgress;
        public bool isCurrentConversation;

        internal void CaptureSyncStart()
        {
            // When stale, this returns with isCurrentConversation still false.
            if (version != vm._messageLoadVersion || vm.SelectedConversation != conversation) return;
            // A group chat whose oldest loaded sequence parses to 0 needs a bootstrap instead of
            // an incremental fetch.
            needsGroupBootstrap = conversation.ChatType == 2 &&
                                  ParseConversationSeq(vm.ResolveOldestConversationSeq()) == 0L;
            afterSeqValue = vm.ResolveNewestConversationSeq();
            // For chat types 1 and 2 the start is raised to the stored clear sequence; example:
            // newest 120 and clear 150 give an after sequence of 150.
            if (conversation.ChatType is 1 or 2)
                afterSeqValue = Math.Max(afterSeqValue,
                    ConversationClearStore.Get(vm._session, conversation.ChatType, conversation.TargetId));
            // A group that needs no bootstrap starts from its sync progress instead of the newest
            // loaded message, still raised to its clear sequence.
            if (conversation.ChatType == 2 && !needsGroupBootstrap)
            {
                groupProgress = vm.CurrentGroupSyncProgress(version);
                afterSeqValue = Math.Max(groupProgress.AfterSequence,
                    ConversationClearStore.Get(vm._session, 2, conversation.TargetId));
            }

            isCurrentConversation = true;
        }

        internal void RefreshGroupProgress()
        {
            if (version != vm._messageLoadVersion || vm.SelectedConversation != conversation) return;
            groupProgress = vm.CurrentGroupSyncProgress(version);
            // Unlike CaptureSyncStart, the refreshed start is not raised to the clear sequence.
            afterSeqValue = groupProgress.AfterSequence;
        }

        internal void QueueReadReport()
        {
            if (version == vm._messageLoadVersion && vm.SelectedConversation == conversation)
                vm.QueueReadReportForCurrentConversation();
        }
    }

    private sealed class SendTextMessageAsyncLocal
    {
        public ShellViewModel vm;
        public ConversationItemViewModel? conversation;
        public HistoryMessageItem? pendingMessage;
        public ChatMessageItemViewModel? pendingViewModel;

        internal void ShowPending()
        {
            // The conversation preview is updated whether or not the chat is open; the pending
            // bubble is added only when it is open.
            var isChatOpen = vm.IsChatWorkspacePageVisible && vm.SelectedConversation == conversation;
            vm.UpdateConversationPreview(pendingMessage!, isChatOpen);
            if (isChatOpen)
            {
                vm.RemoveHistoryEndTip();
                if (vm.RememberMessage(pendingMessage!))
                {
                    pendingViewModel!.MarkOutgoingEntrance();
                    vm.Messages.Add(pendingViewModel);
                }
            }

            // The expression panel closes in both cases, before the early return for a closed
            // chat.
            vm.IsExpressionPanelOpen = false;
            if (!isChatOpen) return;
            vm.MessageStatusText = string.Empty;
            vm.RefreshMessageState();
            vm.ScrollMessagesToBottomRequested?.Invoke(vm, EventArgs.Empty);
        }

        internal void DiscardPending()
        {
            vm.RemovePendingMessage(pendingMessage!);
            vm.RefreshMessageState();
        }

        internal void ResetSending()
        {
            vm.IsTextSending = false;
        }
    }

    private sealed class SendTextMessageAsyncLocal0
    {
        public HistoryMessageItem? message;
        public ChatMessageItemViewModel? viewModel;
        public SendTextMessageAsyncLocal locals;

        internal void ShowSent()
        {
            var isChatOpen = locals.vm.IsChatWorkspacePageVisible &&
                       locals.vm.SelectedConversation == locals.conversation;
            locals.vm.UpdateConversationPreview(message!, isChatOpen);
            if (isChatOpen)
            {
                locals.vm.RemoveHistoryEndTip();
                // If the pending bubble is replaced by the sent message, nothing more is added;
                // otherwise the sent message is added when RememberMessage returns true, or, in a
                // type 1 chat, the existing copy is marked as sent.
                var replacedPending = locals.vm.TryReplacePendingMessage(locals.pendingMessage, message!, viewModel);
                if (!replacedPending && locals.vm.RememberMessage(message!))
                    locals.vm.Messages.Add(viewModel);
                else if (!replacedPending && locals.conversation!.ChatType == 1)
                    locals.vm.MarkExistingMessageAsSent(message!);
            }

            if (!isChatOpen) return;
            locals.vm.MessageStatusText = string.Empty;
            locals.vm.RefreshMessageState();
            locals.vm.ScrollMessagesToBottomRequested?.Invoke(locals.vm, EventArgs.Empty);
        }
    }

    private sealed class ScheduleClosedCurrentChatLifetimeTaskLocal
    {
        public ShellViewModel vm;
        public Action? action;

        internal void RunIfAlive()
        {
            // The action runs only when disposal hasn't started, the shell lifetime token isn't
            // cancelled, and, when _listSync exists, its store is current.
            if (Volatile.Read(ref vm._disposeStarted) != 0 ||
                vm.ShellLifetimeToken.IsCancellationRequested ||
                (vm._listSync != null && !vm._listSync.Store.IsCurrent)) return;
            action!();
        }
    }

    private sealed class PublicationReadLocal
    {
        public ShellViewModel vm;
        public int version;
        public ConversationItemViewModel conversation;
        public CancellationToken token;
        public LoginSession requestSession;

        /// <summary>
        /// A read result still applies only for the same session instance, load version and
        /// selected conversation, with the read view visible, the token not cancelled and no
        /// incremental sync running.
        /// </summary>
        internal bool IsStillCurrent()
            => ReferenceEquals(requestSession, vm._session)
               && version == vm._messageLoadVersion
               && ReferenceEquals(vm.SelectedConversation, conversation)
               && vm.IsNativeConversationReadVisible(conversation)
               && !token.IsCancellationRequested
               && Volatile.Read(ref vm._incrementalSyncRunning) == 0;
    }

    private sealed class PublicationReadLocal0
    {
        public HistoryMessagesPage page;
        public PublicationReadLocal locals;

        internal void MergePage()
        {
            if (!locals.IsStillCurrent()) return;
            var vm = locals.vm;
            // Only messages within the loaded range are merged; example: oldest 40 and newest 90
            // admit sequence 60 but skip 95.
            var oldestSeq = ParseConversationSeq(vm.ResolveOldestConversationSeq());
            var newestSeq = vm.ResolveNewestConversationSeq();
            var merged = false;
            foreach (var historyMessageItem in page.Messages)
            {
                var messageSeq = ParseConversationSeq(historyMessageItem.ConversationSeq);
                if (messageSeq >= oldestSeq && messageSeq <= newestSeq && vm.RememberMessage(historyMessageItem))
                {
                    var chatMessageItemViewModel = vm.CreateChatMessageViewModel(historyMessageItem, locals.requestSession.UserId);
                    vm.ApplySingleChatDeliveryStatus(chatMessageItemViewModel, historyMessageItem);
                    vm.InsertMessageInConversationOrder(chatMessageItemViewModel);
                    merged = true;
                }
            }

            // The first-page cache entry for the conversation is dropped only when at least one
            // message was merged.
            if (!merged) return;
            vm._firstPageMessageCache.Remove(GetConversationCacheKey(locals.conversation));
            vm.RefreshMessageState();
        }
    }
}
