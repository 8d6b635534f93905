/*
 * Checks that the shell's realtime TCP client carries list updates and channel reads. The first
 * test waits for a fresh "friends" list push, makes a friendship through FriendService and expects
 * the list to be committed fresh again over realtime. The second publishes a channel post through
 * the shell, then reads it back through a ChannelTransport whose HTTP client throws on every
 * request, so a successful read can only have come over the realtime connection.
 */
using Avalonia.Headless.XUnit;
using QuadaLio.Infrastructure.Channels;
using QuadaLio.Infrastructure.Friends;
using static QuadaLio.Tests.JobWorld;

namespace QuadaLio.Tests;

/// <summary>Lists and channel reads over the shell's realtime connection.</summary>
[Collection("Jobs")]
public class JobRealtimeTests
{
    [AvaloniaFact]
    public async Task Friendship_accepted_on_the_other_side_is_committed_over_the_realtime_list_path()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Ada");
        // The shell's own realtime client is captured so its list-push state can be inspected.
        var tcp = shell.WalletDrawerTcpMessageClient!;
        var peer = await world.PeerAsync();
        // Start-up must have committed the friends list before the change, or the later fresh
        // check could pass on the start-up push.
        await Until(() => shell.MyProfileUserId != "" && tcp.HasFreshListPush("friends"), "friends list committed at start");

        var friends = new FriendService();
        // The application is sent with the shell's session through the service, bypassing the
        // dialog.
        await friends.SendApplicationAsync(shell.WalletDrawerSession, peer.UserId, "hi", CancellationToken.None);
        var application = (await friends.GetApplicationsPageAsync(peer, 1, 20, CancellationToken.None)).Applications.Single();
        await friends.HandleApplicationAsync(peer, application.Id, true, CancellationToken.None);

        // LIST_CHANGED makes the list stale; only a realtime hydrate commits it fresh again.
        await Until(() => shell.ContactFriends.Any(f => f.FriendId == peer.UserId) && tcp.HasFreshListPush("friends"), "peer listed by a realtime commit");
    }

    [AvaloniaFact]
    public async Task Channel_post_is_read_through_the_realtime_pull()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Cy");
        // The later pull needs a live connection, so both channels and the realtime link must be
        // ready first.
        await Until(() => shell.ChannelsEnabled && shell.WalletDrawerTcpMessageClient!.IsConnected, "channels and realtime ready");
        await Run(shell.OpenCreateChannelCommand);
        shell.Channels.FormName = "News";
        await Run(shell.Channels.SaveDialogCommand);
        await Until(() => shell.Channels.Selected?.Name == "News", "new channel selected");
        shell.Channels.Draft = "pulled post";
        await Run(shell.Channels.PublishCommand);
        await Until(() => shell.Channels.Posts.Any(p => p.Text == "pulled post"), "post shown in the channel");

        // The shell's transport joined as the shell joins it, with an HTTP client that refuses every request.
        using var transport = new ChannelTransport(() => shell.WalletDrawerSession, shell.WalletDrawerTcpMessageClient, new HttpClient(new Refuse()));
        var events = await transport.EventsAsync(shell.Channels.Selected!.Id, "0", CancellationToken.None);
        Assert.Contains(events.Messages, p => p.Text == "pulled post");
    }

    /// <summary>
    /// Handler that fails any HTTP request, so any HTTP fallback in the transport fails the test.
    /// </summary>
    private sealed class Refuse : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            => throw new HttpRequestException("HTTP not expected");
    }
}
