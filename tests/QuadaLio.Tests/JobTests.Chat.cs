/*
 * End-to-end chat tests run the shell view model against the test server and check results from
 * the other side: through a peer's session with MessageService or GroupService, a realtime TCP
 * client, or the server store under its Gate lock. JobWorld helpers set up users, friendships and
 * open chats, and Until or UntilAsync poll because sends, list refreshes and realtime pushes
 * settle after the awaited call returns. SentTextAsync gives the message action tests a friend
 * chat with one confirmed outgoing bubble to act on.
 */
using Avalonia.Headless.XUnit;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.ViewModels;
using static QuadaLio.Tests.JobWorld;

namespace QuadaLio.Tests;

/// <summary>Contacts and chat jobs through the shell's own commands.</summary>
[Collection("Jobs")]
public class JobChatTests
{
    [AvaloniaFact]
    public async Task Friend_application_approved_in_the_shell_makes_both_friends()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Erin");
        var peer = await world.PeerAsync();

        // Makes the two users friends; the contact list is refreshed next so the shell sees it.
        await AcceptFriendAsync(shell, peer);

        await Run(shell.RefreshContactsCommand);
        await Until(() => shell.ContactFriends.Any(f => f.FriendId == peer.UserId), "peer in the friend list");
        lock (world.Server.Store.Gate)
            Assert.True(world.Server.Store.Friends.ContainsKey((long.Parse(peer.UserId), long.Parse(shell.MyProfileUserId))));
    }

    [AvaloniaFact]
    public async Task Text_sent_to_a_friend_reaches_the_peer_and_lists_the_conversation()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Fay");
        var peer = await world.PeerAsync();
        await OpenFriendChatAsync(shell, peer);

        shell.ComposerText = "hello from the shell";
        // The toast text is the assertion message, so a failed send shows why.
        Assert.True(await shell.SendTextMessageAsync(), world.Toasts);

        // The peer's own view of its chat with the shell user, which proves the message was stored
        // for the receiver.
        var history = await new MessageService().GetHistoryAsync(peer, 1, shell.MyProfileUserId, "", 20, CancellationToken.None);
        Assert.Contains(history.Messages, m => m.ContentText == "hello from the shell" && m.FromUserId == shell.MyProfileUserId);
        await Until(() => shell.Conversations.Any(c => c.TargetId == peer.UserId), "conversation listed");
    }

    [AvaloniaFact]
    public async Task Search_finds_a_conversation_by_an_older_message_and_the_group_filter_hides_it()
    {
        await using var world = await StartAsync();
        // The peer registers first, so this pair of ids differs from the clear-history test's,
        // whose boundary the process keeps in memory across worlds.
        var peer = await world.PeerAsync();
        var shell = await world.NewUserAsync("Hal");
        await OpenFriendChatAsync(shell, peer);
        foreach (var text in new[] { "the needle is here", "later words" })
        {
            shell.ComposerText = text;
            Assert.True(await shell.SendTextMessageAsync(), world.Toasts);
        }
        // Waiting until the newest message is the preview makes the search below match the older
        // message, not the preview.
        await Until(() => shell.Conversations.Any(c => c.TargetId == peer.UserId && c.LastMessage.Contains("later words")), "newest message listed");

        shell.ConversationSearchText = "needle";
        await Until(() => shell.FilteredConversations.Any(c => c.TargetId == peer.UserId), "older message found by the search");
        // The filter is asserted right away, without polling.
        shell.SelectConversationFilterCommand.Execute("group");
        Assert.DoesNotContain(shell.FilteredConversations, c => c.TargetId == peer.UserId);
    }
}

/// <summary>Quote, edit, recall, pin, reaction, forward, clear history and batch send, seen from the peer's side.</summary>
[Collection("Jobs")]
public class JobMessageActionTests
{
    /// <summary>
    /// Registers a user, befriends a peer, opens their chat and sends one text, waiting until the
    /// bubble is no longer sending; Single needs the text to be unique in the chat.
    /// </summary>
    private static async Task<(ShellViewModel Shell, LoginSession Peer, ChatMessageItemViewModel Sent)> SentTextAsync(JobWorld world, string text)
    {
        var shell = await world.NewUserAsync("Quin");
        var peer = await world.PeerAsync();
        await OpenFriendChatAsync(shell, peer);
        shell.ComposerText = text;
        Assert.True(await shell.SendTextMessageAsync(), world.Toasts);
        await Until(() => shell.Messages.Any(m => m.IsMine && m.Content == text && !m.IsDeliverySending), "sent bubble shown");
        return (shell, peer, shell.Messages.Single(m => m.IsMine && m.Content == text));
    }

    /// <summary>
    /// Null when the message is not in the peer's first 20 history items.
    /// </summary>
    private static async Task<HistoryMessageItem?> PeerSeesAsync(LoginSession peer, string fromId, string messageId)
        => (await new MessageService().GetHistoryAsync(peer, 1, fromId, "", 20, CancellationToken.None)).Messages.FirstOrDefault(m => m.MessageId == messageId);

    [AvaloniaFact]
    public async Task Edited_message_reaches_the_peer_with_its_new_text()
    {
        await using var world = await StartAsync();
        var (shell, peer, sent) = await SentTextAsync(world, "helo");
        // The peer reacts first so the test can check below that editing keeps the reaction.
        await new MessageService().SetReactionAsync(peer, sent.MessageId, 1, shell.MyProfileUserId, "👍", CancellationToken.None);
        // The chat's first page may land after the send and rebuild the bubble: look it up anew.
        await Until(() => shell.Messages.Any(m => m.MessageId == sent.MessageId && m.HasReactions), "peer's reaction shown");
        sent = shell.Messages.Single(m => m.MessageId == sent.MessageId);

        // Puts the composer in edit mode, so the next send edits this message instead of sending a
        // new one.
        shell.StartEditMessage(sent);
        shell.ComposerText = "hello";
        Assert.True(await shell.SendTextMessageAsync(), world.Toasts);
        // The edited bubble still shows the reaction.
        Assert.True(shell.Messages.Single(m => m.MessageId == sent.MessageId).HasReactions);
        await UntilAsync(async () => (await PeerSeesAsync(peer, shell.MyProfileUserId, sent.MessageId))?.ContentText == "hello", "edit seen by the peer");
    }

    [AvaloniaFact]
    public async Task Pinned_message_is_listed_in_the_peers_pins()
    {
        await using var world = await StartAsync();
        var (shell, peer, sent) = await SentTextAsync(world, "remember this");

        // Pinning is not awaited, so the peer's pin list is polled.
        shell.PinMessage(sent);
        await UntilAsync(async () => (await new MessageService().GetPinnedMessagesAsync(peer, 1, shell.MyProfileUserId, CancellationToken.None))
            .Any(p => p.MessageId == sent.MessageId), "pin seen by the peer");
        await Until(() => shell.CurrentPinnedMessageText.Contains("remember this"), "pinned bar shows the message");
    }

    [AvaloniaFact]
    public async Task Reaction_set_on_a_message_is_stored_for_it()
    {
        await using var world = await StartAsync();
        var (shell, _, sent) = await SentTextAsync(world, "nice");

        // The store keys messages by numeric id, and the reaction is found among the values of
        // that message's reactions.
        shell.SetMessageReaction(sent, "👍");
        await UntilAsync(() =>
        {
            lock (world.Server.Store.Gate)
                return Task.FromResult(world.Server.Store.Messages[long.Parse(sent.MessageId)].Reactions.ContainsValue("👍"));
        }, "reaction stored");
    }

    [AvaloniaFact]
    public async Task Cleared_history_leaves_my_chat_empty_but_not_the_peers()
    {
        await using var world = await StartAsync();
        var (shell, peer, sent) = await SentTextAsync(world, "old talk");

        // Clearing asks for confirmation first, which the next command carries out.
        await Run(shell.ClearChatHistoryCommand);
        await Run(shell.ConfirmDialogConfirmCommand);
        await Until(() => shell.Messages.All(m => m.MessageId != sent.MessageId), "bubble gone from my chat");
        // The peer's copy survives, so clearing only affects this side.
        Assert.NotNull(await PeerSeesAsync(peer, shell.MyProfileUserId, sent.MessageId));
        shell.SelectedMenuItem = shell.MenuItems.Single(m => m.Id == "contacts"); // closes the chat
        await AcceptFriendAsync(shell, await world.PeerAsync()); // the list changes
        await Run(shell.RefreshConversationsCommand);
        // The command can execute again once the refresh has finished.
        await Until(() => shell.RefreshConversationsCommand.CanExecute(null), "list refreshed");
        // The conversation stays listed even though its history was cleared.
        Assert.Contains(shell.Conversations, c => c.TargetId == peer.UserId);
    }

    [AvaloniaFact]
    public async Task Quoted_reply_reaches_the_peer_as_a_quote()
    {
        await using var world = await StartAsync();
        var (shell, peer, sent) = await SentTextAsync(world, "question");

        // The quote reaches the peer with message type 15, its raw content naming the quoted id
        // and the sender's nickname, which is "Quin" from SentTextAsync.
        shell.StartQuoteMessage(sent);
        shell.ComposerText = "answer";
        Assert.True(await shell.SendTextMessageAsync(), world.Toasts);
        await UntilAsync(async () => (await new MessageService().GetHistoryAsync(peer, 1, shell.MyProfileUserId, "", 20, CancellationToken.None))
            .Messages.Any(m => m.MessageType == 15 && m.RawContent.Contains(sent.MessageId) && m.RawContent.Contains("\"from_nickname\":\"Quin\"")),
            "quote seen by the peer, from its sender by name");
    }

    [AvaloniaFact]
    public async Task Message_forwarded_to_another_friend_reaches_them()
    {
        await using var world = await StartAsync();
        var (shell, _, sent) = await SentTextAsync(world, "pass it on");
        // A second friend is added after the send, so the forward goes to someone who has not seen
        // the message.
        var other = await world.PeerAsync();
        await AcceptFriendAsync(shell, other);

        shell.ForwardMessage(sent);
        await Until(() => shell.ForwardTargetFriendItems.Any(t => t.Id == other.UserId), "other friend offered as a target");
        // Sends straight to one target by passing its item to the command.
        await Run(shell.SendForwardToTargetCommand, shell.ForwardTargetFriendItems.Single(t => t.Id == other.UserId));
        await UntilAsync(async () => (await new MessageService().GetHistoryAsync(other, 1, shell.MyProfileUserId, "", 20, CancellationToken.None))
            .Messages.Any(m => m.ContentText == "pass it on"), "forward seen by the other friend");
    }

    [AvaloniaFact]
    public async Task Messages_forwarded_as_a_bundle_show_their_lines_in_its_bubble()
    {
        await using var world = await StartAsync();
        var (shell, peer, sent) = await SentTextAsync(world, "line one");

        // Starts a multi-select forward with this message; targets are then chosen by setting
        // IsSelected.
        shell.SelectForwardMessages(sent);
        await Run(shell.ContinueForwardTargetSelectCommand);
        await Until(() => shell.ForwardTargetFriendItems.Any(t => t.Id == peer.UserId), "peer offered as a target");
        shell.ForwardTargetFriendItems.Single(t => t.Id == peer.UserId).IsSelected = true;
        await Run(shell.SendForwardToSelectedTargetsCommand);
        // The bundle is sent back into the open chat, so it shows in this shell's own messages as
        // type 16, listing the line as "nickname: text".
        await Until(() => shell.Messages.Any(m => m.MessageType == 16 && m.Content.Contains("Quin: line one")), "bundle bubble lists the forwarded line");
    }

    [AvaloniaFact]
    public async Task Batch_send_reaches_the_friend_and_its_task_lists_who_got_it()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Vic");
        var peer = await world.PeerAsync();
        await AcceptFriendAsync(shell, peer);
        await Run(shell.RefreshContactsCommand);
        await Until(() => shell.ContactFriends.Any(f => f.FriendId == peer.UserId), "peer in the friend list");
        await Run(shell.LoadBatchSendTargetsCommand);
        await Until(() => shell.BatchSendTargets.Any(t => t.TargetId == peer.UserId), "friend offered as a target");

        shell.BatchSendTargets.Single(t => t.TargetId == peer.UserId).IsSelected = true;
        shell.BatchSendText = "to everyone";
        await Run(shell.SubmitBatchSendCommand);
        await UntilAsync(async () => (await new MessageService().GetHistoryAsync(peer, 1, shell.MyProfileUserId, "", 20, CancellationToken.None)).Messages.Any(m => m.ContentText == "to everyone"), "batch text seen by the friend");
        await Until(() => !shell.IsBatchSendSubmitting, "send finished");
        // Clearing the local task list makes the next load fetch past tasks from the server,
        // showing they were stored.
        shell.BatchSendTasks.Clear();
        await Run(shell.LoadBatchSendTargetsCommand);
        await Until(() => shell.BatchSendTasks.Count == 1 && shell.BatchSendTasks[0].ContentText == "to everyone", "past task listed on reload with its text");
        shell.SelectedBatchSendTask = shell.BatchSendTasks[0];
        // Selecting a task loads its per-target details, which must mark the friend as sent.
        await Until(() => shell.BatchSendTaskDetails.Any(d => d.TargetId == peer.UserId && d.StatusText == "已发送"), "task detail shows the friend as sent");
    }

    [AvaloniaFact]
    public async Task Recalled_message_is_revoked_for_the_peer()
    {
        await using var world = await StartAsync();
        var (shell, peer, sent) = await SentTextAsync(world, "oops");

        // Recall is not awaited, so the peer's history is polled until the message shows as
        // revoked.
        shell.RequestRevokeMessage(sent);
        await UntilAsync(async () => (await PeerSeesAsync(peer, shell.MyProfileUserId, sent.MessageId))?.IsRevoked == true, "recall seen by the peer");
    }
}

/// <summary>The realtime list, creating a group (its invite shown as a tip), the group notice and @everyone through the shell.</summary>
[Collection("Jobs")]
public class JobConversationTests
{
    [AvaloniaFact]
    public async Task Message_from_a_friend_arrives_in_the_conversation_list_in_real_time()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Gus");
        var peer = await world.PeerAsync();
        await AcceptFriendAsync(shell, peer);

        // A separate realtime client logged in as the peer sends over TCP, so the shell must get
        // the message pushed without a refresh.
        var tcp = new TcpMessageClient();
        await tcp.StartAsync(peer);
        try
        {
            await tcp.SendMessageAsync(peer, 1, shell.MyProfileUserId, 1, "ping from the peer");
            await Until(() => shell.Conversations.Any(c => c.TargetId == peer.UserId && c.LastMessage.Contains("ping from the peer") && c.UnreadCount > 0),
                "incoming message listed with unread count");
        }
        finally
        {
            // Stopped in finally so the connection is closed even when the wait fails.
            await tcp.StopAsync();
        }
    }

    [AvaloniaFact]
    public async Task Create_group_with_a_friend_opens_its_chat_and_the_friend_is_a_member()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Hal");
        var peer = await world.PeerAsync();
        await AcceptFriendAsync(shell, peer);
        await Run(shell.RefreshContactsCommand);
        await Until(() => shell.ContactFriends.Any(f => f.FriendId == peer.UserId), "peer in the friend list");

        await Run(shell.OpenCreateGroupDialogCommand);
        shell.CreateGroupName = "Hikers";
        // Adds the friend to the new group's members before submitting.
        await Run(shell.ToggleCreateGroupMemberCommand, shell.CreateGroupMembers.Single(m => m.FriendId == peer.UserId));
        await Run(shell.SubmitCreateGroupCommand);
        // Creating the group opens its chat; the wait ends once it is selected with the given
        // name.
        await Until(() => shell.SelectedConversation is { ChatType: 2, Name: "Hikers" }, "group chat open", null);
        // The invite is shown in the new chat as a tip message.
        await Until(() => shell.Messages.Any(m => m.IsTipMessage && m.Content.Contains("加入了群聊")), "invite shown as a tip");

        // Checks from the peer's side that the new group is among its groups.
        var groups = await new GroupService().GetMyGroupsPageAsync(peer, 1, 20, CancellationToken.None);
        Assert.Contains(groups.Groups, g => g.Id == shell.SelectedConversation!.TargetId);
    }

    [AvaloniaFact]
    public async Task Group_notice_saved_by_the_owner_reaches_the_server()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Yul");
        var peer = await world.PeerAsync();
        await CreateGroupWithAsync(shell, peer, "Mine");
        // Only possible once the user's own group is open.
        await Until(() => shell.CanEditGroupNotice, "own group open and editable");
        // The group id is read while the group is selected, since the store is keyed by its
        // numeric form.
        var mine = long.Parse(shell.SelectedConversation!.TargetId);

        await Run(shell.StartGroupNoticeEditCommand);
        shell.GroupNoticeEditText = "meet at 8";
        await Run(shell.SaveGroupNoticeCommand);
        // Saving is polled in the store under its lock.
        await UntilAsync(() => { lock (world.Server.Store.Gate) return Task.FromResult(world.Server.Store.Groups[mine].Notice == "meet at 8"); }, "notice stored");
    }

    [AvaloniaFact]
    public async Task Mention_of_everyone_from_the_owner_is_marked_as_such()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Uma");
        var peer = await world.PeerAsync();
        await CreateGroupWithAsync(shell, peer, "All");
        await Until(() => shell.CanMentionAllFromComposer, "own group open");

        // Inserts the @everyone token first, then += appends the text after it.
        shell.InsertMentionAllFromComposer();
        shell.ComposerText += "meeting";
        Assert.True(await shell.SendTextMessageAsync(), world.Toasts);
        // The sent bubble must mark the @everyone token as a highlighted mention.
        await Until(() => shell.Messages.Any(m => m.IsMine && m.HighlightedMentions.Contains("@所有人")), "@所有人 marked in the sent bubble");
    }
}
