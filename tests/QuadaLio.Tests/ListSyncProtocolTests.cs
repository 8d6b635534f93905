/*
 * Tests the list-sync layer in three groups. The first covers ListSyncProtocol's static readers
 * and digest on parsed JSON. The second drives AccountListSynchronizer and AccountListSyncStore
 * with a scripted transport that answers per request path and keeps data under a temp folder for
 * each test instance. The third covers ListSyncTransport over a fake HTTP handler and a fake
 * realtime transport, counting HTTP calls to show when it falls back. The scripts follow the
 * synchronizer's order: capabilities first, then a snapshot or legacy pages, then deltas from the
 * snapshot's cursor.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Sync;

namespace QuadaLio.Tests;

public class ListSyncProtocolTests
{
    /// <summary>
    /// Clone detaches the root from its JsonDocument, so the element stays usable on its own.
    /// </summary>
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    /// <summary>
    /// A session id is chat_type, a colon, then target_id, whether each arrives as number or
    /// string. An operation field does not change it. Friend ids are trimmed, so " 7 " gives "7".
    /// </summary>
    [Theory]
    [InlineData("{\"chat_type\":2,\"target_id\":\"g9\"}", "sessions", "2:g9")]
    [InlineData("{\"chat_type\":\"1\",\"target_id\":42,\"operation\":\"delete\"}", "sessions", "1:42")]
    [InlineData("{\"friend_id\":\" 7 \"}", "friends", "7")]
    public void Id_IsTheChatTypeAndTargetForSessionsAndTheFriendIdForFriends(string row, string domain, string expected)
    {
        Assert.Equal(expected, ListSyncProtocol.Id(Json(row), domain));
    }

    /// <summary>
    /// Refused rows: chat_type 3, a missing target_id, a friend id holding a line feed (the
    /// separator Digest uses), a non-object row, the unknown domain "groups", a negative
    /// unread_count and a string is_pinned. Each throws InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData("{\"chat_type\":3,\"target_id\":\"x\"}", "sessions")]
    [InlineData("{\"chat_type\":1}", "sessions")]
    [InlineData("{\"friend_id\":\"a\\nb\"}", "friends")]
    [InlineData("[]", "friends")]
    [InlineData("{\"friend_id\":\"1\"}", "groups")]
    [InlineData("{\"chat_type\":1,\"target_id\":\"x\",\"unread_count\":-1}", "sessions")]
    [InlineData("{\"chat_type\":1,\"target_id\":\"x\",\"is_pinned\":\"yes\"}", "sessions")]
    public void ValidateItem_RefusesRowsWithoutAUsableIdentityOrWithBadFields(string row, string domain)
    {
        Assert.Throws<InvalidDataException>(() => ListSyncProtocol.ValidateItem(Json(row), domain));
    }

    /// <summary>
    /// Revision returns a BigInteger, so a 30-digit value round-trips exactly. Only plain digits
    /// with no leading zero pass, with "0" itself allowed. Null, empty, a leading zero, a sign, a
    /// fraction, leading space or an exponent all throw.
    /// </summary>
    [Fact]
    public void Revision_AcceptsOnlyCanonicalDecimals()
    {
        Assert.Equal(System.Numerics.BigInteger.Parse("123456789012345678901234567890"),
            ListSyncProtocol.Revision("123456789012345678901234567890"));
        Assert.Equal(0, (int)ListSyncProtocol.Revision("0"));
        foreach (var bad in new[] { null, "", "01", "-1", "1.0", " 1", "1e3" })
            Assert.Throws<InvalidDataException>(() => ListSyncProtocol.Revision(bad));
    }

    /// <summary>
    /// For ids "1:a" and "2:b" the digest is SHA-256 over the UTF-8 text "1:a\n2:b\n", with a line
    /// feed after every id including the last, in lowercase hex. The array and params forms agree,
    /// and reversing the order changes the result.
    /// </summary>
    [Fact]
    public void Digest_IsSha256OverEachIdAndALineFeedInLowercaseHex()
    {
        var expected = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("1:a\n2:b\n")));
        Assert.Equal(expected, ListSyncProtocol.Digest(["1:a", "2:b"]));
        Assert.Equal(expected, ListSyncProtocol.Digest("1:a", "2:b"));
        Assert.NotEqual(expected, ListSyncProtocol.Digest(["2:b", "1:a"]));
    }

    /// <summary>
    /// String gives a number's text ("12") and "" for null, but throws on an object or a missing
    /// key. Bool takes only JSON true or false, not "true". Reset is false when absent and throws
    /// on a string. DeletedThroughSeq reads the string "9" as 9, gives null for the friend row
    /// without the key, throws on -1, and throws for the session row without it.
    /// </summary>
    [Fact]
    public void FieldReaders_AreStrictAboutKinds()
    {
        var page = Json("{\"s\":\"x\",\"n\":12,\"z\":null,\"o\":{},\"b\":true,\"bs\":\"true\",\"reset\":false,\"deleted_through_seq\":\"9\"}");
        Assert.Equal(("x", "12", ""), (ListSyncProtocol.String(page, "s"), ListSyncProtocol.String(page, "n"), ListSyncProtocol.String(page, "z")));
        Assert.Throws<InvalidDataException>(() => ListSyncProtocol.String(page, "o"));
        Assert.Throws<InvalidDataException>(() => ListSyncProtocol.String(page, "missing"));
        Assert.True(ListSyncProtocol.Bool(page, "b"));
        Assert.Throws<InvalidDataException>(() => ListSyncProtocol.Bool(page, "bs"));
        Assert.False(ListSyncProtocol.Reset(page));
        Assert.False(ListSyncProtocol.Reset(Json("{}")));
        Assert.True(ListSyncProtocol.Reset(Json("{\"reset\":true}")));
        Assert.Throws<InvalidDataException>(() => ListSyncProtocol.Reset(Json("{\"reset\":\"yes\"}")));
        Assert.Equal(9, ListSyncProtocol.DeletedThroughSeq(page));
        Assert.Null(ListSyncProtocol.DeletedThroughSeq(Json("{\"friend_id\":\"1\"}")));
        Assert.Throws<InvalidDataException>(() => ListSyncProtocol.DeletedThroughSeq(Json("{\"deleted_through_seq\":-1}")));
        Assert.Throws<InvalidDataException>(() => ListSyncProtocol.DeletedThroughSeq(Json("{\"chat_type\":1,\"target_id\":\"x\"}")));
    }
}

/// <summary>
/// Each test instance gets its own directory, removed in Dispose. An IOException there is ignored.
/// </summary>
public class AccountListSyncTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "quadalio-listsync-" + Guid.NewGuid().ToString("N"));
    private readonly LoginSession _session = new() { ApiBaseUrl = "http://127.0.0.1:1/api/v1", UserId = "u1", DeviceId = "d1", Token = "t" };

    public void Dispose()
    {
        try { Directory.Delete(_directory, true); } catch (IOException) { }
    }

    /// <summary>
    /// Hands each path to the script and parses its text. Paths are recorded under a lock, while
    /// session, token and httpOnly are ignored.
    /// </summary>
    private sealed class ScriptedTransport(Func<string, string> answer) : IListSyncTransport
    {
        public List<string> Paths { get; } = [];

        public Task<JsonElement> GetAsync(LoginSession session, string path, CancellationToken token, bool httpOnly = false)
        {
            lock (Paths) Paths.Add(path);
            return Task.FromResult(JsonDocument.Parse(answer(path)).RootElement.Clone());
        }
    }

    /// <summary>
    /// Friends offer snapshots and relationship deltas, while sessions offer no snapshot.
    /// </summary>
    private static string Capabilities => "{\"protocol\":1,\"domains\":{\"protocol\":1,\"sessions\":{\"snapshot\":false},\"friends\":{\"snapshot\":true,\"relationship_delta\":true}}}";

    /// <summary>
    /// Builds a one-page friends snapshot whose digest covers the ids in the given order. It
    /// expires five minutes ahead and names "c0" as the cursor for the first delta.
    /// </summary>
    private static string Snapshot(params string[] ids) => JsonSerializer.Serialize(new
    {
        protocol = 1, total = ids.Length, page_size = 200, expires_at = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds(),
        snapshot_id = "s1", sync_cursor = "c0", digest_scheme = "ordered_entity_ids_sha256_v1",
        digest = ListSyncProtocol.Digest(ids), metadata = new { scope = "friendship" },
        list = ids.Select(id => new { friend_id = id }), has_more = false, next_cursor = ""
    });

    /// <summary>
    /// Trace: the snapshot gives 7 and 9, then the delta from c0 deletes 7 at revision 3 and
    /// upserts 8 at revision 4. The result is 8 and 9 at revision "5" with cursor "c1", caught up.
    /// Any later delta path gets no changes. A second synchronizer over the same directory reads
    /// the same rows, with 7 kept as a deletion and no pending changes, so the refresh was
    /// committed to the store.
    /// </summary>
    [Fact]
    public async Task Friends_SnapshotThenDeltaAreCommittedAndReadBackFromTheStore()
    {
        var transport = new ScriptedTransport(path => path switch
        {
            "/sync/capabilities" => Capabilities,
            _ when path.StartsWith("/friends/snapshot") => Snapshot("7", "9"),
            _ when path.EndsWith("cursor=c0") =>
                "{\"protocol\":1,\"revision\":\"5\",\"has_more\":false,\"next_cursor\":\"c1\",\"changes\":[" +
                "{\"friend_id\":\"7\",\"revision\":\"3\",\"operation\":\"delete\"}," +
                "{\"friend_id\":\"8\",\"revision\":\"4\",\"operation\":\"upsert\",\"friend\":{\"friend_id\":\"8\",\"nickname\":\"n\"}}]}",
            _ => "{\"protocol\":1,\"revision\":\"5\",\"has_more\":false,\"next_cursor\":\"c1\",\"changes\":[]}"
        });
        using var sync = new AccountListSynchronizer(() => _session, CancellationToken.None, transport, _directory);

        var state = await sync.RefreshAsync("friends");

        Assert.Equal(["8", "9"], state.Items.Select(x => ListSyncProtocol.Id(x, "friends")));
        Assert.Equal(("5", "c1", true), (state.AppliedRevision, state.Cursor, state.DeltaCaughtUp));
        using var reopened = new AccountListSynchronizer(() => _session, CancellationToken.None, transport, _directory);
        var stored = await reopened.ReadAsync("friends");
        Assert.NotNull(stored);
        Assert.Equal(["8", "9"], stored.Items.Select(x => ListSyncProtocol.Id(x, "friends")));
        Assert.Equal(["7"], stored.Deletions.Keys);
        Assert.Null(stored.Changes);
    }

    [Fact]
    public async Task Friends_ASnapshotWhoseDigestDoesNotMatchItsRowsIsRefused()
    {
        // Swapping in the digest of the reversed order leaves the rows unchanged but makes the
        // digest mismatch.
        var transport = new ScriptedTransport(path => path == "/sync/capabilities"
            ? Capabilities
            : Snapshot("7", "9").Replace(ListSyncProtocol.Digest(["7", "9"]), ListSyncProtocol.Digest(["9", "7"])));
        using var sync = new AccountListSynchronizer(() => _session, CancellationToken.None, transport, _directory);

        await Assert.ThrowsAsync<InvalidDataException>(() => sync.RefreshAsync("friends"));
        // Nothing from the refused snapshot was stored.
        Assert.Null(await sync.ReadAsync("friends"));
    }

    /// <summary>
    /// With no snapshot support, sessions are fetched at page_size 100 until a page lacks has_more:
    /// true. Page 2 omits the flag. Any other path throws, so an unexpected request fails the test.
    /// "1:5" and "2:5" share a target but stay separate rows, in page order.
    /// </summary>
    [Fact]
    public async Task Sessions_WithoutSnapshotSupportAreReadPageByPageAsALegacyList()
    {
        var transport = new ScriptedTransport(path => path switch
        {
            "/sync/capabilities" => "{\"protocol\":1,\"domains\":{\"protocol\":1,\"sessions\":{\"snapshot\":false},\"friends\":{\"snapshot\":false}}}",
            "/sessions?page=1&page_size=100" => "{\"total\":3,\"page\":1,\"page_size\":2,\"has_more\":true,\"list\":[" +
                "{\"chat_type\":1,\"target_id\":\"5\",\"name\":\"a\"},{\"chat_type\":2,\"target_id\":\"5\",\"name\":\"g\"}]}",
            "/sessions?page=2&page_size=100" => "{\"total\":3,\"page\":2,\"page_size\":2,\"list\":[{\"chat_type\":1,\"target_id\":\"6\"}]}",
            _ => throw new InvalidOperationException(path)
        });
        using var sync = new AccountListSynchronizer(() => _session, CancellationToken.None, transport, _directory);

        var state = await sync.RefreshAsync("sessions");

        Assert.True(state.Legacy);
        Assert.Equal(["1:5", "2:5", "1:6"], state.Items.Select(x => ListSyncProtocol.Id(x, "sessions")));
    }

    [Fact]
    public async Task Store_RefusesATamperedRow()
    {
        var store = new AccountListSyncStore(_session, _directory);
        store.Save(new ListSyncState { Domain = "friends", Legacy = true, Items = [JsonDocument.Parse("{\"friend_id\":\"1\"}").RootElement.Clone()] }, default);
        // Pooling=False closes the SQLite file fully when this connection is disposed.
        using (var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + store.DatabasePath + ";Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // Rewrites the stored payload directly, behind the store's back.
            command.CommandText = "UPDATE list_rows SET payload='{\"friend_id\":\"2\"}'";
            command.ExecuteNonQuery();
        }

        // Read notices the rewritten row and throws instead of returning it.
        Assert.Throws<InvalidDataException>(() => store.Read("friends", default));
    }
}

public class ListSyncTransportTests
{
    private static readonly LoginSession Session = new() { ApiBaseUrl = "http://127.0.0.1:1/api/v1", UserId = "u1", DeviceId = "d1", Token = "t" };

    /// <summary>
    /// Answers every request with the same status and body and counts calls thread-safely.
    /// </summary>
    private sealed class Handler(System.Net.HttpStatusCode status, string body) : HttpMessageHandler
    {
        public int Calls;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Calls);
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body), RequestMessage = request });
        }
    }

    /// <summary>
    /// Never answers a delta pull, always probes true, and returns the hydrate result under "data",
    /// or throws whatever hydrate throws.
    /// </summary>
    private sealed class Realtime(Func<JsonElement> hydrate) : IListRealtimeTransport
    {
        public Task<JsonElement?> TryPullListDeltaAsync(LoginSession session, string domain, string cursor, int limit, CancellationToken token)
            => Task.FromResult<JsonElement?>(null);

        public Task<bool> ProbeAsync(LoginSession session, TimeSpan timeout, CancellationToken token) => Task.FromResult(true);

        public Task<IReadOnlyDictionary<string, JsonElement>> ListHydrateAsync(LoginSession session, string path, TimeSpan timeout, CancellationToken token)
            => Task.FromResult<IReadOnlyDictionary<string, JsonElement>>(new Dictionary<string, JsonElement> { ["data"] = hydrate() });
    }

    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    /// <summary>
    /// Trace: a realtime answer is used as is, with no HTTP call. A TimeoutException falls back to
    /// HTTP, so calls reach 1. A JsonException surfaces as InvalidOperationException with no HTTP
    /// call, so calls stay at 1.
    /// </summary>
    [Fact]
    public async Task GetAsync_UsesTheRealtimeAnswerAndFallsBackToHttpOnlyWhenNoAnswerCame()
    {
        var http = new Handler(System.Net.HttpStatusCode.OK, "{\"code\":0,\"data\":{\"from\":\"http\"}}");
        using var realtime = new ListSyncTransport(new HttpClient(http), new Realtime(() => Json("{\"from\":\"tcp\"}")));
        Assert.Equal("tcp", (await realtime.GetAsync(Session, "/friends/sync?cursor=a", default)).GetProperty("from").GetString());

        using var timedOut = new ListSyncTransport(new HttpClient(http), new Realtime(() => throw new TimeoutException()));
        Assert.Equal("http", (await timedOut.GetAsync(Session, "/friends/sync?cursor=a", default)).GetProperty("from").GetString());
        Assert.Equal(1, http.Calls);

        using var garbled = new ListSyncTransport(new HttpClient(http), new Realtime(() => throw new JsonException()));
        await Assert.ThrowsAsync<InvalidOperationException>(() => garbled.GetAsync(Session, "/friends/sync?cursor=a", default));
        Assert.Equal(1, http.Calls);
    }

    /// <summary>
    /// A 404 surfaces as an exception whose HttpStatus reads 404, after one call with no retry.
    /// </summary>
    [Fact]
    public async Task GetAsync_LetsA404ThroughSoCapabilitiesCanFallBackToLegacyPaging()
    {
        var http = new Handler(System.Net.HttpStatusCode.NotFound, "{\"code\":404,\"message\":\"no\"}");
        using var transport = new ListSyncTransport(new HttpClient(http));

        var error = await Assert.ThrowsAnyAsync<Exception>(() => transport.GetAsync(Session, "/sync/capabilities", default));
        Assert.Equal(404, QuadaLio.Infrastructure.ExceptionHttpStatusExtensions.HttpStatus(error));
        Assert.Equal(1, http.Calls);
    }
}
