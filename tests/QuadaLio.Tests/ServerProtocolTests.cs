using System.Net;
using System.Text.Json;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Channels;
using QuadaLio.Infrastructure.Games;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Infrastructure.Runtime;
using QuadaLio.Infrastructure.Users;
using QuadaLio.Server;

namespace QuadaLio.Tests;

/// <summary>Starts the stand-in server in-process on free loopback ports for the tests.</summary>
public static class TestServer
{
    // One folder across runs keeps the server identity stable, so the client's pin store stays valid.
    // A free port the server picks can be taken by another connection before it binds: then it
    // starts again on fresh ports.
    public static async Task<StandInServer> StartAsync()
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await StandInServer.StartAsync(new StandInServerOptions
                {
                    ApiPort = 0,
                    StaticPort = 0,
                    TcpPort = 0,
                    DataDirectory = Path.Combine(Path.GetTempPath(), "quadalio-stand-in-tests"),
                    Console = _ => { }
                });
            }
            catch (Exception e) when (attempt < 3 && e is IOException or System.Net.Sockets.SocketException)
            {
            }
        }
    }

    public static async Task<LoginSession> RegisterAndLoginAsync(StandInServer server, AuthService auth, string mobile, string password = "secret123")
    {
        await auth.SendRegisterSmsCodeAsync(server.EntryUrl, mobile, CancellationToken.None);
        var code = server.Store.LastSmsCode(mobile, "register")!;
        await auth.RegisterAsync(server.EntryUrl, mobile, "U" + mobile[^4..], password, useMobile: true, code, CancellationToken.None);
        var session = await auth.LoginAsync(server.EntryUrl, mobile, password, CancellationToken.None);
        return new LoginSession
        {
            ApiBaseUrl = session.ApiBaseUrl,
            TcpBaseUrl = server.TcpBaseUrl,
            Token = session.Token,
            UserId = session.UserId,
            Username = session.Username,
            DisplayName = session.DisplayName,
            DeviceId = session.DeviceId
        };
    }
}

public class ServerProtocolTests
{
    /// <summary>Private messages go between friends: the first applies, the second approves.</summary>
    private static async Task BefriendAsync(LoginSession from, LoginSession to)
    {
        var friends = new QuadaLio.Infrastructure.Friends.FriendService();
        await friends.SendApplicationAsync(from, to.UserId, "hi", CancellationToken.None);
        var application = (await friends.GetApplicationsPageAsync(to, 1, 20, CancellationToken.None)).Applications.Single();
        await friends.HandleApplicationAsync(to, application.Id, true, CancellationToken.None);
    }

    private static string NewMobile() => "139" + Random.Shared.Next(10000000, 99999999);

    [Fact]
    public async Task Entry_address_resolves_to_this_machines_endpoints()
    {
        await using var server = await TestServer.StartAsync();
        var result = await new EndpointBootstrapService().ResolveAsync(server.EntryUrl, null, CancellationToken.None);
        Assert.Equal(server.ApiBaseUrl, result.Config.ApiBaseUrl);
        Assert.Equal(server.StaticBaseUrl, result.Config.StaticBaseUrl);
        Assert.Equal(server.TcpBaseUrl, result.Config.TcpBaseUrl);
    }

    [Fact]
    public async Task Register_login_and_me_go_through_the_secure_protocol()
    {
        await using var server = await TestServer.StartAsync();
        var auth = new AuthService();
        var mobile = NewMobile();

        // A wrong SMS code is refused before any account exists.
        await auth.SendRegisterSmsCodeAsync(server.EntryUrl, mobile, CancellationToken.None);
        await Assert.ThrowsAsync<ApiRequestException>(() => auth.RegisterAsync(server.EntryUrl, mobile, "N", "secret123", true, "000000x", CancellationToken.None));

        var session = await TestServer.RegisterAndLoginAsync(server, auth, mobile);
        var me = await new UserService().GetMeAsync(session, CancellationToken.None);
        Assert.Equal(session.UserId, me.Id);
        Assert.Equal(mobile, me.Mobile);
        await Assert.ThrowsAsync<ApiRequestException>(() => auth.LoginAsync(server.EntryUrl, mobile, "wrong-password", CancellationToken.None));
    }

    [Fact]
    public async Task Qr_login_is_confirmed_by_a_logged_in_user()
    {
        await using var server = await TestServer.StartAsync();
        var auth = new AuthService();
        var phone = await TestServer.RegisterAndLoginAsync(server, auth, NewMobile());

        var qr = await auth.CreateQrLoginAsync(server.EntryUrl, CancellationToken.None);
        Assert.Equal("pending", (await auth.PollQrLoginAsync(server.EntryUrl, qr, CancellationToken.None)).Status);
        server.Store.ConfirmQrLogin(qr.Ticket, long.Parse(phone.UserId));
        var outcome = await auth.PollQrLoginAsync(server.EntryUrl, qr, CancellationToken.None);

        Assert.Equal("confirmed", outcome.Status);
        Assert.Equal(phone.UserId, outcome.Session!.UserId);
        Assert.NotEqual(phone.Token, outcome.Session.Token);
    }

    [Fact]
    public async Task Unknown_session_and_bad_signature_get_a_plain_401()
    {
        await using var server = await TestServer.StartAsync();
        using var http = new HttpClient();
        var uri = new Uri(server.ApiBaseUrl + "/users/me");

        using var unknown = new HttpRequestMessage(HttpMethod.Get, uri);
        unknown.Headers.TryAddWithoutValidation("X-IM-Session-ID", SecureHttpProtocol.NewHexId());
        var unknownResponse = await http.SendAsync(unknown);
        Assert.Equal(HttpStatusCode.Unauthorized, unknownResponse.StatusCode);
        Assert.Contains("SECURE_SESSION_INVALID", await unknownResponse.Content.ReadAsStringAsync());

        // A real session, but a signature made with the wrong key.
        var session = await SecureHttpSessionManager.Shared.AcquireAsync(uri, "", CancellationToken.None);
        var timestamp = session.AdjustedNow(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var requestId = SecureHttpProtocol.NewHexId();
        var nonce = SecureHttpProtocol.NewHexId();
        var body = SecureHttpProtocol.Sha256Base64Url([]);
        var canonical = SecureHttpProtocol.CanonicalRequestV3("GET", uri.AbsolutePath, "", timestamp, requestId, nonce,
            session.SessionId, "dev", SecureHttpProtocol.TokenSha256(""), body, 1);
        using var forged = new HttpRequestMessage(HttpMethod.Get, uri);
        foreach (var (name, value) in new[]
                 {
                     ("X-IM-Session-ID", session.SessionId), ("X-IM-Request-ID", requestId), ("X-IM-Nonce", nonce),
                     ("X-IM-Timestamp", timestamp.ToString()), ("X-IM-Sequence", "1"), ("X-IM-Body-SHA256", body), ("X-Device-Id", "dev"),
                     ("X-IM-Signature", SecureHttpProtocol.SignHmac(session.ResponseMac, canonical))
                 })
            forged.Headers.TryAddWithoutValidation(name, value);
        var forgedResponse = await http.SendAsync(forged);
        Assert.Equal(HttpStatusCode.Unauthorized, forgedResponse.StatusCode);
        Assert.Contains("SECURE_SESSION_INVALID", await forgedResponse.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Realtime_message_reaches_the_peer()
    {
        await using var server = await TestServer.StartAsync();
        var auth = new AuthService();
        var alice = await TestServer.RegisterAndLoginAsync(server, auth, NewMobile());
        var bob = await TestServer.RegisterAndLoginAsync(server, auth, NewMobile());
        await BefriendAsync(alice, bob);
        var aliceClient = new TcpMessageClient();
        var bobClient = new TcpMessageClient();
        var received = new TaskCompletionSource<HistoryMessageItem>(TaskCreationOptions.RunContinuationsAsynchronously);
        bobClient.MessageReceived += (_, message) => received.TrySetResult(message);
        try
        {
            await aliceClient.StartAsync(alice);
            await bobClient.StartAsync(bob);
            var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            bobClient.ConnectionStateChanged += (_, e) => { if (e.State == RealtimeConnectionState.Connected) connected.TrySetResult(); };
            if (!bobClient.IsConnected) await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));

            var sent = await aliceClient.SendMessageAsync(alice, 1, bob.UserId, 1, JsonSerializer.Serialize(new { text = "你好" }), "c-1", CancellationToken.None);
            var got = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));

            Assert.Equal("2", sent!.ConversationSeq); // after the stand-in's greeting on befriending
            Assert.Equal(sent.MessageId, got.MessageId);
            Assert.Equal(alice.UserId, got.FromUserId);
            Assert.Equal("你好", got.ContentText);

            // Bob's conversation list, through the client's list sync, shows the unread chat.
            using var sync = new QuadaLio.Infrastructure.Sync.AccountListSynchronizer(() => bob, CancellationToken.None,
                directory: Path.Combine(Path.GetTempPath(), "quadalio-list-test-" + Guid.NewGuid().ToString("N")));
            var row = Assert.Single((await sync.RefreshAsync("sessions")).Items);
            Assert.Equal(alice.UserId, row.GetProperty("target_id").GetString());
            Assert.Equal(1, row.GetProperty("unread_count").GetInt32());
        }
        finally
        {
            await aliceClient.StopAsync();
            await bobClient.StopAsync();
        }
    }

    [Fact]
    public async Task Channel_post_reaches_the_reader_and_the_conversation_head()
    {
        await using var server = await TestServer.StartAsync();
        var owner = await TestServer.RegisterAndLoginAsync(server, new AuthService(), NewMobile());
        using var transport = new ChannelTransport(() => owner, null);
        var created = ChannelProtocol.Parse<ChannelInfo>(await transport.RequestAsync(HttpMethod.Post, "",
            new { id = "pc-create-1", name = "公告", description = "", @public = true }, CancellationToken.None));
        using var store = new ChannelStore(owner, Path.Combine(Path.GetTempPath(), "quadalio-channel-test-" + Guid.NewGuid().ToString("N")));
        await using var reader = new ChannelReader(() => owner, created.Id, store, transport, null);

        await reader.StartAsync();
        await reader.PublishAsync("第一条");
        await reader.RefreshAsync();
        var entries = await new ChannelDirectory(transport, owner.UserId).RefreshAsync(CancellationToken.None, conversations: true);

        Assert.Equal("第一条", Assert.Single(reader.View.Replica!.Messages).Text);
        var entry = Assert.Single(entries);
        Assert.Equal(created.Id, entry.Channel.Id);
        Assert.Equal("第一条", entry.Conversation!.LatestContent);
    }

    [Fact]
    public async Task Gomoku_five_in_a_row_wins_and_turns_are_enforced()
    {
        await using var server = await TestServer.StartAsync();
        var auth = new AuthService();
        var alice = await TestServer.RegisterAndLoginAsync(server, auth, NewMobile());
        var bob = await TestServer.RegisterAndLoginAsync(server, auth, NewMobile());
        await BefriendAsync(alice, bob);
        var aliceClient = new TcpMessageClient();
        var bobClient = new TcpMessageClient();
        try
        {
            await aliceClient.StartAsync(alice);
            await bobClient.StartAsync(bob);
            var black = new GomokuService(aliceClient);
            var white = new GomokuService(bobClient);
            var game = await black.InviteAsync(alice, bob.UserId, CancellationToken.None);
            game = await white.AcceptAsync(bob, game.Id, CancellationToken.None);
            Assert.Equal(alice.UserId, game.CurrentTurnUserId);
            await Assert.ThrowsAsync<ApiRequestException>(() => white.MoveAsync(bob, game.Id, 0, 0, game.Version, CancellationToken.None));

            for (var column = 0; column < 5; column++)
            {
                game = await black.MoveAsync(alice, game.Id, 7, column, game.Version, CancellationToken.None);
                if (column < 4) game = await white.MoveAsync(bob, game.Id, 8, column, game.Version, CancellationToken.None);
            }

            Assert.Equal("black_won", game.Status);
            Assert.Equal(alice.UserId, game.WinnerUserId);
            Assert.Equal(9, game.MoveCount);
        }
        finally
        {
            await aliceClient.StopAsync();
            await bobClient.StopAsync();
        }
    }
}
