/*
 * Wraps an inner handler so that requests under /api/v1/ are signed with a per-session HMAC, and
 * their responses are authenticated and decrypted before callers see them. SendAsync lets exempt
 * paths through untouched. SendProtectedAsync takes a session from the shared
 * SecureHttpSessionManager, signs a canonical string of request fields, writes the X-IM headers
 * and sends. It then passes the response to VerifyEmptyResponse or DecryptResponseAsync. A plain
 * 401 carrying SECURE_SESSION_INVALID drops the session and, for bodiless requests, resends once
 * under a fresh session.
 */
using System.Net;
using System.Net.Http.Headers;

namespace QuadaLio.Infrastructure.Http;

internal sealed class SecureHttpMessageHandler : DelegatingHandler
{
    /// <summary>
    /// Preferred bootstrap URL for acquiring sessions; when it is null or whitespace, the runtime
    /// registry's BootstrapEntryUrl is used instead.
    /// </summary>
    private readonly string? _trustScope;

    public SecureHttpMessageHandler(HttpMessageHandler innerHandler, string? trustScope = null)
        : base(innerHandler)
    {
        _trustScope = trustScope;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A request with no URI cannot be path-checked or signed, so it goes to the inner handler
        // as is, like exempt paths.
        if (request.RequestUri is null || IsProtocolBypass(request.RequestUri))
        {
            return await base.SendAsync(request, cancellationToken);
        }

        return await SendProtectedAsync(request, allowSessionRetry: true, cancellationToken);
    }

    private async Task<HttpResponseMessage> SendProtectedAsync(HttpRequestMessage request, bool allowSessionRetry, CancellationToken cancellationToken)
    {
        var uri = request.RequestUri ?? throw new HttpRequestException("安全请求地址无效");
        // The explicit trust scope wins over the registry value; if both are blank, an empty
        // string is passed to the session manager.
        var bootstrapUrl = FirstNonEmpty(
            _trustScope,
            QuadaLio.Infrastructure.Runtime.RuntimeEndpointRegistry.Current?.BootstrapEntryUrl);
        var session = await SecureHttpSessionManager.Shared.AcquireAsync(uri, bootstrapUrl, cancellationToken);
        // The timestamp, ids, sequence, body hash, token hash and device id all enter the
        // canonical string and must be the same values later written to headers; the timestamp is
        // reused in the response AAD.
        var timestampMs = session.AdjustedNow(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var requestId = SecureHttpProtocol.NewHexId();
        var nonce = SecureHttpProtocol.NewHexId();
        var sequence = session.RequestCount;
        var bodySha256 = await SecureHttpProtocol.BodySha256Async(request.Content, cancellationToken);
        // Only a hash of the Authorization value enters the canonical string; an absent header
        // hashes the empty string.
        var authorization = request.Headers.Authorization?.ToString() ?? string.Empty;
        var path = GetEncodedPath(uri);
        // Query without its leading question mark, e.g. "?a=1&b=2" becomes "a=1&b=2"; the path is
        // the escaped form, the same one the response AAD uses.
        var query = uri.Query.TrimStart('?');
        var deviceId = QuadaLio.Infrastructure.Security.DeviceIdentityStore.GetOrCreateDeviceId();
        var canonical = SecureHttpProtocol.CanonicalRequestV3(
            request.Method.Method,
            path,
            query,
            timestampMs,
            requestId,
            nonce,
            session.SessionId,
            deviceId,
            SecureHttpProtocol.TokenSha256(authorization),
            bodySha256,
            sequence);

        // TryAddWithoutValidation appends rather than replaces, so stale values must go first;
        // this matters on the retry, where the clone carries the previous attempt's signed
        // headers.
        request.Headers.Remove("X-IM-Protocol");
        request.Headers.Remove("X-IM-Key-ID");
        request.Headers.Remove("X-IM-Session-ID");
        request.Headers.Remove("X-IM-Request-ID");
        request.Headers.Remove("X-IM-Nonce");
        request.Headers.Remove("X-IM-Timestamp");
        request.Headers.Remove("X-IM-Sequence");
        request.Headers.Remove("X-IM-Body-SHA256");
        request.Headers.Remove("X-IM-Signature");
        request.Headers.Remove("X-Device-Id");
        request.Headers.Remove("X-Platform");
        request.Headers.Remove("X-App-Version");
        request.Headers.Remove("X-IM-Accept-Compression");

        request.Headers.TryAddWithoutValidation("X-IM-Protocol", "3");
        request.Headers.TryAddWithoutValidation("X-IM-Key-ID", session.KeyId);
        request.Headers.TryAddWithoutValidation("X-IM-Session-ID", session.SessionId);
        request.Headers.TryAddWithoutValidation("X-IM-Request-ID", requestId);
        request.Headers.TryAddWithoutValidation("X-IM-Nonce", nonce);
        request.Headers.TryAddWithoutValidation("X-IM-Timestamp", timestampMs.ToString());
        request.Headers.TryAddWithoutValidation("X-IM-Sequence", sequence.ToString());
        request.Headers.TryAddWithoutValidation("X-IM-Body-SHA256", bodySha256);
        // The signature is an HMAC of the canonical string under the session's request key, so
        // every header here must carry the exact value fed to CanonicalRequestV3.
        request.Headers.TryAddWithoutValidation("X-IM-Signature", SecureHttpProtocol.SignHmac(session.RequestMac, canonical));
        request.Headers.TryAddWithoutValidation("X-Device-Id", deviceId);
        request.Headers.TryAddWithoutValidation("X-Platform", "pc");
        request.Headers.TryAddWithoutValidation("X-App-Version", "1.1.4");
        request.Headers.TryAddWithoutValidation("X-IM-Accept-Compression", "zlib-v1");

        // A copy is made only while a retry is still allowed and there is no body to duplicate;
        // requests with content therefore fail instead of retrying.
        var retryRequest = allowSessionRetry && request.Content is null ? CloneWithoutContent(request) : null;
        var response = await base.SendAsync(request, cancellationToken);
        // Event streams and sticker pack downloads are returned raw, with no session-invalid
        // check, signature verification or decryption.
        if (IsStreamingResponse(request))
        {
            retryRequest?.Dispose();
            return response;
        }

        if (await IsPlainSessionInvalidAsync(response, cancellationToken))
        {
            response.Dispose();
            // Dropping the session makes the recursive call acquire a new one; allowSessionRetry
            // false caps the resend at one, and the clone is disposed after that call completes.
            SecureHttpSessionManager.Shared.Invalidate(session);
            if (retryRequest is not null)
            {
                using (retryRequest)
                {
                    return await SendProtectedAsync(retryRequest, allowSessionRetry: false, cancellationToken);
                }
            }

            // Reached when the request had a body or this was already the retry.
            throw new HttpRequestException("安全会话已失效，请重试", null, HttpStatusCode.Unauthorized);
        }

        retryRequest?.Dispose();
        // 204 and 304 carry no body, so only the signed headers are checked, against a hash of
        // zero bytes; every other status must carry an encrypted payload.
        return response.StatusCode == HttpStatusCode.NoContent || response.StatusCode == HttpStatusCode.NotModified
            ? VerifyEmptyResponse(response, session, requestId)
            : await DecryptResponseAsync(response, request, session, requestId, timestampMs, cancellationToken);
    }

    private static async Task<HttpResponseMessage> DecryptResponseAsync(HttpResponseMessage response, HttpRequestMessage request, SecureHttpSessionManager.Session session, string requestId, long timestampMs, CancellationToken cancellationToken)
    {
        var contentType = response.Content.Headers.ContentType?.ToString() ?? string.Empty;
        // Any status reaching here, errors included, must be encrypted; a plain body is refused
        // rather than handed to the caller.
        if (!contentType.StartsWith("application/im-encrypted", StringComparison.OrdinalIgnoreCase))
        {
            response.Dispose();
            throw new HttpRequestException("服务端返回了未受保护的响应，已拒绝解析");
        }

        var responseRequestId = Header(response, "X-IM-Request-ID").ToLowerInvariant();
        var responseKeyId = Header(response, "X-IM-Key-ID").ToLowerInvariant();
        var responseNonce = Header(response, "X-IM-Nonce");
        var responseSignature = Header(response, "X-IM-Response-Signature");
        var originalContentType = Header(response, "X-IM-Original-Content-Type");
        var protocol = Header(response, "X-IM-Protocol");
        // Ids are lowercased before comparison with the local values. All checks must pass:
        // protocol 3, the echoed request id and key id, and non-empty nonce, signature and
        // original content type. A mismatch disposes the response and drops the session.
        if (protocol != "3" || responseRequestId != requestId || responseKeyId != session.KeyId || responseNonce.Length == 0 || responseSignature.Length == 0 || originalContentType.Length == 0)
        {
            response.Dispose();
            SecureHttpSessionManager.Shared.Invalidate(session);
            throw new HttpRequestException("安全响应头校验失败");
        }

        var encrypted = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        try
        {
            // The MAC covers status, request id, key id, nonce and the hash of the ciphertext, and
            // is checked before decryption is attempted.
            var authText = SecureHttpProtocol.ResponseAuthenticationTextV3(
                (int)response.StatusCode,
                requestId,
                responseKeyId,
                responseNonce,
                SecureHttpProtocol.Sha256Base64Url(encrypted));
            SecureHttpProtocol.VerifyHmac(session.ResponseMac, authText, responseSignature);
            // The AAD ties the ciphertext to this request's method, escaped path, id and
            // timestamp, plus the status and the declared content type.
            var aad = SecureHttpProtocol.ResponseAadV3(
                request.Method.Method,
                GetEncodedPath(request.RequestUri!),
                (int)response.StatusCode,
                requestId,
                timestampMs,
                originalContentType);
            var plaintext = SecureHttpProtocol.DecryptResponseV3(session.ResponseEncryption, responseNonce, encrypted, aad);
            // The old content is disposed only after the replacement is attached. An unparsable
            // original type leaves the new content without a Content-Type.
            var oldContent = response.Content;
            response.Content = new ByteArrayContent(plaintext);
            if (MediaTypeHeaderValue.TryParse(originalContentType, out var parsed))
            {
                response.Content.Headers.ContentType = parsed;
            }

            oldContent.Dispose();
            return response;
        }
        catch (Exception exception) when (exception is System.Security.Cryptography.CryptographicException or FormatException or InvalidDataException)
        {
            response.Dispose();
            SecureHttpSessionManager.Shared.Invalidate(session);
            throw new HttpRequestException("安全响应认证或解密失败", exception);
        }
    }

    private static HttpResponseMessage VerifyEmptyResponse(HttpResponseMessage response, SecureHttpSessionManager.Session session, string requestId)
    {
        var responseRequestId = Header(response, "X-IM-Request-ID").ToLowerInvariant();
        var responseKeyId = Header(response, "X-IM-Key-ID").ToLowerInvariant();
        var responseNonce = Header(response, "X-IM-Nonce");
        var responseSignature = Header(response, "X-IM-Response-Signature");
        // Same header checks as the encrypted path minus the content type; a failure here disposes
        // the response but leaves the session in place.
        if (Header(response, "X-IM-Protocol") != "3"
            || responseRequestId != requestId
            || responseKeyId != session.KeyId
            || responseNonce.Length == 0
            || responseSignature.Length == 0)
        {
            response.Dispose();
            throw new HttpRequestException("安全空响应认证失败");
        }

        var authText = SecureHttpProtocol.ResponseAuthenticationTextV3(
            (int)response.StatusCode,
            requestId,
            responseKeyId,
            responseNonce,
            SecureHttpProtocol.Sha256Base64Url(Array.Empty<byte>()));
        SecureHttpProtocol.VerifyHmac(session.ResponseMac, authText, responseSignature);
        return response;
    }

    /// <summary>
    /// True only for a 401 whose body is not encrypted and contains the exact marker text. Having
    /// read the body is harmless when the result is false, because such a response then fails the
    /// encrypted content type check in DecryptResponseAsync.
    /// </summary>
    private static async Task<bool> IsPlainSessionInvalidAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.StatusCode != HttpStatusCode.Unauthorized)
        {
            return false;
        }

        if (response.Content.Headers.ContentType?.MediaType?.StartsWith("application/im-encrypted", StringComparison.OrdinalIgnoreCase) == true)
        {
            return false;
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        return body.Contains("SECURE_SESSION_INVALID", StringComparison.Ordinal);
    }

    /// <summary>
    /// Exempt means one of two exact endpoints or a path outside /api/v1/. Both escaped and
    /// unescaped forms are tested, so a path that looks exempt in only one form, or looks like
    /// /api/v1/ in only one form, is still signed.
    /// </summary>
    private static bool IsProtocolBypass(Uri uri)
    {
        var path = GetEncodedPath(uri);
        var decoded = GetDecodedPath(uri);
        return path == "/api/v1/version/latest" && decoded == "/api/v1/version/latest"
            || path == "/api/v1/security/handshake" && decoded == "/api/v1/security/handshake"
            || !path.StartsWith("/api/v1/", StringComparison.Ordinal) && !decoded.StartsWith("/api/v1/", StringComparison.Ordinal);
    }

    /// <summary>
    /// Streaming means an Accept of text/event-stream, or a path under /api/v1/stickers/packs/ that
    /// ends in /download.
    /// </summary>
    private static bool IsStreamingResponse(HttpRequestMessage request)
    {
        if (request.Headers.Accept.Any(value => value.MediaType?.Equals("text/event-stream", StringComparison.OrdinalIgnoreCase) == true))
        {
            return true;
        }

        var path = GetEncodedPath(request.RequestUri!);
        return path.StartsWith("/api/v1/stickers/packs/", StringComparison.Ordinal)
            && path.EndsWith("/download", StringComparison.Ordinal);
    }

    /// <summary>
    /// Copies the method, URI, version, version policy, every header (Authorization included) and
    /// every option, but never the content.
    /// </summary>
    private static HttpRequestMessage CloneWithoutContent(HttpRequestMessage source)
    {
        var clone = new HttpRequestMessage(source.Method, source.RequestUri)
        {
            Version = source.Version,
            VersionPolicy = source.VersionPolicy
        };
        foreach (var header in source.Headers)
        {
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        foreach (var option in source.Options)
        {
            clone.Options.Set(new HttpRequestOptionsKey<object?>(option.Key), option.Value);
        }

        return clone;
    }

    /// <summary>
    /// Returns the first value trimmed; a missing header yields an empty string, which fails the
    /// callers' protocol and length checks.
    /// </summary>
    private static string Header(HttpResponseMessage response, string name)
        => response.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault()?.Trim() ?? string.Empty : string.Empty;

    /// <summary>
    /// The result always starts with exactly one slash: an empty path gives "/", and extra leading
    /// slashes collapse to one.
    /// </summary>
    private static string GetEncodedPath(Uri uri)
    {
        var value = uri.GetComponents(UriComponents.Path, UriFormat.UriEscaped);
        return "/" + value.TrimStart('/');
    }

    private static string GetDecodedPath(Uri uri)
    {
        var value = uri.GetComponents(UriComponents.Path, UriFormat.Unescaped);
        return "/" + value.TrimStart('/');
    }

    /// <summary>
    /// Returns the first candidate that is not null or whitespace, trimmed, or an empty string when
    /// there is none.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
}
