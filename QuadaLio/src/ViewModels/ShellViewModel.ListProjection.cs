using System.Collections.Specialized;
using System.Text.Json;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Sessions;
using QuadaLio.Infrastructure.Sync;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

/// <summary>
/// Projects the synced session and friend lists onto the conversation list and the contacts:
/// full snapshots, delta pages and the quick first-page preview at startup.
/// </summary>
public sealed partial class ShellViewModel
{
    private const int InitialSessionPublishBatchSize = 100;

    /// <summary>
    /// A state whose rows are already shown only moves the applied version forward.
    /// </summary>
    private void ApplySessionListMetadata(ListSyncState state)
    {
        if (!CanApplyList)
        {
            return;
        }

        _sessionListVersion = Math.Max(_sessionListVersion, state.Version);
        _hasMoreConversations = false;
        RefreshConversationState();
    }

    /// <summary>
    /// Replaces the conversation list with a full snapshot; rows already shown keep their
    /// instances.
    /// </summary>
    private void ApplySessionList(ListSyncState state, IReadOnlyList<(JsonElement Payload, SessionItem Item)> sessions)
    {
        if (!CanApplyList || state.Version < _sessionListVersion)
        {
            return;
        }

        _applyingListProjection = true;
        try
        {
            var keys = new HashSet<string>(StringComparer.Ordinal);
            var profiles = new Dictionary<string, SessionItem>(StringComparer.Ordinal);
            _sessionListRows.Clear();
            foreach (var (payload, item) in sessions)
            {
                var key = UpsertSessionConversation(item);
                if (key.Length == 0)
                {
                    continue;
                }

                keys.Add(key);
                profiles[key] = item;
                _sessionListRows[key] = payload;
            }

            // Conversations the server no longer lists go away, except the open one, those
            // holding messages still being sent, and channel rows (chat type 3), which the channel
            // list owns (see SyncChannelConversations).
            for (var index = Conversations.Count - 1; index >= 0; index--)
            {
                var conversation = Conversations[index];
                var key = GetConversationCacheKey(conversation);
                if (keys.Contains(key)
                    || ReferenceEquals(conversation, SelectedConversation)
                    || conversation.IsAIAssistant
                    || conversation.ChatType == 3
                    || _listPendingMessages.ContainsKey(key))
                {
                    continue;
                }

                Conversations.RemoveAt(index);
                _listConversationIndex.Remove(key);
                _loadedConversationKeys.Remove(key);
            }

            _listSessionProfiles = profiles;
            FinishSessionProjection(state);
        }
        finally
        {
            _applyingListProjection = false;
        }
    }

    /// <summary>
    /// Applies a delta page: deleted sessions leave the list, the others are added or updated.
    /// </summary>
    private void ApplySessionListChanges(ListSyncState state, IReadOnlyList<SessionListChange> changes)
    {
        if (!CanApplyList || state.Version < _sessionListVersion)
        {
            return;
        }

        _applyingListProjection = true;
        try
        {
            var profiles = new Dictionary<string, SessionItem>(_listSessionProfiles, StringComparer.Ordinal);
            foreach (var change in changes)
            {
                if (change.Item is null)
                {
                    RemoveListedSession(change.Id, profiles);
                    continue;
                }

                var key = UpsertSessionConversation(change.Item);
                if (key.Length == 0)
                {
                    continue;
                }

                profiles[key] = change.Item;
                _sessionListRows[key] = change.Change;
            }

            _listSessionProfiles = profiles;
            FinishSessionProjection(state);
        }
        finally
        {
            _applyingListProjection = false;
        }
    }

    /// <summary>
    /// The first full snapshot can hold thousands of sessions; they are added in batches, one UI
    /// pass each, so the list shows the newest ones at once and stays responsive.
    /// </summary>
    private async Task ApplyInitialSessionListAsync(ListSyncState state, IReadOnlyList<(JsonElement Payload, SessionItem Item)> sessions)
    {
        var ordered = sessions
            .OrderByDescending(entry => entry.Item.IsPinned)
            .ThenByDescending(entry => entry.Item.LatestTimestamp)
            .ToArray();
        for (var offset = 0; offset < ordered.Length; offset += InitialSessionPublishBatchSize)
        {
            var batch = ordered.Skip(offset).Take(InitialSessionPublishBatchSize).ToArray();
            await RunOnUiThreadAsync(() =>
            {
                if (!CanApplyList)
                {
                    return;
                }

                foreach (var (_, item) in batch)
                {
                    UpsertSessionConversation(item);
                }

                RefreshConversationFilter();
            });
            await Task.Delay(1, ShellLifetimeToken);
        }

        await RunOnUiThreadAsync(() => ApplySessionList(state, sessions));
    }

    /// <summary>
    /// Shows the server's quick preview of the newest sessions while the full list is still being
    /// fetched; the full list replaces it.
    /// </summary>
    private void OnSessionFirstPagePublished(SessionListPreview preview)
    {
        var api = _session.ApiBaseUrl;
        var items = preview.Items
            .Select(row => SessionService.ParseSessionDeltaItem(row, api))
            .OfType<SessionItem>()
            .ToArray();
        _ = RunOnUiThreadAsync(() =>
        {
            if (!CanApplyList || _sessionListVersion > 0)
            {
                return;
            }

            _hasSessionPreviewOverlay = true;
            foreach (var item in items)
            {
                UpsertSessionConversation(item);
            }

            SortConversations();
            RefreshConversationState();
        });
    }

    /// <summary>
    /// Adds the session's conversation or updates the one shown; returns its key, or an empty
    /// string for a row without a target.
    /// </summary>
    private string UpsertSessionConversation(SessionItem item)
    {
        if (item.ChatType <= 0 || string.IsNullOrWhiteSpace(item.TargetId))
        {
            return string.Empty;
        }

        var key = $"{item.ChatType}:{item.TargetId.Trim()}";
        var preview = BuildConversationPreview(item);
        var time = FirstNonEmpty(item.LatestTimeText, TimeLabelFormatter.FormatConversationTime(item.LatestTimestamp));
        var highlightedMentions = BuildSessionHighlightedMentions(item);
        var unreadCount = _listReadFloors.TryGetValue(key, out var readFloor) && item.LastSeq > 0 && item.LastSeq <= readFloor
            ? 0
            : item.UnreadCount;
        var muted = item.IsMuted;
        var pinned = item.IsPinned;
        ApplyConversationStateOverride(key, ref muted, ref pinned);
        if (string.IsNullOrWhiteSpace(item.SessionGroupId))
        {
            _conversationSessionGroupByKey.Remove(key);
        }
        else
        {
            _conversationSessionGroupByKey[key] = item.SessionGroupId.Trim();
        }

        var conversation = _listConversationIndex.TryGetValue(key, out var indexed) && Conversations.Contains(indexed)
            ? indexed
            : FindConversationByIdentity(key);
        if (conversation is null)
        {
            var name = FirstNonEmpty(item.Name, item.TargetId);
            conversation = new ConversationItemViewModel(
                name,
                FirstNonEmpty(item.AvatarText, BuildAvatarText(name)),
                item.AvatarUrl,
                preview,
                time,
                item.LatestTimestamp,
                item.ChatType,
                item.TargetId,
                FirstNonEmpty(item.ConversationId, key),
                ReferenceEquals(SelectedConversation?.TargetId, item.TargetId) ? 0 : unreadCount,
                muted,
                pinned,
                conversationSeq: item.LastSeq,
                mentioned: !string.IsNullOrWhiteSpace(highlightedMentions),
                messageType: item.LatestMessageType,
                rawContent: item.LatestRawContent);
            ApplySessionGroupBindingToConversation(conversation);
            Conversations.Add(conversation);
            _loadedConversationKeys.Add(key);
        }
        else
        {
            conversation.ApplyProfileSnapshot(item.Name, item.AvatarText, item.AvatarUrl);
            // The open conversation is being read, so the list never shows it unread.
            var isOpen = ReferenceEquals(conversation, SelectedConversation) && IsChatWorkspacePageVisible;
            conversation.ApplySessionSnapshot(preview, time, item.LatestTimestamp, isOpen ? 0 : unreadCount, highlightedMentions, item.LastSeq);
            conversation.ApplyGameSummary(item.LatestMessageType, item.LatestRawContent);
            conversation.ApplySessionState(muted, pinned);
            ApplySessionGroupBindingToConversation(conversation);
        }

        _listConversationIndex[key] = conversation;
        return key;
    }

    /// <summary>
    /// Session row ids are conversation keys ("chatType:targetId").
    /// </summary>
    private void RemoveListedSession(string key, Dictionary<string, SessionItem> profiles)
    {
        profiles.Remove(key);
        _sessionListRows.Remove(key);
        var conversation = FindConversationByIdentity(key);
        if (conversation is null || ReferenceEquals(conversation, SelectedConversation))
        {
            return;
        }

        Conversations.Remove(conversation);
        _listConversationIndex.Remove(key);
        _loadedConversationKeys.Remove(key);
    }

    private void FinishSessionProjection(ListSyncState state)
    {
        _sessionListVersion = Math.Max(_sessionListVersion, state.Version);
        _sessionDataVersion = state.DataVersion;
        _listOverlayNeedsReapply = false;
        _hasSessionPreviewOverlay = false;
        _hasMoreConversations = false;
        _isInitialConversationLoadCompleted = true;
        SortConversations();
        ConversationStatusText = Conversations.Count == 0 ? T("暂无会话") : string.Empty;
        RefreshConversationState();
    }

    /// <summary>
    /// Pinned conversations first, then by latest message, newest first.
    /// </summary>
    private void SortConversations()
    {
        var ordered = Conversations
            .OrderByDescending(Selectors.Instance.IsPinned)
            .ThenByDescending(Selectors.Instance.LatestTimestamp)
            .ToList();
        CollectionReconciler.Apply(Conversations, ordered, GetConversationCacheKey);
    }

    /// <summary>
    /// Replaces the contacts' friend list with a full snapshot.
    /// </summary>
    private void ApplyFriendList(ListSyncState state, IReadOnlyList<(JsonElement Payload, FriendListItem Item)> friends)
    {
        if (!CanApplyList || state.Version <= _friendListVersion)
        {
            return;
        }

        _friendListRows.Clear();
        foreach (var (payload, item) in friends)
        {
            _friendListRows[item.FriendId] = payload;
        }

        PublishContactFriends(friends.Select(entry => entry.Item));
        _friendListVersion = state.Version;
        _friendDataVersion = state.DataVersion;
        PublishPickerFriends(state, friends.Select(entry => entry.Item).ToArray(), null);
    }

    /// <summary>
    /// Applies a friend delta page: deleted friends leave the contacts, the others are added or
    /// replaced.
    /// </summary>
    private void ApplyFriendListChanges(ListSyncState state, IReadOnlyList<FriendListChange> changes)
    {
        if (!CanApplyList || state.Version <= _friendListVersion)
        {
            return;
        }

        var current = ContactFriends.ToDictionary(friend => friend.FriendId, StringComparer.Ordinal);
        var items = _parsedFriends.Values.Select(entry => entry.Item)
            .Where(item => current.ContainsKey(item.FriendId))
            .ToDictionary(item => item.FriendId, StringComparer.Ordinal);
        foreach (var change in changes)
        {
            if (change.Item is null)
            {
                items.Remove(change.Id);
                _friendListRows.Remove(change.Id);
            }
            else
            {
                items[change.Item.FriendId] = change.Item;
                _friendListRows[change.Item.FriendId] = change.Change;
            }
        }

        // The next delta page starts from this list, not from the last snapshot.
        lock (_listParseGate) _parsedFriends = items.ToDictionary(pair => pair.Key, pair => (_friendListRows.GetValueOrDefault(pair.Key), pair.Value), StringComparer.Ordinal);

        PublishContactFriends(items.Values);
        _friendListVersion = state.Version;
        _friendDataVersion = state.DataVersion;
        PublishPickerFriends(state, null, changes.ToArray());
    }

    /// <summary>
    /// Rebuilds the friend rows, merged with the newest profiles and sorted by initial and name,
    /// keeping the selected friend selected.
    /// </summary>
    private void PublishContactFriends(IEnumerable<FriendListItem> items)
    {
        var api = _session.ApiBaseUrl;
        var rows = items
            .Where(item => !string.IsNullOrWhiteSpace(item.FriendId))
            .Select(item => new ContactFriendItemViewModel(MergeListFriendProfile(item), api, false))
            .OrderBy(Selectors.Instance.Initial, StringComparer.OrdinalIgnoreCase)
            .ThenBy(Selectors.Instance.Name, StringComparer.CurrentCulture)
            .ToArray();
        var selectedId = SelectedContactFriend?.FriendId;
        if (ContactFriends is BulkObservableCollection<ContactFriendItemViewModel> bulk)
        {
            bulk.ReplaceAll(rows);
        }
        else
        {
            ReplaceItems(ContactFriends, rows);
        }

        _listFriendIndex.Clear();
        foreach (var row in rows)
        {
            _listFriendIndex[row.FriendId] = row;
        }

        SelectedContactFriend = selectedId is null ? null : rows.FirstOrDefault(row => row.FriendId == selectedId);
        ContactStatusText = rows.Length == 0 ? T("暂无好友") : string.Empty;
        ApplyContactSearchFilter();
    }

    /// <summary>
    /// Keeps the rows that depend on the friend list in step when it changes.
    /// </summary>
    private void OnListContactsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RefreshContactState();
    }

    /// <summary>
    /// The conversation list changed: the shown list and its badges follow, unless a projection
    /// is applying many changes, which refreshes once at its end.
    /// </summary>
    private void OnConversationsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        _conversationFilterDirty = true;
        _conversationBadgesDirty = true;
        _conversationGroupsDirty = true;
        if (_applyingListProjection)
        {
            return;
        }

        RefreshConversationFilter();
    }

    /// <summary>
    /// Fetches the sessions' current names and avatars and applies them to the conversation list
    /// and the friend rows. Automatic refreshes run at most every 30 minutes; one runs at a time.
    /// </summary>
    private async Task RefreshListDisplayProfilesAsync(bool manual)
    {
        if (!manual && DateTimeOffset.UtcNow - _lastListProfileRefresh < TimeSpan.FromMinutes(ListProfileRefreshMinutes))
        {
            return;
        }

        if (Interlocked.CompareExchange(ref _listProfilesInFlight, 1, 0) != 0)
        {
            return;
        }

        try
        {
            var sessionProfiles = new Dictionary<string, SessionItem>(StringComparer.Ordinal);
            var page = 1;
            while (!ShellLifetimeToken.IsCancellationRequested)
            {
                var result = await _sessionService.GetSessionsPageAsync(_session, page, 100, null, ShellLifetimeToken);
                foreach (var item in result.Sessions.Where(item => item.ChatType > 0 && !string.IsNullOrWhiteSpace(item.TargetId)))
                {
                    sessionProfiles[$"{item.ChatType}:{item.TargetId.Trim()}"] = item;
                }

                if (!result.HasMore || result.Sessions.Count == 0)
                {
                    break;
                }

                page++;
            }

            var locals = new MergeOpenFriendsProfileLocal
            {
                vm = this,
                friendProfiles = new Dictionary<string, FriendListItem>(_listFriendProfiles, StringComparer.Ordinal),
                sessionProfiles = sessionProfiles,
            };
            var rows = new MergeOpenFriendsProfileLocal0 { locals = locals, api = _session.ApiBaseUrl };
            await RunOnUiThreadAsync(rows.CaptureInput);
            if (rows.input is null)
            {
                return;
            }

            rows.rows = rows.BuildRows();
            await RunOnUiThreadAsync(rows.ApplyRows);
            _lastListProfileRefresh = DateTimeOffset.UtcNow;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            AppDebugLog.Exception("list-profiles", exception);
        }
        finally
        {
            Interlocked.Exchange(ref _listProfilesInFlight, 0);
        }
    }
}
