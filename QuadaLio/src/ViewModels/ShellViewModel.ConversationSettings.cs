using QuadaLio.Infrastructure.Groups;

namespace QuadaLio.ViewModels;

/// <summary>
/// Per-conversation settings: pin, mute, blacklist, group switches and type, the session group a
/// conversation belongs to, and deleting it from the list.
/// </summary>
public sealed partial class ShellViewModel
{
    /// <summary>
    /// Saves one group switch. The switch shows the new value at once and goes back when the
    /// server refuses it; the server's answer then refreshes the whole group detail.
    /// </summary>
    private async Task ChangeGroupBooleanSettingAsync(
        string propertyName,
        bool current,
        bool requested,
        Action<bool> apply,
        Func<bool, object> buildPayload)
    {
        var conversation = SelectedConversation;
        if (current == requested || conversation?.ChatType != ConversationChatType.Group || _isPeerSettingBusy || !IsCurrentGroupManager)
        {
            OnPropertyChanged(propertyName);
            return;
        }

        _isPeerSettingBusy = true;
        apply(requested);
        OnPropertyChanged(propertyName);
        try
        {
            var detail = await _groupService.UpdateSettingsAsync(_session, conversation.TargetId, buildPayload(requested), ShellLifetimeToken);
            await RunOnUiThreadAsync(() => ApplyChatGroupDetail(detail, conversation));
        }
        catch (Exception exception)
        {
            await RunOnUiThreadAsync(() =>
            {
                if (ReferenceEquals(SelectedConversation, conversation))
                {
                    apply(current);
                }

                _showToast?.Invoke(FormatExceptionMessage(exception));
            });
        }
        finally
        {
            _isPeerSettingBusy = false;
            await RunOnUiThreadAsync(() => OnPropertyChanged(propertyName));
        }
    }

    /// <summary>
    /// Switches the group between public (type 1) and private (type 2).
    /// </summary>
    private async Task ChangeGroupTypeAsync(bool isPrivate)
    {
        var requestedType = isPrivate ? 2 : 1;
        var currentType = _chatGroupType;
        await ChangeGroupBooleanSettingAsync(
            nameof(PeerDetailGroupIsPrivate),
            currentType == 2,
            isPrivate,
            enabled => _chatGroupType = enabled ? 2 : 1,
            _ => new { groupType = requestedType });
        OnPropertyChanged(nameof(PeerDetailGroupTypeSwitchText));
        OnPropertyChanged(nameof(PeerDetailGroupTypeCapsuleBrush));
        OnPropertyChanged(nameof(PeerDetailGroupTypeTextBrush));
    }

    private Task ChangePeerPinnedAsync(bool pinned)
    {
        return SelectedConversation is { } conversation
            ? SetConversationStateAsync(conversation, muted: null, pinned: pinned)
            : Task.CompletedTask;
    }

    private Task ChangePeerMutedAsync(bool muted)
    {
        return SelectedConversation is { } conversation
            ? SetConversationStateAsync(conversation, muted: muted, pinned: null)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Adds the private chat's peer to the blacklist or takes them off it.
    /// </summary>
    private async Task ChangePeerBlackAsync(bool isBlack)
    {
        var conversation = SelectedConversation;
        if (conversation is not { ChatType: 1 } || isBlack == _chatPeerIsBlack || _isPeerSettingBusy)
        {
            OnPropertyChanged(nameof(PeerDetailIsBlack));
            return;
        }

        _isPeerSettingBusy = true;
        var previous = _chatPeerIsBlack;
        _chatPeerIsBlack = isBlack;
        OnPropertyChanged(nameof(PeerDetailIsBlack));
        try
        {
            await _friendService.SetBlacklistedAsync(_session, conversation.TargetId, isBlack, ShellLifetimeToken);
            // The blacklist drawer loads again on its next open, so the change shows there.
            _hasLoadedBlacklist = false;
        }
        catch (Exception exception)
        {
            await RunOnUiThreadAsync(() =>
            {
                _chatPeerIsBlack = previous;
                _showToast?.Invoke(FormatExceptionMessage(exception));
            });
        }
        finally
        {
            _isPeerSettingBusy = false;
            await RunOnUiThreadAsync(() => OnPropertyChanged(nameof(PeerDetailIsBlack)));
        }
    }

    public Task ToggleConversationPinnedAsync(ConversationItemViewModel conversation)
    {
        return SetConversationStateAsync(conversation, muted: null, pinned: !conversation.IsPinned);
    }

    public Task ToggleConversationMutedAsync(ConversationItemViewModel conversation)
    {
        return SetConversationStateAsync(conversation, muted: !conversation.IsMuted, pinned: null);
    }

    /// <summary>
    /// Applies a pin or mute change locally first and records it as an override, so a session
    /// list that was fetched before the change cannot flip it back; the change is undone when the
    /// server refuses it.
    /// </summary>
    private async Task SetConversationStateAsync(ConversationItemViewModel conversation, bool? muted, bool? pinned)
    {
        var previousMuted = conversation.IsMuted;
        var previousPinned = conversation.IsPinned;
        var nextMuted = muted ?? previousMuted;
        var nextPinned = pinned ?? previousPinned;
        if (nextMuted == previousMuted && nextPinned == previousPinned)
        {
            return;
        }

        var key = GetConversationCacheKey(conversation);
        _conversationStateOverrides[key] = new ConversationStateOverride(muted, pinned, DateTimeOffset.UtcNow + ConversationStateOverrideTtl);
        ApplyLocalConversationState(conversation, nextMuted, nextPinned);
        try
        {
            if (pinned is { } pin)
            {
                await _sessionService.SetPinnedAsync(_session, conversation.ChatType, conversation.TargetId, pin, ShellLifetimeToken);
            }

            if (muted is { } mute)
            {
                await _sessionService.SetMutedAsync(_session, conversation.ChatType, conversation.TargetId, mute, ShellLifetimeToken);
            }
        }
        catch (Exception exception)
        {
            await RunOnUiThreadAsync(() =>
            {
                _conversationStateOverrides.Remove(key);
                ApplyLocalConversationState(conversation, previousMuted, previousPinned);
                _showToast?.Invoke(FormatExceptionMessage(exception));
            });
        }
    }

    private void ApplyLocalConversationState(ConversationItemViewModel conversation, bool muted, bool pinned)
    {
        conversation.ApplySessionState(muted, pinned);
        if (ReferenceEquals(SelectedConversation, conversation))
        {
            _chatPeerIsMuted = muted;
            _chatPeerIsPinned = pinned;
            OnPropertyChanged(nameof(PeerDetailIsMuted));
            OnPropertyChanged(nameof(PeerDetailIsPinned));
        }

        RepositionConversation(conversation);
        RefreshConversationState();
    }

    /// <summary>
    /// A pin or mute set here in the last seconds wins over the values passed in; expired entries
    /// are dropped.
    /// </summary>
    private void ApplyConversationStateOverride(string key, ref bool muted, ref bool pinned)
    {
        if (!_conversationStateOverrides.TryGetValue(key, out var stateOverride))
        {
            return;
        }

        if (stateOverride.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            _conversationStateOverrides.Remove(key);
            return;
        }

        muted = stateOverride.IsMuted ?? muted;
        pinned = stateOverride.IsPinned ?? pinned;
    }

    /// <summary>
    /// The session groups a conversation can be moved to, the current one marked, plus "no group".
    /// </summary>
    public async Task<IReadOnlyList<ConversationGroupChoiceViewModel>> GetConversationGroupChoicesAsync(ConversationItemViewModel conversation)
    {
        await EnsureSessionGroupsLoadedAsync(showErrors: false);
        var currentGroupId = conversation.SessionGroupId;
        var choices = _sessionGroups
            .OrderBy(group => group.Sort)
            .Select(group => new ConversationGroupChoiceViewModel(group.Id, group.Name, string.Equals(group.Id, currentGroupId, StringComparison.Ordinal)))
            .ToList();
        choices.Add(new ConversationGroupChoiceViewModel(string.Empty, T("不分组"), string.IsNullOrWhiteSpace(currentGroupId)));
        return choices;
    }

    /// <summary>
    /// Moves the conversation into a session group (an empty id takes it out of any group).
    /// </summary>
    public async Task MoveConversationToSessionGroupAsync(ConversationItemViewModel conversation, string groupId)
    {
        groupId ??= string.Empty;
        if (string.Equals(conversation.SessionGroupId, groupId, StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            await _sessionService.MoveToSessionGroupAsync(
                _session,
                conversation.ChatType,
                conversation.TargetId,
                string.IsNullOrWhiteSpace(groupId) ? null : groupId,
                ShellLifetimeToken);
            await RunOnUiThreadAsync(() =>
            {
                var key = GetConversationCacheKey(conversation);
                if (string.IsNullOrWhiteSpace(groupId))
                {
                    _conversationSessionGroupByKey.Remove(key);
                }
                else
                {
                    _conversationSessionGroupByKey[key] = groupId;
                }

                ApplySessionGroupBindingToConversation(conversation);
                _conversationGroupsDirty = true;
                RefreshSessionGroupSummaries();
            });
            // A folder left with no conversation known here shows the server's count, so it is read again.
            await EnsureSessionGroupsLoadedAsync(forceReload: true, showErrors: false);
            await RunOnUiThreadAsync(RefreshSessionGroupSummaries);
        }
        catch (Exception exception)
        {
            _showToast?.Invoke(FormatExceptionMessage(exception));
        }
    }

    public void RequestDeleteConversation(ConversationItemViewModel conversation)
    {
        ShowConfirmDialog(
            T("删除会话"),
            string.Format(T("确定删除与“{0}”的会话吗？"), conversation.Name),
            T("删除"),
            () => DeleteConversationAsync(conversation));
    }

    private async Task DeleteConversationAsync(ConversationItemViewModel conversation)
    {
        await _sessionService.DeleteConversationAsync(_session, conversation.ChatType, conversation.TargetId, ShellLifetimeToken);
        await RunOnUiThreadAsync(() => RemoveConversationLocally(conversation, selectContactPlaceholderWhenSelected: false));
    }

    /// <summary>
    /// Takes the conversation out of the list and its caches; an open one is closed first, and
    /// with selectContactPlaceholderWhenSelected the contacts page then shows its placeholder.
    /// </summary>
    private void RemoveConversationLocally(ConversationItemViewModel conversation, bool selectContactPlaceholderWhenSelected)
    {
        var key = GetConversationCacheKey(conversation);
        if (ReferenceEquals(SelectedConversation, conversation))
        {
            CloseCurrentConversation();
            if (selectContactPlaceholderWhenSelected)
            {
                SelectedContactFriend = null;
            }
        }

        Conversations.Remove(conversation);
        foreach (var group in SessionGroupItems)
        {
            group.Conversations.Remove(conversation);
        }

        _loadedConversationKeys.Remove(key);
        _firstPageMessageCache.Remove(key);
        _conversationStateOverrides.Remove(key);
        RefreshConversationState();
    }
}
