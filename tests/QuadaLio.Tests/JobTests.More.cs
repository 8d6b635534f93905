/*
 * Exercises a series of shell features end to end, one class per area, each test starting its own
 * world with a new user and usually a peer. Actions go through shell commands, methods or bound
 * properties. Results are awaited with Until or UntilAsync and then confirmed either through an
 * infrastructure service acting as the peer or by reading world.Server.Store directly. Every
 * direct store read here is made while holding Store.Gate. The classes share the "Jobs" collection
 * and so never run alongside the other job tests.
 */
using Avalonia.Headless.XUnit;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.ViewModels;
using static QuadaLio.Tests.JobWorld;

namespace QuadaLio.Tests;

/// <summary>Add a friend, the friend list, pin a conversation, change the login password.</summary>
[Collection("Jobs")]
public class JobMoreTests
{
    [AvaloniaFact]
    public async Task Found_user_gets_a_friend_application_and_approving_it_lists_them()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Rae");
        var peer = await world.PeerAsync();

        await Run(shell.OpenAddFriendDialogCommand);
        // The search is driven by the text property alone, so results arrive in the background and
        // are polled.
        shell.AddFriendSearchText = peer.UserId;
        await Until(() => shell.FriendSearchResults.Any(r => r.UserId == peer.UserId), "peer found");
        // Picking a search result only prepares the application; the submit command that follows
        // sends it.
        await Run(shell.RequestFriendApplicationCommand, shell.FriendSearchResults.Single(r => r.UserId == peer.UserId));
        await Run(shell.SubmitFriendApplicationCommand);

        var friends = new FriendService();
        FriendApplicationItem? application = null;
        // The assignment inside the polling condition keeps the matching application once found,
        // so its Id is available after polling stops; the peer's first page of 20 applications is
        // searched.
        await UntilAsync(async () => (application = (await friends.GetApplicationsPageAsync(peer, 1, 20, CancellationToken.None)).Applications
            .FirstOrDefault(a => a.FromUserId == shell.MyProfileUserId)) is not null, "application reaches the peer");
        // The peer approves the application (true), which should make the two friends on the
        // server.
        await friends.HandleApplicationAsync(peer, application!.Id, true, CancellationToken.None);
        await Run(shell.RefreshContactsCommand);
        // The friend list is refreshed explicitly and then polled until the peer appears.
        await Until(() => shell.ContactFriends.Any(f => f.FriendId == peer.UserId), "peer in the friend list");
    }

    [AvaloniaFact]
    public async Task Second_friend_added_while_running_leaves_the_first_listed()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Ivy");
        var first = await world.PeerAsync();
        var second = await world.PeerAsync();
        await AcceptFriendAsync(shell, first);
        // The first friend must be listed before the second is added, so the final assertion can
        // show that the second addition extended the list instead of replacing it.
        await Until(() => shell.ContactFriends.Any(f => f.FriendId == first.UserId), "first friend listed");

        await AcceptFriendAsync(shell, second);
        await Until(() => shell.ContactFriends.Any(f => f.FriendId == second.UserId), "second friend listed");
        // Checked after the second friend appears: the first friend must still be in the same
        // list.
        Assert.Contains(shell.ContactFriends, f => f.FriendId == first.UserId);
    }

    [AvaloniaFact]
    public async Task Pinned_conversation_stays_pinned_on_the_server()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Sam");
        var peer = await world.PeerAsync();
        await OpenFriendChatAsync(shell, peer);
        shell.ComposerText = "hi";
        // The second argument of Assert.True is the failure message, so any toasts raised are
        // shown if sending fails.
        Assert.True(await shell.SendTextMessageAsync(), world.Toasts);
        // The conversation exists once the first message is sent, and the pin acts on that
        // instance.
        var conversation = shell.Conversations.Single(c => c.TargetId == peer.UserId);

        await shell.ToggleConversationPinnedAsync(conversation);
        // Checked without polling because ToggleConversationPinnedAsync is awaited to completion.
        Assert.True(conversation.IsPinned);
        // User ids are numeric strings; the store is keyed by long.
        long me = long.Parse(shell.MyProfileUserId), other = long.Parse(peer.UserId);
        // The private conversation's id is derived from both user ids, and the pin flag lives in
        // the user's own session state for that conversation.
        lock (world.Server.Store.Gate)
            Assert.True(world.Server.Store.SessionState(me, world.Server.Store.Conversations[QuadaLio.Server.Store.PrivateConversationId(me, other)].Id).Pinned);
    }

    [AvaloniaFact]
    public async Task Changed_login_password_signs_out_and_the_new_one_signs_in()
    {
        await using var world = await StartAsync();
        var mobile = NewMobile();
        // A host is built and registered by hand instead of NewUserAsync, so the test holds the
        // mobile number it signs in with later.
        var host = world.NewHost();
        await world.PassStartupAsync(host);
        var shell = await world.RegisterAsync(host, mobile, "Tia");

        await Run(shell.OpenChangeLoginPasswordDialogCommand);
        // "secret123" is the password this test expects RegisterAsync to have set.
        shell.ChangeLoginPasswordOld = "secret123";
        shell.ChangeLoginPasswordNew = "brandnew9";
        shell.ChangeLoginPasswordConfirm = "brandnew9";
        await Run(shell.SubmitChangeLoginPasswordCommand);
        // A successful change is expected to return the host to the login page with the
        // forced-logout notice shown.
        await Until(() => host.CurrentPage is LoginViewModel && host.IsForcedLogoutDialogVisible, "signed out with a notice", host);

        // The same login page is reused to sign in with the new password; reaching the shell
        // proves it was accepted.
        var login = (LoginViewModel)host.CurrentPage;
        login.Account = mobile;
        login.Password = "brandnew9";
        await Run(login.LoginCommand);
        await Until(() => host.CurrentPage is ShellViewModel, "shell with the new password", host);
    }
}

/// <summary>Delete a friend and leave a group, both behind the shell's confirm dialog.</summary>
[Collection("Jobs")]
public class JobRemovalTests
{
    [AvaloniaFact]
    public async Task Deleting_a_friend_from_the_chat_ends_the_friendship()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Uma");
        var peer = await world.PeerAsync();
        await OpenFriendChatAsync(shell, peer);

        // DeleteFriend only raises the confirm dialog; nothing is deleted until the confirm
        // command runs.
        await Run(shell.DeleteFriendCommand);
        Assert.True(shell.IsConfirmDialogVisible);
        await Run(shell.ConfirmDialogConfirmCommand);
        long me = long.Parse(shell.MyProfileUserId), other = long.Parse(peer.UserId);
        // The lambda returns Task.FromResult because UntilAsync takes an asynchronous condition,
        // and the lock makes the AreFriends read consistent with the server's writes.
        await UntilAsync(() => { lock (world.Server.Store.Gate) return Task.FromResult(!world.Server.Store.AreFriends(me, other)); }, "friendship removed");
        await Run(shell.RefreshContactsCommand);
        await Until(() => shell.ContactFriends.All(f => f.FriendId != peer.UserId), "peer gone from the friend list");
        // The former friend's message is refused and brings the chat back to no one.
        var client = new QuadaLio.Infrastructure.Realtime.TcpMessageClient();
        await client.StartAsync(peer);
        try
        {
            // The send must fail with ApiRequestException rather than being silently dropped.
            var refused = await Assert.ThrowsAsync<QuadaLio.Infrastructure.Http.ApiRequestException>(() =>
                client.SendMessageAsync(peer, 1, shell.MyProfileUserId, 1, "{\"text\":\"still there?\"}", "c-1", CancellationToken.None));
            // The exception message must carry the server's refusal text for non-friends.
            Assert.Contains("不是好友", refused.Message);
        }
        finally { await client.StopAsync(); }
        await Run(shell.RefreshConversationsCommand);
        // The command becoming executable again is taken as the refresh having finished.
        await Until(() => shell.RefreshConversationsCommand.CanExecute(null), "conversations refreshed");
        // After the refresh no private chat with the former friend may remain.
        Assert.DoesNotContain(shell.Conversations, c => c.ChatType == 1 && c.TargetId == peer.UserId);
    }

    [AvaloniaFact]
    public async Task Leaving_a_group_from_the_chat_removes_me_from_it()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Vic");
        var peer = await world.PeerAsync();
        await AcceptFriendAsync(shell, peer);
        // The peer creates the group with the user as a member; the friendship is set up first.
        var group = await new GroupService().CreateAsync(peer, "Club", [shell.MyProfileUserId], CancellationToken.None);
        await Until(() => shell.Conversations.Any(c => c.ChatType == 2 && c.TargetId == group.Id), "group in the conversation list");
        // Selecting the group conversation makes it the target of the leave command.
        shell.SelectedConversation = shell.Conversations.Single(c => c.ChatType == 2 && c.TargetId == group.Id);

        // As with deleting a friend, the command only opens the confirm dialog, which is confirmed
        // next.
        await Run(shell.LeaveOrDissolveGroupCommand);
        await Run(shell.ConfirmDialogConfirmCommand);
        // Membership is read from the stored group under the lock until the user's id is gone.
        await UntilAsync(() => { lock (world.Server.Store.Gate) return Task.FromResult(!world.Server.Store.Groups[long.Parse(group.Id)].Members.ContainsKey(long.Parse(shell.MyProfileUserId))); }, "left the group");
        await Until(() => shell.Conversations.All(c => c.TargetId != group.Id), "group gone from my list");
    }
}

/// <summary>Conversation folders through the shell: a move seen from the rail, no second folder of a name, by create or rename.</summary>
[Collection("Jobs")]
public class JobSessionGroupTests
{
    [AvaloniaFact]
    public async Task Conversation_moved_into_a_new_folder_is_listed_there()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Wes");
        var peer = await world.PeerAsync();
        await OpenFriendChatAsync(shell, peer);
        shell.ComposerText = "hi";
        Assert.True(await shell.SendTextMessageAsync(), world.Toasts);

        // Local helper that opens the create dialog, names the folder and waits until it is saved
        // and selected.
        async Task CreateAsync(string name)
        {
            await Task.Delay(AsyncRelayCommand.SubmitCooldownMilliseconds); // a repeated click sooner is dropped
            await Run(shell.OpenCreateSessionGroupDialogCommand);
            shell.SessionGroupDialogName = name;
            await Run(shell.SubmitSessionGroupDialogCommand);
            // Waiting for the busy flag too keeps the next action from starting while the save is
            // still in flight.
            await Until(() => shell.SelectedSessionGroup?.Name == name && !shell.IsSessionGroupActionBusy, "folder " + name + " saved");
        }
        await CreateAsync("Work");
        await CreateAsync("Home");
        // "Work" is moved into while "Home", created last, is the selected folder.
        var folder = shell.SessionGroupItems.Single(g => g.Name == "Work");

        // Moved while another folder is selected, then opened from the rail.
        await shell.MoveConversationToSessionGroupAsync(shell.Conversations.Single(c => c.TargetId == peer.UserId), folder.Id);
        var settled = DateTime.UtcNow.AddSeconds(1); // the list sync the move starts settles, as before a user opens the folder
        await Until(() => DateTime.UtcNow > settled, "list sync settled");
        await Run(shell.OpenSessionGroupFromNavigationCommand, folder);
        await Until(() => folder.Conversations.Any(c => c.TargetId == peer.UserId), "conversation inside the folder");
        await Run(shell.RefreshSessionGroupsCommand); // the server now counts it there, as after a restart
        // An empty folder id moves the conversation out of every folder.
        await shell.MoveConversationToSessionGroupAsync(shell.Conversations.Single(c => c.TargetId == peer.UserId), "");
        // The count is polled until the server-counted folder reports 0 after the conversation
        // leaves.
        await Until(() => shell.SessionGroupItems.Single(g => g.Name == "Work").SessionCount == 0, "folder counted empty once the conversation left it");
        await CreateAsync("Work");
        // Creating "Work" again must leave exactly one folder of that name.
        Assert.Single(shell.SessionGroupItems, g => g.Name == "Work");

        // Nor by renaming another folder to it.
        await Task.Delay(AsyncRelayCommand.SubmitCooldownMilliseconds);
        await Run(shell.OpenRenameSessionGroupDialogCommand, shell.SessionGroupItems.Single(g => g.Name == "Home"));
        shell.SessionGroupDialogName = "Work";
        await Run(shell.SubmitSessionGroupDialogCommand);
        // The refused rename is seen only through the toast text, which is polled.
        await Until(() => world.Toasts.Contains("分组名称已存在"), "rename refused");
    }
}

/// <summary>Blacklist from the chat's peer details.</summary>
[Collection("Jobs")]
public class JobBlacklistTests
{
    [AvaloniaFact]
    public async Task Blocked_friend_shows_in_the_blacklist()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Abe");
        var peer = await world.PeerAsync();
        await OpenFriendChatAsync(shell, peer);

        // Setting the bound property alone sends the block to the server; no command is run.
        shell.PeerDetailIsBlack = true;
        long me = long.Parse(shell.MyProfileUserId), other = long.Parse(peer.UserId);
        // Friend records are keyed by the (owner, friend) pair, and the Black flag on the user's
        // side is what the block sets.
        await UntilAsync(() => { lock (world.Server.Store.Gate) return Task.FromResult(world.Server.Store.Friends[(me, other)].Black); }, "blocked on the server");
        // The blacklist drawer is reached from the account-security settings section, so that
        // section is selected first.
        await Run(shell.SelectSettingsSectionCommand, shell.SettingsSections.Single(x => x.Id == "account-security"));
        await Run(shell.OpenBlacklistDrawerCommand);
        await Until(() => shell.BlacklistItems.Any(b => b.FriendId == peer.UserId), "peer in the blacklist");
    }
}

/// <summary>My group nickname from the group chat.</summary>
[Collection("Jobs")]
public class JobGroupNicknameTests
{
    [AvaloniaFact]
    public async Task My_nickname_in_a_group_is_saved_for_that_group()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Cal");
        var peer = await world.PeerAsync();
        await AcceptFriendAsync(shell, peer);
        var group = await new GroupService().CreateAsync(peer, "Choir", [shell.MyProfileUserId], CancellationToken.None);
        await Until(() => shell.Conversations.Any(c => c.ChatType == 2 && c.TargetId == group.Id), "group listed");
        shell.SelectedConversation = shell.Conversations.Single(c => c.ChatType == 2 && c.TargetId == group.Id);

        await Run(shell.EditMyGroupNicknameCommand);
        shell.MyGroupNicknameEditText = "Tenor";
        await Run(shell.SaveMyGroupNicknameCommand);
        await Until(() => !shell.IsMyGroupNicknameEditing, "nickname saved", null);
        // The nickname is stored on the user's member record in that group only.
        lock (world.Server.Store.Gate)
            Assert.Equal("Tenor", world.Server.Store.Groups[long.Parse(group.Id)].Members[long.Parse(shell.MyProfileUserId)].Nickname);
    }
}

/// <summary>Friend remark and tags from the chat's peer details, listed in the tags tab.</summary>
[Collection("Jobs")]
public class JobFriendRemarkTests
{
    [AvaloniaFact]
    public async Task Remark_and_tag_saved_in_the_friend_drawer_list_the_friend_under_the_tag()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Gus");
        var peer = await world.PeerAsync();
        await OpenFriendChatAsync(shell, peer);
        // The drawer counts as loaded once the username text leaves its placeholder value.
        await Until(() => shell.PeerDetailUsernameText != "暂无", "friend drawer loaded");

        await Run(shell.StartPeerRemarkEditCommand);
        shell.PeerRemarkEditText = "Coach";
        await Run(shell.SavePeerRemarkCommand);
        await Until(() => shell.PeerDetailRemarkText == "Coach", "remark shown");
        await Run(shell.StartPeerTagsEditCommand);
        shell.PeerTagsEditText = "golf";
        await Run(shell.SavePeerTagsCommand);
        await Until(() => shell.PeerDetailTagsText.Contains("golf"), "tag shown");

        // Switching to the tags tab loads the tag list that the saved tag should join.
        await Run(shell.SelectContactTabCommand, shell.ContactTabs.Single(t => t.Id == "tags"));
        await Until(() => shell.ContactTags.Any(t => t.Name == "golf"), "tag listed");
        // Selecting the tag fills ContactTagFriends for it.
        shell.SelectedContactTag = shell.ContactTags.Single(t => t.Name == "golf");
        // The friend is listed by the remark "Coach", proving the saved remark replaces the
        // display name.
        await Until(() => shell.ContactTagFriends.Any(f => f.FriendId == peer.UserId && f.Name == "Coach"), "friend listed under the tag by remark");
    }
}

/// <summary>Admin role and member mute from the group members drawer.</summary>
[Collection("Jobs")]
public class JobGroupAdminTests
{
    [AvaloniaFact]
    public async Task Member_made_admin_and_muted_by_the_owner_is_so_on_the_server()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Una");
        var peer = await world.PeerAsync();
        // The user creates the group, so the user owns it and may change roles and mutes.
        await CreateGroupWithAsync(shell, peer, "Crew");
        // The "remove" preview slot is taken as the sign that the user's own group is open.
        await Until(() => shell.ChatGroupPreviewSlots.Any(s => s.Kind == "remove"), "own group open");
        var group = long.Parse(shell.SelectedConversation!.TargetId);
        await Run(shell.OpenGroupMembersDrawerCommand);
        await Until(() => shell.ChatGroupMembers.Any(m => m.UserId == peer.UserId), "members listed");
        // Local function re-reads the peer's stored member record under the lock on each call, so
        // each assertion sees the state at that moment.
        QuadaLio.Server.Member Stored() { lock (world.Server.Store.Gate) return world.Server.Store.Groups[group].Members[long.Parse(peer.UserId)]; }

        // SetGroupMemberAdmin returns at once; the view flag is polled before the store is
        // checked.
        shell.SetGroupMemberAdmin(shell.ChatGroupMembers.Single(m => m.UserId == peer.UserId), true);
        await Until(() => shell.ChatGroupMembers.Any(m => m.UserId == peer.UserId && m.IsAdmin), "member shown as admin");
        // 2 is the stored role value this test expects after the promotion.
        Assert.Equal(2, Stored().Role);
        shell.SetMemberMute(shell.ChatGroupMembers.Single(m => m.UserId == peer.UserId), TimeSpan.FromMinutes(5));
        await Until(() => shell.ChatGroupMembers.Any(m => m.UserId == peer.UserId && m.IsMuted), "member shown muted");
        // A mute end later than the store's current time means the mute is in force.
        Assert.True(Stored().MutedUntil > QuadaLio.Server.Store.Now());
    }
}
