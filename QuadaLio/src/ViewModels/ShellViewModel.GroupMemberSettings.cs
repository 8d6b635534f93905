/*
 * Tracks the signed-in user's role, send-mute state and own group nickname for the selected group,
 * caches member status by group and user id, and runs the group's message rate limit setting and a
 * drawer for removing members. The rate limit has one field written by a save, a server snapshot
 * and a live-value method, and generation and revision counters decide which writes may still land
 * after an await. Remote work goes through the group service, and results are applied only while
 * the same conversation object is still selected. The removal drawer slides in, loads members page
 * by page with progress, filters them by search text, confirms, removes, reloads group detail and
 * members, then slides out.
 */
using Avalonia.Threading;
using FluentAvalonia.UI.Controls;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Moments;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Infrastructure.Users;
using Microsoft.Win32;
using QRCoder;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Folds a status reply for the signed-in user into the chat fields, then caches a member entry
    /// built from those fields and the session, so lookups by group and user id find the current
    /// user. The mute reason is kept only while an effective mute end exists, so an unmuted user
    /// never shows an old reason. Losing manager rights closes both the management and members
    /// drawers before the header refreshes.
    /// </summary>
    private void ApplyCurrentGroupMemberStatus(GroupMemberStatus status, ConversationItemViewModel conversation)
    {
        // A status with no role data keeps the previously known role rather than demoting the user
        // to 0.
        var role = ResolveStatusRole(status, _chatGroupRole);
        _chatGroupRole = role;
        // A non-blank server label wins; otherwise the label is derived from the resolved role
        // number.
        _chatGroupRoleText = NormalizeGroupRoleText(FirstNonEmpty(status.RoleLabel, ResolveGroupRoleText(role)));
        _chatGroupMySendMutedUntil = status.EffectiveSendMutedUntil;
        _chatGroupMySendMuteReason = _chatGroupMySendMutedUntil == null
            ? string.Empty
            : status.SendMuteReason;
        var groupId = conversation.TargetId;
        CacheGroupMemberStatus(groupId, new GroupMemberItemViewModel(
            new GroupMemberItem
            {
                GroupId = conversation.TargetId,
                UserId = _session.UserId,
                Nickname = FirstNonEmpty(DisplayName, _session.Username, _session.UserId),
                Avatar = UserAvatarUrl,
                Role = role,
                RoleLabel = _chatGroupRoleText,
                SendMutedUntil = _chatGroupMySendMutedUntil,
                SendMuteReason = _chatGroupMySendMuteReason
            },
            _session.ApiBaseUrl));
        // The effective mute end is passed even when null, together with the group id.
        ScheduleSendMuteExpiryRefresh(_chatGroupMySendMutedUntil, conversation.TargetId);
        RefreshGroupPreviewActionSlots();
        if (!IsCurrentGroupManager)
        {
            CloseGroupManagementDrawer();
            CloseGroupMembersDrawer();
        }
        RefreshChatHeaderState();
    }

    /// <summary>
    /// Resolution order is an explicit positive Role, then IsOwner as 3, then IsAdmin as 2, then
    /// the fallback with zero or negative values mapped to 0. For example, Role 0 with IsAdmin true
    /// gives 2, and Role 0 with no flags and fallback -1 gives 0.
    /// </summary>
    private static int ResolveStatusRole(GroupMemberStatus status, int fallbackRole)
    {
        if (status.Role > 0)
        {
            return status.Role;
        }
        if (status.IsOwner)
        {
            return 3;
        }
        if (status.IsAdmin)
        {
            return 2;
        }
        return fallbackRole <= 0 ? 0 : fallbackRole;
    }

    /// <summary>
    /// True when the status carries any role signal, a non-blank label alone included, so callers
    /// can tell whether ResolveStatusRole would only repeat its fallback.
    /// </summary>
    private static bool HasExplicitStatusRole(GroupMemberStatus status)
    {
        return status.Role > 0
               || status.IsOwner
               || status.IsAdmin
               || !string.IsNullOrWhiteSpace(status.RoleLabel);
    }

    private bool HasCachedGroupMemberStatus(string groupId, string userId)
    {
        return _groupMemberStatusCache.ContainsKey(BuildGroupMemberStatusCacheKey(groupId, userId));
    }

    private bool TryGetCachedGroupMemberStatus(
        string groupId,
        string userId,
        out GroupMemberItemViewModel member)
    {
        // On a miss the out value is null despite its non-null type, so callers must check the
        // return value before using member.
        return _groupMemberStatusCache.TryGetValue(
            BuildGroupMemberStatusCacheKey(groupId, userId),
            out member!);
    }

    /// <summary>
    /// The cache is checked first; ChatGroupMembers is consulted only when the asked-for group is
    /// the selected group conversation, otherwise the result is null.
    /// </summary>
    private GroupMemberItemViewModel? ResolveKnownGroupMember(string groupId, string userId)
    {
        if (TryGetCachedGroupMemberStatus(groupId, userId, out var member))
        {
            return member;
        }
        if (SelectedConversation?.ChatType != ConversationChatType.Group
            || !string.Equals(SelectedConversation.TargetId, groupId, StringComparison.Ordinal))
        {
            return null;
        }
        return ChatGroupMembers.FirstOrDefault(item =>
            string.Equals(item.UserId, userId, StringComparison.Ordinal));
    }

    /// <summary>
    /// A blank expected id is rejected. A blank status user id is filled in with the expected id,
    /// which mutates the status, and accepted. Otherwise the trimmed ids must match exactly: " u1 "
    /// against "u1" returns true and leaves status.UserId unchanged.
    /// </summary>
    private static bool NormalizeGroupMemberStatusUser(GroupMemberStatus status, string expectedUserId)
    {
        var expected = (expectedUserId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(expected))
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(status.UserId))
        {
            status.UserId = expected;
            return true;
        }
        return string.Equals(status.UserId.Trim(), expected, StringComparison.Ordinal);
    }

    /// <summary>
    /// Both parts are trimmed and joined with a colon, so " g1" and "u2 " give "g1:u2", and every
    /// cache read and write agrees on the key.
    /// </summary>
    private static string BuildGroupMemberStatusCacheKey(string groupId, string userId)
    {
        return groupId.Trim() + ":" + userId.Trim();
    }

    /// <summary>
    /// Only the first member with the same user id is replaced, in place, so its position is kept
    /// and the collection raises a replace change rather than a remove and an add. No match leaves
    /// the collection untouched.
    /// </summary>
    private static void ReplaceGroupMember(
        ObservableCollection<GroupMemberItemViewModel> members,
        GroupMemberItemViewModel refreshed)
    {
        for (var index = 0; index < members.Count; index++)
        {
            if (!string.Equals(members[index].UserId, refreshed.UserId, StringComparison.Ordinal))
            {
                continue;
            }

            members[index] = refreshed;
            break;
        }
    }

    // ===== 发言频率限制 =====

    public string GroupMessageRateTitle => T("发言频率限制");
    public string GroupMessageRateScope => T("每位普通成员，群主和管理员不受限");
    /// <summary>
    /// Editing is locked while a save is in flight, so two saves never overlap from the view.
    /// </summary>
    public bool CanEditGroupMessageRate => IsCurrentGroupManager && !_groupMessageRateSaving;

    /// <summary>
    /// The option list is cached and rebuilt only when a translated label changes or the current
    /// limit is not among the options. The current limit is appended to the presets, deduplicated
    /// and sorted, so a server value outside the presets still shows up. If the presets were 0, 5
    /// and 10 and the limit were 7, the options would be 0 (the off label), 5, 7 and 10.
    /// </summary>
    public IReadOnlyList<GroupMessageRateOption> GroupMessageRateOptions
    {
        get
        {
            var off = T("关闭");
            var format = T("每分钟 {0} 条");
            if (_groupMessageRateOptions == null
                || _groupMessageRateOffLabel != off
                || _groupMessageRateFormat != format
                || !_groupMessageRateOptions.Any(option => option.Value == _chatGroupMessageRateLimit))
            {
                _groupMessageRateOffLabel = off;
                _groupMessageRateFormat = format;
                _groupMessageRateOptions = MessageRatePresets
                    .Append(_chatGroupMessageRateLimit)
                    .Distinct()
                    .OrderBy(value => value)
                    .Select(value => new GroupMessageRateOption(
                        value,
                        value == 0 ? off : string.Format(format, value)))
                    .ToArray();
            }
            return _groupMessageRateOptions;
        }
    }

    public GroupMessageRateOption SelectedGroupMessageRate
    {
        // First cannot miss, because reading GroupMessageRateOptions first rebuilds the list
        // whenever the current limit is absent.
        get => GroupMessageRateOptions.First(option => option.Value == _chatGroupMessageRateLimit);
        set
        {
            // Writes made while RefreshGroupMessageRateState raises notifications are ignored, so
            // the binding writing the selection back cannot start a save; real user changes start
            // a save that is not awaited.
            if (!_applyingGroupMessageRateState && value != null && value.Value != _chatGroupMessageRateLimit)
            {
                _ = ChangeGroupMessageRateAsync(value.Value);
            }
        }
    }

    /// <summary>
    /// Applies the new limit optimistically and then saves it. An invalid request or one without
    /// edit rights re-raises the state, so the selector snaps back to the stored value.
    /// </summary>
    private async Task ChangeGroupMessageRateAsync(int limit)
    {
        var conversation = SelectedConversation;
        if (!CanEditGroupMessageRate
            || conversation?.ChatType != ConversationChatType.Group
            || limit < 0
            || limit > MomentAudiencePageSize)
        {
            RefreshGroupMessageRateState();
            return;
        }
        if (limit == _chatGroupMessageRateLimit)
        {
            return;
        }

        var previous = _chatGroupMessageRateLimit;
        // generation marks the latest save, and a newer save or a reset makes this save's
        // callbacks no-ops. revision changes whenever anything else writes the limit during the
        // await.
        var generation = ++_groupMessageRateSaveGeneration;
        var revision = ++_groupMessageRateRevision;
        _groupMessageRateSaving = true;
        // The limit is set before the request, so the selector shows the choice at once.
        _chatGroupMessageRateLimit = limit;
        RefreshGroupMessageRateState();
        try
        {
            var detail = await _groupService.UpdateSettingsAsync(
                _session,
                conversation.TargetId,
                new { messageRateLimit = limit },
                ShellLifetimeToken);
            await RunOnUiThreadAsync(() =>
            {
                if (ShellLifetimeToken.IsCancellationRequested
                    || !ReferenceEquals(SelectedConversation, conversation)
                    || generation != _groupMessageRateSaveGeneration)
                {
                    return;
                }
                // The server value replaces the limit only if no snapshot or live value changed it
                // meanwhile. The revision is bumped either way, so a snapshot that expected the
                // older revision is dropped.
                if (revision == _groupMessageRateRevision)
                {
                    _chatGroupMessageRateLimit = detail.MessageRateLimit;
                }
                RecordGroupMessageRateUpdatedAt(detail.UpdatedAt);
                _groupMessageRateRevision++;
            });
        }
        catch (Exception ex)
        {
            await RunOnUiThreadAsync(() =>
            {
                if (ShellLifetimeToken.IsCancellationRequested
                    || !ReferenceEquals(SelectedConversation, conversation)
                    || generation != _groupMessageRateSaveGeneration)
                {
                    return;
                }
                // The rollback to the previous limit is also skipped if another source already
                // wrote a newer value during the request.
                if (revision == _groupMessageRateRevision)
                {
                    _chatGroupMessageRateLimit = previous;
                }
                _groupMessageRateRevision++;
                _showToast(FormatExceptionMessage(ex));
            });
        }
        finally
        {
            await RunOnUiThreadAsync(() =>
            {
                // Only the latest save clears the saving flag, so an older save finishing late
                // cannot unlock a newer one still in flight. It still runs when the catch or
                // success callback bailed out on a changed conversation.
                if (generation != _groupMessageRateSaveGeneration)
                {
                    return;
                }
                _groupMessageRateSaving = false;
                if (!ShellLifetimeToken.IsCancellationRequested)
                {
                    RefreshGroupMessageRateState();
                }
            });
        }
    }

    /// <summary>
    /// Bumping both counters turns the callbacks of any in-flight save into no-ops, including its
    /// finally block, which is why the saving flag is cleared here directly.
    /// </summary>
    private void ResetGroupMessageRate()
    {
        _groupMessageRateSaveGeneration++;
        _groupMessageRateRevision++;
        _groupMessageRateSaving = false;
        _groupMessageRateUpdatedAt = null;
        _groupMessageRateTipSequence = 0;
        _chatGroupMessageRateLimit = 0;
    }

    /// <summary>
    /// A snapshot is ignored when it has no management settings, while a save is pending, when the
    /// caller's expected revision is stale, or when it is older than the newest update time seen.
    /// The revision moves only when the value actually changes.
    /// </summary>
    internal void ApplyGroupMessageRateSnapshot(GroupListItem detail, long? expectedRevision = null)
    {
        if (!detail.HasManagementSettings
            || _groupMessageRateSaving
            || expectedRevision is { } revision && revision != _groupMessageRateRevision
            || detail.UpdatedAt is { } detailUpdatedAt
            && _groupMessageRateUpdatedAt is { } currentUpdatedAt
            && detailUpdatedAt < currentUpdatedAt)
        {
            return;
        }
        if (_chatGroupMessageRateLimit != detail.MessageRateLimit)
        {
            _chatGroupMessageRateLimit = detail.MessageRateLimit;
            _groupMessageRateRevision++;
        }
        RecordGroupMessageRateUpdatedAt(detail.UpdatedAt);
    }

    /// <summary>
    /// Rejects values outside 0 to MomentAudiencePageSize, sequences not newer than the last
    /// accepted one, and send timestamps in seconds older than the last update time; 0 for either
    /// skips that check. With a last sequence of 5, sequence 5 is rejected and 6 is accepted and
    /// stored. The saving flag is not checked, but bumping the revision stops a pending save from
    /// overwriting this value.
    /// </summary>
    internal bool ApplyGroupMessageRateLiveValue(
        int limit,
        long sequence = 0,
        long sendTimestamp = 0)
    {
        if (limit < 0
            || limit > MomentAudiencePageSize
            || sequence > 0 && sequence <= _groupMessageRateTipSequence
            || sendTimestamp > 0
            && _groupMessageRateUpdatedAt is { } updatedAt
            && sendTimestamp < updatedAt.ToUnixTimeSeconds())
        {
            return false;
        }
        _groupMessageRateTipSequence = Math.Max(_groupMessageRateTipSequence, sequence);
        _chatGroupMessageRateLimit = limit;
        _groupMessageRateRevision++;
        return true;
    }

    private void RecordGroupMessageRateUpdatedAt(DateTimeOffset? updatedAt)
    {
        // The stored update time only moves forward, so an older reply cannot lower the threshold
        // that snapshots and live values are checked against.
        if (updatedAt is { } value
            && (_groupMessageRateUpdatedAt is not { } current || value > current))
        {
            _groupMessageRateUpdatedAt = value;
        }
    }

    /// <summary>
    /// Sets the guard while notifying, so the bound selection writing back does not start a save.
    /// It restores the earlier value rather than false, so a nested call does not drop an outer
    /// guard.
    /// </summary>
    private void RefreshGroupMessageRateState()
    {
        var previous = _applyingGroupMessageRateState;
        _applyingGroupMessageRateState = true;
        try
        {
            OnPropertyChanged(nameof(GroupMessageRateOptions));
            OnPropertyChanged(nameof(SelectedGroupMessageRate));
            OnPropertyChanged(nameof(CanEditGroupMessageRate));
        }
        finally
        {
            _applyingGroupMessageRateState = previous;
        }
    }

    public string MyGroupNicknameTitle => T("我在本群的昵称");

    public string MyGroupNicknameHint => T("最多32个字符，留空恢复原昵称");

    public string MyGroupNicknameDisplay => !string.IsNullOrWhiteSpace(_myGroupNickname)
        ? _myGroupNickname
        : T("使用原昵称");

    public string MyGroupNicknameEditText
    {
        get => _myGroupNicknameEditText;
        // Null is stored as empty, so the Trim in SaveMyGroupNickname always has a string to work
        // on.
        set => SetProperty(ref _myGroupNicknameEditText, value ?? string.Empty);
    }

    public bool IsMyGroupNicknameEditing
    {
        get => _isMyGroupNicknameEditing;
        set => SetProperty(ref _isMyGroupNicknameEditing, value);
    }

    public bool CanSaveMyGroupNickname => !_isMyGroupNicknameSaving;

    public RelayCommand EditMyGroupNicknameCommand =>
        _editMyGroupNicknameCommand ??= new RelayCommand(() =>
        {
            if (SelectedConversation?.ChatType != ConversationChatType.Group || _isMyGroupNicknameSaving)
            {
                return;
            }
            // The editor starts from the saved nickname, which may be empty.
            MyGroupNicknameEditText = _myGroupNickname;
            IsMyGroupNicknameEditing = true;
        });

    public RelayCommand CancelMyGroupNicknameCommand =>
        _cancelMyGroupNicknameCommand ??= new RelayCommand(() => IsMyGroupNicknameEditing = false);

    public RelayCommand SaveMyGroupNicknameCommand =>
        _saveMyGroupNicknameCommand ??= new RelayCommand(SaveMyGroupNickname);

    /// <summary>
    /// The nickname is trimmed and counted in Unicode scalar values, so a character outside the
    /// basic plane counts once rather than as two UTF-16 units; 32 such emoji pass and 33 are
    /// rejected. All exceptions are handled inside, since the method is async void.
    /// </summary>
    private async void SaveMyGroupNickname()
    {
        var conversation = SelectedConversation;
        if (conversation?.ChatType != ConversationChatType.Group || _isMyGroupNicknameSaving)
        {
            return;
        }

        var nickname = MyGroupNicknameEditText.Trim();
        if (nickname.EnumerateRunes().Count() > 32)
        {
            _showToast(T("群昵称最多32个字符"));
            return;
        }

        _isMyGroupNicknameSaving = true;
        OnPropertyChanged(nameof(CanSaveMyGroupNickname));
        try
        {
            var detail = await _groupService.UpdateMyNicknameAsync(
                _session,
                conversation.TargetId,
                nickname,
                ShellLifetimeToken);
            // A reply for a conversation that is no longer selected is dropped; the finally block
            // still clears the saving flag.
            if (!ReferenceEquals(SelectedConversation, conversation) || ShellLifetimeToken.IsCancellationRequested)
            {
                return;
            }
            // A null nickname in the reply falls back to the nickname just submitted.
            ApplyMyGroupNickname(detail.MyNickname ?? nickname);
            IsMyGroupNicknameEditing = false;
            ApplyChatGroupDetail(detail, conversation, IsPeerDetailOverlayVisible, null);
            _showToast(T("群昵称已更新"));
        }
        catch (OperationCanceledException) when (ShellLifetimeToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _showToast(FormatExceptionMessage(ex));
        }
        finally
        {
            _isMyGroupNicknameSaving = false;
            OnPropertyChanged(nameof(CanSaveMyGroupNickname));
        }
    }

    private void ApplyMyGroupNickname(string nickname)
    {
        _myGroupNickname = nickname;
        OnPropertyChanged(nameof(MyGroupNicknameDisplay));
    }

    private void ResetMyGroupNickname()
    {
        ApplyMyGroupNickname(string.Empty);
        MyGroupNicknameEditText = string.Empty;
        IsMyGroupNicknameEditing = false;
    }

    /// <summary>
    /// Marshals the handling onto the UI thread. A cached or listed member is updated for any
    /// group, but the own nickname and message senders change only when the notification is for the
    /// selected group. The own nickname takes Nickname, while members and messages take
    /// DisplayNickname.
    /// </summary>
    private void OnGroupMemberNicknameUpdatedReceived(
        object? sender,
        GroupMemberNicknameUpdatedNotification notification)
    {
        _ = RunOnUiThreadAsync(() =>
        {
            if (ShellLifetimeToken.IsCancellationRequested
                || string.IsNullOrWhiteSpace(notification.UserId)
                || string.IsNullOrWhiteSpace(notification.DisplayNickname))
            {
                return;
            }

            ResolveKnownGroupMember(notification.GroupId, notification.UserId)
                ?.ApplyNickname(notification.DisplayNickname);

            if (SelectedConversation?.ChatType != ConversationChatType.Group
                || !string.Equals(
                    SelectedConversation.TargetId,
                    notification.GroupId,
                    StringComparison.Ordinal))
            {
                return;
            }

            if (string.Equals(notification.UserId, _session.UserId, StringComparison.Ordinal))
            {
                ApplyMyGroupNickname(notification.Nickname);
            }

            foreach (var message in Messages)
            {
                if (string.Equals(
                        message.SenderUserId,
                        notification.UserId,
                        StringComparison.Ordinal))
                {
                    message.ApplySenderNickname(notification.DisplayNickname);
                }
            }
        });
    }

    public ObservableCollection<RemoveGroupMemberItemViewModel> RemoveGroupMembers { get; } = new();

    public ObservableCollection<RemoveGroupMemberItemViewModel> FilteredRemoveGroupMembers { get; } = new();

    /// <summary>
    /// Visible only while the host flag is set, the peer detail overlay is shown and a group
    /// conversation is selected.
    /// </summary>
    public bool IsRemoveGroupMembersDrawerVisible => _isRemoveGroupMembersDrawerHostVisible
        && IsPeerDetailOverlayVisible
        && SelectedConversation?.ChatType == ConversationChatType.Group;

    public double RemoveGroupMembersDrawerOffset
    {
        get => _removeGroupMembersDrawerOffset;
        private set => SetProperty(ref _removeGroupMembersDrawerOffset, value);
    }

    public bool IsRemoveGroupMembersLoading
    {
        get => _isRemoveGroupMembersLoading;
        private set
        {
            if (!SetProperty(ref _isRemoveGroupMembersLoading, value)) return;
            RefreshRemoveGroupMembersState();
        }
    }

    public bool IsRemoveGroupMembersSubmitting
    {
        get => _isRemoveGroupMembersSubmitting;
        private set
        {
            if (!SetProperty(ref _isRemoveGroupMembersSubmitting, value)) return;
            RefreshRemoveGroupMembersState();
        }
    }

    public double RemoveGroupMembersLoadProgress
    {
        get => _removeGroupMembersLoadProgress;
        // Progress is clamped to the 0 to 1 range however it is computed.
        private set => SetProperty(ref _removeGroupMembersLoadProgress, Math.Clamp(value, 0d, 1d));
    }

    public string RemoveGroupMembersLoadProgressText
    {
        get => _removeGroupMembersLoadProgressText;
        private set => SetProperty(ref _removeGroupMembersLoadProgressText, value);
    }

    public string RemoveGroupMembersStatusText
    {
        get => _removeGroupMembersStatusText;
        private set => SetProperty(ref _removeGroupMembersStatusText, value);
    }

    public string RemoveGroupMemberSearchText
    {
        get => _removeGroupMemberSearchText;
        set
        {
            if (!SetProperty(ref _removeGroupMemberSearchText, value ?? string.Empty)) return;
            ApplyRemoveGroupMemberFilter();
        }
    }

    /// <summary>
    /// Counts across all loaded members, not only the filtered ones, so selections hidden by the
    /// search still count and are submitted.
    /// </summary>
    public int SelectedRemoveGroupMemberCount => RemoveGroupMembers.Count(member => member.IsSelected);

    public string SelectedRemoveGroupMemberCountText =>
        $"{T("已选择")} {SelectedRemoveGroupMemberCount} {T("人")}";

    public bool HasRemoveGroupMembers => !IsRemoveGroupMembersLoading && FilteredRemoveGroupMembers.Count > 0;

    public bool IsRemoveGroupMembersEmptyVisible => !IsRemoveGroupMembersLoading && FilteredRemoveGroupMembers.Count == 0;

    public bool CanSubmitRemoveGroupMembers =>
        !IsRemoveGroupMembersLoading && !IsRemoveGroupMembersSubmitting && SelectedRemoveGroupMemberCount > 0;

    /// <summary>
    /// The host is shown with the drawer offset by its full width, one short delay lets the view
    /// draw that start position, and setting the offset to 0 slides it in. If the drawer was closed
    /// during the delay, nothing is loaded; the load itself is not awaited.
    /// </summary>
    private async void OpenRemoveGroupMembersDrawer()
    {
        var conversation = SelectedConversation;
        if (conversation?.ChatType != ConversationChatType.Group || !CanRemoveGroupMember)
        {
            return;
        }

        _isRemoveGroupMembersDrawerHostVisible = true;
        _isRemoveGroupMembersDrawerOpen = true;
        OnPropertyChanged(nameof(IsRemoveGroupMembersDrawerVisible));
        RemoveGroupMembersDrawerOffset = PeerDetailDrawerWidth;
        await Task.Delay(16);
        if (!_isRemoveGroupMembersDrawerOpen)
        {
            return;
        }
        RemoveGroupMembersDrawerOffset = 0;
        _ = LoadRemoveGroupMembersAsync(conversation);
    }

    /// <summary>
    /// Slides the drawer out, waits the animation time and resets the drawer only if it was not
    /// reopened during the wait.
    /// </summary>
    private async void CloseRemoveGroupMembersDrawer()
    {
        if (!_isRemoveGroupMembersDrawerHostVisible)
        {
            return;
        }

        _isRemoveGroupMembersDrawerOpen = false;
        RemoveGroupMembersDrawerOffset = PeerDetailDrawerWidth;
        await Task.Delay(PeerDetailDrawerAnimationDuration);
        if (_isRemoveGroupMembersDrawerOpen)
        {
            return;
        }

        ResetRemoveGroupMembersDrawerState();
    }

    /// <summary>
    /// Old candidates are cleared before loading. Results are dropped if the conversation changed
    /// or the drawer host closed, and a cancellation is left to escape from the task, which the
    /// caller does not await.
    /// </summary>
    private async Task LoadRemoveGroupMembersAsync(ConversationItemViewModel conversation)
    {
        ResetRemoveGroupMembersCandidateState();
        IsRemoveGroupMembersLoading = true;
        try
        {
            var items = await LoadRemovableGroupMembersAsync(conversation);
            if (!ReferenceEquals(SelectedConversation, conversation) || !_isRemoveGroupMembersDrawerHostVisible)
            {
                return;
            }
            await RunOnUiThreadAsync(() =>
            {
                RemoveGroupMembers.Clear();
                FilteredRemoveGroupMembers.Clear();
                foreach (var item in items)
                {
                    RemoveGroupMembers.Add(new RemoveGroupMemberItemViewModel(item));
                }
                RemoveGroupMembersLoadProgress = 1;
                RemoveGroupMembersLoadProgressText = "100%";
                RemoveGroupMembersStatusText = RemoveGroupMembers.Count == 0
                    ? T("暂无可移除的成员")
                    : T("选择需要移除的成员");
                ApplyRemoveGroupMemberFilter();
                RefreshRemoveGroupMembersState();
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (ReferenceEquals(SelectedConversation, conversation))
            {
                RemoveGroupMembersStatusText = FormatExceptionMessage(ex);
                _showToast(FormatExceptionMessage(ex));
            }
        }
        finally
        {
            // The loading flag is cleared only when the same conversation is still selected.
            if (ReferenceEquals(SelectedConversation, conversation))
            {
                IsRemoveGroupMembersLoading = false;
            }
        }
    }

    /// <summary>
    /// Fetches pages of 50 until the service reports no more, keeping only members
    /// CanRemoveGroupMemberAction allows. loaded counts every fetched member, removable or not,
    /// because progress compares fetched pages with the reported total.
    /// </summary>
    private async Task<IReadOnlyList<GroupMemberItemViewModel>> LoadRemovableGroupMembersAsync(
        ConversationItemViewModel conversation)
    {
        var items = new List<GroupMemberItemViewModel>();
        var pageNumber = 1;
        var hasMore = true;
        var loaded = 0;
        var total = 0;
        while (hasMore)
        {
            var page = await _groupService.GetMembersPageAsync(_session, conversation.TargetId, pageNumber, 50);
            foreach (var item in page.Members)
            {
                var member = new GroupMemberItemViewModel(item, _session.ApiBaseUrl);
                if (CanRemoveGroupMemberAction(member))
                {
                    items.Add(member);
                }
            }

            loaded += page.Members.Count;
            total = Math.Max(total, page.PageInfo.Total);
            hasMore = page.HasMore;
            pageNumber++;
            // With a known total, progress is loaded over total: 50 of 120 gives about 0.42.
            // Without a total it grows by 0.08 per page up to 0.95 (after the first page the page
            // number is 2, giving 0.16), and is 1 once the last page arrives.
            var progress = total > 0
                ? Math.Clamp((double)loaded / total, 0, 1)
                : hasMore
                    ? Math.Min(0.95, pageNumber * 0.08)
                    : 1;
            await RunOnUiThreadAsync(() => UpdateRemoveGroupMembersProgress(T("正在加载群成员"), progress));
        }

        return items;
    }

    private void ToggleRemoveGroupMember(object? parameter)
    {
        // Selection changes are blocked while the list loads or a removal is submitting.
        if (parameter is not RemoveGroupMemberItemViewModel member
            || IsRemoveGroupMembersLoading
            || IsRemoveGroupMembersSubmitting)
        {
            return;
        }

        member.IsSelected = !member.IsSelected;
        RefreshRemoveGroupMembersState();
    }

    private void SetRemoveGroupMembersSelection(bool selected)
    {
        if (IsRemoveGroupMembersLoading || IsRemoveGroupMembersSubmitting)
        {
            return;
        }

        // Select all and clear all touch only the members the current search shows.
        foreach (var member in FilteredRemoveGroupMembers)
        {
            member.IsSelected = selected;
        }
        RefreshRemoveGroupMembersState();
    }

    private void InvertRemoveGroupMembersSelection()
    {
        if (IsRemoveGroupMembersLoading || IsRemoveGroupMembersSubmitting)
        {
            return;
        }

        foreach (var member in FilteredRemoveGroupMembers)
        {
            member.IsSelected = !member.IsSelected;
        }
        RefreshRemoveGroupMembersState();
    }

    private void SubmitRemoveGroupMembers()
    {
        var conversation = SelectedConversation;
        if (conversation?.ChatType != ConversationChatType.Group || !CanSubmitRemoveGroupMembers)
        {
            return;
        }

        // Ids come from every loaded member, not just the filtered ones; blank ids are dropped and
        // duplicates removed before confirming.
        var selectedIds = RemoveGroupMembers
            .Where(member => member.IsSelected)
            .Select(member => member.UserId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (selectedIds.Length == 0)
        {
            _showToast(T("请选择至少一位群成员"));
            return;
        }

        ShowConfirmDialog(
            T("移除群成员"),
            $"{T("确定将选中的")} {selectedIds.Length} {T("位成员移出群聊吗？")}",
            T("移除"),
            () => RemoveSelectedGroupMembersAsync(conversation, selectedIds));
    }

    private async Task RemoveSelectedGroupMembersAsync(
        ConversationItemViewModel conversation,
        IReadOnlyList<string> selectedIds)
    {
        // Stops a second run if the confirm action fires again while a removal is still
        // submitting.
        if (IsRemoveGroupMembersSubmitting)
        {
            return;
        }

        IsRemoveGroupMembersSubmitting = true;
        try
        {
            await _groupService.RemoveMembersAsync(_session, conversation.TargetId, selectedIds);
            // The group detail and the member list are reloaded before closing, so counts and the
            // add drawer (which leaves out listed members) reflect the removal.
            await LoadChatGroupDetailOnceAsync(conversation, CancellationToken.None, true);
            await LoadGroupMembersAsync(conversation);
            // The drawer closes only on success; on failure it stays open with the selections
            // kept.
            CloseRemoveGroupMembersDrawer();
        }
        catch (Exception ex)
        {
            _showToast(FormatExceptionMessage(ex));
        }
        finally
        {
            IsRemoveGroupMembersSubmitting = false;
        }
    }

    /// <summary>
    /// Rebuilds the visible list from all loaded members; selections on hidden members are kept.
    /// Empty results read as nothing removable when the search is blank, and as no match otherwise.
    /// </summary>
    private void ApplyRemoveGroupMemberFilter()
    {
        FilteredRemoveGroupMembers.Clear();
        foreach (var member in RemoveGroupMembers.Where(member => member.Matches(RemoveGroupMemberSearchText)))
        {
            FilteredRemoveGroupMembers.Add(member);
        }
        RemoveGroupMembersStatusText = FilteredRemoveGroupMembers.Count == 0
            ? string.IsNullOrWhiteSpace(RemoveGroupMemberSearchText)
                ? T("暂无可移除的成员")
                : T("没有匹配的成员")
            : T("选择需要移除的成员");
        RefreshRemoveGroupMembersState();
    }

    /// <summary>
    /// Progress 0.416 gives "42%" and a status of the prefix followed by "42%"; the percent is
    /// clamped to 0 to 100.
    /// </summary>
    private void UpdateRemoveGroupMembersProgress(string prefix, double progress)
    {
        RemoveGroupMembersLoadProgress = progress;
        RemoveGroupMembersLoadProgressText = $"{Math.Clamp((int)Math.Round(progress * 100), 0, 100)}%";
        RemoveGroupMembersStatusText = prefix + " " + RemoveGroupMembersLoadProgressText;
    }
}
