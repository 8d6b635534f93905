/*
 * Exercises group and contact features as seen in the user's shell, while a second account changes
 * the server through the infrastructure services. Most tests create a group or friendship, select
 * its conversation so the shell loads it, make one change as the other account, then wait for the
 * shell's header, slots, composer, drawer or toasts to catch up. The QR tests resolve a token
 * through the shell and then show the profile or card for it. The blacklist and presence tests
 * check the store or a real TCP connection, as the server sees them.
 */
using Avalonia.Headless.XUnit;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.QrCodes;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.ViewModels;
using static QuadaLio.Tests.JobWorld;

namespace QuadaLio.Tests;

/// <summary>Member profile, group QR code, group members, mute-all, links and member count, blacklist and presence through the shell.</summary>
[Collection("Jobs")]
public class JobGroupMemberTests
{
    [AvaloniaFact]
    public async Task Member_picked_in_the_group_drawer_opens_a_profile_whose_message_button_opens_the_chat()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Ida");
        var peer = await world.PeerAsync();
        await AcceptFriendAsync(shell, peer);
        var group = await new GroupService().CreateAsync(peer, "Choir", [shell.MyProfileUserId], CancellationToken.None);
        await Until(() => shell.Conversations.Any(c => c.TargetId == group.Id), "group listed");
        shell.SelectedConversation = shell.Conversations.Single(c => c.TargetId == group.Id);
        // The member slots load after the chat opens, so the friend's slot must be awaited before
        // it is picked.
        await Until(() => shell.ChatGroupPreviewSlots.Any(s => s.UserId == peer.UserId), "member slots loaded");

        await Run(shell.GroupPreviewSlotCommand, shell.ChatGroupPreviewSlots.Single(s => s.UserId == peer.UserId));
        // Both flags must be set: the dialog is open and, because the member is a friend, the
        // friend action is offered.
        await Until(() => shell.IsMemberProfileDialogVisible && shell.IsMemberProfileFriendActionVisible, "friend's profile shown");
        await Run(shell.MemberProfileSendMessageCommand);
        // Sending a message closes the profile and switches to the one-to-one chat with that
        // member.
        await Until(() => !shell.IsMemberProfileDialogVisible && shell.SelectedConversation is { ChatType: 1 } c && c.TargetId == peer.UserId, "chat with the member open");
    }

    [AvaloniaFact]
    public async Task Scanned_friend_qr_code_opens_a_profile_whose_add_button_sends_an_application()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Jon");
        var peer = await world.PeerAsync();
        // The friend code is fetched as the peer, and its token is taken from the parsed QR
        // content.
        var token = QuadaLio.Media.QrCodePayloadParser.Parse((await new QrCodeService().GetMyFriendCodeAsync(peer, CancellationToken.None)).QrContent).Token;

        // The profile is shown from the resolved result together with the token it came from.
        shell.ShowQrCodeFriendProfile(await shell.ResolveFriendQrCodeAsync(token, CancellationToken.None), token);
        await Run(shell.MemberProfileAddFriendCommand);
        // Adding the friend opens the application form, which has to be submitted to send it.
        await Run(shell.SubmitFriendApplicationCommand);
        // Only the peer's first page of 20 applications is read; the new one is expected there.
        await UntilAsync(async () => (await new FriendService().GetApplicationsPageAsync(peer, 1, 20, CancellationToken.None)).Applications
            .Any(a => a.FromUserId == shell.MyProfileUserId), "application reaches the peer");
    }

    [AvaloniaFact]
    public async Task Scanned_group_qr_code_of_a_group_that_closed_it_offers_no_join()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Gus");
        var owner = await world.PeerAsync();
        var groups = new GroupService();
        var group = await groups.CreateAsync(owner, "Shut", [], CancellationToken.None);
        // The token is taken while the QR code is still enabled, then the owner turns QR joining
        // off.
        var token = (await groups.GetQrCodeAsync(owner, group.Id, CancellationToken.None)).QrToken;
        await groups.UpdateSettingsAsync(owner, group.Id, new { enableGroupQRCode = false }, CancellationToken.None);

        shell.ShowQrCodeGroupProfile(await shell.ResolveGroupQrCodeAsync(token, CancellationToken.None), token);
        // The card must show the not-joinable action text once the group's settings are known.
        await Until(() => shell.GroupCardProfileActionText == "暂不可加入", "join refused on the card");
        Assert.False(shell.CanUseGroupCardProfileAction);
        // The status text must state that the group closed QR joining.
        Assert.Equal("该群已关闭二维码入群", shell.GroupCardProfileStatusText);
    }

    [AvaloniaFact]
    public async Task Member_removed_after_the_members_drawer_was_open_is_offered_again_by_the_add_drawer()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Kim");
        var peer = await world.PeerAsync();
        // The user creates and owns this group, so its slots include a remove action.
        await CreateGroupWithAsync(shell, peer, "Kin");
        await Until(() => shell.ChatGroupPreviewSlots.Any(s => s.Kind == "remove"), "own group open");
        // Opening and closing the members drawer first loads the member list before the removal.
        await Run(shell.OpenGroupMembersDrawerCommand);
        await Until(() => shell.ChatGroupMembers.Any(m => m.UserId == peer.UserId), "members listed");
        await Run(shell.CloseGroupMembersDrawerCommand);
        await Until(() => !shell.IsGroupMembersDrawerVisible, "members drawer closed");

        await Run(shell.GroupPreviewSlotCommand, shell.ChatGroupPreviewSlots.Single(s => s.Kind == "remove"));
        await Until(() => shell.RemoveGroupMembers.Any(m => m.UserId == peer.UserId), "peer offered for removal");
        // The friend is toggled for removal, submitted, and the confirmation dialog is accepted.
        await Run(shell.ToggleRemoveGroupMemberCommand, shell.RemoveGroupMembers.Single(m => m.UserId == peer.UserId));
        await Run(shell.SubmitRemoveGroupMembersCommand);
        await Run(shell.ConfirmDialogConfirmCommand);
        // The removal is done once it has stopped submitting and the friend's slot is gone; this
        // wait has a 15-second limit.
        await Until(() => !shell.IsRemoveGroupMembersSubmitting && !shell.ChatGroupPreviewSlots.Any(s => s.UserId == peer.UserId), "removal done", null, 15000);

        await Run(shell.GroupPreviewSlotCommand, shell.ChatGroupPreviewSlots.Single(s => s.Kind == "add"));
        // The add drawer must list the removed friend again; its status text goes into the failure
        // message.
        await Until(() => shell.FilteredAddGroupMembers.Any(m => m.FriendId == peer.UserId), "removed peer offered again (" + shell.AddGroupMembersStatusText + ")");
    }

    [AvaloniaFact]
    public async Task Member_added_by_the_owner_updates_the_open_chats_member_count()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Ned");
        var owner = await world.PeerAsync();
        var third = await world.PeerAsync();
        var groups = new GroupService();
        var group = await groups.CreateAsync(owner, "Duo", [shell.MyProfileUserId], CancellationToken.None);
        await Until(() => shell.Conversations.Any(c => c.TargetId == group.Id), "group listed");
        shell.SelectedConversation = shell.Conversations.Single(c => c.TargetId == group.Id);
        // The header shows the member count, 2 for owner and user; adding a third member must
        // change it to 3.
        await Until(() => shell.ChatPeerDisplayName.Contains('2'), "two members in the header");

        await groups.AddMembersAsync(owner, group.Id, [third.UserId], CancellationToken.None);
        await Until(() => shell.ChatPeerDisplayName.Contains('3'), "three members in the header", null, 5000);
        await Until(() => shell.ChatGroupPreviewSlots.Any(s => s.UserId == third.UserId), "new member in the drawer's slots", null, 5000);
    }

    [AvaloniaFact]
    public async Task Mute_all_set_by_the_owner_closes_the_open_chats_composer()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Ora");
        var owner = await world.PeerAsync();
        var groups = new GroupService();
        var group = await groups.CreateAsync(owner, "Quiet", [shell.MyProfileUserId], CancellationToken.None);
        await Until(() => shell.Conversations.Any(c => c.TargetId == group.Id), "group listed");
        shell.SelectedConversation = shell.Conversations.Single(c => c.TargetId == group.Id);
        // The composer must be open first, so that its closing afterwards comes from mute-all.
        await Until(() => shell.ChatPeerDisplayName.Contains('2') && shell.IsComposerInputEnabled, "group detail loaded, composer open");

        await groups.UpdateSettingsAsync(owner, group.Id, new { allMuted = true }, CancellationToken.None);
        await Until(() => !shell.IsComposerInputEnabled, "composer closed by mute-all", null, 5000);
    }

    [AvaloniaFact]
    public async Task Member_count_hidden_by_the_owner_leaves_a_members_header_without_it()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Hal");
        var owner = await world.PeerAsync();
        var groups = new GroupService();
        var group = await groups.CreateAsync(owner, "Quiet", [shell.MyProfileUserId], CancellationToken.None);
        // The count is hidden before the user selects the group, so the first detail load already
        // has it off.
        await groups.UpdateSettingsAsync(owner, group.Id, new { showMemberCount = false }, CancellationToken.None);
        await Until(() => shell.Conversations.Any(c => c.TargetId == group.Id), "group listed");
        shell.SelectedConversation = shell.Conversations.Single(c => c.TargetId == group.Id);

        await Until(() => !shell.PeerDetailGroupShowMemberCount, "group detail loaded");
        // With the count hidden, the header holds only the group name.
        Assert.Equal("Quiet", shell.ChatPeerDisplayName);
        // The members header shows the not-public text in place of a number.
        Assert.Equal("成员数未公开", shell.PeerDetailGroupMemberCountText);
    }

    [AvaloniaFact]
    public async Task Link_sent_in_a_group_that_forbids_links_is_refused_with_its_reason()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Lin");
        var owner = await world.PeerAsync();
        var groups = new GroupService();
        var group = await groups.CreateAsync(owner, "NoLinks", [shell.MyProfileUserId], CancellationToken.None);
        // Links are forbidden before the user opens the group.
        await groups.UpdateSettingsAsync(owner, group.Id, new { forbidLinks = true }, CancellationToken.None);
        await Until(() => shell.Conversations.Any(c => c.TargetId == group.Id), "group listed");
        shell.SelectedConversation = shell.Conversations.Single(c => c.TargetId == group.Id);
        await Until(() => shell.IsComposerInputEnabled, "composer open");

        shell.ComposerText = "see https://example.com";
        await shell.SendTextMessageAsync();
        // The server refuses the link and the shell shows its reason as a toast.
        await Until(() => world.Toasts.Contains("本群已禁止发送链接"), "refusal shown");
    }

    [AvaloniaFact]
    public async Task Friend_unblocked_in_the_friend_drawer_leaves_the_blacklist()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Lou");
        var peer = await world.PeerAsync();
        await OpenFriendChatAsync(shell, peer);
        // The friend drawer has loaded once the username no longer shows the empty placeholder.
        await Until(() => shell.PeerDetailUsernameText != "暂无", "friend drawer loaded");
        var chat = shell.SelectedConversation;
        long me = long.Parse(shell.MyProfileUserId), other = long.Parse(peer.UserId);
        // Reads the block flag from the store's friendship entry keyed by the user and then the
        // friend, under the gate.
        bool Black() { lock (world.Server.Store.Gate) return world.Server.Store.Friends[(me, other)].Black; }
        // Setting the drawer property must reach the server, which the store check then confirms.
        shell.PeerDetailIsBlack = true;
        await UntilAsync(() => Task.FromResult(Black()), "blocked");
        // The blacklist drawer is opened from the account-security settings section, which has to
        // be selected first.
        await Run(shell.SelectSettingsSectionCommand, shell.SettingsSections.Single(s => s.Id == "account-security"));
        await Run(shell.OpenBlacklistDrawerCommand);
        await Until(() => shell.BlacklistItems.Any(b => b.FriendId == peer.UserId), "peer on the blacklist");
        await Run(shell.CloseBlacklistDrawerCommand);

        // The chat is selected again so the friend drawer's block switch applies to this friend.
        shell.SelectedConversation = chat;
        shell.PeerDetailIsBlack = false;
        await UntilAsync(() => Task.FromResult(!Black()), "unblocked");
        await Task.Delay(AsyncRelayCommand.SubmitCooldownMilliseconds); // the open command's double-click guard
        await Run(shell.OpenBlacklistDrawerCommand);
        // The list is checked once loading has finished, so an empty list comes from the server
        // and not a load in progress.
        await Until(() => !shell.IsBlacklistLoading && shell.BlacklistItems.Count == 0, "blacklist empty again");
    }

    [AvaloniaFact]
    public async Task Friend_coming_online_shows_online_in_the_open_friend_list()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Max");
        var peer = await world.PeerAsync();
        await AcceptFriendAsync(shell, peer);
        await Run(shell.RefreshContactsCommand);
        // The friend is first seen as offline in a freshly refreshed list.
        await Until(() => shell.ContactFriends.Any(f => f.FriendId == peer.UserId && !f.IsOnline), "peer listed offline");
        await Task.Delay(1600); // list hints still pending run within one 1.5 s tick

        var tcp = new TcpMessageClient();
        // The friend's realtime connection is what should mark it online.
        await tcp.StartAsync(peer);
        try
        {
            // Stopping the connection in finally means a failed wait still closes it.
            await Until(() => shell.ContactFriends.Any(f => f.FriendId == peer.UserId && f.IsOnline), "peer shown online", null, 5000);
        }
        finally
        {
            await tcp.StopAsync();
        }
    }
}
