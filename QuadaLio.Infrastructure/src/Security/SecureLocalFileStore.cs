/*
 * Stores text and JSON in local files encrypted with AES-GCM, using a key derived from
 * LocalSecretProvider's secret and a purpose string. Reading migrates files as it goes: a plain
 * file, a file at the legacy path, or a file that opens only with the old format version or an old
 * secret is rewritten in the current format. Writes go to a ".tmp" file that then replaces the
 * target. The purpose feeds both the key and the additional data, so a file written for one
 * purpose cannot be read with another.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuadaLio.Shared;

namespace QuadaLio.Infrastructure.Security;

public static class SecureLocalFileStore
{
    /// <summary>
    /// File layout: these 11 ASCII bytes, one version byte, a 12-byte nonce, a 16-byte tag, then
    /// ciphertext as long as the plaintext. For example, 5 plaintext bytes make a 45-byte file.
    /// </summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("SMIANIMSEC1");
    /// <summary>
    /// A version 1 key also embeds one of these identities, so reading a version 1 file tries both.
    /// </summary>
    private static readonly string[] LegacyEncryptionIdentities =
    [
        "com.impc.desktop",
        "com.garterex.im"
    ];
    private const byte LegacyVersion = 1;
    private const byte Version = 2;
    private const string StableScope = "garterex-im-pc";
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>
    /// Returns default when neither file exists. Decryption and deserialization errors propagate to
    /// the caller.
    /// </summary>
    public static T? ReadJson<T>(string path, string? legacyPath, JsonSerializerOptions options, string purpose)
    {
        if (!TryReadPlainBytes(path, legacyPath, purpose, out var plainBytes))
        {
            return default;
        }

        return JsonSerializer.Deserialize<T>(plainBytes, options);
    }

    public static string ReadText(string path, string? legacyPath, string purpose)
    {
        if (!TryReadPlainBytes(path, legacyPath, purpose, out var plainBytes))
        {
            return string.Empty;
        }

        return Encoding.UTF8.GetString(plainBytes).Trim();
    }

    public static void WriteJson<T>(string path, T value, JsonSerializerOptions options, string purpose)
    {
        var plainBytes = JsonSerializer.SerializeToUtf8Bytes(value, options);
        WritePlainBytes(path, plainBytes, purpose);
    }

    public static async Task WriteJsonAsync<T>(
        string path,
        T value,
        JsonSerializerOptions options,
        string purpose,
        CancellationToken cancellationToken = default)
    {
        var plainBytes = JsonSerializer.SerializeToUtf8Bytes(value, options);
        await WritePlainBytesAsync(path, plainBytes, purpose, cancellationToken);
    }

    public static void WriteText(string path, string value, string purpose)
    {
        WritePlainBytes(path, Encoding.UTF8.GetBytes(value), purpose);
    }

    /// <summary>
    /// Blank paths, missing files and delete errors are skipped, so callers may pass paths that do
    /// not exist.
    /// </summary>
    public static void Delete(params string[] paths)
    {
        foreach (var path in paths)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                continue;
            }

            try
            {
                File.Delete(path);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The main path wins over the legacy path. The legacy file is read only when the main file is
    /// missing; it is then encrypted into the main path and deleted.
    /// </summary>
    private static bool TryReadPlainBytes(string path, string? legacyPath, string purpose, out byte[] plainBytes)
    {
        if (File.Exists(path))
        {
            var fileBytes = File.ReadAllBytes(path);
            if (IsEncrypted(fileBytes))
            {
                plainBytes = Decrypt(fileBytes, purpose, out var shouldRewrite);
                if (shouldRewrite)
                {
                    WritePlainBytes(path, plainBytes, purpose);
                }

                return true;
            }

            // A file without the header, including any file shorter than 40 bytes, is taken as
            // plaintext. It is returned as-is and encrypted in place.
            plainBytes = fileBytes;
            WritePlainBytes(path, plainBytes, purpose);
            return true;
        }

        if (!string.IsNullOrWhiteSpace(legacyPath) && File.Exists(legacyPath))
        {
            plainBytes = File.ReadAllBytes(legacyPath);
            WritePlainBytes(path, plainBytes, purpose);
            Delete(legacyPath);
            return true;
        }

        plainBytes = Array.Empty<byte>();
        return false;
    }

    private static void WritePlainBytes(string path, byte[] plainBytes, string purpose)
    {
        // Writing to ".tmp" and then moving it over the target means an interrupted write leaves
        // the old file whole rather than truncated.
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? AppRuntimePaths.AppDataDirectory);
        var encrypted = Encrypt(plainBytes, purpose);
        var tempPath = path + ".tmp";
        File.WriteAllBytes(tempPath, encrypted);
        File.Move(tempPath, path, overwrite: true);
    }

    private static async Task WritePlainBytesAsync(
        string path,
        byte[] plainBytes,
        string purpose,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? AppRuntimePaths.AppDataDirectory);
        var encrypted = Encrypt(plainBytes, purpose);
        var tempPath = path + ".tmp";
        // Only the write observes the cancellation token; once the write completes, the move is
        // not cancelled.
        await File.WriteAllBytesAsync(tempPath, encrypted, cancellationToken);
        File.Move(tempPath, path, overwrite: true);
    }

    private static bool IsEncrypted(ReadOnlySpan<byte> bytes)
    {
        // Needs at least the 40-byte header (11 + 1 + 12 + 16), so empty plaintext written by
        // Encrypt is 40 bytes, passes this check, and is decrypted like any other file.
        return bytes.Length >= Magic.Length + 1 + NonceSize + TagSize &&
               bytes[..Magic.Length].SequenceEqual(Magic);
    }

    private static byte[] Encrypt(byte[] plainBytes, string purpose)
    {
        var nonce = new byte[NonceSize];
        // A fresh random nonce on each write keeps nonces from repeating under the same derived
        // key. New files always use version 2 key derivation.
        RandomNumberGenerator.Fill(nonce);
        var cipherBytes = new byte[plainBytes.Length];
        var tag = new byte[TagSize];
        using var aesGcm = new AesGcm(DeriveKey(LocalSecretProvider.GetOrCreateSecret(), purpose), TagSize);
        aesGcm.Encrypt(
            nonce,
            plainBytes,
            cipherBytes,
            tag,
            BuildAdditionalData(purpose));

        var payload = new byte[Magic.Length + 1 + NonceSize + TagSize + cipherBytes.Length];
        var offset = 0;
        Buffer.BlockCopy(Magic, 0, payload, offset, Magic.Length);
        offset += Magic.Length;
        payload[offset++] = Version;
        Buffer.BlockCopy(nonce, 0, payload, offset, NonceSize);
        offset += NonceSize;
        Buffer.BlockCopy(tag, 0, payload, offset, TagSize);
        offset += TagSize;
        Buffer.BlockCopy(cipherBytes, 0, payload, offset, cipherBytes.Length);
        return payload;
    }

    private static byte[] Decrypt(byte[] encryptedBytes, string purpose, out bool shouldRewrite)
    {
        if (!IsEncrypted(encryptedBytes))
        {
            throw new CryptographicException("本地加密文件格式不正确");
        }

        var offset = Magic.Length;
        var version = encryptedBytes[offset++];
        if (version is not LegacyVersion and not Version)
        {
            throw new CryptographicException("本地加密文件版本不支持");
        }

        var nonce = encryptedBytes.AsSpan(offset, NonceSize);
        offset += NonceSize;
        var tag = encryptedBytes.AsSpan(offset, TagSize);
        offset += TagSize;
        var cipherBytes = encryptedBytes.AsSpan(offset);

        // When the current secret opens the file, only a version 1 file needs rewriting. A file
        // that opens only with a legacy secret is always rewritten, which moves it to the current
        // secret.
        if (TryDecryptWithSecretAndCompatibleIdentity(
                LocalSecretProvider.GetOrCreateSecret(),
                purpose,
                version,
                nonce,
                cipherBytes,
                tag,
                out var decrypted))
        {
            shouldRewrite = version != Version;
            return decrypted;
        }

        foreach (var legacySecret in LocalSecretProvider.ResolveLegacySecrets())
        {
            if (TryDecryptWithSecretAndCompatibleIdentity(
                    legacySecret,
                    purpose,
                    version,
                    nonce,
                    cipherBytes,
                    tag,
                    out decrypted))
            {
                shouldRewrite = true;
                return decrypted;
            }
        }

        // DeviceIdentityStore catches this exception, deletes the file and creates a new id.
        throw new CryptographicException("本地加密文件无法解密");
    }

    private static bool TryDecryptWithSecretAndCompatibleIdentity(
        byte[] secretBytes,
        string purpose,
        byte version,
        ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> cipherBytes,
        ReadOnlySpan<byte> tag,
        out byte[] plainBytes)
    {
        // Version 2 ignores the identity. Version 1 tries each legacy identity, because both its
        // key and its additional data embed the identity.
        if (version != LegacyVersion)
        {
            return TryDecryptWithSecret(secretBytes, purpose, version, null, nonce, cipherBytes, tag, out plainBytes);
        }

        foreach (var identity in LegacyEncryptionIdentities.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (TryDecryptWithSecret(secretBytes, purpose, version, identity, nonce, cipherBytes, tag, out plainBytes))
            {
                return true;
            }
        }

        plainBytes = Array.Empty<byte>();
        return false;
    }

    private static bool TryDecryptWithSecret(
        byte[] secretBytes,
        string purpose,
        byte version,
        string? legacyIdentity,
        ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> cipherBytes,
        ReadOnlySpan<byte> tag,
        out byte[] plainBytes)
    {
        // A wrong key, a wrong purpose or altered bytes fail the tag check. That failure is thrown
        // as a CryptographicException and turned into false here.
        plainBytes = new byte[cipherBytes.Length];
        try
        {
            using var aesGcm = new AesGcm(DeriveKey(secretBytes, purpose, version, legacyIdentity), TagSize);
            aesGcm.Decrypt(nonce, cipherBytes, tag, plainBytes, BuildAdditionalData(purpose, version, legacyIdentity));
            return true;
        }
        catch (CryptographicException)
        {
            plainBytes = Array.Empty<byte>();
            return false;
        }
    }

    private static byte[] DeriveKey(
        byte[] secretBytes,
        string purpose,
        byte version = Version,
        string? legacyIdentity = null)
    {
        // The key is the SHA-256 hash of the secret bytes followed by the UTF-8 scope, which gives
        // 32 bytes for AES-256. The purpose is trimmed, so " device-id " and "device-id" derive
        // the same key. The version 1 scope includes the user and machine names, so those files
        // open only under the same names.
        var normalizedPurpose = purpose.Trim();
        var identity = string.IsNullOrWhiteSpace(legacyIdentity)
            ? "com.impc.desktop"
            : legacyIdentity.Trim();
        var derivationScope = version == LegacyVersion
            ? $"{identity}|{Environment.UserName}|{Environment.MachineName}|{normalizedPurpose}"
            : $"{StableScope}|{normalizedPurpose}|v{Version}";
        var scopeBytes = Encoding.UTF8.GetBytes(derivationScope);
        var material = new byte[secretBytes.Length + scopeBytes.Length];
        Buffer.BlockCopy(secretBytes, 0, material, 0, secretBytes.Length);
        Buffer.BlockCopy(scopeBytes, 0, material, secretBytes.Length, scopeBytes.Length);
        return SHA256.HashData(material);
    }

    private static byte[] BuildAdditionalData(string purpose, byte version = Version, string? legacyIdentity = null)
    {
        // Additional data is authenticated but not encrypted, and it must match byte for byte on
        // decryption. For version 2 and the purpose "device-id" it is the stable scope followed by
        // "|secure-local-file|device-id|v2".
        var identity = version == LegacyVersion
            ? string.IsNullOrWhiteSpace(legacyIdentity) ? "com.impc.desktop" : legacyIdentity.Trim()
            : StableScope;
        return Encoding.UTF8.GetBytes($"{identity}|secure-local-file|{purpose.Trim()}|v{version}");
    }
}
