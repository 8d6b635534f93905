/*
 * Builds and checks the client side of a signed, encrypted HTTP exchange. Requests are reduced to
 * newline-joined canonical text, which SignHmac signs. Responses are checked with an HMAC over
 * response authentication text or with an Ed25519 signature, then decrypted with AES-GCM against
 * canonical AAD and optionally zlib-unpacked. Each public version 2 and version 3 builder forwards
 * to one private builder; the versions differ only in the tag line and, for requests, a trailing
 * sequence line. DeriveSessionKeys feeds HKDF-SHA256 keys into these steps. Body hashing runs
 * inside a SecureHttpHashContext scope, so IsHashing reads true for the async flow while content
 * is copied.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace QuadaLio.Infrastructure.Http;

internal static class SecureHttpProtocol
{
    /// <summary>
    /// Version2 tags the older canonical formats; Version tags the newer ones. Which one applies is
    /// chosen by calling the plain or the V3 method, not by a parameter.
    /// </summary>
    public const string Version2 = "2";
    public const string Version = "3";

    public const string EncryptedContentType = "application/im-encrypted";

    public const string HeaderProtocol = "X-IM-Protocol";
    public const string HeaderKeyId = "X-IM-Key-ID";
    public const string HeaderSessionId = "X-IM-Session-ID";
    public const string HeaderRequestId = "X-IM-Request-ID";
    public const string HeaderNonce = "X-IM-Nonce";
    public const string HeaderTimestamp = "X-IM-Timestamp";
    public const string HeaderSequence = "X-IM-Sequence";
    public const string HeaderBodySha256 = "X-IM-Body-SHA256";
    public const string HeaderSignature = "X-IM-Signature";
    public const string HeaderResponseSignature = "X-IM-Response-Signature";
    public const string HeaderOriginalContentType = "X-IM-Original-Content-Type";
    public const string HeaderAcceptCompression = "X-IM-Accept-Compression";
    public const string ResponseCompression = "zlib-v1";

    // 复用现有服务端设备校验的兼容 Header；签名 canonical 只绑定签名已覆盖的设备 ID。
    public const string HeaderDeviceId = "X-Device-Id";
    public const string HeaderPlatform = "X-Platform";
    public const string HeaderAppVersion = "X-App-Version";

    /// <summary>
    /// Encodes without a BOM and throws on invalid bytes, so PercentDecode rejects escapes such as
    /// a lone "%FF" instead of turning them into U+FFFD.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Orders by UTF-8 bytes rather than UTF-16 code units; the two differ when supplementary
    /// characters, stored as surrogates D800-DFFF, meet characters from E000-FFFF.
    /// </summary>
    private static readonly IComparer<string> Utf8Comparer = new Utf8StringComparer();

    /// <summary>
    /// Holds the three 32-byte keys that DeriveSessionKeys produces, one per HKDF label.
    /// </summary>
    internal sealed record SessionKeys(
        byte[] RequestMac,
        byte[] ResponseEncryption,
        byte[] ResponseMac);

    /// <summary>
    /// 16 random bytes become 32 lowercase hex characters, which is exactly the form RequireHexId
    /// accepts.
    /// </summary>
    public static string NewHexId()
        => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// A null body hashes as the empty byte string. Otherwise the content is streamed into an
    /// incremental SHA-256 through HashWriteStream, so this method never holds the whole body. The
    /// result is unpadded Base64URL, 43 characters long.
    /// </summary>
    public static async Task<string> BodySha256Async(HttpContent? content, CancellationToken cancellationToken)
    {
        if (content is null)
            return Sha256Base64Url(Array.Empty<byte>());

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var sink = new HashWriteStream(hash);
        // The scope is disposed by the using statement even when the copy throws or is cancelled,
        // so the hashing depth is always restored.
        using (SecureHttpHashContext.Enter())
            await content.CopyToAsync(sink, cancellationToken);
        return Base64Url(hash.GetHashAndReset());
    }

    public static string Sha256Base64Url(ReadOnlySpan<byte> value)
        => Base64Url(SHA256.HashData(value));

    /// <summary>
    /// The header value is trimmed before hashing, and a null value hashes like the empty string.
    /// </summary>
    public static string TokenSha256(string authorization)
        => Sha256Base64Url(Encoding.UTF8.GetBytes((authorization ?? string.Empty).Trim()));

    /// <summary>
    /// Passes sequence 0, but the version 2 builder never adds a sequence line, so the value has no
    /// effect.
    /// </summary>
    public static string CanonicalRequest(
        string method,
        string encodedPath,
        string rawQuery,
        long timestampMs,
        string requestId,
        string nonce,
        string sessionId,
        string deviceId,
        string tokenSha256,
        string bodySha256)
        => CanonicalRequestForVersion(Version2, method, encodedPath, rawQuery, timestampMs, requestId,
            nonce, sessionId, deviceId, tokenSha256, bodySha256, sequence: 0);

    /// <summary>
    /// The sequence must be at least 1, or the shared builder throws.
    /// </summary>
    public static string CanonicalRequestV3(
        string method,
        string encodedPath,
        string rawQuery,
        long timestampMs,
        string requestId,
        string nonce,
        string sessionId,
        string deviceId,
        string tokenSha256,
        string bodySha256,
        long sequence)
        => CanonicalRequestForVersion(Version, method, encodedPath, rawQuery, timestampMs, requestId,
            nonce, sessionId, deviceId, tokenSha256, bodySha256, sequence);

    /// <summary>
    /// Each field becomes one line, so any field containing CR or LF could forge extra lines. Such
    /// fields are rejected, and the three IDs must each be 32 lowercase hex characters. The method
    /// is trimmed and upper-cased, so " get" signs as "GET". The timestamp must be positive.
    /// </summary>
    private static string CanonicalRequestForVersion(
        string version,
        string method,
        string encodedPath,
        string rawQuery,
        long timestampMs,
        string requestId,
        string nonce,
        string sessionId,
        string deviceId,
        string tokenSha256,
        string bodySha256,
        long sequence)
    {
        RequireHexId(requestId);
        RequireHexId(nonce);
        RequireHexId(sessionId);
        var normalizedMethod = (method ?? string.Empty).Trim().ToUpperInvariant();
        if (normalizedMethod.Length == 0 ||
            timestampMs <= 0 ||
            HasLineBreak(normalizedMethod) ||
            HasLineBreak(deviceId) ||
            HasLineBreak(tokenSha256) ||
            HasLineBreak(bodySha256))
        {
            throw new CryptographicException("安全请求参数无效");
        }

        // The line order is fixed and both sides must reproduce it byte for byte. A null device
        // ID, token hash or body hash becomes an empty line rather than being dropped.
        var lines = new List<string>
        {
            "IM-HTTP-V" + version,
            normalizedMethod,
            CanonicalPath(encodedPath),
            CanonicalQuery(rawQuery),
            timestampMs.ToString(CultureInfo.InvariantCulture),
            requestId,
            nonce,
            sessionId,
            (deviceId ?? string.Empty).Trim(),
            (tokenSha256 ?? string.Empty).Trim(),
            (bodySha256 ?? string.Empty).Trim()
        };
        // Only the version 3 tag appends the sequence as a twelfth line.
        if (version == Version)
        {
            if (sequence <= 0)
                throw new CryptographicException("安全请求序号无效");
            lines.Add(sequence.ToString(CultureInfo.InvariantCulture));
        }
        // Lines are joined with "\n" and no trailing newline.
        return JoinLines(lines.ToArray());
    }

    /// <summary>
    /// An empty path becomes "/". Literal backslashes and line breaks are rejected before decoding.
    /// After decoding, the path is re-encoded with uppercase hex; for example "/api/%e4%b8%ad"
    /// becomes "/api/%E4%B8%AD". A literal "+" in a path is not a space here, so "/a+b" becomes
    /// "/a%2Bb".
    /// </summary>
    public static string CanonicalPath(string rawPath)
    {
        var path = (rawPath ?? string.Empty).Trim();
        if (path.Length == 0) path = "/";
        if (!path.StartsWith('/') || path.Contains('\\') || HasLineBreak(path))
            throw new CryptographicException("安全请求路径无效");

        // HttpClient 传入的 RequestUri 已经过一次 URL 编码；再次解码才能按
        // 实际发送的 UTF-8 字节归一化中文等非 ASCII 字符。
        var decoded = PercentDecode(path, plusAsSpace: false);
        // Checked again after decoding, so an escaped backslash "%5C" is also rejected.
        if (decoded.Contains('\\'))
            throw new CryptographicException("安全请求路径无效");
        // Splitting happens after decoding, so "%2F" acts as a separator and comes back as "/".
        // The leading slash yields an empty first segment, which keeps the result starting with
        // "/".
        var segments = decoded.Split('/');
        // Dot segments are rejected in decoded form, so "%2E%2E" is refused as well.
        if (segments.Any(segment => segment == "." || segment == ".."))
            throw new CryptographicException("安全请求路径无效");
        return string.Join('/', segments.Select(PercentEncode));
    }

    /// <summary>
    /// A null or empty query gives an empty line. A ";" separator is refused. Keys and values are
    /// decoded with "+" as a space, grouped, sorted by UTF-8 bytes and re-encoded. For example,
    /// "b=2&amp;a=1&amp;a=%20x&amp;q=a+b" becomes "a=%20x&amp;a=1&amp;b=2&amp;q=a%20b". An item
    /// with no "=" gets an empty value ("flag" becomes "flag="), and an empty item from
    /// "&amp;&amp;" becomes "=", which sorts first.
    /// </summary>
    public static string CanonicalQuery(string rawQuery)
    {
        if (string.IsNullOrEmpty(rawQuery))
            return string.Empty;
        if (rawQuery.Contains(';') || HasLineBreak(rawQuery))
            throw new CryptographicException("安全请求查询参数无效");

        var parameters = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var item in rawQuery.Split('&'))
        {
            var separator = item.IndexOf('=');
            var key = PercentDecode(separator >= 0 ? item[..separator] : item, plusAsSpace: true);
            var value = PercentDecode(separator >= 0 ? item[(separator + 1)..] : string.Empty, plusAsSpace: true);
            if (!parameters.TryGetValue(key, out var values))
            {
                values = [];
                parameters[key] = values;
            }
            values.Add(value);
        }

        var normalized = new List<string>();
        // Duplicate key/value pairs are kept as separate entries, not merged.
        foreach (var key in parameters.Keys.OrderBy(value => value, Utf8Comparer))
        {
            // 同名多值在排序后形成确定顺序，两端不依赖字典或栈路由的排序依据。
            foreach (var value in parameters[key].OrderBy(item => item, Utf8Comparer))
                normalized.Add(PercentEncode(key) + "=" + PercentEncode(value));
        }
        return string.Join('&', normalized);
    }

    /// <summary>
    /// Rejects shared secrets shorter than 32 bytes. The same secret, salt and transcript go into
    /// each derivation, and only the label differs, so the three keys differ from one another.
    /// </summary>
    public static SessionKeys DeriveSessionKeys(byte[] sharedSecret, byte[] salt, byte[] transcript)
    {
        if (sharedSecret.Length < 32)
            throw new CryptographicException("X25519 共享密钥无效");
        return new SessionKeys(
            DeriveKey(sharedSecret, salt, transcript, "request-mac"),
            DeriveKey(sharedSecret, salt, transcript, "response-encryption"),
            DeriveKey(sharedSecret, salt, transcript, "response-mac"));
    }

    /// <summary>
    /// HMAC-SHA256 over the UTF-8 text, returned as 43-character unpadded Base64URL.
    /// </summary>
    public static string SignHmac(byte[] key, string text)
    {
        using var hmac = new HMACSHA256(key);
        return Base64Url(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>
    /// Both sides are compared as raw bytes in constant time. A signature that is not valid
    /// Base64URL fails in DecodeBase64Url with FormatException before any comparison.
    /// </summary>
    public static void VerifyHmac(byte[] key, string text, string encodedSignature)
    {
        var expected = DecodeBase64Url(SignHmac(key, text));
        var actual = DecodeBase64Url(encodedSignature);
        if (actual.Length != expected.Length ||
            !CryptographicOperations.FixedTimeEquals(actual, expected))
        {
            throw new CryptographicException("安全响应认证失败");
        }
    }

    public static string ResponseAuthenticationText(
        int statusCode,
        string requestId,
        string keyId,
        string nonce,
        string ciphertextSha256)
        => ResponseAuthenticationTextForVersion(
            Version2, statusCode, requestId, keyId, nonce, ciphertextSha256);

    public static string ResponseAuthenticationTextV3(
        int statusCode,
        string requestId,
        string keyId,
        string nonce,
        string ciphertextSha256)
        => ResponseAuthenticationTextForVersion(
            Version, statusCode, requestId, keyId, nonce, ciphertextSha256);

    /// <summary>
    /// The request ID and key ID must both be 32 lowercase hex characters, and the status must lie
    /// between 100 and 599. The nonce and ciphertext hash are only checked for line breaks and are
    /// used without trimming, so surrounding spaces change the text.
    /// </summary>
    private static string ResponseAuthenticationTextForVersion(
        string version,
        int statusCode,
        string requestId,
        string keyId,
        string nonce,
        string ciphertextSha256)
    {
        RequireHexId(requestId);
        RequireHexId(keyId);
        if (statusCode < 100 || statusCode > 599 ||
            HasLineBreak(nonce) || HasLineBreak(ciphertextSha256))
        {
            throw new CryptographicException("安全响应参数无效");
        }
        return JoinLines(
            "IM-HTTP-V" + version + "-RESPONSE",
            statusCode.ToString(CultureInfo.InvariantCulture),
            requestId,
            keyId,
            nonce,
            ciphertextSha256);
    }

    public static byte[] ResponseAad(
        string method,
        string encodedPath,
        int statusCode,
        string requestId,
        long timestampMs,
        string originalContentType)
        => ResponseAadForVersion(
            Version2, method, encodedPath, statusCode, requestId, timestampMs, originalContentType);

    public static byte[] ResponseAadV3(
        string method,
        string encodedPath,
        int statusCode,
        string requestId,
        long timestampMs,
        string originalContentType)
        => ResponseAadForVersion(
            Version, method, encodedPath, statusCode, requestId, timestampMs, originalContentType);

    /// <summary>
    /// Binds the normalised method, the canonical path, status, request ID, timestamp and trimmed
    /// original content type into the GCM associated data. A ciphertext presented under any other
    /// combination of these values fails tag verification.
    /// </summary>
    private static byte[] ResponseAadForVersion(
        string version,
        string method,
        string encodedPath,
        int statusCode,
        string requestId,
        long timestampMs,
        string originalContentType)
    {
        RequireHexId(requestId);
        var normalizedMethod = (method ?? string.Empty).Trim().ToUpperInvariant();
        if (normalizedMethod.Length == 0 || statusCode < 100 || statusCode > 599 ||
            timestampMs <= 0 || HasLineBreak(originalContentType))
        {
            throw new CryptographicException("安全响应参数无效");
        }

        var aad = JoinLines(
            "IM-HTTP-V" + version + "-AAD",
            normalizedMethod,
            CanonicalPath(encodedPath),
            statusCode.ToString(CultureInfo.InvariantCulture),
            requestId,
            timestampMs.ToString(CultureInfo.InvariantCulture),
            (originalContentType ?? string.Empty).Trim());
        return Encoding.UTF8.GetBytes(aad);
    }

    /// <summary>
    /// The decoded ciphertext carries a 16-byte tag at its end. For example, 48 decoded bytes give
    /// 32 plaintext bytes plus the tag. The key must be 32 bytes (AES-256) and the nonce 12 bytes.
    /// A tag mismatch makes AesGcm.Decrypt throw a CryptographicException.
    /// </summary>
    public static byte[] DecryptResponse(
        byte[] key,
        string encodedNonce,
        string encodedCiphertext,
        byte[] aad)
    {
        var nonce = DecodeBase64Url(encodedNonce);
        var concatenated = DecodeBase64Url((encodedCiphertext ?? string.Empty).Trim());
        if (key.Length != 32 || nonce.Length != 12 || concatenated.Length < 16)
            throw new CryptographicException("安全响应密钥或随机数无效");
        var ciphertextLength = concatenated.Length - 16;
        var plaintext = new byte[ciphertextLength];
        using var gcm = new AesGcm(key, 16);
        gcm.Decrypt(nonce, concatenated.AsSpan(0, ciphertextLength), concatenated.AsSpan(ciphertextLength), plaintext, aad);
        return DecodeResponsePayload(plaintext);
    }

    /// <summary>
    /// Takes the ciphertext and tag as raw bytes instead of Base64URL. An uninitialized plaintext
    /// buffer is enough, because Decrypt either fills every byte or throws.
    /// </summary>
    public static byte[] DecryptResponseV3(
        byte[] key,
        string encodedNonce,
        byte[] encrypted,
        byte[] aad)
    {
        var nonce = DecodeBase64Url(encodedNonce);
        if (key.Length != 32 || nonce.Length != 12 || encrypted.Length < 16)
            throw new CryptographicException("安全响应密钥或随机数无效");
        var ciphertextLength = encrypted.Length - 16;
        var plaintext = GC.AllocateUninitializedArray<byte>(ciphertextLength);
        using var gcm = new AesGcm(key, 16);
        gcm.Decrypt(
            nonce,
            encrypted.AsSpan(0, ciphertextLength),
            encrypted.AsSpan(ciphertextLength),
            plaintext,
            aad);
        return DecodeResponsePayload(plaintext);
    }

    /// <summary>
    /// Payloads without the 8-byte marker are returned unchanged. A marked payload is read as the
    /// marker, a 4-byte big-endian uncompressed length at offset 8, and a zlib stream from offset
    /// 12.
    /// </summary>
    public static byte[] DecodeResponsePayload(byte[] payload)
    {
        var magic = "IMZLIB01"u8;
        // 旧版服务端或无需压缩的响应仍使用原始内层载荷。
        if (payload.Length < magic.Length || !payload.AsSpan(0, magic.Length).SequenceEqual(magic))
            return payload;
        // A payload that carries the marker but is 8 to 11 bytes long has no room for the length
        // field.
        if (payload.Length < 12)
            throw new InvalidDataException("安全响应压缩格式无效");
        // The checked cast turns a declared length above int.MaxValue into an OverflowException.
        // The bounds then limit output to the range 256 bytes to 16 MiB.
        var expectedLength = checked((int)BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(8, 4)));
        if (expectedLength < 256 || expectedLength > 16 * 1024 * 1024)
            throw new InvalidDataException("安全响应解压大小无效");
        using var compressed = new MemoryStream(payload, 12, payload.Length - 12, false);
        using var zlib = new ZLibStream(compressed, CompressionMode.Decompress);
        var decompressed = GC.AllocateUninitializedArray<byte>(expectedLength);
        var total = 0;
        // Read may return fewer bytes than requested, so the loop keeps reading until the buffer
        // is full or the stream ends.
        while (total < decompressed.Length)
        {
            var read = zlib.Read(decompressed, total, decompressed.Length - total);
            if (read == 0) break;
            total += read;
        }
        // A short result fails, for example 900 bytes against a declared 1000. Extra decompressed
        // data past the declared length also fails, because ReadByte must report end of stream.
        if (total != expectedLength || zlib.ReadByte() != -1)
            throw new InvalidDataException("安全响应解压长度不匹配");
        return decompressed;
    }

    /// <summary>
    /// The public key must be 32 bytes and the signature 64 bytes before BouncyCastle verifies the
    /// whole payload. Both a size mismatch and a failed check raise the same exception.
    /// </summary>
    public static void VerifyEd25519(byte[] publicKey, byte[] payload, string encodedSignature)
    {
        var signature = DecodeBase64Url(encodedSignature);
        if (publicKey.Length != Ed25519PublicKeyParameters.KeySize ||
            signature.Length != Ed25519PrivateKeyParameters.SignatureSize)
        {
            throw new CryptographicException("服务端身份签名无效");
        }
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey));
        verifier.BlockUpdate(payload, 0, payload.Length);
        if (!verifier.VerifySignature(signature))
            throw new CryptographicException("服务端身份签名无效");
    }

    /// <summary>
    /// Converts standard Base64 to the URL alphabet and drops padding. For example, 32 bytes give
    /// 44 characters with one "=", trimmed to 43.
    /// </summary>
    public static string Base64Url(ReadOnlySpan<byte> value)
        => Convert.ToBase64String(value)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    /// <summary>
    /// Null decodes to an empty array. A length of 4n+1 can never be valid Base64, so it is
    /// refused. Other lengths are padded back up; for example, "abc" becomes "abc=".
    /// </summary>
    public static byte[] DecodeBase64Url(string value)
    {
        var normalized = (value ?? string.Empty).Trim().Replace('-', '+').Replace('_', '/');
        if (normalized.Length % 4 == 1)
            throw new FormatException("Base64URL 长度无效");
        normalized = normalized.PadRight(normalized.Length + ((4 - normalized.Length % 4) % 4), '=');
        return Convert.FromBase64String(normalized);
    }

    /// <summary>
    /// Accepts only lowercase hex, so uppercase IDs are refused.
    /// </summary>
    public static void RequireHexId(string value)
    {
        if (value is null || value.Length != 32 || value.Any(ch => ch is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
            throw new CryptographicException("安全请求编号无效");
    }

    /// <summary>
    /// The HKDF info is the label bytes, one zero byte from array initialisation, then the
    /// transcript; the zero byte separates the label from the transcript. The output is always 32
    /// bytes.
    /// </summary>
    private static byte[] DeriveKey(byte[] sharedSecret, byte[] salt, byte[] transcript, string label)
    {
        var info = Encoding.UTF8.GetBytes("garterex-im/http-v2/" + label);
        var combined = new byte[info.Length + 1 + transcript.Length];
        Buffer.BlockCopy(info, 0, combined, 0, info.Length);
        Buffer.BlockCopy(transcript, 0, combined, info.Length + 1, transcript.Length);
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 32, salt, combined);
    }

    /// <summary>
    /// Keeps the RFC 3986 unreserved characters and escapes every other UTF-8 byte with uppercase
    /// hex. For example, space becomes "%20" and "中" becomes "%E4%B8%AD".
    /// </summary>
    private static string PercentEncode(string value)
    {
        var builder = new StringBuilder(value.Length + 8);
        const string hex = "0123456789ABCDEF";
        foreach (var b in Encoding.UTF8.GetBytes(value))
        {
            var unreserved = b is (>= (byte)'A' and <= (byte)'Z') or
                (>= (byte)'a' and <= (byte)'z') or (>= (byte)'0' and <= (byte)'9') or
                (byte)'-' or (byte)'.' or (byte)'_' or (byte)'~';
            if (unreserved)
            {
                builder.Append((char)b);
            }
            else
            {
                builder.Append('%').Append(hex[b >> 4]).Append(hex[b & 0x0f]);
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Collects bytes first. Literal runs are appended as UTF-8, and each %XX is appended as one
    /// raw byte. The whole buffer is then decoded strictly, so a character split across escapes,
    /// such as "%E4%B8%AD", is rebuilt correctly.
    /// </summary>
    private static string PercentDecode(string value, bool plusAsSpace)
    {
        if (value.Length == 0) return string.Empty;
        var writer = new ArrayBufferWriter<byte>(value.Length);
        var segmentStart = 0;
        for (var index = 0; index < value.Length; index++)
        {
            if (value[index] == '%' || (plusAsSpace && value[index] == '+'))
            {
                // The literal text before the escape is flushed first to keep the bytes in order.
                AppendUtf8(writer, value.AsSpan(segmentStart, index - segmentStart));
                if (value[index] == '+')
                {
                    writer.GetSpan(1)[0] = (byte)' ';
                    writer.Advance(1);
                    segmentStart = index + 1;
                    continue;
                }
                // Needs two characters after "%". For example, a trailing "%4" is rejected.
                if (index + 2 >= value.Length ||
                    !byte.TryParse(value.AsSpan(index + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var decoded))
                {
                    throw new CryptographicException("安全请求 URL 编码无效");
                }
                writer.GetSpan(1)[0] = decoded;
                writer.Advance(1);
                // Skips the two hex digits; the next literal run starts after them.
                index += 2;
                segmentStart = index + 1;
            }
        }
        AppendUtf8(writer, value.AsSpan(segmentStart));
        return StrictUtf8.GetString(writer.WrittenSpan);
    }

    /// <summary>
    /// Reserves the worst-case UTF-8 size but advances only by the bytes actually written.
    /// </summary>
    private static void AppendUtf8(ArrayBufferWriter<byte> writer, ReadOnlySpan<char> value)
    {
        if (value.IsEmpty) return;
        var maximum = StrictUtf8.GetMaxByteCount(value.Length);
        var destination = writer.GetSpan(maximum);
        var written = StrictUtf8.GetBytes(value, destination);
        writer.Advance(written);
    }

    /// <summary>
    /// For null, the null-conditional gives null, and null &gt;= 0 is false, so null counts as
    /// having no line break.
    /// </summary>
    private static bool HasLineBreak(string? value)
        => value?.IndexOfAny(['\r', '\n']) >= 0;

    private static string JoinLines(params string[] lines)
        => string.Join('\n', lines);

    /// <summary>
    /// Null sorts as the empty string, so it comes before any non-empty value.
    /// </summary>
    private sealed class Utf8StringComparer : IComparer<string>
    {
        public int Compare(string? left, string? right)
        {
            var leftBytes = Encoding.UTF8.GetBytes(left ?? string.Empty);
            var rightBytes = Encoding.UTF8.GetBytes(right ?? string.Empty);
            return leftBytes.AsSpan().SequenceCompareTo(rightBytes);
        }
    }

    /// <summary>
    /// A write-only sink that feeds each written block into the supplied hash. It does not dispose
    /// the hash; BodySha256Async owns and disposes it.
    /// </summary>
    private sealed class HashWriteStream : Stream
    {
        private IncrementalHash? _hash;

        public HashWriteStream(IncrementalHash hash) => _hash = hash;
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Flush() { }
        public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public override void Write(byte[] buffer, int offset, int count)
            => _hash!.AppendData(buffer, offset, count);

        public override void Write(ReadOnlySpan<byte> buffer)
            => _hash!.AppendData(buffer);

        /// <summary>
        /// Hashing completes synchronously, so the task returned is already complete.
        /// </summary>
        public override ValueTask WriteAsync(
            ReadOnlyMemory<byte> buffer,
            CancellationToken cancellationToken = default)
        {
            _hash!.AppendData(buffer.Span);
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Reading, seeking and length are unsupported; CopyToAsync only needs writes.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
            => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin)
            => throw new NotSupportedException();

        public override void SetLength(long value)
            => throw new NotSupportedException();
    }
}

/// <summary>
/// Tracks a hashing depth in an AsyncLocal, so the value follows the async flow that called Enter.
/// Nested scopes increase the count, and IsHashing stays true until every scope is disposed.
/// </summary>
internal static class SecureHttpHashContext
{
    private static readonly AsyncLocal<int> Depth = new();

    public static bool IsHashing => Depth.Value > 0;

    public static IDisposable Enter()
    {
        // Enter is not async, so the increment stays visible in the caller's flow after Enter
        // returns.
        Depth.Value++;
        return new Scope();
    }

    private sealed class Scope : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            // A second Dispose does nothing, so a scope decrements the depth at most once.
            if (_disposed) return;
            _disposed = true;
            // The floor of zero keeps the depth from going negative.
            SecureHttpHashContext.Depth.Value = Math.Max(0, SecureHttpHashContext.Depth.Value - 1);
        }
    }
}
