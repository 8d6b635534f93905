/*
 * Keeps the remembered login accounts, each with its password, in a file in the shared app data
 * directory written through SecureLocalFileStore. A second, .json path is also passed to the
 * reader. Load serves display and returns an empty list instead of throwing on damaged files.
 * SaveOrUpdateAsync and DeleteAsync run one at a time behind a semaphore: each re-reads through
 * LoadForWrite, changes the list, and rewrites it with SaveCoreAsync, which then deletes the .json
 * file. Normalize runs on every read and write. It drops blank entries, merges accounts that
 * differ only in case or surrounding spaces (keeping the newest), sorts newest first and caps the
 * list at 20.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using QuadaLio.Infrastructure.Security;
using QuadaLio.Shared;

namespace QuadaLio.Infrastructure.Auth;

public sealed class RememberedLoginAccount
{
    public string Account { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
    public DateTimeOffset UpdatedAt { get; init; }
}

public sealed class RememberedLoginAccountState
{
    public RememberedLoginAccount[] Accounts { get; init; } =
        Array.Empty<RememberedLoginAccount>();
}

public sealed class RememberedLoginAccountStore
{
    /// <summary>
    /// This cap is applied twice on a save: once inside Normalize and again by SaveCoreAsync's
    /// Take.
    /// </summary>
    private const int MaxAccountCount = 20;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly string _storePath;
    private readonly string _legacyStorePath;
    /// <summary>
    /// A single permit serializes the two async writers. Load does not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public RememberedLoginAccountStore()
    {
        var directory = AppRuntimePaths.SharedAppDataDirectory;
        Directory.CreateDirectory(directory);
        _storePath = Path.Combine(
            directory,
            "remembered-login-accounts.smi");
        _legacyStorePath = Path.Combine(directory, "remembered-login-accounts.json");
    }

    public IReadOnlyList<RememberedLoginAccount> Load()
    {
        // When neither file exists, an empty list is returned without calling the store.
        if (!File.Exists(_storePath) && !File.Exists(_legacyStorePath))
        {
            return Array.Empty<RememberedLoginAccount>();
        }

        try
        {
            var state = SecureLocalFileStore.ReadJson<RememberedLoginAccountState>(
                _storePath,
                _legacyStorePath,
                JsonOptions,
                "remembered-login-accounts");
            return Normalize(state?.Accounts);
        }
        catch (JsonException)
        {
            // Unparsable content is deleted at both paths, so later loads start empty.
            Clear();
            return Array.Empty<RememberedLoginAccount>();
        }
        catch (CryptographicException)
        {
            // 跨设备读取到无法解密的本地保存文件时维持原文件不动,
            // 不让登录页因为单份坏文件阻断启动，也避免误删需要人工核对的文件。
            return Array.Empty<RememberedLoginAccount>();
        }
        catch (IOException)
        {
            // IO errors, such as a locked file, leave both files as they are.
            return Array.Empty<RememberedLoginAccount>();
        }
    }

    public async Task SaveOrUpdateAsync(
        string account,
        string password,
        CancellationToken cancellationToken = default)
    {
        var normalizedAccount = NormalizeAccount(account);
        // A blank account or an empty password is ignored without error.
        if (string.IsNullOrWhiteSpace(normalizedAccount) || string.IsNullOrEmpty(password))
        {
            return;
        }

        // If this wait is cancelled it throws before the try, so Release is never called for a
        // permit that was not taken.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The list is re-read inside the gate so concurrent saves do not drop each other's
            // entries. A file that cannot be read is kept as it is rather than replaced by a partial
            // list.
            var loaded = LoadForWrite();
            if (loaded is null)
            {
                return;
            }

            var accounts = loaded.ToList();
            // The match ignores case, so logging in as "Bob" replaces a stored "bob". The old
            // entry is removed and the new one is put at index 0, and its UtcNow timestamp also
            // keeps it first after Normalize sorts.
            var existingIndex = accounts.FindIndex(item =>
                string.Equals(item.Account, normalizedAccount, StringComparison.OrdinalIgnoreCase));
            var nextAccount = new RememberedLoginAccount
            {
                Account = normalizedAccount,
                Password = password,
                UpdatedAt = DateTimeOffset.UtcNow,
            };
            if (existingIndex >= 0)
            {
                accounts.RemoveAt(existingIndex);
            }

            accounts.Insert(0, nextAccount);
            await SaveCoreAsync(accounts, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DeleteAsync(string account, CancellationToken cancellationToken = default)
    {
        var normalizedAccount = NormalizeAccount(account);
        if (string.IsNullOrWhiteSpace(normalizedAccount))
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var loaded = LoadForWrite();
            if (loaded is null)
            {
                return;
            }

            // Removes every case-insensitive match. Deleting an account that is not stored still
            // rewrites the file.
            var accounts = loaded
                .Where(item => !string.Equals(
                    item.Account,
                    normalizedAccount,
                    StringComparison.OrdinalIgnoreCase))
                .ToList();
            await SaveCoreAsync(accounts, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task SaveCoreAsync(
        IEnumerable<RememberedLoginAccount> accounts,
        CancellationToken cancellationToken)
    {
        var state = new RememberedLoginAccountState
        {
            Accounts = Normalize(accounts).Take(MaxAccountCount).ToArray(),
        };
        await SecureLocalFileStore.WriteJsonAsync(
            _storePath,
            state,
            JsonOptions,
            "remembered-login-accounts",
            cancellationToken);
        // The .json file is removed only after the write returns, so a write that throws leaves it
        // in place.
        SecureLocalFileStore.Delete(_legacyStorePath);
    }

    private void Clear()
    {
        // Deletes both the current file and the .json file.
        SecureLocalFileStore.Delete(_storePath, _legacyStorePath);
    }

    /// <summary>
    /// Like Load, but returns null when an existing file cannot be read. A file that cannot be
    /// decrypted holds no account usable here, so it is still replaced.
    /// </summary>
    private IReadOnlyList<RememberedLoginAccount>? LoadForWrite()
    {
        if (!File.Exists(_storePath) && !File.Exists(_legacyStorePath))
        {
            return Array.Empty<RememberedLoginAccount>();
        }

        try
        {
            var state = SecureLocalFileStore.ReadJson<RememberedLoginAccountState>(
                _storePath,
                _legacyStorePath,
                JsonOptions,
                "remembered-login-accounts");
            return Normalize(state?.Accounts);
        }
        catch (JsonException)
        {
            Clear();
            return Array.Empty<RememberedLoginAccount>();
        }
        catch (CryptographicException)
        {
            return Array.Empty<RememberedLoginAccount>();
        }
        catch (IOException)
        {
            // A null result makes both callers return without writing, so the unreadable file is
            // not overwritten.
            return null;
        }
    }

    private static IReadOnlyList<RememberedLoginAccount> Normalize(
        IEnumerable<RememberedLoginAccount>? accounts)
    {
        if (accounts is null)
        {
            return Array.Empty<RememberedLoginAccount>();
        }

        // Example: entries "Amy" dated Monday and " amy " dated Tuesday fall into one group. The
        // Tuesday entry wins and is stored with Account "amy": trimmed, with its own casing kept.
        return accounts
            .Where(item =>
                !string.IsNullOrWhiteSpace(item.Account) &&
                !string.IsNullOrEmpty(item.Password))
            .GroupBy(
                item => NormalizeAccount(item.Account),
                StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var latest = group
                    .OrderByDescending(item => item.UpdatedAt)
                    .First();
                return new RememberedLoginAccount
                {
                    Account = NormalizeAccount(latest.Account),
                    Password = latest.Password,
                    UpdatedAt = latest.UpdatedAt == default
                        ? DateTimeOffset.UtcNow
                        : latest.UpdatedAt,
                };
            })
            .OrderByDescending(item => item.UpdatedAt)
            .Take(MaxAccountCount)
            .ToArray();
    }

    /// <summary>
    /// Only trims; case is kept, and the comparisons elsewhere ignore it.
    /// </summary>
    private static string NormalizeAccount(string? account) =>
        (account ?? string.Empty).Trim();
}
