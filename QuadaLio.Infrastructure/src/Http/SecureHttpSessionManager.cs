/*
 * Keeps one cached session per trust scope and origin for a signed HTTP protocol, creating it with
 * an X25519 key-agreement handshake whose response must carry a valid Ed25519 signature.
 * AcquireAsync lets one caller at a time per scope and origin in through a semaphore. It reuses
 * the cached session until it is within 30 seconds of server-adjusted expiry or has been handed
 * out 10,000 times, and otherwise runs HandshakeAsync. The handshake checks the echoed fields, the
 * server key fingerprint and key id, and the signed transcript. It then checks the pinned
 * identity, either pinning it or accepting a signed rotation chain, and only then derives the
 * session keys. Invalidate clears a cached session so the next acquire performs a fresh handshake.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuadaLio.Shared;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace QuadaLio.Infrastructure.Http;

internal sealed class SecureHttpSessionManager
{
    /// <summary>
    /// Process-wide instance; the constructor is private, so every caller shares the same
    /// per-origin session map and handshake client.
    /// </summary>
    public static SecureHttpSessionManager Shared { get; } = new();
    /// <summary>
    /// Web defaults, but every DTO property here carries an explicit JsonPropertyName, so the wire
    /// names come from the attributes, not from camel-casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// A session counts as expired this long before its ExpiresAtMs, measured on the
    /// server-adjusted clock.
    /// </summary>
    private static readonly TimeSpan ExpiryMargin = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Once a session has been handed out this many times, AcquireAsync replaces it with a fresh
    /// handshake even if it has not expired.
    /// </summary>
    private const int MaxRequestsPerSession = 10_000;
    /// <summary>
    /// Highest rotation-proof version this client sends and accepts; responses and proofs with any
    /// other version than 0 or this value are rejected.
    /// </summary>
    private const int IdentityRotationVersion = 1;
    /// <summary>
    /// Upper bound on proofs in a rotation chain, enforced both when hashing the chain and when
    /// verifying it.
    /// </summary>
    private const int MaxIdentityRotationChain = 128;
    /// <summary>
    /// Ten minutes: how far past the server's reported time a proof's CreatedAtMs may lie. It is
    /// also used in the overflow guard of VerifyIdentityRotationChain.
    /// </summary>
    private const long MaxRotationFutureSkewMs = 600_000;
    /// <summary>
    /// Keyed by the scoped key from HttpSecurityTrustScope.BuildScopedKey; with OrdinalIgnoreCase,
    /// keys differing only in letter case share one state and one session.
    /// </summary>
    private readonly ConcurrentDictionary<string, OriginState> _origins = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used only for the handshake POST; it is separate from whatever client sends the
    /// authenticated requests.
    /// </summary>
    private readonly HttpClient _handshakeClient;

    private SecureHttpSessionManager()
    {
        // Cookies are off, so the handshake carries no cookie state. The two-minute pooled
        // lifetime makes long-lived connections get recycled and the host re-resolved.
        _handshakeClient = new HttpClient(new SocketsHttpHandler
        {
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(20),
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
        }, disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(20),
        };
    }

    /// <summary>
    /// Holds the derived keys and server metadata for one established session. Everything is
    /// read-only except RequestCount, which only AcquireAsync changes, and only while holding the
    /// origin's gate.
    /// </summary>
    internal sealed class Session
    {
        public Session(string stateKey, string origin, string sessionId, string keyId, long expiresAtMs, long serverTimeOffsetMs,
            byte[] requestMac, byte[] responseEncryption, byte[] responseMac)
        {
            StateKey = stateKey;
            Origin = origin;
            SessionId = sessionId;
            KeyId = keyId;
            ExpiresAtMs = expiresAtMs;
            ServerTimeOffsetMs = serverTimeOffsetMs;
            RequestMac = requestMac;
            ResponseEncryption = responseEncryption;
            ResponseMac = responseMac;
        }

        public string StateKey { get; }
        public string Origin { get; }
        public string SessionId { get; }
        public string KeyId { get; }
        public long ExpiresAtMs { get; }
        /// <summary>
        /// Server time minus local time, measured right after the handshake response was verified.
        /// </summary>
        public long ServerTimeOffsetMs { get; }
        public byte[] RequestMac { get; }
        public byte[] ResponseEncryption { get; }
        public byte[] ResponseMac { get; }
        /// <summary>
        /// Counts how many times AcquireAsync has handed this session out, not how many requests
        /// completed.
        /// </summary>
        public int RequestCount { get; set; }

        /// <summary>
        /// Maps local time onto the server clock; for example, local 1_000_000 with an offset of
        /// -2_000 gives 998_000.
        /// </summary>
        public long AdjustedNow(long localNowMs)
        {
            return localNowMs + ServerTimeOffsetMs;
        }
    }

    /// <summary>
    /// Per scope-and-origin entry. Gate has a single permit, so only one AcquireAsync at a time can
    /// inspect or replace Session. Concurrent callers wait and then reuse the session the first
    /// caller stored.
    /// </summary>
    private sealed class OriginState
    {
        public SemaphoreSlim Gate { get; } = new(1, 1);
        public Session? Session { get; set; }
    }

    /// <summary>
    /// Body of the handshake POST; when no pin exists, PinnedServerFingerprint is null and the Web
    /// defaults serialize it as JSON null.
    /// </summary>
    private sealed class HandshakeRequest
    {
        [JsonPropertyName("protocol")] public string Protocol { get; init; } = string.Empty;
        [JsonPropertyName("request_id")] public string RequestId { get; init; } = string.Empty;
        [JsonPropertyName("nonce")] public string Nonce { get; init; } = string.Empty;
        [JsonPropertyName("timestamp_ms")] public long TimestampMs { get; init; }
        [JsonPropertyName("device_id")] public string DeviceId { get; init; } = string.Empty;
        [JsonPropertyName("platform")] public string Platform { get; init; } = string.Empty;
        [JsonPropertyName("client_ephemeral_public_key")] public string ClientEphemeralPublicKey { get; init; } = string.Empty;
        [JsonPropertyName("identity_rotation_version")] public int IdentityRotationVersion { get; init; }
        [JsonPropertyName("pinned_server_fingerprint")] public string? PinnedServerFingerprint { get; init; }
    }

    /// <summary>
    /// Server's handshake data object. Every field that feeds the signed transcript is read back
    /// exactly as received, so whitespace or casing changes would break the signature check.
    /// </summary>
    private sealed class HandshakeResponse
    {
        [JsonPropertyName("protocol")] public string Protocol { get; init; } = string.Empty;
        [JsonPropertyName("session_id")] public string SessionId { get; init; } = string.Empty;
        [JsonPropertyName("key_id")] public string KeyId { get; init; } = string.Empty;
        [JsonPropertyName("request_id")] public string RequestId { get; init; } = string.Empty;
        [JsonPropertyName("client_nonce")] public string ClientNonce { get; init; } = string.Empty;
        [JsonPropertyName("server_ephemeral_public_key")] public string ServerEphemeralPublicKey { get; init; } = string.Empty;
        [JsonPropertyName("salt")] public string Salt { get; init; } = string.Empty;
        [JsonPropertyName("server_time_ms")] public long ServerTimeMs { get; init; }
        [JsonPropertyName("expires_at_ms")] public long ExpiresAtMs { get; init; }
        [JsonPropertyName("server_signing_public_key")] public string ServerSigningPublicKey { get; init; } = string.Empty;
        [JsonPropertyName("server_key_fingerprint")] public string ServerKeyFingerprint { get; init; } = string.Empty;
        [JsonPropertyName("identity_rotation_version")] public int IdentityRotationVersion { get; init; }
        [JsonPropertyName("identity_rotation_chain_hash")] public string IdentityRotationChainHash { get; init; } = string.Empty;
        [JsonPropertyName("identity_rotation_chain")] public List<IdentityRotationProof> IdentityRotationChain { get; init; } = [];
        [JsonPropertyName("signature")] public string Signature { get; init; } = string.Empty;

        /// <summary>
        /// Checks the echoed fields with constant-time comparisons and requires the expiry to come
        /// after the server time. It accepts only rotation version 0 or 1 and requires a chain hash
        /// for version 1. The four identifiers then go through SecureHttpProtocol.RequireHexId.
        /// </summary>
        public void ValidateMatches(string requestId, string nonce)
        {
            var invalid = Protocol != "3"
                || !FixedTextEquals(requestId, RequestId)
                || !FixedTextEquals(nonce, ClientNonce)
                || ExpiresAtMs <= ServerTimeMs
                || IdentityRotationVersion is < 0 or > 1
                || (IdentityRotationVersion == 1 && string.IsNullOrWhiteSpace(IdentityRotationChainHash));
            if (invalid) throw new HttpRequestException("安全握手响应与请求不匹配");
            SecureHttpProtocol.RequireHexId(SessionId);
            SecureHttpProtocol.RequireHexId(KeyId);
            SecureHttpProtocol.RequireHexId(RequestId);
            SecureHttpProtocol.RequireHexId(ClientNonce);
        }
    }

    /// <summary>
    /// One link of a rotation chain: the previous and the new signing key each sign the same
    /// statement built by IdentityRotationStatement.
    /// </summary>
    private sealed class IdentityRotationProof
    {
        [JsonPropertyName("version")] public int Version { get; init; }
        [JsonPropertyName("rotation_id")] public string RotationId { get; init; } = string.Empty;
        [JsonPropertyName("sequence")] public ulong Sequence { get; init; }
        [JsonPropertyName("previous_key_id")] public string PreviousKeyId { get; init; } = string.Empty;
        [JsonPropertyName("previous_signing_public_key")] public string PreviousSigningPublicKey { get; init; } = string.Empty;
        [JsonPropertyName("new_key_id")] public string NewKeyId { get; init; } = string.Empty;
        [JsonPropertyName("new_signing_public_key")] public string NewSigningPublicKey { get; init; } = string.Empty;
        [JsonPropertyName("previous_signature")] public string PreviousSignature { get; init; } = string.Empty;
        [JsonPropertyName("new_signature")] public string NewSignature { get; init; } = string.Empty;
        [JsonPropertyName("created_at_ms")] public long CreatedAtMs { get; init; }
    }

    public async Task<Session> AcquireAsync(Uri requestUri, string trustScope, CancellationToken cancellationToken)
    {
        var origin = BuildOrigin(requestUri);
        // The normalized scope is used both for the state key and for all pin-store calls in the
        // handshake, so both look up the same entry.
        var normalizedTrustScope = HttpSecurityTrustScope.Normalize(trustScope);
        var stateKey = HttpSecurityTrustScope.BuildScopedKey(normalizedTrustScope, origin);
        var state = _origins.GetOrAdd(stateKey, _ => new OriginState());
        // If cancellation fires while waiting, WaitAsync throws before the try block, so no
        // Release runs for a permit that was never taken.
        await state.Gate.WaitAsync(cancellationToken);
        try
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // For example, an adjusted now of 1_000_000 plus the 30_000 margin does not fall below
            // an expiry of 1_030_000, so this branch is skipped and a new handshake runs.
            if (state.Session is { } session &&
                session.AdjustedNow(now) + (long)ExpiryMargin.TotalMilliseconds < session.ExpiresAtMs &&
                session.RequestCount < MaxRequestsPerSession)
            {
                session.RequestCount++;
                return session;
            }
            // If the handshake throws, this assignment does not happen; the old unusable session
            // stays stored, so the next call tries the handshake again.
            state.Session = await HandshakeAsync(requestUri, origin, normalizedTrustScope, stateKey, cancellationToken);
            // Set to 1 because this return is the first handout of the new session.
            state.Session.RequestCount = 1;
            return state.Session;
        }
        finally
        {
            state.Gate.Release();
        }
    }

    /// <summary>
    /// Clears the stored session only if its SessionId matches, so a caller holding an older
    /// session cannot discard a newer one. It does not take the gate.
    /// </summary>
    public void Invalidate(Session session)
    {
        if (!_origins.TryGetValue(session.StateKey, out var state)) return;
        if (state.Session is not null && string.Equals(state.Session.SessionId, session.SessionId, StringComparison.Ordinal))
        {
            state.Session = null;
        }
    }

    public static string BuildOrigin(Uri uri)
    {
        // The port is always written out. A URI with an uppercase HTTPS scheme, a mixed-case host
        // and no port yields lowercase scheme and host with ":443", the same key as the explicit
        // default port. IdnHost gives the ASCII form of internationalized hosts.
        return $"{uri.Scheme.ToLowerInvariant()}://{uri.IdnHost.ToLowerInvariant()}:{uri.Port}";
    }

    private async Task<Session> HandshakeAsync(Uri requestUri, string origin, string trustScope, string stateKey, CancellationToken cancellationToken)
    {
        // A new ephemeral X25519 key pair is made for every handshake; only its public half leaves
        // this method.
        var random = new SecureRandom();
        var clientPrivate = new X25519PrivateKeyParameters(random);
        var clientPublic = clientPrivate.GeneratePublicKey().GetEncoded();
        var clientPublicKey = SecureHttpProtocol.Base64Url(clientPublic);
        var requestId = SecureHttpProtocol.NewHexId();
        var nonce = SecureHttpProtocol.NewHexId();
        var timestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var deviceId = QuadaLio.Infrastructure.Security.DeviceIdentityStore.GetOrCreateDeviceId();
        // A pin that is null or whitespace is sent as null and later treated as absent by
        // VerifyOrRotateServerIdentity.
        var pinnedFingerprint = HttpSecurityPinStore.GetPinned(trustScope, origin);
        var payload = new HandshakeRequest
        {
            Protocol = "3",
            RequestId = requestId,
            Nonce = nonce,
            TimestampMs = timestampMs,
            DeviceId = deviceId,
            Platform = "pc",
            ClientEphemeralPublicKey = clientPublicKey,
            IdentityRotationVersion = IdentityRotationVersion,
            PinnedServerFingerprint = string.IsNullOrWhiteSpace(pinnedFingerprint) ? null : pinnedFingerprint,
        };
        // The handshake goes to a fixed path on the request's scheme, host and port, with the
        // query and fragment removed.
        var builder = new UriBuilder(requestUri)
        {
            Path = "/api/v1/security/handshake",
            Query = string.Empty,
            Fragment = string.Empty,
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, builder.Uri)
        {
            Content = JsonContent.Create(payload, options: JsonOptions),
        };
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.TryAddWithoutValidation("X-App-Version", "1.1.4");
        using var response = await _handshakeClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // The body is read before the status check, but a non-success status throws without using
        // it.
        var rawResponse = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException("安全握手失败，请检查网络后重试", null, response.StatusCode);
        }
        HandshakeResponse result;
        try
        {
            using var document = JsonDocument.Parse(rawResponse);
            var root = document.RootElement;
            // The body is an envelope: code must be the integer 0 and data must be present. A
            // non-numeric code makes GetInt32 throw InvalidOperationException, which the catch
            // below turns into a parse failure.
            if (!root.TryGetProperty("code", out var code) || code.GetInt32() != 0 ||
                !root.TryGetProperty("data", out var data))
            {
                throw new JsonException();
            }
            result = JsonSerializer.Deserialize<HandshakeResponse>(data, JsonOptions)
                ?? throw new JsonException();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            throw new HttpRequestException("安全握手响应无法解析", ex);
        }
        result.ValidateMatches(requestId, nonce);
        var serverPublicKey = DecodeFixed(result.ServerSigningPublicKey, 32, "服务端身份公钥");
        // The fingerprint is the base64url SHA-256 of the server's signing key. The expected key
        // id is the lowercase hex of the first 16 of those bytes, 32 characters.
        var fingerprintBytes = SHA256.HashData(serverPublicKey);
        var expectedFingerprint = SecureHttpProtocol.Base64Url(fingerprintBytes);
        if (!FixedTextEquals(expectedFingerprint, result.ServerKeyFingerprint))
        {
            throw new HttpRequestException("服务端身份指纹校验失败");
        }
        var expectedKeyId = Convert.ToHexString(fingerprintBytes.AsSpan(0, 16)).ToLowerInvariant();
        if (!FixedTextEquals(expectedKeyId, result.KeyId))
        {
            throw new HttpRequestException("服务端身份编号校验失败");
        }
        // Binds every request field, including the client's ephemeral key and timestamp, to the
        // server's ephemeral key, salt, session id, key id and expiry. The same text is reused
        // below as context for DeriveSessionKeys.
        var requestTranscript = BuildHandshakeTranscript(payload, result);
        var transcript = new[]
        {
            "IM-HTTP-V3-HANDSHAKE-RESPONSE", result.Protocol, result.RequestId, result.ClientNonce, requestTranscript,
            result.ServerTimeMs.ToString(), result.ServerSigningPublicKey, result.ServerKeyFingerprint
        };
        var transcriptList = transcript.ToList();
        // For version 0 the signed text has exactly eight lines. For version 1 the version and the
        // chain hash are appended, so the signature also covers the rotation chain through its
        // hash.
        if (result.IdentityRotationVersion >= IdentityRotationVersion)
        {
            transcriptList.Add(result.IdentityRotationVersion.ToString());
            transcriptList.Add(result.IdentityRotationChainHash);
        }
        var transcriptText = string.Join('\n', transcriptList);
        try
        {
            // Verification failures surface as CryptographicException or FormatException and are
            // turned into a single handshake error.
            SecureHttpProtocol.VerifyEd25519(serverPublicKey, Encoding.UTF8.GetBytes(transcriptText), result.Signature);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            throw new HttpRequestException("服务端身份签名校验失败", ex);
        }
        // Runs only after the signature check, so any pin or rotation decision is based on a key
        // that signed this very handshake.
        VerifyOrRotateServerIdentity(trustScope, origin, expectedFingerprint, pinnedFingerprint, result);

        var serverPublic = DecodeFixed(result.ServerEphemeralPublicKey, 32, "服务端临时公钥");
        var salt = DecodeFixed(result.Salt, 32, "安全会话盐值");
        var sharedSecret = new byte[32];
        try
        {
            // Agreement uses the fresh client private key and the server's ephemeral key; the
            // server's signing key plays no part in the secret.
            clientPrivate.GenerateSecret(new X25519PublicKeyParameters(serverPublic), sharedSecret, 0);
            var keys = SecureHttpProtocol.DeriveSessionKeys(sharedSecret, salt, Encoding.UTF8.GetBytes(requestTranscript));
            // For example, a server time of 5_000 and a local time of 4_000 give an offset of
            // +1_000, which AdjustedNow adds to later local readings.
            var offset = result.ServerTimeMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            AppDebugLog.Info("http-security-session-established key_id=" + result.KeyId);
            return new Session(stateKey, origin, result.SessionId, result.KeyId, result.ExpiresAtMs, offset,
                keys.RequestMac, keys.ResponseEncryption, keys.ResponseMac);
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidOperationException)
        {
            throw new HttpRequestException("安全会话密钥协商失败", ex);
        }
        finally
        {
            // The secret, the server key bytes and the salt are cleared whether derivation
            // succeeds or throws.
            CryptographicOperations.ZeroMemory(sharedSecret);
            CryptographicOperations.ZeroMemory(serverPublic);
            CryptographicOperations.ZeroMemory(salt);
        }
    }

    /// <summary>
    /// Newline-joined in a fixed order. Reordering, adding fields or changing number formatting
    /// changes the signed text and breaks verification against the server.
    /// </summary>
    private static string BuildHandshakeTranscript(HandshakeRequest request, HandshakeResponse response)
    {
        return string.Join('\n', [
            "IM-HTTP-V3-HANDSHAKE", request.Protocol, request.RequestId, request.Nonce, request.TimestampMs.ToString(),
            request.DeviceId, request.Platform, request.ClientEphemeralPublicKey, response.ServerEphemeralPublicKey,
            response.Salt, response.SessionId, response.KeyId, response.ExpiresAtMs.ToString()
        ]);
    }

    private static void VerifyOrRotateServerIdentity(
        string trustScope,
        string origin,
        string fingerprint,
        string? pinnedFingerprint,
        HandshakeResponse response)
    {
        // Rejects any version outside 0 and 1, repeating the ValidateMatches range check with the
        // named constant.
        if (response.IdentityRotationVersion is < 0 or > IdentityRotationVersion)
        {
            throw new HttpRequestException("服务端身份轮换协议版本无效");
        }
        // For version 1 the chain sent in the response must hash to the chain hash covered by the
        // signature. This check runs even when the pin matches, so an altered chain fails either
        // way.
        if (response.IdentityRotationVersion == IdentityRotationVersion &&
            !FixedTextEquals(IdentityRotationChainHash(response.IdentityRotationChain), response.IdentityRotationChainHash))
        {
            throw new HttpRequestException("服务端身份轮换链校验失败");
        }
        // No stored pin: the decision is left to HttpSecurityPinStore.VerifyOrPin with the freshly
        // computed fingerprint.
        if (string.IsNullOrWhiteSpace(pinnedFingerprint))
        {
            HttpSecurityPinStore.VerifyOrPin(trustScope, origin, fingerprint);
            return;
        }
        // The pin matches the current key, so no rotation proof is needed.
        if (FixedTextEquals(pinnedFingerprint, fingerprint)) return;
        // A different key is accepted only with version 1 and a chain that leads from the pinned
        // fingerprint to the current one; then the pin is replaced.
        if (response.IdentityRotationVersion != IdentityRotationVersion ||
            !VerifyIdentityRotationChain(response.IdentityRotationChain, pinnedFingerprint, fingerprint, response.ServerTimeMs))
        {
            throw new HttpRequestException("服务端安全身份已变化，为保护账号已拒绝连接");
        }
        HttpSecurityPinStore.ReplaceVerified(trustScope, origin, pinnedFingerprint, fingerprint);
        AppDebugLog.Info("http-security-server-identity-rotated-with-proof");
    }

    /// <summary>
    /// Hashes a domain tag, the proof count, and each proof's statement with its two trimmed
    /// signatures. An empty chain hashes just the tag and "0".
    /// </summary>
    private static string IdentityRotationChainHash(IReadOnlyList<IdentityRotationProof> chain)
    {
        if (chain.Count > MaxIdentityRotationChain)
        {
            throw new HttpRequestException("服务端身份轮换链过长");
        }
        var items = new List<string> { "IM-HTTP-IDENTITY-ROTATION-CHAIN-V1", chain.Count.ToString() };
        foreach (var proof in chain)
        {
            items.Add(IdentityRotationStatement(proof));
            items.Add(proof.PreviousSignature.Trim());
            items.Add(proof.NewSignature.Trim());
        }
        return SecureHttpProtocol.Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', items))));
    }

    /// <summary>
    /// Walks the proofs in order. Each proof must start from the fingerprint reached so far,
    /// beginning with the pin, and must be signed by both its old and its new key. The chain passes
    /// only if the walk ends at the current fingerprint.
    /// </summary>
    private static bool VerifyIdentityRotationChain(
        IReadOnlyList<IdentityRotationProof> chain,
        string pinnedFingerprint,
        string currentFingerprint,
        long serverTimeMs)
    {
        // The last condition keeps serverTimeMs + MaxRotationFutureSkewMs from overflowing in the
        // check below.
        if (chain.Count == 0 || chain.Count > MaxIdentityRotationChain || serverTimeMs > long.MaxValue - MaxRotationFutureSkewMs) return false;
        var expectedPreviousFingerprint = pinnedFingerprint;
        // Sequences must rise strictly from above zero: 1 then 3 passes, 2 then 2 fails, and a
        // first sequence of 0 fails.
        ulong previousSequence = 0;
        foreach (var proof in chain)
        {
            if (proof.Version != IdentityRotationVersion ||
                proof.Sequence <= previousSequence ||
                proof.CreatedAtMs <= 0 ||
                proof.CreatedAtMs > serverTimeMs + MaxRotationFutureSkewMs)
            {
                return false;
            }
            try
            {
                SecureHttpProtocol.RequireHexId(proof.RotationId);
                SecureHttpProtocol.RequireHexId(proof.PreviousKeyId);
                SecureHttpProtocol.RequireHexId(proof.NewKeyId);
                var previousPublicKey = DecodeFixed(proof.PreviousSigningPublicKey, 32, "旧服务身份公钥");
                var newPublicKey = DecodeFixed(proof.NewSigningPublicKey, 32, "新服务身份公钥");
                var previousFingerprintBytes = SHA256.HashData(previousPublicKey);
                var newFingerprintBytes = SHA256.HashData(newPublicKey);
                var previousKeyId = Convert.ToHexString(previousFingerprintBytes.AsSpan(0, 16)).ToLowerInvariant();
                var newKeyId = Convert.ToHexString(newFingerprintBytes.AsSpan(0, 16)).ToLowerInvariant();
                // The old key must hash to the expected fingerprint, and both key ids must be the
                // first 16 fingerprint bytes in lowercase hex.
                if (!FixedTextEquals(SecureHttpProtocol.Base64Url(previousFingerprintBytes), expectedPreviousFingerprint) ||
                    !FixedTextEquals(previousKeyId, proof.PreviousKeyId) ||
                    !FixedTextEquals(newKeyId, proof.NewKeyId))
                {
                    return false;
                }
                var statement = Encoding.UTF8.GetBytes(IdentityRotationStatement(proof));
                SecureHttpProtocol.VerifyEd25519(previousPublicKey, statement, proof.PreviousSignature);
                SecureHttpProtocol.VerifyEd25519(newPublicKey, statement, proof.NewSignature);
                // The new key's fingerprint becomes the required starting point for the next
                // proof.
                expectedPreviousFingerprint = SecureHttpProtocol.Base64Url(newFingerprintBytes);
                previousSequence = proof.Sequence;
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException or HttpRequestException)
            {
                // Any decoding, format or signature failure in a proof rejects the whole chain
                // instead of throwing.
                return false;
            }
        }
        // For example, pin A with proofs A→B and B→C passes only if the current fingerprint is C.
        return FixedTextEquals(expectedPreviousFingerprint, currentFingerprint);
    }

    /// <summary>
    /// Ids are trimmed and lowercased, and keys are trimmed, before joining. Whitespace or case
    /// variations of the ids therefore produce the same signed statement.
    /// </summary>
    private static string IdentityRotationStatement(IdentityRotationProof proof)
    {
        return string.Join('\n', [
            "IM-HTTP-IDENTITY-ROTATION-V1",
            proof.Version.ToString(),
            proof.Sequence.ToString(),
            proof.RotationId.Trim().ToLowerInvariant(),
            proof.PreviousKeyId.Trim().ToLowerInvariant(),
            proof.PreviousSigningPublicKey.Trim(),
            proof.NewKeyId.Trim().ToLowerInvariant(),
            proof.NewSigningPublicKey.Trim(),
            proof.CreatedAtMs.ToString()
        ]);
    }

    /// <summary>
    /// Decodes base64url and requires an exact byte length. Both bad encoding and a wrong length
    /// become an HttpRequestException naming the field, which VerifyIdentityRotationChain maps to
    /// false.
    /// </summary>
    private static byte[] DecodeFixed(string value, int length, string fieldName)
    {
        try
        {
            var raw = SecureHttpProtocol.DecodeBase64Url(value);
            if (raw.Length != length) throw new FormatException();
            return raw;
        }
        catch (FormatException ex)
        {
            throw new HttpRequestException(fieldName + "格式无效", ex);
        }
    }

    /// <summary>
    /// Compares UTF-8 bytes; a null right side counts as an empty string. FixedTimeEquals returns
    /// false when the byte lengths differ.
    /// </summary>
    private static bool FixedTextEquals(string left, string? right)
    {
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(left),
            Encoding.UTF8.GetBytes(right ?? string.Empty));
    }
}
