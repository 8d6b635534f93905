/*
 * Drives the open chat's slide-in drawers. The peer detail, group management, group QR and group
 * members drawers each keep a host-visible flag, an open flag and an offset. Opening shows the
 * host with the drawer at PeerDetailDrawerWidth, yields once, then moves it to 0. Closing moves it
 * back and hides the host only after PeerDetailDrawerAnimationDuration. After each wait the open
 * flag is read again, so a close during the yield or a reopen during the delay wins. The QR and
 * members drawers load their data after sliding in, and both loaders drop the result if the
 * selected conversation changed in the meantime.
 */
using QuadaLio.Infrastructure.Media;

namespace QuadaLio.ViewModels;

/// <summary>
/// The chat's side drawers: peer detail, group management, group QR code and group members. Each
/// opens off-screen and slides in; closing slides it out and hides its host after the animation.
/// </summary>
public sealed partial class ShellViewModel
{
    private async void OpenPeerDetailDrawer()
    {
        if (SelectedConversation is null)
        {
            return;
        }

        // A channel's details are the channel page's own profile panel.
        if (SelectedConversation.ChatType == 3)
        {
            Channels?.OpenDetailsCommand.Execute(null);
            return;
        }

        // The assistant's details are its own drawer, not a friend's.
        if (IsAIAssistantConversation)
        {
            OpenAIAssistantDetailDrawerCommand.Execute(null);
            return;
        }

        // The host becomes visible with the drawer at full width, so it starts off-screen before
        // it is moved to 0.
        _isPeerDetailDrawerHostVisible = true;
        IsPeerDetailDrawerOpen = true;
        OnPropertyChanged(nameof(IsPeerDetailOverlayVisible));
        OnPropertyChanged(nameof(IsChatDrawerModalVisible));
        PeerDetailDrawerOffset = PeerDetailDrawerWidth;
        // The yield lets the off-screen position be laid out first, so the change to 0 is seen as
        // a slide rather than a jump.
        await Task.Yield();
        // If ClosePeerDetailDrawer ran during the yield, the open flag is false again and the
        // drawer stays off-screen for the close path to hide.
        if (!_isPeerDetailDrawerOpen)
        {
            return;
        }

        PeerDetailDrawerOffset = 0;
        PeerDetailOverlayOpacity = 1;
    }

    private async void ClosePeerDetailDrawer()
    {
        // The group drawers stacked on the peer drawer start their own slide-out first; each
        // returns at once if its host isn't shown.
        CloseGroupManagementDrawer();
        CloseGroupQrCodeDrawer();
        CloseGroupMembersDrawer();
        CloseAddGroupMembersDrawer();
        CloseRemoveGroupMembersDrawer();
        // The stacked drawers above are closed even when the peer drawer itself was never shown.
        if (!_isPeerDetailDrawerHostVisible)
        {
            return;
        }

        IsPeerDetailDrawerOpen = false;
        PeerDetailDrawerOffset = PeerDetailDrawerWidth;
        PeerDetailOverlayOpacity = 0;
        // The host stays visible for the whole animation so the slide-out can be seen.
        await Task.Delay(PeerDetailDrawerAnimationDuration);
        // A reopen during the delay sets the open flag again; returning here keeps the host
        // visible for that new open.
        if (_isPeerDetailDrawerOpen)
        {
            return;
        }

        _isPeerDetailDrawerHostVisible = false;
        OnPropertyChanged(nameof(IsPeerDetailOverlayVisible));
        OnPropertyChanged(nameof(IsChatDrawerModalVisible));
    }

    private async void OpenGroupManagementDrawer()
    {
        // Opens only for a group chat when IsCurrentGroupManager is true; any other case is
        // ignored.
        if (SelectedConversation?.ChatType != ConversationChatType.Group || !IsCurrentGroupManager)
        {
            return;
        }

        _isGroupManagementDrawerHostVisible = true;
        _isGroupManagementDrawerOpen = true;
        OnPropertyChanged(nameof(IsGroupManagementDrawerVisible));
        GroupManagementDrawerOffset = PeerDetailDrawerWidth;
        await Task.Yield();
        // If a close came during the yield, the offset stays at full width.
        if (_isGroupManagementDrawerOpen)
        {
            GroupManagementDrawerOffset = 0;
        }
    }

    private async void CloseGroupManagementDrawer()
    {
        if (!_isGroupManagementDrawerHostVisible)
        {
            return;
        }

        _isGroupManagementDrawerOpen = false;
        GroupManagementDrawerOffset = PeerDetailDrawerWidth;
        await Task.Delay(PeerDetailDrawerAnimationDuration);
        if (_isGroupManagementDrawerOpen)
        {
            return;
        }

        _isGroupManagementDrawerHostVisible = false;
        OnPropertyChanged(nameof(IsGroupManagementDrawerVisible));
    }

    private async void OpenGroupQrCodeDrawer()
    {
        // The conversation is captured before the await, so the QR code loads for the group the
        // drawer was opened for.
        var conversation = SelectedConversation;
        if (conversation?.ChatType != ConversationChatType.Group)
        {
            return;
        }

        _isGroupQrDrawerHostVisible = true;
        _isGroupQrDrawerOpen = true;
        OnPropertyChanged(nameof(IsGroupQrDrawerVisible));
        GroupQrDrawerOffset = PeerDetailDrawerWidth;
        await Task.Yield();
        if (!_isGroupQrDrawerOpen)
        {
            return;
        }

        GroupQrDrawerOffset = 0;
        // The load starts only once the slide-in has begun; the loader handles its own errors and
        // clears its loading flag.
        await LoadGroupQrCodeAsync(conversation);
    }

    private async void CloseGroupQrCodeDrawer()
    {
        if (!_isGroupQrDrawerHostVisible)
        {
            return;
        }

        _isGroupQrDrawerOpen = false;
        GroupQrDrawerOffset = PeerDetailDrawerWidth;
        await Task.Delay(PeerDetailDrawerAnimationDuration);
        if (_isGroupQrDrawerOpen)
        {
            return;
        }

        _isGroupQrDrawerHostVisible = false;
        OnPropertyChanged(nameof(IsGroupQrDrawerVisible));
    }

    private async void OpenGroupMembersDrawer()
    {
        var conversation = SelectedConversation;
        if (conversation?.ChatType != ConversationChatType.Group)
        {
            return;
        }

        _isGroupMembersDrawerHostVisible = true;
        _isGroupMembersDrawerOpen = true;
        OnPropertyChanged(nameof(IsGroupMembersDrawerVisible));
        GroupMembersDrawerOffset = PeerDetailDrawerWidth;
        await Task.Yield();
        if (!_isGroupMembersDrawerOpen)
        {
            return;
        }

        GroupMembersDrawerOffset = 0;
        await LoadGroupMembersAsync(conversation);
    }

    private async void CloseGroupMembersDrawer()
    {
        if (!_isGroupMembersDrawerHostVisible)
        {
            return;
        }

        _isGroupMembersDrawerOpen = false;
        GroupMembersDrawerOffset = PeerDetailDrawerWidth;
        await Task.Delay(PeerDetailDrawerAnimationDuration);
        if (_isGroupMembersDrawerOpen)
        {
            return;
        }

        _isGroupMembersDrawerHostVisible = false;
        OnPropertyChanged(nameof(IsGroupMembersDrawerVisible));
    }

    /// <summary>
    /// Loads every member page of the group into the members drawer, with progress while the pages
    /// come in.
    /// </summary>
    private async Task LoadGroupMembersAsync(ConversationItemViewModel conversation)
    {
        // A second open during a running load returns here, and the running load fills the list.
        if (IsGroupMembersLoading)
        {
            return;
        }

        IsGroupMembersLoading = true;
        GroupMembersLoadProgress = 0;
        GroupMembersLoadProgressText = T("正在加载群成员");
        try
        {
            var members = new List<GroupMemberItemViewModel>();
            var pageNumber = 1;
            var hasMore = true;
            var total = 0;
            while (hasMore)
            {
                // Pages of 50 are requested, starting from page 1.
                var page = await _groupService.GetMembersPageAsync(_session, conversation.TargetId, pageNumber, 50);
                members.AddRange(page.Members.Select(item => new GroupMemberItemViewModel(item, _session.ApiBaseUrl)));
                // The largest total reported so far is kept, so a later page reporting less can't
                // shrink the denominator.
                total = Math.Max(total, page.PageInfo.Total);
                // An empty page also ends the loop, so a server reporting HasMore with no members
                // cannot keep it running.
                hasMore = page.HasMore && page.Members.Count > 0;
                pageNumber++;
                // With total 120 and 50 members loaded, progress is 0.42. With no total and more
                // pages to come, pageNumber*0.08 is used, capped at 0.95: after the first page
                // that is 2*0.08 = 0.16. With no total, the end gives 1.
                var progress = total > 0 ? Math.Clamp((double)members.Count / total, 0, 1) : hasMore ? Math.Min(0.95, pageNumber * 0.08) : 1;
                await RunOnUiThreadAsync(() => GroupMembersLoadProgress = progress);
            }

            // Members are gathered off-list and swapped in together, and only if the same chat is
            // still selected; otherwise the result is dropped.
            await RunOnUiThreadAsync(() =>
            {
                if (!ReferenceEquals(SelectedConversation, conversation))
                {
                    return;
                }

                ChatGroupMembers.Clear();
                foreach (var member in members)
                {
                    ChatGroupMembers.Add(member);
                }

                ApplyGroupMemberFilter();
            });
        }
        catch (Exception exception)
        {
            // On failure the error text goes to the status line, and no member gathered so far is
            // applied.
            var message = FormatExceptionMessage(exception);
            await RunOnUiThreadAsync(() => GroupMembersStatusText = message);
        }
        finally
        {
            // The loading flag is cleared in every outcome, a dropped result included, so a later
            // open can load again.
            await RunOnUiThreadAsync(() =>
            {
                IsGroupMembersLoading = false;
                GroupMembersLoadProgressText = string.Empty;
                RefreshGroupMembersListState();
            });
        }
    }

    /// <summary>
    /// Fetches the group's join QR code and draws it for the QR drawer.
    /// </summary>
    private async Task LoadGroupQrCodeAsync(ConversationItemViewModel conversation)
    {
        // The row's own name and avatar show while the QR code loads.
        IsGroupQrLoading = true;
        GroupQrName = conversation.Name;
        GroupQrAvatarUrl = conversation.AvatarUrl;
        GroupQrAvatarText = FirstNonEmpty(conversation.AvatarText, BuildAvatarText(conversation.Name));
        try
        {
            var info = await _groupService.GetQrCodeAsync(_session, conversation.TargetId, ShellLifetimeToken);
            // The bitmap is drawn before the UI-thread hop, from QrContent or, through
            // FirstNonEmpty, QrToken.
            var bitmap = CreateGroupQrBitmap(FirstNonEmpty(info.QrContent, info.QrToken));
            await RunOnUiThreadAsync(() =>
            {
                // A switch to another chat during the request drops this result.
                if (!ReferenceEquals(SelectedConversation, conversation))
                {
                    return;
                }

                GroupQrName = FirstNonEmpty(info.Name, conversation.Name);
                // The server avatar is resolved against the API base; the row's avatar stays when
                // that gives nothing.
                GroupQrAvatarUrl = FirstNonEmpty(MediaUrlResolver.ResolveAvatarUrl(info.Avatar, _session.ApiBaseUrl), conversation.AvatarUrl);
                GroupQrImage = bitmap;
                GroupQrDescriptionText = BuildGroupQrDescriptionText(info.ExpiresAt);
                // For a group id g42 the file name is group-qr-g42.png.
                GroupQrDownloadFileName = $"group-qr-{conversation.TargetId}.png";
            });
        }
        catch (Exception exception)
        {
            var message = FormatExceptionMessage(exception);
            // An error replaces the description text under the code.
            await RunOnUiThreadAsync(() => GroupQrDescriptionText = message);
        }
        finally
        {
            await RunOnUiThreadAsync(() => IsGroupQrLoading = false);
        }
    }
}
