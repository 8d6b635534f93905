/*
 * Keeps the friend-picker dialogs in step with one shared friend map, and also drives the gomoku
 * command and the group-card profile dialog. EnsurePickerFriendsAsync loads a baseline once
 * through a shared task, first from cached list state and then from a refresh.
 * PublishPickerFriends writes snapshots or changes into _pickerFriends, bumps
 * _pickerProjectionVersion and calls each live scope's Update callback. BindFriendPickerAsync
 * installs that callback, which runs a Reconcile loop on the UI thread to rebuild the picker's
 * collection. Before a submit, RevalidateFriendPickerAsync reapplies stored state, waits for that
 * loop, and throws if a selected friend was lost. The group-card dialog fills fields from a
 * message card or a QR result, then joins or applies through the QR or group service.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Moments;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Infrastructure.Sync;
using QuadaLio.Infrastructure.Updates;
using QuadaLio.Shared;
using QuadaLio.Windows;
using NAudio.Wave;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace QuadaLio.ViewModels
{
    public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
    {
        /// <summary>
        /// A scope is live only while lists may be applied, its token is not cancelled, it is still
        /// the registered scope for its kind, and its optional context check passes. A missing
        /// context check counts as passing. A newer scope of the same kind makes the older one
        /// stale. Every UI write and reconcile pass below is gated on this check.
        /// </summary>
        private bool IsCurrentFriendPicker(FriendPickerScope scope)
        {
            return CanApplyList
                && !scope.Token.IsCancellationRequested
                && _friendPickers.TryGetValue(scope.Kind, out var current)
                && ReferenceEquals(scope, current)
                && (scope.IsContextCurrent?.Invoke() ?? true);
        }

        /// <summary>
        /// Returns the registered scope for the kind only while it passes the liveness check;
        /// otherwise returns null, so callers treat a stale picker as absent.
        /// </summary>
        private FriendPickerScope? CurrentFriendPicker(FriendPickerKind kind) => _friendPickers.TryGetValue(kind, out var scope) && IsCurrentFriendPicker(scope) ? scope : null;

        private Task OnFriendPickerUiAsync(FriendPickerScope scope, Action action)
        {
            // Liveness is checked again on the UI thread, because the picker may close or be
            // replaced between scheduling and running; a stale action is dropped without error.
            return RunOnUiThreadAsync(() =>
            {
                if (IsCurrentFriendPicker(scope))
                {
                    action();
                }
            });
        }

        private async Task EnsurePickerFriendsAsync(FriendPickerScope scope)
        {
            // Cancellation is reported with the scope's own token, so callers can tell a closed
            // picker apart from a load failure.
            if (!IsCurrentFriendPicker(scope))
            {
                throw new OperationCanceledException(scope.Token);
            }

            if (!_pickerFriendsReady)
            {
                // Concurrent callers share one in-flight baseline load; ??= starts a new load only
                // when none is pending.
                _pickerBaselineLoad ??= LoadPickerBaselineAsync();
                var load = _pickerBaselineLoad;
                try
                {
                    // The wait is bounded by this picker's token only, so closing one picker stops
                    // its wait without cancelling the shared load that others may be awaiting.
                    await load.WaitAsync(scope.Token);
                }
                finally
                {
                    // The shared task is cleared only once it has finished and is still the same
                    // instance, so the next caller can retry after a failure; a waiter that was
                    // cancelled leaves a still-running load in place.
                    if (load.IsCompleted && ReferenceEquals(_pickerBaselineLoad, load))
                    {
                        _pickerBaselineLoad = null;
                    }
                }
            }

            // Checked again after the await, since the picker may have been closed or replaced
            // while waiting.
            if (!IsCurrentFriendPicker(scope))
            {
                throw new OperationCanceledException(scope.Token);
            }

            // The load can finish without the list becoming ready, for example when the published
            // state was neither bootstrapped nor legacy and PublishPickerFriends returned early.
            if (!_pickerFriendsReady)
            {
                throw new InvalidOperationException(T("好友列表尚未完整加载，请稍后重试"));
            }
            HintListSync("friends");
        }

        private async Task LoadPickerBaselineAsync()
        {
            // Cached state is applied first, so a picker can open from stored data without waiting
            // for the network when that publish marks the list ready.
            var cached = await _listSync.ReadAsync("friends");
            if (cached is not null)
            {
                await ApplyListStateAsync(cached);
            }

            if (_pickerFriendsReady)
            {
                return;
            }

            // The source is completed by PublishPickerFriends. Whichever finishes first wins: the
            // refresh, or any publish that marks the list ready, with that wait bounded by the
            // shell lifetime. The outer await rethrows the winning task's exception.
            // RunContinuationsAsynchronously keeps waiters from running inline inside
            // TrySetResult.
            _pickerBaselineReady ??= new TaskCompletionSource(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            await await Task.WhenAny(
                RefreshPickerBaselineAsync(),
                _pickerBaselineReady.Task.WaitAsync(ShellLifetimeToken));
        }

        private async Task RefreshPickerBaselineAsync()
        {
            try
            {
                var state = await _listSync.RefreshAsync("friends", false);
                await ApplyListStateAsync(state);
            }
            catch (Exception exception) when (_pickerFriendsReady && exception is not OperationCanceledException)
            {
                AppDebugLog.Exception("picker-list-sync", exception);
            }
        }

        private void PublishPickerFriends(
            ListSyncState state,
            IEnumerable<FriendListItem>? snapshot,
            FriendListChange[]? changes)
        {
            // States that are neither bootstrap-complete nor legacy are ignored completely: the
            // map is not touched, readiness is not set, and pickers are not notified.
            if (!CanApplyList || (!state.BootstrapComplete && !state.Legacy))
            {
                return;
            }
            // A snapshot replaces the whole map and takes priority over changes. In the change
            // list a null Item means removal and any other value is an upsert. Example: changes
            // [{a, null}, {b, x}] removes a, stores x under b, and pickers receive ids [a, b].
            if (snapshot is not null)
            {
                _pickerFriends.Clear();
                foreach (var item in snapshot)
                {
                    _pickerFriends[item.FriendId] = item;
                }
            }
            else if (changes is not null)
            {
                foreach (var change in changes)
                {
                    if (change.Item is null)
                    {
                        _pickerFriends.Remove(change.Id);
                    }
                    else
                    {
                        _pickerFriends[change.Id] = change.Item;
                    }
                }
            }
            _pickerFriendsReady = true;
            _pickerBaselineReady?.TrySetResult();
            // When changes is null, pickers receive null ids, which their Update callbacks treat
            // as a full rebuild.
            UpdateFriendPickers(changes?.Select(x => x.Id).ToArray());
        }

        private void UpdateFriendPickers(IReadOnlyCollection<string>? ids)
        {
            // Bumping the version lets a running Reconcile loop detect that a publish happened
            // after it captured its version, so it loops again.
            _pickerProjectionVersion++;
            // ToArray copies the scopes first, so the live dictionary is not enumerated while the
            // callbacks run.
            foreach (var scope in _friendPickers.Values.ToArray())
            {
                if (IsCurrentFriendPicker(scope))
                {
                    scope.Update?.Invoke(ids);
                }
            }

            // When no live batch picker owns BatchSendTargets, friend targets (ChatType 1) whose
            // friend is no longer available are removed directly. Dropping a selected target flags
            // Batch as invalidated, so the next revalidation throws.
            var batch = CurrentFriendPicker(FriendPickerKind.Batch);
            if (batch is null && _pickerFriendsReady)
            {
                foreach (var item in BatchSendTargets.Where(x => x.ChatType == 1 &&
                    !IsPickerFriendAvailable(FriendPickerKind.Batch, x.TargetId)).ToArray())
                {
                    if (item.IsSelected)
                    {
                        _pickerSelectionInvalidated.Add(FriendPickerKind.Batch);
                    }
                    item.IsSelected = false;
                    BatchSendTargets.Remove(item);
                    FilteredBatchSendTargets.Remove(item);
                }
            }
        }

        private bool IsPickerFriendAvailable(FriendPickerKind kind, string id)
        {
            FriendListItem? source = default;
            // The source! dereference below is reached only when ready is true, because &&
            // short-circuits; ready requires the list to be ready and the id to be present.
            var ready = _pickerFriendsReady && _pickerFriends.TryGetValue(id, out source);
            // Forward and Moments pickers also list hidden system friends; every other kind
            // excludes them. Invite additionally excludes ids in _addGroupMemberExistingIds.
            var hiddenVisible = kind is FriendPickerKind.Forward or FriendPickerKind.Moments;
            return ready && (hiddenVisible || !IsHiddenSystemFriend(source!))
                && (kind != FriendPickerKind.Invite || !_addGroupMemberExistingIds.Contains(id));
        }

        private string? FriendPickerError(FriendPickerKind kind) => CurrentFriendPicker(kind)?.ErrorText;

        private void ReportFriendPickerError(FriendPickerScope scope, Exception error)
        {
            if (!IsCurrentFriendPicker(scope))
            {
                return;
            }

            // The formatted message is stored on the scope, where FriendPickerError reads it back,
            // and is also copied to the status text of the picker's kind. Forward writes the
            // backing field and raises the change event itself.
            var message = scope.ErrorText = FormatExceptionMessage(error);
            switch (scope.Kind)
            {
                case FriendPickerKind.Invite:
                    AddGroupMembersStatusText = message;
                    break;
                case FriendPickerKind.CreateGroup:
                    CreateGroupStatusText = message;
                    break;
                case FriendPickerKind.Card:
                    CardShareStatusText = message;
                    break;
                case FriendPickerKind.Forward:
                    _forwardTargetStatusText = message;
                    OnPropertyChanged(nameof(ForwardTargetStatusText));
                    break;
                case FriendPickerKind.Moments:
                    MomentAudienceStatusText = message;
                    break;
                case FriendPickerKind.Batch:
                    BatchSendStatusText = message;
                    break;
            }
        }

        private bool MatchesPickerFriend(string id, string keyword)
        {
            // A null or whitespace keyword matches every id, even one missing from the map.
            // Otherwise the id must be in the map. Example: " ab " is trimmed to "ab" and tested
            // against the id and the merged nickname, remark, username, mobile and initial.
            var value = (keyword ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                return true;
            }
            if (!_pickerFriends.TryGetValue(id, out var source))
            {
                return false;
            }
            var friend = MergeListFriendProfile(source);
            return ContainsKeyword(id, value) || ContainsKeyword(friend.Nickname, value) ||
                ContainsKeyword(friend.Remark, value) || ContainsKeyword(friend.Username, value) ||
                ContainsKeyword(friend.Mobile, value) || ContainsKeyword(friend.Initial, value);
        }

        /// <summary>
        /// Binds one collection to the shared friend map for a scope. index maps each key to the
        /// rendered item; entries that isFriend rejects are never indexed, so they are never
        /// replaced or removed by id. The Update callback collects dirty ids, or sets a full flag,
        /// and starts at most one Reconcile loop at a time. The method returns after the first full
        /// pass.
        /// </summary>
        private async Task BindFriendPickerAsync<T>(
            FriendPickerScope scope,
            ObservableCollection<T> items,
            Func<T, string> key,
            Func<FriendListItem, T> create,
            Func<T, bool> selected,
            Action<T, bool> select,
            Action filtered,
            Func<T, bool>? isFriend = null) where T : class
        {
            // ToDictionary throws on duplicate keys, so the existing items must have distinct keys
            // under ordinal comparison.
            var index = items.Where(item => isFriend?.Invoke(item) != false).ToDictionary(key, StringComparer.Ordinal);
            var dirtyIds = new HashSet<string>(StringComparer.Ordinal);
            var full = false;
            var running = false;
            // Holds the _pickerProjectionVersion that the last completed pass captured.
            var renderedVersion = -1L;
            scope.Update = ids =>
            {
                if (ids is null)
                {
                    full = true;
                }
                else
                {
                    dirtyIds.UnionWith(ids);
                }
                if (!running)
                {
                    running = true;
                    // While a loop is running, later calls only add to dirtyIds or set full; that
                    // loop picks them up on its next iteration. ObservePickerUpdateAsync keeps
                    // PendingUpdate from faulting.
                    scope.PendingUpdate = ObservePickerUpdateAsync(Reconcile());
                }
            };
            // The first call passes null, which forces a full pass over every visible friend.
            scope.Update(null);
            await scope.PendingUpdate;
            return;

            async Task Reconcile()
            {
                while (IsCurrentFriendPicker(scope))
                {
                    // If the list is no longer ready, the callback is detached, so later publishes
                    // cannot restart this loop for the scope.
                    if (!_pickerFriendsReady)
                    {
                        scope.Update = null;
                        running = false;
                        return;
                    }
                    // Version and pending work are captured and cleared before the UI await, so
                    // updates that arrive during the pass are kept for the next iteration.
                    var version = _pickerProjectionVersion;
                    var shouldFull = full;
                    IEnumerable<string> dirty = dirtyIds.ToArray();
                    full = false;
                    dirtyIds.Clear();
                    await OnFriendPickerUiAsync(scope, () =>
                    {
                        // This query is lazy and is evaluated again each time it is enumerated.
                        // Items are ordered as _pickerFriends enumerates its keys.
                        var visibleIds = _pickerFriends.Keys.Where(id => IsPickerFriendAvailable(scope.Kind, id));
                        var vanished = index.Keys.Except(visibleIds, StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
                        // An incremental pass refreshes dirty ids that are still in the map and
                        // are either already indexed or newly available.
                        var ids = dirty.Distinct(StringComparer.Ordinal)
                            .Where(id => _pickerFriends.ContainsKey(id) && (index.ContainsKey(id) || IsPickerFriendAvailable(scope.Kind, id)));
                        if (shouldFull)
                        {
                            ids = visibleIds
                                .Where(id => shouldFull || dirty.Contains(id));
                        }
                        // Mutations run with the projection flag set; the flag is restored
                        // afterwards even if a callback throws.
                        ApplyPickerSelectionUpdate(() =>
                        {
                            foreach (var id in vanished)
                            {
                                if (index.Remove(id, out var item) && selected(item))
                                {
                                    select(item, false);
                                    // Losing a selected friend flags the selection as changed.
                                    MarkPickerSelectionInvalidated(scope.Kind, id);
                                }
                            }
                            foreach (var id in ids)
                            {
                                if (index.TryGetValue(id, out var item))
                                {
                                    // An existing entry is rebuilt from fresh data and its old
                                    // selection is carried over. The kind is flagged when the old
                                    // item was selected and the newly created item does not report
                                    // selected before that selection is restored.
                                    var wasSelected = selected(item);
                                    item = create(_pickerFriends[id]);
                                    var selectionChanged = wasSelected != selected(item);
                                    index[id] = item;
                                    select(item, wasSelected);
                                    if (selectionChanged && wasSelected)
                                    {
                                        _pickerSelectionInvalidated.Add(scope.Kind);
                                    }
                                }
                                else
                                {
                                    // A newly available friend gets an item here, but it reaches
                                    // the visible collection only through the reorder step below.
                                    index[id] = create(_pickerFriends[id]);
                                }
                            }
                        });
                        // Incremental shortcut: if the counts match and every rendered item is the
                        // same instance as its indexed entry, the visible list is left untouched.
                        if (!shouldFull && index.Count == items.Count)
                        {
                            var allMatch = true;
                            for (var i = 0; i < items.Count; i++)
                            {
                                if (!ReferenceEquals(items[i], index.GetValueOrDefault(key(items[i]))))
                                {
                                    allMatch = false;
                                    break;
                                }
                            }
                            if (allMatch)
                            {
                                return;
                            }
                        }
                        // Selected items stay visible even when they fail the keyword; for
                        // example, with keyword "zh" a selected friend "li" is still shown.
                        var orderedIds = visibleIds
                            .Where(MatchesScope);
                        var ordered = orderedIds
                            .Select(id => index[id])
                            .ToArray();
                        // A full pass that produced the same sequence of instances skips the
                        // replace, which avoids a collection reset.
                        if (shouldFull && items.Count == ordered.Length)
                        {
                            var unchanged = true;
                            for (var i = 0; i < items.Count; i++)
                            {
                                if (!ReferenceEquals(items[i], ordered[i]))
                                {
                                    unchanged = false;
                                    break;
                                }
                            }
                            if (unchanged)
                            {
                                return;
                            }
                        }
                        ReplacePickerItems(items, ordered);
                        // filtered runs only after a real replacement, so callers can rebuild
                        // their filtered view.
                        filtered();
                        bool MatchesScope(string id) => selected(index[id])
                            || MatchesPickerFriend(id, PickerKeyword(scope.Kind));
                    });
                    renderedVersion = version;
                    // The loop stops only when no new work has arrived and no publish happened.
                    // Example: a publish during the pass moves the version from 5 to 6 while
                    // renderedVersion is 5, so the loop runs again.
                    if (!full && dirtyIds.Count == 0 && _pickerProjectionVersion == renderedVersion)
                    {
                        running = false;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Cancellation is swallowed and other exceptions are logged, so the returned task never
        /// faults; RevalidateFriendPickerAsync can therefore await PendingUpdate without a
        /// reconcile error surfacing.
        /// </summary>
        private static async Task ObservePickerUpdateAsync(Task pending)
        {
            try
            {
                await pending;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                AppDebugLog.Exception("picker-projection", exception);
            }
        }

        private void ApplyPickerSelectionUpdate(Action update)
        {
            // The previous value is saved and restored rather than reset to false, so nested calls
            // keep the flag set.
            var oldValue = _applyingFriendPickerProjection;
            _applyingFriendPickerProjection = true;
            try
            {
                update();
            }
            finally
            {
                _applyingFriendPickerProjection = oldValue;
            }
        }

        private static void ReplacePickerItems<T>(ObservableCollection<T> items, IEnumerable<T> next)
        {
            // The bulk path reuses next when it is already a read-only list, such as an array.
            // Otherwise the items are copied to an array before Clear, so the source is not read
            // while the collection is being emptied.
            if (items is BulkObservableCollection<T> bulk)
            {
                bulk.ReplaceAll(next as IReadOnlyList<T> ?? next.ToArray());
                return;
            }
            var values = next.ToArray();
            items.Clear();
            foreach (var item in values)
            {
                items.Add(item);
            }
        }

        /// <summary>
        /// Pre-submit check. It returns false without throwing when the picker is stale or the list
        /// is not ready. It throws when stored state is missing or not bootstrapped, and when a
        /// selection was invalidated. Remove consumes the flag, so the user's next confirmation can
        /// go through.
        /// </summary>
        private async Task<bool> RevalidateFriendPickerAsync(FriendPickerScope scope)
        {
            if (!IsCurrentFriendPicker(scope) || !_pickerFriendsReady)
            {
                return false;
            }
            var state = await _listSync.ReadAsync("friends").WaitAsync(scope.Token)
                ?? throw new InvalidOperationException(T("好友列表暂不可用，请重新加载"));
            if (!state.BootstrapComplete && !state.Legacy)
            {
                throw new InvalidOperationException(T("好友列表暂不可用，请重新加载"));
            }
            // Applying the stored state and then awaiting PendingUpdate makes any reconcile
            // triggered by that state finish before the invalidation flag is read.
            await ApplyListStateAsync(state).WaitAsync(scope.Token);
            await scope.PendingUpdate.WaitAsync(scope.Token);
            if (_pickerSelectionInvalidated.Remove(scope.Kind))
            {
                throw new InvalidOperationException(T("所选好友已变化，请重新确认选择"));
            }
            return IsCurrentFriendPicker(scope) && _pickerFriendsReady;
        }

        private void MarkPickerSelectionInvalidated(FriendPickerKind kind, string id)
        {
            // For Forward, losing a friend from the picker does not invalidate the selection while
            // the same id is still selected and available among the recent forward targets.
            if (kind == FriendPickerKind.Forward
                && ForwardTargetRecentItems.Any(x => x.Id == id && x.IsSelected && IsForwardTargetAvailable(x)))
            {
                return;
            }
            _pickerSelectionInvalidated.Add(kind);
        }

        public AsyncRelayCommand StartGomokuCommand { get; private set; } = null!;
        /// <summary>
        /// The button is shown only when the coordinator has gomoku enabled and the selected
        /// conversation is a ChatType 1 chat that is neither a system notice nor the AI assistant.
        /// </summary>
        public bool IsGomokuButtonVisible => _privateCallCoordinator?.GomokuEnabled == true
            && SelectedConversation is { ChatType: 1, IsSystemNotice: false, IsAIAssistant: false };
        /// <summary>
        /// Creates the coordinator and subscribes to its game updates. The command uses
        /// CanStartGomoku as its CanExecute and shows failures as a toast. This must run before
        /// StartGomokuCommand is used.
        /// </summary>
        private void InitializeGomoku() { _gomokuCoordinator = new GomokuCoordinator(_session, _tcpMessageClient, _showToast); _gomokuCoordinator.GameUpdated += OnGomokuGameUpdated; StartGomokuCommand = new AsyncRelayCommand(StartGomokuAsync, CanStartGomoku, ex => _showToast(ex.Message)); }
        private bool CanStartGomoku() => IsGomokuButtonVisible && IsComposerInputEnabled;
        /// <summary>
        /// The conditions are checked again at execution time, so a conversation change after
        /// CanExecute turns the command into a no-op.
        /// </summary>
        private Task StartGomokuAsync() { var conversation = SelectedConversation; return conversation is { ChatType: 1, IsSystemNotice: false } && CanStartGomoku() ? _gomokuCoordinator!.InviteAsync(conversation.TargetId, conversation.Name, conversation.AvatarUrl) : Task.CompletedTask; }
        public void OpenGomoku(ChatMessageItemViewModel message) { if (!message.IsGomokuMessage || string.IsNullOrWhiteSpace(message.GomokuGameId) || SelectedConversation is not { ChatType: 1, IsSystemNotice: false } c) return; _gomokuCoordinator!.OpenAsync(message.GomokuGameId!, c.Name, c.AvatarUrl); }
        /// <summary>
        /// The update goes to the first loaded message that accepts it. The selected conversation's
        /// cached first page is then evicted, so it is reloaded instead of being shown with the old
        /// game content.
        /// </summary>
        private void OnGomokuGameUpdated(object? sender, GomokuGameEventNotification notification) => Dispatcher.UIThread.Post(() => { foreach (var message in Messages) if (message.ApplyGomokuContentUpdate(notification.Content, notification.MessageId, notification.GameId)) break; if (SelectedConversation is { } c) _firstPageMessageCache.Remove(GetConversationCacheKey(c)); });
        /// <summary>
        /// Visibility and CanExecute are refreshed together because CanStartGomoku depends on
        /// IsGomokuButtonVisible.
        /// </summary>
        private void RefreshGomokuCommand() { OnPropertyChanged(nameof(IsGomokuButtonVisible)); StartGomokuCommand?.NotifyCanExecuteChanged(); }
        /// <summary>
        /// The handler is unsubscribed before the coordinator is disposed.
        /// </summary>
        private ValueTask DisposeGomokuAsync() { if (_gomokuCoordinator is null) return ValueTask.CompletedTask; _gomokuCoordinator.GameUpdated -= OnGomokuGameUpdated; return _gomokuCoordinator.DisposeAsync(); }
        public RelayCommand CloseGroupCardProfileDialogCommand { get; }
        public RelayCommand GroupCardProfileStartChatCommand { get; }
        public bool IsGroupCardProfileDialogVisible { get => _isGroupCardProfileDialogVisible; private set => SetProperty(ref _isGroupCardProfileDialogVisible, value); }
        public bool IsGroupCardProfileLoading
        {
            get => _isGroupCardProfileLoading;
            private set
            {
                if (SetProperty(ref _isGroupCardProfileLoading, value))
                {
                    RefreshGroupCardProfileState();
                }
            }
        }

        public bool IsGroupCardProfileSubmitting
        {
            get => _isGroupCardProfileSubmitting;
            private set
            {
                if (SetProperty(ref _isGroupCardProfileSubmitting, value))
                {
                    RefreshGroupCardProfileState();
                }
            }
        }

        public string GroupCardProfileGroupId => _groupCardProfileGroupId;
        public string GroupCardProfileGroupIdText => string.IsNullOrWhiteSpace(GroupCardProfileGroupId) ? string.Empty : T("群ID：") + GroupCardProfileGroupId;
        /// <summary>
        /// Falls back from the group name to the group id, then to a generic localized label.
        /// </summary>
        public string GroupCardProfileName => FirstNonEmpty(_groupCardProfileName, _groupCardProfileGroupId, T("群聊"));
        public string GroupCardProfileAvatarUrl => _groupCardProfileAvatarUrl;
        public string GroupCardProfileAvatarText => FirstNonEmpty(_groupCardProfileAvatarText, BuildAvatarText(GroupCardProfileName));

        /// <summary>
        /// Shows the first non-empty value among the blocked reason, the description and the member
        /// count. Example: with the first two empty and a member count of "12", it yields "12"
        /// followed by a space and the localized unit.
        /// </summary>
        public string GroupCardProfileStatusText => FirstNonEmpty(
            _groupCardProfileQrBlockedReason,
            _groupCardProfileDescription,
            string.IsNullOrWhiteSpace(_groupCardProfileMemberCount)
                ? string.Empty
                : _groupCardProfileMemberCount + " " + T("人"));
        public bool HasGroupCardProfileStatus => !string.IsNullOrWhiteSpace(GroupCardProfileStatusText);

        /// <summary>
        /// Label priority: joined, then pending, then applying allowed (no QR token, or the QR
        /// result allows applying), otherwise unavailable.
        /// </summary>
        public string GroupCardProfileActionText =>
            _groupCardProfileIsJoined
                ? T("发消息")
                : _groupCardProfileApplicationPending
                    ? T("已申请")
                    : string.IsNullOrWhiteSpace(_groupCardProfileQrToken) || _groupCardProfileQrCanApply
                        ? T("申请加入群聊")
                        : T("暂不可加入");

        public bool IsGroupCardProfileActionVisible => IsGroupCardProfileDialogVisible && !string.IsNullOrWhiteSpace(_groupCardProfileGroupId);

        /// <summary>
        /// Mirrors the label rules: the action is enabled when it is visible, nothing is loading or
        /// submitting, no application is pending, and the user is either joined or allowed to
        /// apply.
        /// </summary>
        public bool CanUseGroupCardProfileAction =>
            IsGroupCardProfileActionVisible &&
            !IsGroupCardProfileLoading &&
            !IsGroupCardProfileSubmitting &&
            !_groupCardProfileApplicationPending &&
            (_groupCardProfileIsJoined ||
                string.IsNullOrWhiteSpace(_groupCardProfileQrToken) ||
                _groupCardProfileQrCanApply);

        /// <summary>
        /// async void, so every error is caught here. A new open cancels the previous detail load,
        /// shows the card's own data at once, then fetches the detail. A result that arrives after
        /// cancellation is dropped, and a failure only ends loading, keeping the card data.
        /// </summary>
        private async void OpenGroupCardProfile(ChatMessageItemViewModel message)
        {
            if (!message.CanOpenGroupCardProfile)
            {
                return;
            }

            _groupCardProfileCts?.Cancel();
            _groupCardProfileCts = new CancellationTokenSource();
            var cancellationToken = _groupCardProfileCts.Token;
            SetGroupCardProfileFallback(
                message.CardGroupId,
                message.CardTitle,
                message.CardAvatarUrl,
                message.CardAvatarText);
            IsGroupCardProfileDialogVisible = true;
            IsGroupCardProfileLoading = true;
            RefreshGroupCardProfileState();

            try
            {
                var detail = await _groupService.GetDetailAsync(_session, message.CardGroupId, cancellationToken);
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                await RunOnUiThreadAsync(() =>
                {
                    ApplyGroupCardProfileDetail(detail);
                });
            }
            catch (Exception exception) when (exception is TaskCanceledException or OperationCanceledException)
            {
            }
            catch
            {
                await RunOnUiThreadAsync(() =>
                {
                    IsGroupCardProfileLoading = false;
                    RefreshGroupCardProfileState();
                });
            }
        }

        private void CloseGroupCardProfileDialog()
        {
            // Cancelling makes a detail response that is still in flight be discarded instead of
            // applied to a closed dialog.
            _groupCardProfileCts?.Cancel();
            IsGroupCardProfileDialogVisible = false;
            IsGroupCardProfileLoading = false;
            IsGroupCardProfileSubmitting = false;
            RefreshGroupCardProfileState();
        }

        /// <summary>
        /// async void with a catch-all. A joined user goes straight to the conversation. Otherwise
        /// a stored QR token joins through the QR service; without a token the request goes through
        /// the group service. A result that is not joined becomes a pending application.
        /// </summary>
        private async void StartGroupCardProfileChat()
        {
            if (!CanUseGroupCardProfileAction)
            {
                return;
            }

            if (_groupCardProfileIsJoined)
            {
                OpenGroupCardConversation();
                return;
            }

            try
            {
                IsGroupCardProfileSubmitting = true;
                var qrJoinResult = string.IsNullOrWhiteSpace(_groupCardProfileQrToken)
                    ? null
                    : await _qrCodeService.JoinGroupAsync(_session, _groupCardProfileQrToken, T("申请加入群聊"), ShellLifetimeToken);
                if (qrJoinResult is not null)
                {
                    // After any QR attempt the QR cannot be used to apply again. The server
                    // message, or a default text, is shown as the blocked reason unless the join
                    // succeeded.
                    _groupCardProfileQrCanApply = false;
                    _groupCardProfileQrBlockedReason = qrJoinResult.Joined ? string.Empty : FirstNonEmpty(qrJoinResult.Message, T("入群申请已发送"));
                    if (qrJoinResult.Joined)
                    {
                        _groupCardProfileIsJoined = true;
                        _groupCardProfileApplicationPending = false;
                        IsGroupCardProfileSubmitting = false;
                        // Contact groups are reloaded so IsKnownGroup recognises the newly joined
                        // group.
                        LoadContactGroupsAsync(true, CancellationToken.None);
                        OpenGroupCardConversation();
                        return;
                    }

                    _groupCardProfileApplicationPending = true;
                    IsGroupCardProfileSubmitting = false;
                    _showToast(FirstNonEmpty(qrJoinResult.Message, T("入群申请已发送")));
                    RefreshGroupCardProfileState();
                    return;
                }

                var result = await _groupService.ApplyJoinAsync(_session, _groupCardProfileGroupId, T("申请加入群聊"));
                if (result.Joined)
                {
                    _groupCardProfileIsJoined = true;
                    _groupCardProfileApplicationPending = false;
                    IsGroupCardProfileSubmitting = false;
                    OpenGroupCardConversation();
                    return;
                }

                _groupCardProfileApplicationPending = true;
                IsGroupCardProfileSubmitting = false;
                RefreshGroupCardProfileState();
            }
            catch (Exception exception)
            {
                IsGroupCardProfileSubmitting = false;
                _showToast(FormatExceptionMessage(exception));
                RefreshGroupCardProfileState();
            }
        }

        private void OpenGroupCardConversation()
        {
            // The profile values are read first, then the dialog is closed, and the group
            // conversation (chat type 2) is opened with those values.
            var groupId = _groupCardProfileGroupId;
            var name = GroupCardProfileName;
            var avatarUrl = GroupCardProfileAvatarUrl;
            var avatarText = GroupCardProfileAvatarText;
            var isMuted = _groupCardProfileIsMuted;
            var isPinned = _groupCardProfileIsPinned;
            CloseGroupCardProfileDialog();
            OpenConversationFromContact(2, groupId, name, avatarUrl, avatarText, isMuted, isPinned);
        }

        /// <summary>
        /// Every field is reset from the card data so nothing from a previously shown group
        /// remains. Joined starts true only when the group is already known locally.
        /// </summary>
        private void SetGroupCardProfileFallback(string groupId, string name, string avatarUrl, string avatarText)
        {
            _groupCardProfileGroupId = groupId;
            _groupCardProfileName = FirstNonEmpty(name, groupId);
            _groupCardProfileAvatarUrl = avatarUrl;
            _groupCardProfileAvatarText = FirstNonEmpty(avatarText, BuildAvatarText(_groupCardProfileName));
            _groupCardProfileDescription = string.Empty;
            _groupCardProfileMemberCount = string.Empty;
            _groupCardProfileQrToken = string.Empty;
            _groupCardProfileQrCanApply = true;
            _groupCardProfileQrBlockedReason = string.Empty;
            _groupCardProfileIsMuted = false;
            _groupCardProfileIsPinned = false;
            _groupCardProfileApplicationPending = false;
            _groupCardProfileIsJoined = IsKnownGroup(groupId);
            RefreshGroupCardProfileState();
        }

        public void ShowQrCodeGroupProfile(Infrastructure.QrCodes.GroupQrCodeResult result, string token)
        {
            if (result is null || string.IsNullOrWhiteSpace(result.GroupId))
            {
                return;
            }

            // Cancels any card detail load that is still running, so it cannot overwrite the QR
            // data set below.
            _groupCardProfileCts?.Cancel();
            var groupId = result.GroupId.Trim();
            _groupCardProfileGroupId = groupId;
            _groupCardProfileName = FirstNonEmpty(result.Name, groupId);
            _groupCardProfileAvatarUrl = MediaUrlResolver.ResolveAvatarUrl(result.Avatar, _session.ApiBaseUrl);
            _groupCardProfileAvatarText = BuildAvatarText(_groupCardProfileName);
            _groupCardProfileDescription = result.Description.Trim();
            _groupCardProfileMemberCount = result.MemberCount.Trim();
            _groupCardProfileQrToken = (token ?? string.Empty).Trim();
            _groupCardProfileQrCanApply = result.CanApply;
            _groupCardProfileQrBlockedReason = result.ApplyBlockedReason.Trim();
            _groupCardProfileIsMuted = false;
            _groupCardProfileIsPinned = false;
            _groupCardProfileIsJoined = result.IsMember || IsKnownGroup(groupId);
            // Pending is inferred only for non-members, from the text of the blocked reason.
            _groupCardProfileApplicationPending =
                !_groupCardProfileIsJoined &&
                IsGroupApplicationPendingReason(result.ApplyBlockedReason);
            IsGroupCardProfileLoading = false;
            IsGroupCardProfileSubmitting = false;
            IsGroupCardProfileDialogVisible = true;
            RefreshGroupCardProfileState();
        }

        private void ApplyGroupCardProfileDetail(GroupListItem detail)
        {
            // Detail values override the fields, but an empty resolved avatar URL keeps the
            // previous one. QR token and QR apply flags are left as they were.
            _groupCardProfileGroupId = FirstNonEmpty(detail.Id, _groupCardProfileGroupId);
            _groupCardProfileName = FirstNonEmpty(detail.Name, _groupCardProfileName, _groupCardProfileGroupId);
            _groupCardProfileAvatarUrl = FirstNonEmpty(
                MediaUrlResolver.ResolveAvatarUrl(detail.Avatar, _session.ApiBaseUrl),
                _groupCardProfileAvatarUrl);
            _groupCardProfileAvatarText = BuildAvatarText(_groupCardProfileName);
            _groupCardProfileDescription = detail.Description;
            _groupCardProfileMemberCount = detail.MemberCount;
            _groupCardProfileIsMuted = detail.IsMuted;
            _groupCardProfileIsPinned = detail.IsPinned;
            // Joined when the group is known locally, the detail reports membership, or either
            // role value is positive.
            _groupCardProfileIsJoined = IsKnownGroup(_groupCardProfileGroupId) ||
                detail.IsMember ||
                detail.Role > 0 ||
                detail.MyRole > 0;
            // Pending when the user is not joined, the detail cannot apply, and a blocked reason
            // is present.
            _groupCardProfileApplicationPending = !_groupCardProfileIsJoined &&
                !detail.CanApply &&
                !string.IsNullOrWhiteSpace(detail.ApplyBlockedReason);
            IsGroupCardProfileLoading = false;
            RefreshGroupCardProfileState();
        }

        private bool IsKnownGroup(string groupId)
        {
            // Exact ordinal match against contact groups and group conversations (ChatType 2).
            return ContactGroups.Any(group => string.Equals(group.GroupId, groupId, StringComparison.Ordinal)) ||
                Conversations.Any(conversation =>
                    conversation.ChatType == 2 &&
                    string.Equals(conversation.TargetId, groupId, StringComparison.Ordinal));
        }

        private static bool IsGroupApplicationPendingReason(string reason)
        {
            // A null reason counts as empty; any of the four fixed markers, compared
            // case-insensitively, counts as pending.
            var value = reason ?? string.Empty;
            return value.Contains("已申请", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("待审核", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("已提交", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("pending", StringComparison.OrdinalIgnoreCase);
        }

        private void RefreshGroupCardProfileState()
        {
            // The dependent properties are computed from private fields that raise no events of
            // their own, so each change notification is raised here and the command's CanExecute
            // is queried again.
            OnPropertyChanged(nameof(GroupCardProfileGroupId));
            OnPropertyChanged(nameof(GroupCardProfileGroupIdText));
            OnPropertyChanged(nameof(GroupCardProfileName));
            OnPropertyChanged(nameof(GroupCardProfileAvatarUrl));
            OnPropertyChanged(nameof(GroupCardProfileAvatarText));
            OnPropertyChanged(nameof(GroupCardProfileStatusText));
            OnPropertyChanged(nameof(HasGroupCardProfileStatus));
            OnPropertyChanged(nameof(GroupCardProfileActionText));
            OnPropertyChanged(nameof(IsGroupCardProfileActionVisible));
            OnPropertyChanged(nameof(CanUseGroupCardProfileAction));
            GroupCardProfileStartChatCommand.NotifyCanExecuteChanged();
        }
        public ObservableCollection<CreateGroupMemberItemViewModel> AddGroupMembers { get; } = new();
        public ObservableCollection<CreateGroupMemberItemViewModel> FilteredAddGroupMembers { get; } = new();
        /// <summary>
        /// Visible only when the drawer host flag is set, the peer detail overlay is showing, and
        /// the selected conversation is a group (ChatType 2).
        /// </summary>
        public bool IsAddGroupMembersDrawerVisible => _isAddGroupMembersDrawerHostVisible && IsPeerDetailOverlayVisible && SelectedConversation?.ChatType == 2;
        public double AddGroupMembersDrawerOffset { get => _addGroupMembersDrawerOffset; private set => SetProperty(ref _addGroupMembersDrawerOffset, value); }
        public bool IsAddGroupMembersLoading { get => _isAddGroupMembersLoading; private set { if (SetProperty(ref _isAddGroupMembersLoading, value)) RefreshAddGroupMembersState(); } }
        public bool IsAddGroupMembersSubmitting { get => _isAddGroupMembersSubmitting; private set { if (SetProperty(ref _isAddGroupMembersSubmitting, value)) RefreshAddGroupMembersState(); } }
        /// <summary>
        /// Values are clamped to the range 0 to 1 before being stored; for example, 1.3 is stored
        /// as 1.
        /// </summary>
        public double AddGroupMembersLoadProgress { get => _addGroupMembersLoadProgress; private set => SetProperty(ref _addGroupMembersLoadProgress, Math.Clamp(value, 0, 1)); }
        public string AddGroupMembersLoadProgressText { get => _addGroupMembersLoadProgressText; private set => SetProperty(ref _addGroupMembersLoadProgressText, value); }
        public string AddGroupMembersStatusText { get => _addGroupMembersStatusText; private set => SetProperty(ref _addGroupMembersStatusText, value); }
    }
}
