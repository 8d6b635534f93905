using Avalonia.Headless.XUnit;
using QuadaLio.Infrastructure.Messages;
using static QuadaLio.Tests.JobWorld;

namespace QuadaLio.Tests;

/// <summary>Contacts and chat jobs (13, 17, 19, 39, 44) through the shell's own commands.</summary>
[Collection("Jobs")]
public class JobChatTests
{
    [AvaloniaFact]
    public async Task Friend_application_approved_in_the_shell_makes_both_friends()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Erin");
        var peer = await world.PeerAsync();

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
        await AcceptFriendAsync(shell, peer);
        await Run(shell.RefreshContactsCommand);
        await Until(() => shell.ContactFriends.Any(f => f.FriendId == peer.UserId), "peer in the friend list");

        shell.SelectedContactFriend = shell.ContactFriends.Single(f => f.FriendId == peer.UserId);
        await Run(shell.StartContactFriendChatCommand);
        await Until(() => shell.SelectedConversation?.TargetId == peer.UserId, "chat with the peer open");
        shell.ComposerText = "hello from the shell";
        Assert.True(await shell.SendTextMessageAsync(), world.Toasts);

        var history = await new MessageService().GetHistoryAsync(peer, 1, shell.MyProfileUserId, "", 20, CancellationToken.None);
        Assert.Contains(history.Messages, m => m.ContentText == "hello from the shell" && m.FromUserId == shell.MyProfileUserId);
        await Until(() => shell.Conversations.Any(c => c.TargetId == peer.UserId), "conversation listed");
    }
}
