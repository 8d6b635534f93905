/*
 * Decides whether a realtime business-state event should be applied, tracking per-key version
 * numbers for one account at a time under a single lock. Switching account wipes every tracked
 * version. Unversioned events pass untracked, while versioned ones pass only when strictly newer
 * than their key's stored version.
 */
using System.Globalization;

namespace QuadaLio.Infrastructure.Realtime;

public sealed class BusinessStateEventGate
{
    private const int MaxTrackedKeys = 512;

    private readonly Dictionary<string, (ulong Version, long SeenAt)> _versions = new(StringComparer.Ordinal);
    private string _account = string.Empty;

    public bool Accept(string account, string recipient, string key, string version, long now)
    {
        lock (_versions)
        {
            if (string.IsNullOrEmpty(account)) return false;
            if (_account != account)
            {
                _account = account;
                _versions.Clear();
            }
            if (!string.IsNullOrEmpty(recipient) && recipient != account) return false;
            if (string.IsNullOrEmpty(version)) return true;
            // Unlike the check above, a versioned event needs the recipient to equal the account,
            // so an empty recipient fails here. The version must be plain digits above zero: "42"
            // passes, but "+42" and "0" fail.
            if (recipient != account || string.IsNullOrEmpty(key) || key.Length > 128 || version.Length > 20 ||
                !ulong.TryParse(version, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) || parsed == 0)
                return false;

            // Entries whose SeenAt lags now by more than 86400000 are dropped first, so a key
            // unseen that long accepts any version again.
            var stale = _versions.Where(item => now - item.Value.SeenAt > 86400000).Select(item => item.Key).ToArray();
            foreach (var item in stale) _versions.Remove(item);
            if (_versions.TryGetValue(key, out var existing) && parsed <= existing.Version) return false;
            // Eviction runs only for a new key when 512 keys are already held, removing the entry
            // with the smallest SeenAt.
            if (!_versions.ContainsKey(key) && _versions.Count >= MaxTrackedKeys)
            {
                string? oldestKey = null;
                long oldest = long.MaxValue;
                foreach (var item in _versions)
                {
                    if (item.Value.SeenAt >= oldest) continue;
                    oldestKey = item.Key;
                    oldest = item.Value.SeenAt;
                }
                if (oldestKey is not null) _versions.Remove(oldestKey);
            }
            _versions[key] = (parsed, now);
            return true;
        }
    }
}
