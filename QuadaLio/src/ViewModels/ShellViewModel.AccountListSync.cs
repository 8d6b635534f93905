/*
 * Keeps the shell's conversation list and friend list in step with an account list synchronizer,
 * and also resets the remove-members drawer, restores held text drafts, and applies server-side
 * history clears. InitializeListSync wires the synchronizer and realtime events, then starts a
 * reconciliation loop. Hints from pushes or local sends set flags that the loop consumes every 1.5
 * seconds. Each refresh first applies cached state and then the fresh server state through
 * ApplyListStateAsync, which handles one delivery at a time. The core apply compares version
 * counters to choose a metadata-only update, a delta, or a full snapshot, parses on the thread
 * pool and publishes on the UI thread.
 */
using Avalonia.Media.Imaging;
using AnimatedImage.Avalonia;
using System.IO.Compression;
using SixLabors.ImageSharp;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Sessions;
using QuadaLio.Infrastructure.Updates;
using QuadaLio.Shared;
using System.Text.Json;
using System.Buffers.Binary;
using System.Buffers;
using System.Net.Http;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Empties the candidate lists and search and sets progress back to zero. It then raises the
    /// derived notifications so that bound counts, the empty-state flag and the submit command
    /// reflect the empty list at once.
    /// </summary>
    private void ResetRemoveGroupMembersCandidateState()
    {
        RemoveGroupMemberSearchText = string.Empty;
        RemoveGroupMembers.Clear();
        FilteredRemoveGroupMembers.Clear();
        RemoveGroupMembersLoadProgress = 0;
        RemoveGroupMembersLoadProgressText = "0%";
        RemoveGroupMembersStatusText = T("正在加载群成员") + " 0%";
        RefreshRemoveGroupMembersState();
    }

    /// <summary>
    /// The open and host-visible flags are written to their backing fields, so visibility is
    /// announced once, through the explicit IsRemoveGroupMembersDrawerVisible notification at the
    /// end. The slide offset goes back to the full drawer width.
    /// </summary>
    private void ResetRemoveGroupMembersDrawerState()
    {
        _isRemoveGroupMembersDrawerOpen = false;
        _isRemoveGroupMembersDrawerHostVisible = false;
        IsRemoveGroupMembersLoading = false;
        IsRemoveGroupMembersSubmitting = false;
        RemoveGroupMembersDrawerOffset = PeerDetailDrawerWidth;
        ResetRemoveGroupMembersCandidateState();
        OnPropertyChanged(nameof(IsRemoveGroupMembersDrawerVisible));
    }

    /// <summary>
    /// Call this after any change to the member collections or the selection; otherwise the
    /// selected count and the submit button's enabled state stay stale.
    /// </summary>
    private void RefreshRemoveGroupMembersState()
    {
        OnPropertyChanged(nameof(HasRemoveGroupMembers));
        OnPropertyChanged(nameof(IsRemoveGroupMembersEmptyVisible));
        OnPropertyChanged(nameof(SelectedRemoveGroupMemberCount));
        OnPropertyChanged(nameof(SelectedRemoveGroupMemberCountText));
        OnPropertyChanged(nameof(CanSubmitRemoveGroupMembers));
        SubmitRemoveGroupMembersCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Held outbox texts are read from the local store and built into view models off the UI
    /// thread. Each is marked as blocked by the text limit, then merged into Messages on the UI
    /// thread. The load version is checked twice because a newer conversation load can start while
    /// view models are being built. Cancellation is swallowed only when this method's own token was
    /// cancelled; any other failure is logged.
    /// </summary>
    private async Task RestoreHeldTextOutboxAsync(ConversationItemViewModel conversation, int version, CancellationToken token)
    {
        try
        {
            var held = await _localMessageStore.GetHeldTextOutboxAsync(
                _session,
                conversation.ChatType,
                conversation.TargetId,
                token);
            // Stops when nothing is held or when a newer message load has replaced this one.
            if (held.Count == 0 || !IsCurrentMessageLoad(conversation, version))
            {
                return;
            }
            var pending = new List<ChatMessageItemViewModel>(held.Count);
            foreach (var item in held)
            {
                var view = await BuildMessageViewModelAsync(CreatePendingMessageFromOutbox(item, conversation), _session.UserId);
                view.SetTextLimitBlocked();
                pending.Add(view);
            }
            await RunOnUiThreadAsync(() =>
            {
                // Checked again here because the selection may have changed while the view models
                // were being built.
                if (!IsCurrentMessageLoad(conversation, version))
                {
                    return;
                }
                foreach (var view in pending)
                {
                    // A message already shown with the same id is only flagged, so no duplicate is
                    // added.
                    var existing = Messages.FirstOrDefault(x => x.MessageId == view.MessageId);
                    if (existing is not null)
                    {
                        existing.SetTextLimitBlocked();
                    }
                    else
                    {
                        Messages.Add(view);
                    }
                }
                // The draft is restored only into an empty composer, so text the user has already
                // typed is never overwritten, and only the first held item is used.
                if (string.IsNullOrWhiteSpace(ComposerText))
                {
                    ComposerText = held[0].ContentText;
                }
                MessageStatusText = T("文字消息最多5000字，请缩短后重试，输入内容已保留");
                RefreshMessageState();
            });
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            QuadaLio.Shared.AppDebugLog.Exception("outbox.held-text.restore", ex);
        }
    }


    /// <summary>
    /// Drops events for another user or device, and events that arrive after disposal has begun;
    /// the clear itself runs fire-and-forget.
    /// </summary>
    private void OnConversationHistoryCleared(
        QuadaLio.Infrastructure.Auth.LoginSession session,
        int chatType,
        string peer,
        long clearSeq)
    {
        if (session.UserId != _session.UserId ||
            session.DeviceId != _session.DeviceId ||
            Volatile.Read(ref _disposeStarted) != 0)
        {
            return;
        }
        _ = ApplyConversationHistoryClearAsync(session, chatType, peer, clearSeq);
    }

    /// <summary>
    /// The session and dispose checks are repeated on the UI thread because the event may be stale
    /// by the time the queued work runs. The per-conversation caches are dropped even when that
    /// conversation is not open.
    /// </summary>
    private async Task ApplyConversationHistoryClearAsync(
        QuadaLio.Infrastructure.Auth.LoginSession session,
        int chatType,
        string peer,
        long clearSeq)
    {
        try
        {
            await RunOnUiThreadAsync(() =>
            {
                if (session.UserId != _session.UserId ||
                    session.DeviceId != _session.DeviceId ||
                    Volatile.Read(ref _disposeStarted) != 0)
                {
                    return;
                }

                // Same key shape as the other per-conversation caches; for example, chat type 2
                // with peer "abc" gives "2:abc".
                var key = $"{chatType}:{peer}";
                _firstPageMessageCache.Remove(key);
                _loadedConversationKeys.Remove(key);
                _knownConversationSeqByConversation.Remove(key);
                var currentConversation = SelectedConversation;
                if (currentConversation is null ||
                    currentConversation.ChatType != chatType ||
                    !string.Equals(currentConversation.TargetId, peer, StringComparison.Ordinal))
                {
                    return;
                }

                // Cancels the pending read report and any in-flight load before changing Messages,
                // so neither writes against the cleared history.
                CancelAndDispose(ref _readReportCts);
                _readReportPending = false;
                CancelAndDispose(ref _messageLoadCts);
                // Bumping the version makes IsCurrentMessageLoad fail for every earlier load,
                // which then discards its results.
                var version = ++_messageLoadVersion;
                _messageLoadCts = new CancellationTokenSource();
                ClearOlderMessagesPrefetch();
                ResetPinnedMessages();

                // Only messages with a parsable positive seq at or below clearSeq are removed.
                // With clearSeq 50, seq 50 goes, seq 51 stays, and an unsent message with seq "0"
                // or no number stays.
                var removedMessages = Messages
                    .Where(item => long.TryParse(item.ConversationSeq, out var seq) &&
                                   seq > 0 && seq <= clearSeq)
                    .ToArray();
                foreach (var message in removedMessages)
                {
                    Messages.Remove(message);
                }
                // The dedupe key set is rebuilt from the remaining messages, so it matches exactly
                // what is still displayed.
                _loadedMessageKeys.Clear();
                foreach (var message in Messages)
                {
                    var messageKey = GetRenderedMessageKey(message);
                    if (!string.IsNullOrWhiteSpace(messageKey))
                    {
                        _loadedMessageKeys.Add(messageKey);
                    }
                }
                // Paging backwards is turned off and the oldest seq is reset; the incremental sync
                // below fills in newer messages.
                _hasMoreOlderMessages = false;
                _oldestConversationSeq = "0";
                IsMessageLoading = false;
                RefreshMessageState();
                StartIncrementalSync(currentConversation, version, _messageLoadCts.Token);
            });
            // Store deletion runs after the UI update and uses the shell lifetime token rather
            // than the message-load token, so a later conversation switch does not cancel it.
            await _localMessageStore.DeleteConversationThroughAsync(
                session,
                chatType,
                peer,
                clearSeq,
                ShellLifetimeToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppDebugLog.Exception("history-clear", ex);
        }
    }

    #region 账号三列表同步状态机

    /// <summary>
    /// True only while disposal has not begun, the shell is alive, and the synchronizer's store is
    /// still current.
    /// </summary>
    private bool CanApplyList => Volatile.Read(ref _disposeStarted) == 0 && !ShellLifetimeToken.IsCancellationRequested
        && _listSync.Store.IsCurrent;

    /// <summary>
    /// A confirmed message (seq &gt; 0) raises the live seq and clears its pending entry. An
    /// unconfirmed message sent by this user is recorded as pending under its MessageId. For the
    /// open conversation, read position is recorded for every chat type except 1.
    /// </summary>
    private void RememberListMessage(ConversationItemViewModel conversation, HistoryMessageItem message, bool isCurrentConversation)
    {
        var key = GetConversationCacheKey(conversation);
        var seq = ParseConversationSeq(message.ConversationSeq);
        if (seq > 0)
        {
            // A missing committed value reads as 0. For example, with committed 10 and live 11,
            // seq 12 raises live to 12, while seq 9 leaves live unchanged.
            _listCommittedSeq.TryGetValue(key, out var committed);
            if (seq > committed)
            {
                _listLiveSeq.TryGetValue(key, out var live);
                _listLiveSeq[key] = Math.Max(live, seq);
            }
            if (isCurrentConversation && conversation.ChatType != 1)
            {
                RememberListRead(key, seq);
            }
            if (_listPendingMessages.TryGetValue(key, out var pending))
            {
                pending.Remove(message.MessageId);
                if (pending.Count == 0) _listPendingMessages.Remove(key);
            }
        }
        else if (message.FromUserId == _session.UserId)
        {
            if (!_listPendingMessages.TryGetValue(key, out var pending))
                _listPendingMessages[key] = pending = [];
            pending.Add(message.MessageId);
        }
        HintListSync("sessions");
    }

    /// <summary>
    /// The outbox row is deleted first, then the id is removed from every pending set. If anything
    /// was removed, the overlay reapply flag forces the next session state through the parsing
    /// paths even when its data version is unchanged. ToArray lets empty sets be removed during the
    /// loop.
    /// </summary>
    private async Task DeleteOutboxAndListOverlayAsync(string clientMessageId, CancellationToken token)
    {
        await _localMessageStore.DeleteOutboxAsync(_session, clientMessageId, token);
        await RunOnUiThreadAsync(() =>
        {
            foreach (var (conversation, messages) in _listPendingMessages.ToArray())
            {
                if (messages.Remove(clientMessageId))
                {
                    _listOverlayNeedsReapply = true;
                }
                if (messages.Count == 0) _listPendingMessages.Remove(conversation);
            }
            HintListSync("sessions");
        });
    }

    /// <summary>
    /// The session is passed as a lambda, so the synchronizer reads the current _session each time.
    /// The reconciliation loop starts fire-and-forget and runs until shutdown or until the store is
    /// no longer current.
    /// </summary>
    private void InitializeListSync()
    {
        _listSync = new QuadaLio.Infrastructure.Sync.AccountListSynchronizer(
            () => _session, ShellLifetimeToken,
            transport: null, directory: null,
            realtime: _tcpMessageClient);
        _listSync.StatePublished += OnListStatePublished;
        _listSync.SessionFirstPagePublished += OnSessionFirstPagePublished;
        _listSync.SessionRecoveryChanged += OnSessionRecoveryChanged;
        _tcpMessageClient.ListChangedReceived += OnListChangedReceived;
        ContactFriends.CollectionChanged += OnListContactsChanged;
        _ = RunListReconciliationAsync();
    }

    /// <summary>
    /// Goes through the wrapper so that failures are logged instead of being left unobserved on a
    /// discarded task.
    /// </summary>
    private void OnListStatePublished(QuadaLio.Infrastructure.Sync.ListSyncState state)
    {
        _ = ApplyListStateSafelyAsync(state);
    }

    /// <summary>
    /// Only raises title and connection-status notifications; the list contents are not touched.
    /// </summary>
    private void OnSessionRecoveryChanged()
    {
        _ = RunOnUiThreadAsync(() =>
        {
            if (!CanApplyList) return;
            OnPropertyChanged(nameof(ConversationListTitleText));
            OnPropertyChanged(nameof(ShellTopConnectionStatusText));
        });
    }

    private async Task ApplyListStateSafelyAsync(QuadaLio.Infrastructure.Sync.ListSyncState state)
    {
        try { await ApplyListStateAsync(state); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { QuadaLio.Shared.AppDebugLog.Exception("list-sync-ui", ex); }
    }

    /// <summary>
    /// Hints for another user, or hints arriving after the store stops being current, are ignored.
    /// </summary>
    private void OnListChangedReceived(object? sender, QuadaLio.Infrastructure.Realtime.ListChangedNotification hint)
    {
        if (hint.UserId != _session.UserId || !_listSync.Store.IsCurrent) return;
        HintListSync(hint.Domain);
    }

    /// <summary>
    /// Nothing is queued when the realtime client already reports a fresh push for the domain. Any
    /// domain other than "friends" sets the sessions flag. Interlocked is used because hints arrive
    /// from several threads.
    /// </summary>
    private void HintListSync(string domain)
    {
        if (_tcpMessageClient?.HasFreshListPush(domain) == true) return;
        if (domain == "friends")
            Interlocked.Exchange(ref _friendListHint, 1);
        else
            Interlocked.Exchange(ref _sessionListHint, 1);
    }

    /// <summary>
    /// Every tick is 1.5 seconds. Exchange reads and clears a flag atomically, so several hints
    /// within one tick become one refresh. Every 20 ticks (about 30 seconds) a domain without a
    /// fresh push is refreshed anyway. Every 1200 ticks (about 30 minutes) display profiles are
    /// refreshed on the thread pool.
    /// </summary>
    private async Task RunListReconciliationAsync()
    {
        var tick = 0;
        try
        {
            while (!ShellLifetimeToken.IsCancellationRequested && _listSync.Store.IsCurrent)
            {
                await Task.Delay(1500, ShellLifetimeToken);
                tick++;
                if (Interlocked.Exchange(ref _friendListHint, 0) != 0
                    || (tick % 20 == 0 && !_tcpMessageClient.HasFreshListPush("friends")))
                {
                    _ = RefreshAccountListAsync("friends", manual: false);
                }
                if (Interlocked.Exchange(ref _sessionListHint, 0) != 0
                    || (tick % 20 == 0 && !_tcpMessageClient.HasFreshListPush("sessions")))
                {
                    _ = RefreshAccountListAsync("sessions", manual: false);
                }
                if (tick % 1200 == 0)
                    _ = Task.Run(() => RefreshListDisplayProfilesAsync(manual: false));
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// The network refresh starts first, so cached state can be shown while it runs. The
    /// OnlyOnFaulted continuation observes the refresh's exception in case ReadAsync throws before
    /// refresh is awaited. On failure the error is logged, cached state is reapplied, and then the
    /// UI is updated: a toast only for manual refreshes, a session message only when the list is
    /// empty, and an error on every open friend picker.
    /// </summary>
    private async Task RefreshAccountListAsync(string domain, bool manual)
    {
        try
        {
            var refresh = _listSync.RefreshAsync(domain);
            _ = refresh.ContinueWith(
                task => _ = task.Exception, TaskContinuationOptions.OnlyOnFaulted);
            var cached = await _listSync.ReadAsync(domain);
            if (cached is not null) await ApplyListStateAsync(cached);

            var state = await refresh;
            await ApplyListStateAsync(state);
            if (manual)
            {
                await Task.Run(() => RefreshListDisplayProfilesAsync(manual: true));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppDebugLog.Exception("list-sync-" + domain, ex);
            try
            {
                var cached = await _listSync.ReadAsync(domain);
                if (cached is not null) await ApplyListStateSafelyAsync(cached);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception cacheEx) { AppDebugLog.Exception("list-cache-read", cacheEx); }
            await RunOnUiThreadAsync(() =>
            {
                if (!CanApplyList) return;
                if (manual) _showToast(FormatExceptionMessage(ex));
                if (domain == "sessions" && Conversations.Count == 0)
                    ConversationStatusText = "会话加载失败，请刷新重试";
                if (domain == "friends")
                {
                    ContactStatusText = "同步失败，已保留本地列表";
                    foreach (var picker in _friendPickers.Values)
                        ReportFriendPickerError(picker, ex);
                }
            });
        }
    }

    /// <summary>
    /// The semaphore lets only one state be applied at a time, including cached and fresh
    /// deliveries and overlapping refreshes. The version comparisons in the core rely on this
    /// ordering.
    /// </summary>
    private async Task ApplyListStateAsync(QuadaLio.Infrastructure.Sync.ListSyncState state)
    {
        await _listDeliveryGate.WaitAsync(ShellLifetimeToken);
        try { await ApplyListStateCoreAsync(state); }
        finally { _listDeliveryGate.Release(); }
    }

    /// <summary>
    /// Version counters guard each domain. Older or equal states are ignored, a matching data
    /// version only updates metadata, a delta whose base matches the applied data version is
    /// applied as changes, and anything else is treated as a full snapshot.
    /// </summary>
    private async Task ApplyListStateCoreAsync(QuadaLio.Infrastructure.Sync.ListSyncState state)
    {
        if (!_listSync.Store.IsCurrent || ShellLifetimeToken.IsCancellationRequested) return;
        var api = _session.ApiBaseUrl;
        if (state.Domain == "sessions")
        {
            // Recovery preview means a preview overlay is shown but no first page has arrived yet;
            // only in that case is a state with the same version applied again.
            var recoveryPreview = _hasSessionPreviewOverlay && _listSync.SessionFirstPage is null;
            // With a current version of 7, state 6 is dropped, 7 is dropped unless in recovery
            // preview, and 8 goes ahead.
            if (state.Version < Volatile.Read(ref _sessionListVersion)
                || (state.Version == Volatile.Read(ref _sessionListVersion) && !recoveryPreview)) return;
            // The data is unchanged and no overlay needs reapplying, so only the list metadata is
            // applied.
            if (!recoveryPreview
                && Volatile.Read(ref _sessionDataVersion) == state.DataVersion && !Volatile.Read(ref _listOverlayNeedsReapply))
            {
                await RunOnUiThreadAsync(() => ApplySessionListMetadata(state));
                return;
            }
            // A delete operation produces a change with a null item; other changes parse the
            // "session" property off the UI thread.
            if (!recoveryPreview
                && state.Changes is not null && state.BaseDataVersion == Volatile.Read(ref _sessionDataVersion))
            {
                var changes = await Task.Run(() => state.Changes.Select(change =>
                {
                    var id = QuadaLio.Infrastructure.Sync.ListSyncProtocol.Id(change, "sessions");
                    return new SessionListChange(id, change,
                        QuadaLio.Infrastructure.Sync.ListSyncProtocol.String(change, "operation") == "delete" ? null
                        : QuadaLio.Infrastructure.Sessions.SessionService.ParseSessionDeltaItem(change.GetProperty("session"), api));
                }).ToArray(), ShellLifetimeToken);
                await RunOnUiThreadAsync(() => ApplySessionListChanges(state, changes));
                return;
            }

            // Parsing is done under _listParseGate, so concurrent snapshots cannot interleave
            // updates to _parsedSessions. A cached parse is reused when its stored payload Equals
            // the new one. One unparsable row throws and the whole snapshot is rejected. With
            // duplicate ids, the last row wins.
            var sessions = await Task.Run(() =>
            {
                lock (_listParseGate)
                {
                    var next = new Dictionary<string, (JsonElement Payload, SessionItem Item)>(StringComparer.Ordinal);
                    foreach (var payload in state.Items)
                    {
                        var id = QuadaLio.Infrastructure.Sync.ListSyncProtocol.Id(payload, "sessions");
                        next[id] = _parsedSessions.TryGetValue(id, out var cached) && cached.Payload.Equals(payload)
                            ? cached
                            // 全量快照中的每一张卡片都必须是完整会话契约；跳过半截行会把消息预览静默覆盖掉。
                            : (payload, QuadaLio.Infrastructure.Sessions.SessionService.ParseSessionDeltaItem(payload, api)
                                ?? throw new InvalidOperationException("Invalid session projection"));
                    }
                    _parsedSessions = next;
                    return next.Values.ToArray();
                }
            }, ShellLifetimeToken);
            // 首次登录会一次性收到全部会话投影。把解析结果整体发布到 UI 会让新建 ViewModel/Avalonia
            // 绑定在同一拍内全部 materialize（实测可达数秒），必须按页面预算增量发布。
            if (Volatile.Read(ref _sessionListVersion) == 0 && sessions.Length > 100)
            {
                // Only the first load with more than 100 sessions takes the incremental path;
                // later snapshots are published in one UI call.
                await ApplyInitialSessionListAsync(state, sessions);
            }
            else
            {
                await RunOnUiThreadAsync(() => ApplySessionList(state, sessions));
            }
        }
        else
        {
            // Friends require a strictly newer version; there is no recovery-preview exception
            // here.
            if (state.Version <= Volatile.Read(ref _friendListVersion)) return;
            // The data is unchanged, so only the version is advanced. It is checked again on the
            // UI thread in case another apply changed the data version in the meantime.
            if (Volatile.Read(ref _friendDataVersion) == state.DataVersion)
            {
                await RunOnUiThreadAsync(() =>
                {
                    if (CanApplyList && _friendDataVersion == state.DataVersion)
                        _friendListVersion = Math.Max(_friendListVersion, state.Version);
                });
                return;
            }
            // A delete produces a null item; other changes deserialize the "friend" property.
            if (state.Changes is not null && state.BaseDataVersion == Volatile.Read(ref _friendDataVersion))
            {
                var changes = await Task.Run(() => state.Changes.Select(change =>
                {
                    var id = QuadaLio.Infrastructure.Sync.ListSyncProtocol.Id(change, "friends");
                    return new FriendListChange(id, change,
                        QuadaLio.Infrastructure.Sync.ListSyncProtocol.String(change, "operation") == "delete" ? null
                        : System.Text.Json.JsonSerializer.Deserialize<QuadaLio.Infrastructure.Friends.FriendListItem>(
                            change.GetProperty("friend")));
                }).ToArray(), ShellLifetimeToken);
                await RunOnUiThreadAsync(() => ApplyFriendListChanges(state, changes));
                return;
            }
            // Same caching and rejection rules as the session snapshot; one unreadable friend row
            // fails the whole apply.
            var friends = await Task.Run(() =>
            {
                lock (_listParseGate)
                {
                    var next = new Dictionary<string, (JsonElement Payload, FriendListItem Item)>(StringComparer.Ordinal);
                    foreach (var payload in state.Items)
                    {
                        var id = QuadaLio.Infrastructure.Sync.ListSyncProtocol.Id(payload, "friends");
                        next[id] = _parsedFriends.TryGetValue(id, out var cached) && cached.Payload.Equals(payload)
                            ? cached
                            : (payload, System.Text.Json.JsonSerializer.Deserialize<QuadaLio.Infrastructure.Friends.FriendListItem>(payload)
                                ?? throw new InvalidOperationException("Invalid friend projection"));
                    }
                    _parsedFriends = next;
                    return next.Values.ToArray();
                }
            }, ShellLifetimeToken);
            // Published in one UI call whatever the number of friends.
            await RunOnUiThreadAsync(() => ApplyFriendList(state, friends));
        }
    }

    #endregion
}
