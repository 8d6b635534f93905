// Stand-in backend for the QuadaLio client: the server side of secure HTTP protocol v3
// (handshake, signed requests, encrypted and signed responses), built on the client's own
// SecureHttpProtocol helpers.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using QuadaLio.Infrastructure.Http;

namespace QuadaLio.Server;

/// <summary>The one stable Ed25519 identity, kept in the data folder.</summary>
public sealed class ServerIdentity
{
    private readonly Ed25519PrivateKeyParameters _key;

    private ServerIdentity(Ed25519PrivateKeyParameters key)
    {
        _key = key;
        PublicKey = key.GeneratePublicKey().GetEncoded();
        var fingerprint = SHA256.HashData(PublicKey);
        Fingerprint = SecureHttpProtocol.Base64Url(fingerprint);
        KeyId = Convert.ToHexString(fingerprint.AsSpan(0, 16)).ToLowerInvariant();
    }

    public byte[] PublicKey { get; }
    public string Fingerprint { get; }
    public string KeyId { get; }

    public static ServerIdentity LoadOrCreate(string dataDirectory)
    {
        var path = Path.Combine(dataDirectory, "server-identity.key");
        if (!File.Exists(path))
            File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
        return new ServerIdentity(new Ed25519PrivateKeyParameters(File.ReadAllBytes(path), 0));
    }

    public string Sign(string text)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, _key);
        var bytes = Encoding.UTF8.GetBytes(text);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        return SecureHttpProtocol.Base64Url(signer.GenerateSignature());
    }
}

public sealed class SecureLayer(ServerIdentity identity)
{
    private const long SessionLifetimeMs = 2 * 60 * 60 * 1000;
    private readonly ConcurrentDictionary<string, (SecureHttpProtocol.SessionKeys Keys, long ExpiresAtMs)> _sessions = new();

    public async Task HandshakeAsync(HttpContext context) => await (await HandshakeResultAsync(context)).ExecuteAsync(context);

    private async Task<IResult> HandshakeResultAsync(HttpContext context)
    {
        JsonElement request;
        try { request = (await JsonDocument.ParseAsync(context.Request.Body)).RootElement; }
        catch (JsonException) { return Results.Json(new { code = 400, message = "握手请求无效" }, statusCode: 400); }
        string Text(string name) => request.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        var requestId = Text("request_id");
        var nonce = Text("nonce");
        var clientKey = Text("client_ephemeral_public_key");
        long timestampMs = request.TryGetProperty("timestamp_ms", out var ts) && ts.TryGetInt64(out var parsed) ? parsed : 0;
        byte[] clientPublic;
        try
        {
            SecureHttpProtocol.RequireHexId(requestId);
            SecureHttpProtocol.RequireHexId(nonce);
            clientPublic = SecureHttpProtocol.DecodeBase64Url(clientKey);
            if (Text("protocol") != "3" || clientPublic.Length != 32 || timestampMs <= 0) throw new FormatException();
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return Results.Json(new { code = 400, message = "握手请求无效" }, statusCode: 400);
        }

        var serverPrivate = new X25519PrivateKeyParameters(new SecureRandom());
        var serverPublic = SecureHttpProtocol.Base64Url(serverPrivate.GeneratePublicKey().GetEncoded());
        var salt = SecureHttpProtocol.Base64Url(RandomNumberGenerator.GetBytes(32));
        var sessionId = SecureHttpProtocol.NewHexId();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var expiresAt = now + SessionLifetimeMs;
        var requestTranscript = string.Join('\n', "IM-HTTP-V3-HANDSHAKE", "3", requestId, nonce, timestampMs.ToString(),
            Text("device_id"), Text("platform"), clientKey, serverPublic, salt, sessionId, identity.KeyId, expiresAt.ToString());
        var shared = new byte[32];
        serverPrivate.GenerateSecret(new X25519PublicKeyParameters(clientPublic), shared, 0);
        var keys = SecureHttpProtocol.DeriveSessionKeys(shared, SecureHttpProtocol.DecodeBase64Url(salt), Encoding.UTF8.GetBytes(requestTranscript));
        _sessions[sessionId] = (keys, expiresAt);
        var signingKey = SecureHttpProtocol.Base64Url(identity.PublicKey);
        // Rotation version 0: the signature covers the first eight transcript lines only.
        var signature = identity.Sign(string.Join('\n', "IM-HTTP-V3-HANDSHAKE-RESPONSE", "3", requestId, nonce,
            requestTranscript, now.ToString(), signingKey, identity.Fingerprint));
        return Results.Json(Api.Envelope(new
        {
            protocol = "3",
            session_id = sessionId,
            key_id = identity.KeyId,
            request_id = requestId,
            client_nonce = nonce,
            server_ephemeral_public_key = serverPublic,
            salt,
            server_time_ms = now,
            expires_at_ms = expiresAt,
            server_signing_public_key = signingKey,
            server_key_fingerprint = identity.Fingerprint,
            identity_rotation_version = 0,
            identity_rotation_chain_hash = "",
            identity_rotation_chain = Array.Empty<object>(),
            signature
        }), Api.Json);
    }

    public async Task InvokeAsync(HttpContext context, Func<Task> next)
    {
        var path = context.Request.Path.Value ?? "/";
        if (!path.StartsWith("/api/v1/", StringComparison.Ordinal)
            || path is "/api/v1/version/latest" or "/api/v1/security/handshake")
        {
            await next();
            return;
        }

        string Header(string name) => context.Request.Headers[name].ToString().Trim();
        var sessionId = Header(SecureHttpProtocol.HeaderSessionId);
        var requestId = Header(SecureHttpProtocol.HeaderRequestId);
        if (!_sessions.TryGetValue(sessionId, out var session)
            || session.ExpiresAtMs <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
        {
            await PlainUnauthorizedAsync(context);
            return;
        }

        context.Request.EnableBuffering();
        using var buffer = new MemoryStream();
        await context.Request.Body.CopyToAsync(buffer);
        context.Request.Body.Position = 0;
        var rawTarget = context.Features.Get<IHttpRequestFeature>()?.RawTarget ?? path;
        var queryStart = rawTarget.IndexOf('?');
        var rawPath = queryStart >= 0 ? rawTarget[..queryStart] : rawTarget;
        var rawQuery = queryStart >= 0 ? rawTarget[(queryStart + 1)..] : "";
        long timestampMs = 0;
        try
        {
            var bodySha = SecureHttpProtocol.Sha256Base64Url(buffer.ToArray());
            if (bodySha != Header(SecureHttpProtocol.HeaderBodySha256)) throw new CryptographicException();
            timestampMs = long.Parse(Header(SecureHttpProtocol.HeaderTimestamp));
            var canonical = SecureHttpProtocol.CanonicalRequestV3(context.Request.Method, rawPath, rawQuery, timestampMs,
                requestId, Header(SecureHttpProtocol.HeaderNonce), sessionId, Header(SecureHttpProtocol.HeaderDeviceId),
                SecureHttpProtocol.TokenSha256(context.Request.Headers.Authorization.ToString()), bodySha,
                long.Parse(Header(SecureHttpProtocol.HeaderSequence)));
            SecureHttpProtocol.VerifyHmac(session.Keys.RequestMac, canonical, Header(SecureHttpProtocol.HeaderSignature));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or OverflowException)
        {
            await PlainUnauthorizedAsync(context);
            return;
        }

        // Sticker pack downloads and event streams pass through unencrypted (the client reads them raw).
        if (rawPath.StartsWith("/api/v1/stickers/packs/", StringComparison.Ordinal) && rawPath.EndsWith("/download", StringComparison.Ordinal)
            || context.Request.Headers.Accept.ToString().Contains("text/event-stream", StringComparison.OrdinalIgnoreCase))
        {
            await next();
            return;
        }

        var original = context.Response.Body;
        using var plain = new MemoryStream();
        context.Response.Body = plain;
        try { await next(); }
        finally { context.Response.Body = original; }

        var status = context.Response.StatusCode;
        var nonce = SecureHttpProtocol.Base64Url(RandomNumberGenerator.GetBytes(12));
        byte[] body = [];
        if (status is not (204 or 304))
        {
            var contentType = string.IsNullOrWhiteSpace(context.Response.ContentType) ? "application/json; charset=utf-8" : context.Response.ContentType;
            var aad = SecureHttpProtocol.ResponseAadV3(context.Request.Method, rawPath, status, requestId, timestampMs, contentType);
            var plaintext = plain.ToArray();
            body = new byte[plaintext.Length + 16];
            using (var gcm = new AesGcm(session.Keys.ResponseEncryption, 16))
                gcm.Encrypt(SecureHttpProtocol.DecodeBase64Url(nonce), plaintext, body.AsSpan(0, plaintext.Length), body.AsSpan(plaintext.Length), aad);
            context.Response.Headers[SecureHttpProtocol.HeaderOriginalContentType] = contentType;
            context.Response.ContentType = SecureHttpProtocol.EncryptedContentType;
        }
        context.Response.Headers[SecureHttpProtocol.HeaderProtocol] = "3";
        context.Response.Headers[SecureHttpProtocol.HeaderRequestId] = requestId;
        context.Response.Headers[SecureHttpProtocol.HeaderKeyId] = identity.KeyId;
        context.Response.Headers[SecureHttpProtocol.HeaderNonce] = nonce;
        context.Response.Headers[SecureHttpProtocol.HeaderResponseSignature] = SecureHttpProtocol.SignHmac(session.Keys.ResponseMac,
            SecureHttpProtocol.ResponseAuthenticationTextV3(status, requestId, identity.KeyId, nonce, SecureHttpProtocol.Sha256Base64Url(body)));
        context.Response.ContentLength = body.Length;
        if (body.Length > 0) await original.WriteAsync(body);
    }

    private static async Task PlainUnauthorizedAsync(HttpContext context)
    {
        context.Response.StatusCode = 401;
        context.Response.ContentType = "text/plain; charset=utf-8";
        await context.Response.WriteAsync("SECURE_SESSION_INVALID");
    }
}
