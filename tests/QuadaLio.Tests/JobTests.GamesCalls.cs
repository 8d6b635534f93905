/*
 * Covers the Gomoku invitation, the Doudizhu game launch, private calls and group calls. The user
 * acts through the shell, while the friend acts through the infrastructure services called
 * directly with its session. Each test then waits until the server store or the shell's message
 * list shows the result, such as a call session, a call record or a game card.
 */
using Avalonia.Headless.XUnit;
using QuadaLio.Infrastructure.Calls;
using QuadaLio.Infrastructure.Games;
using QuadaLio.Infrastructure.Groups;
using static QuadaLio.Tests.JobWorld;

namespace QuadaLio.Tests;

/// <summary>Gomoku, the Doudizhu sign-in, private calls and group calls from the chat.</summary>
[Collection("Jobs")]
public class JobGamesCallsTests
{
    [AvaloniaFact]
    public async Task Gomoku_invitation_card_shows_in_my_open_chat()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Gil");
        var peer = await world.PeerAsync();
        await OpenFriendChatAsync(shell, peer);
        // The check waits until the first history load has finished before starting a game.
        await Until(() => !shell.IsMessageLoading && shell.Messages.Count > 0, "chat history shown");

        await Run(shell.StartGomokuCommand);
        // The user's own card shows the waiting text while the friend has not answered.
        await Until(() => shell.Messages.Any(m => m.IsGomokuMessage && m.IsMine && m.GomokuActionText == "等待接受"), "my invitation card in the chat");
    }

    [AvaloniaFact]
    public async Task Doudizhu_launch_gives_a_ticket_for_the_pages_transaction()
    {
        await using var world = await StartAsync();
        var me = await world.PeerAsync();
        using var bridge = new GameBridgeService();
        // The launch is only attempted once the bridge reports the game as enabled.
        var config = await bridge.GetConfigAsync(me, CancellationToken.None);
        Assert.True(config.Enabled);

        // The first four fields are filler strings of fixed lengths; the project id and origin
        // come from the fetched config.
        var request = new GameSsoRequest(new string('r', 16), new string('t', 16), new string('s', 16), new string('c', 43), config.ProjectId, config.GameOrigin);
        var ticket = await bridge.LaunchAsync(me, request, CancellationToken.None);
        // The ticket must carry the same transaction id as the request.
        Assert.Equal(request.TransactionId, ticket.TransactionId);
    }

    [AvaloniaFact]
    public async Task Rejected_call_leaves_a_record_in_the_callers_open_chat()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Cal");
        var peer = await world.PeerAsync();
        await OpenFriendChatAsync(shell, peer);
        await Until(() => !shell.IsMessageLoading && shell.Messages.Count > 0, "chat history shown");

        await Run(shell.StartVoiceCallCommand);
        string? call = null;
        // While no session exists, SingleOrDefault yields the key type's default, whose text is
        // "0", so the loop goes on until a real call id appears.
        await UntilAsync(() => { lock (world.Server.Store.Gate) call = world.Server.Store.Calls.Sessions.Keys.SingleOrDefault().ToString(); return Task.FromResult(call != "0"); }, "call started");
        // The friend rejects the call through the service, as another device would.
        await new PrivateCallService().RejectAsync(peer, call!, "reject", CancellationToken.None);
        // The caller's open chat must show a call record with the rejected status text.
        await Until(() => shell.Messages.Any(m => m.IsCallMessage && m.CallStatusText == "对方已拒绝"), "call record in the caller's chat");
    }

    [AvaloniaFact]
    public async Task Call_starts_with_the_token_of_the_login_after_two_renewals()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Ren");
        var peer = await world.PeerAsync();
        await OpenFriendChatAsync(shell, peer);
        // Each realtime sign-in renews the device's token; the call coordinator keeps the login's.
        world.Server.Store.Options.TokenRenewSeconds = 0;
        // The realtime client signs in with the shell's own token, so each renewal concerns the
        // token the shell logged in with.
        var login = new QuadaLio.Infrastructure.Auth.LoginSession { ApiBaseUrl = world.Server.ApiBaseUrl, TcpBaseUrl = world.Server.TcpBaseUrl, Token = shell.SessionToken, UserId = shell.MyProfileUserId };
        for (var renewals = 1; renewals <= 2; renewals++)
        {
            var client = new QuadaLio.Infrastructure.Realtime.TcpMessageClient();
            await client.StartAsync(login);
            await UntilAsync(() => { lock (world.Server.Store.Gate) return Task.FromResult(world.Server.Store.RenewedTokens.Count >= renewals); }, "token renewed");
            // Each client is stopped before the next one signs in.
            await client.StopAsync();
        }

        await Run(shell.StartVoiceCallCommand);
        // Exactly one session must exist after two renewals, so the call was accepted with the
        // token from the login.
        await UntilAsync(() => { lock (world.Server.Store.Gate) return Task.FromResult(world.Server.Store.Calls.Sessions.Count == 1); }, "call started");
    }

    [AvaloniaFact]
    public async Task Group_call_is_announced_in_the_group_chat()
    {
        await using var world = await StartAsync();
        var shell = await world.NewUserAsync("Gus");
        var peer = await world.PeerAsync();
        await AcceptFriendAsync(shell, peer);
        // The friend creates the group with the user in it, so the group reaches the user's list
        // from the server.
        var group = await new GroupService().CreateAsync(peer, "Band", [shell.MyProfileUserId], CancellationToken.None);
        await Until(() => shell.Conversations.Any(c => c.ChatType == 2 && c.TargetId == group.Id), "group in the conversation list");
        shell.SelectedConversation = shell.Conversations.Single(c => c.ChatType == 2 && c.TargetId == group.Id);

        // The friend starts the call, so the record reaches the user's open group chat from the
        // server.
        await new PrivateCallService().StartGroupAsync(peer, group.Id, 1, CancellationToken.None);
        // The record must offer joining the call from the chat.
        await Until(() => shell.Messages.Any(m => m.IsGroupCallMessage && m.CallStatusText == "点击加入群通话"), "group call record to join from");
    }
}
