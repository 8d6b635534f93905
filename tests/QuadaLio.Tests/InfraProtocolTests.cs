/*
 * Unit tests pin down the client's protocol helpers and small shared utilities without a server:
 * the V3 canonical request and response texts, HMAC signing, AES-GCM response decryption bound to
 * request details, the length-checked compressed payload frame, the API envelope reader with its
 * auth-expiry event, endpoint normalisation, pagination and the file format catalogue. Each class
 * calls static members with fixed inputs and asserts either exact output or the exception type, so
 * any change in a format or rule shows up as a mismatch here. The auth-expiry test subscribes to a
 * static event, so it unsubscribes in a finally block and filters events by its own token.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Runtime;
using QuadaLio.Shared;

namespace QuadaLio.Tests;

public class SecureHttpProtocolTests
{
    /// <summary>
    /// Three distinct lowercase hex ids of 32 characters, a shape the canonical text accepts
    /// (uppercase and 16-character ids are refused below), so each test can vary one argument while
    /// the rest stay valid.
    /// </summary>
    private const string Id1 = "0123456789abcdef0123456789abcdef";
    private const string Id2 = "fedcba9876543210fedcba9876543210";
    private const string Id3 = "00000000000000000000000000000001";

    [Fact]
    public void CanonicalRequestV3_NormalisesMethodPathAndQueryAndEndsWithSequence()
    {
        // Trace: " post" is trimmed and uppercased to POST; percent escapes in the path are
        // written in uppercase hex and the space becomes %20; query pairs are sorted by name and
        // then value (a=0, a=1, b=2, c), and '+' is read as a space and written as %20.
        var text = SecureHttpProtocol.CanonicalRequestV3(
            " post", "/api/v1/%e4%b8%ad/x y", "b=2&a=1&a=0&c=x+y", 1700000000000, Id1, Id2, Id3,
            "dev-1", "tok", "body", 7);

        // The whole text is compared exactly, so field order, the single newline separators, the
        // leading version tag and the trailing sequence number are all fixed by this test.
        Assert.Equal(string.Join('\n',
            "IM-HTTP-V3", "POST", "/api/v1/%E4%B8%AD/x%20y", "a=0&a=1&b=2&c=x%20y", "1700000000000",
            Id1, Id2, Id3, "dev-1", "tok", "body", "7"), text);
    }

    /// <summary>
    /// Dot segments, a backslash, a path without a leading slash, ';' as a pair separator and a
    /// truncated escape are each refused outright rather than normalised.
    /// </summary>
    [Theory]
    [InlineData("/a/../b", "")]
    [InlineData("/a/./b", "")]
    [InlineData("/a\\b", "")]
    [InlineData("relative", "")]
    [InlineData("/a", "x=1;y=2")]
    [InlineData("/a", "x=%4")]
    public void CanonicalRequestV3_RefusesPathsAndQueriesBothEndsCouldReadDifferently(string path, string query)
    {
        // ThrowsAny also accepts subclasses of CryptographicException.
        Assert.ThrowsAny<CryptographicException>(() => SecureHttpProtocol.CanonicalRequestV3(
            "GET", path, query, 1, Id1, Id2, Id3, "d", "t", "b", 1));
    }

    /// <summary>
    /// Rows: an uppercase id, a 16-character id, and a valid id with sequence 0; each must be
    /// refused, so the sequence has to be at least 1.
    /// </summary>
    [Theory]
    [InlineData("0123456789ABCDEF0123456789ABCDEF", 1L)]
    [InlineData("0123456789abcdef", 1L)]
    [InlineData(Id1, 0L)]
    public void CanonicalRequestV3_RefusesNonLowercaseHexIdsAndNonPositiveSequence(string requestId, long sequence)
    {
        Assert.ThrowsAny<CryptographicException>(() => SecureHttpProtocol.CanonicalRequestV3(
            "GET", "/a", "", 1, requestId, Id2, Id3, "d", "t", "b", sequence));
    }

    [Fact]
    public void ResponseMac_VerifiesOnlyTheExactResponseText()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        // Only the prefix is asserted: a tag line, then the status code on its own line.
        var text = SecureHttpProtocol.ResponseAuthenticationTextV3(200, Id1, Id2, "nonce", "sha");
        Assert.StartsWith("IM-HTTP-V3-RESPONSE\n200\n", text);
        var signature = SecureHttpProtocol.SignHmac(key, text);

        // Verification reports success by returning and failure by throwing, so this line passing
        // is the positive check.
        SecureHttpProtocol.VerifyHmac(key, text, signature);
        // Changing only the status from 200 to 201 changes the text, and the same signature must
        // then fail.
        var other = SecureHttpProtocol.ResponseAuthenticationTextV3(201, Id1, Id2, "nonce", "sha");
        Assert.ThrowsAny<CryptographicException>(() => SecureHttpProtocol.VerifyHmac(key, other, signature));
        // A status of 600 is refused while building the text, before any signing.
        Assert.ThrowsAny<CryptographicException>(() => SecureHttpProtocol.ResponseAuthenticationTextV3(600, Id1, Id2, "n", "s"));
    }

    [Fact]
    public void DecryptResponseV3_OpensOnlyUnderTheSameRequestBinding()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var nonce = RandomNumberGenerator.GetBytes(12);
        // The associated data binds method, path, status, request id, sequence 5 and content type;
        // decryption succeeds only with an identical value.
        var aad = SecureHttpProtocol.ResponseAadV3("GET", "/api/v1/me", 200, Id1, 5, "application/json");
        var plain = Encoding.UTF8.GetBytes("{\"code\":0}");
        // The ciphertext is followed by the 16-byte GCM tag in one buffer (300 plain bytes give
        // 316), the layout DecryptResponseV3 is given.
        var sealedBytes = new byte[plain.Length + 16];
        using (var gcm = new AesGcm(key, 16))
            gcm.Encrypt(nonce, plain, sealedBytes.AsSpan(0, plain.Length), sealedBytes.AsSpan(plain.Length), aad);
        // The nonce is handed over base64url-encoded, as the decrypt call takes it in that form.
        var encodedNonce = SecureHttpProtocol.Base64Url(nonce);

        Assert.Equal(plain, SecureHttpProtocol.DecryptResponseV3(key, encodedNonce, sealedBytes, aad));
        // Only the path differs, so the tag check fails and the sealed body cannot be opened for
        // another request.
        var movedAad = SecureHttpProtocol.ResponseAadV3("GET", "/api/v1/other", 200, Id1, 5, "application/json");
        Assert.ThrowsAny<CryptographicException>(() => SecureHttpProtocol.DecryptResponseV3(key, encodedNonce, sealedBytes, movedAad));
    }

    [Fact]
    public void DecodeResponsePayload_InflatesOnlyExactlyTheDeclaredLength()
    {
        var body = Encoding.UTF8.GetBytes(new string('x', 300));
        // Framed and compressed input inflates back to the 300 bytes when the declared length
        // matches.
        Assert.Equal(body, SecureHttpProtocol.DecodeResponsePayload(Compressed(body, body.Length)));
        // Bytes without the frame header come back unchanged.
        Assert.Equal(body, SecureHttpProtocol.DecodeResponsePayload(body));
        // Declaring 301 bytes for a 300-byte body and, below, declaring 100 both throw, so
        // inflating fewer or more bytes than declared is refused.
        Assert.Throws<InvalidDataException>(() => SecureHttpProtocol.DecodeResponsePayload(Compressed(body, body.Length + 1)));
        Assert.Throws<InvalidDataException>(() => SecureHttpProtocol.DecodeResponsePayload(Compressed(body, 100)));
    }

    /// <summary>
    /// Builds the frame DecodeResponsePayload reads: the 8 ASCII header bytes, a 4-byte big-endian
    /// declared length, then the zlib stream.
    /// </summary>
    private static byte[] Compressed(byte[] body, int declaredLength)
    {
        using var output = new MemoryStream();
        output.Write("IMZLIB01"u8);
        var length = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(length, (uint)declaredLength);
        output.Write(length);
        // Disposing the zlib stream in its own scope flushes its final block before ToArray, and
        // leaveOpen keeps the MemoryStream usable after that.
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true)) zlib.Write(body);
        return output.ToArray();
    }
}

public class ApiResponseReaderTests
{
    /// <summary>
    /// Web defaults match property names case-insensitively, so lowercase "code", "message" and
    /// "data" bind to the envelope.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The request carries a bearer token because the auth-expiry event reports the token of the
    /// failed request, which the last test matches on.
    /// </summary>
    private static HttpResponseMessage Response(HttpStatusCode status, string body, string token)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1/api/v1/x");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return new HttpResponseMessage(status) { Content = new StringContent(body), RequestMessage = request };
    }

    [Fact]
    public async Task ReadAsync_ReturnsTheEnvelopeAndTurnsBusinessAndHttpFailuresIntoApiRequestException()
    {
        // Code 0 counts as success and the envelope comes back with Data parsed.
        var ok = await ApiResponseReader.ReadAsync<JsonElement>(
            Response(HttpStatusCode.OK, "{\"code\":0,\"message\":\"ok\",\"data\":{\"n\":3}}", "t"), Web, "op", default);
        Assert.Equal(3, ok.Data.GetProperty("n").GetInt32());

        // A nonzero code throws even with HTTP 200; the message is trimmed of its surrounding
        // spaces and the code kept as BusinessCode.
        var business = await Assert.ThrowsAsync<ApiRequestException>(() => ApiResponseReader.ReadAsync<JsonElement>(
            Response(HttpStatusCode.OK, "{\"code\":4001,\"message\":\" 余额不足 \"}", "t"), Web, "op", default));
        Assert.Equal(("余额不足", 4001), (business.Message, business.BusinessCode));

        // A non-JSON 502 body becomes the message, cut to 180 characters plus "...": 200 'e's give
        // 180 'e's and the ellipsis.
        var plain = await Assert.ThrowsAsync<ApiRequestException>(() => ApiResponseReader.ReadAsync<JsonElement>(
            Response(HttpStatusCode.BadGateway, new string('e', 200), "t"), Web, "op", default));
        Assert.Equal((HttpStatusCode?)HttpStatusCode.BadGateway, plain.StatusCode);
        Assert.Equal(new string('e', 180) + "...", plain.Message);
    }

    [Fact]
    public async Task ReadAsync_CarriesTheRetryAfterHeaderOnFailures()
    {
        var response = Response(HttpStatusCode.TooManyRequests, "{\"code\":429,\"message\":\"slow down\"}", "t");
        // A Retry-After of 7 seconds must be copied onto the thrown exception.
        response.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(7));

        var error = await Assert.ThrowsAsync<ApiRequestException>(() => ApiResponseReader.ReadAsync<JsonElement>(response, Web, "op", default));
        Assert.Equal(TimeSpan.FromSeconds(7), error.RetryAfter);
    }

    /// <summary>
    /// Rows that raise the event: HTTP 401, business code 401, and the full login-expired message
    /// with code 1. Rows that must not: the short form of that message with code 503,
    /// "unauthorized" text with code 429, and HTTP 403.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "{\"code\":1,\"message\":\"x\"}", true)]
    [InlineData(HttpStatusCode.OK, "{\"code\":401,\"message\":\"x\"}", true)]
    [InlineData(HttpStatusCode.OK, "{\"code\":1,\"message\":\"登录已失效，请重新登录\"}", true)]
    [InlineData(HttpStatusCode.OK, "{\"code\":503,\"message\":\"登录已失效\"}", false)]
    [InlineData(HttpStatusCode.OK, "{\"code\":429,\"message\":\"unauthorized burst\"}", false)]
    [InlineData(HttpStatusCode.Forbidden, "{\"code\":1,\"message\":\"unauthorized\"}", false)]
    public async Task ReadAsync_RaisesAuthenticationExpiredOnlyForLoginFailures(HttpStatusCode status, string body, bool expired)
    {
        // A fresh token per row tells this row's event apart from events raised by tests running
        // in parallel on the same static event.
        var token = Guid.NewGuid().ToString("N");
        var seen = new List<string>();
        // The handler may run on another thread, so the list is only touched under its lock.
        EventHandler<ApiAuthenticationExpiredEventArgs> handler = (_, e) => { lock (seen) seen.Add(e.BearerToken); };
        ApiResponseReader.AuthenticationExpired += handler;
        try
        {
            await Assert.ThrowsAsync<ApiRequestException>(() => ApiResponseReader.ReadAsync<JsonElement>(Response(status, body, token), Web, "op", default));
        }
        finally
        {
            // Removing the handler in finally keeps the static event from holding it after a
            // failed assertion.
            ApiResponseReader.AuthenticationExpired -= handler;
        }

        // Contains rather than a count, because other tests' events may also have reached the
        // handler.
        lock (seen) Assert.Equal(expired, seen.Contains(token));
    }
}

public class RuntimeEndpointRegistryTests
{
    /// <summary>
    /// Rows: a bare host:port gets http and /api/v1, with static on port 8082 for the 8081 input;
    /// an https address is trimmed of spaces and its trailing slash and gets tcps on 5667; in the
    /// third row static keeps port 9000.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1:8081", "http://127.0.0.1:8081/api/v1", "http://127.0.0.1:8082/static", "tcp://127.0.0.1:5667")]
    [InlineData(" https://im.example/api/v1/ ", "https://im.example/api/v1", "https://im.example/static", "tcps://im.example:5667")]
    [InlineData("http://host:9000/", "http://host:9000/api/v1", "http://host:9000/static", "tcp://host:5667")]
    public void Normalize_DerivesMissingAddressesFromTheApiAddress(string api, string expectedApi, string expectedStatic, string expectedTcp)
    {
        var config = RuntimeEndpointRegistry.Normalize(new RuntimeEndpointConfig { ApiBaseUrl = api });
        Assert.Equal((expectedApi, expectedStatic, expectedTcp), (config.ApiBaseUrl, config.StaticBaseUrl, config.TcpBaseUrl));
    }

    [Fact]
    public void Normalize_KeepsGivenAddressesAndSchemesABareTcpHostByTheApiScheme()
    {
        // Given addresses are kept with trailing slashes removed; the bare TCP host takes tcps
        // from the https API, while the bare bootstrap host gets http and /api/v1.
        var config = RuntimeEndpointRegistry.Normalize(new RuntimeEndpointConfig
        {
            ApiBaseUrl = "https://im.example",
            StaticBaseUrl = "https://cdn.example/files/",
            TcpBaseUrl = "im.example:7000",
            BootstrapApiBaseUrl = "boot.example"
        });

        Assert.Equal("https://cdn.example/files", config.StaticBaseUrl);
        Assert.Equal("tcps://im.example:7000", config.TcpBaseUrl);
        Assert.Equal("http://boot.example/api/v1", config.BootstrapApiBaseUrl);
    }
}

public class PaginationInfoTests
{
    /// <summary>
    /// Rows: page 2 of 20 covers 40 of 45, so more; page 3 covers 60, so none; an explicit true
    /// wins; with total 0 only a full page of 20 means more; page size 0 gives false.
    /// </summary>
    [Theory]
    [InlineData(2, 20, 45, null, 20, true)]
    [InlineData(3, 20, 45, null, 5, false)]
    [InlineData(3, 20, 45, true, 5, true)]
    [InlineData(1, 20, 0, null, 20, true)]
    [InlineData(1, 20, 0, null, 19, false)]
    [InlineData(1, 0, 0, null, 5, false)]
    public void HasMore_PrefersTheServerFlagThenTheTotalThenAFullPage(int page, int size, int total, bool? explicitMore, int count, bool expected)
    {
        var info = new PaginationInfo { Page = page, PageSize = size, Total = total, ExplicitHasMore = explicitMore };
        Assert.Equal(expected, info.HasMore(count));
    }
}

public class FileFormatCatalogTests
{
    /// <summary>
    /// Rows: the extension is lowercased, "tar.gz" is kept whole, a bare ".pdf" still resolves, and
    /// an unknown "bin2" takes its kind from video/mp4 but keeps its own extension; with no
    /// extension and no MIME type the fallback is octet-stream and an External preview.
    /// </summary>
    [Theory]
    [InlineData("C:\\Users\\me\\Photo.JPG", "", "jpg", FileFormatKind.Image, FileCategory.RasterImage, "image/jpeg", FilePreviewKind.Image)]
    [InlineData("/tmp/backup.tar.gz", "", "tar.gz", FileFormatKind.Archive, FileCategory.Archive, "application/gzip", FilePreviewKind.System)]
    [InlineData(".pdf", "", "pdf", FileFormatKind.Pdf, FileCategory.Ebook, "application/pdf", FilePreviewKind.System)]
    [InlineData("voice.amr", "", "amr", FileFormatKind.Voice, FileCategory.Audio, "audio/amr", FilePreviewKind.System)]
    [InlineData("clip.bin2", "video/mp4", "bin2", FileFormatKind.Video, FileCategory.Video, "video/mp4", FilePreviewKind.Video)]
    [InlineData("notes", "", "notes", FileFormatKind.Unknown, FileCategory.Unknown, "application/octet-stream", FilePreviewKind.External)]
    public void Resolve_ReadsTheExtensionAndFallsBackToTheMimeType(
        string name, string mime, string extension, FileFormatKind kind, FileCategory category, string mimeType, FilePreviewKind preview)
    {
        var format = FileFormatCatalog.Resolve(name, mime);
        Assert.Equal((extension, kind, category, mimeType, preview), (format.Extension, format.Kind, format.Category, format.MimeType, format.PreviewKind));
        // Every row must be uploadable.
        Assert.True(format.CanUpload);
    }

    [Fact]
    public void Resolve_NeverOffersToOpenProgramsExternally()
    {
        // An .exe resolves as an executable that cannot be opened externally, with its own icon
        // key.
        var format = FileFormatCatalog.Resolve("setup.exe");
        Assert.Equal((FileFormatKind.Executable, false, "windows_app"), (format.Kind, format.CanOpenExternally, format.IconKey));
    }

    /// <summary>
    /// Trace: 1023 stays in bytes, 1536/1024 gives 1.5 KB, and an exact 5 MB prints without a ".0".
    /// </summary>
    [Theory]
    [InlineData(0, "0 B")]
    [InlineData(1023, "1023 B")]
    [InlineData(1536, "1.5 KB")]
    [InlineData(5L * 1024 * 1024, "5 MB")]
    public void FormatSize_UsesBinaryUnitsWithOneDecimal(long size, string expected)
    {
        Assert.Equal(expected, FileFormatCatalog.FormatSize(size));
    }
}
