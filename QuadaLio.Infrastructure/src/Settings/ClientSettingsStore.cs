using System.Security.Cryptography;
using System.Text.Json;
using QuadaLio.Infrastructure.Security;
using QuadaLio.Shared;

namespace QuadaLio.Infrastructure.Settings;

/// <summary>
/// Local client preferences: notifications, language and appearance. Mutable because the shell
/// edits one instance in place and saves it after a short debounce.
/// </summary>
public sealed class ClientNotificationSettings
{
    public bool IsSoundReminderEnabled { get; set; } = true;
    public string NotificationSoundFileName { get; set; } = string.Empty;
    public bool SystemNotificationsEnabled { get; set; } = true;
    public string NotificationPromptText { get; set; } = "你收到一条新消息";
    public bool ShowMessagePreview { get; set; } = true;
    public bool ShowUnreadBadge { get; set; } = true;
    public bool HideWindowWhenTakingScreenshot { get; set; }
    public string Language { get; set; } = "zh-Hans";
    public string ThemeMode { get; set; } = "system";
    public string SkinColor { get; set; } = "blue";
    public string FontSizeMode { get; set; } = "standard";
    public string FontFamilyMode { get; set; } = "system";
}

/// <summary>
/// Keeps the client settings of this instance in a protected file under the app data folder.
/// </summary>
public sealed class ClientSettingsStore
{
    private const string Purpose = "client-settings";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _path;
    private readonly SemaphoreSlim _saveGate = new(1, 1);

    public ClientSettingsStore()
    {
        Directory.CreateDirectory(AppRuntimePaths.AppDataDirectory);
        _path = Path.Combine(AppRuntimePaths.AppDataDirectory, "client-settings.smi");
    }

    /// <summary>
    /// A missing or unreadable file gives the defaults, so startup never fails on it.
    /// </summary>
    public ClientNotificationSettings Load()
    {
        try
        {
            return SecureLocalFileStore.ReadJson<ClientNotificationSettings>(_path, null, JsonOptions, Purpose)
                ?? new ClientNotificationSettings();
        }
        catch (Exception exception) when (exception is JsonException or CryptographicException or IOException)
        {
            return new ClientNotificationSettings();
        }
    }

    /// <summary>
    /// Saves run one at a time, so overlapping debounced saves cannot interleave their writes.
    /// </summary>
    public async Task SaveAsync(ClientNotificationSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        await _saveGate.WaitAsync(cancellationToken);
        try
        {
            await SecureLocalFileStore.WriteJsonAsync(_path, settings, JsonOptions, Purpose, cancellationToken);
        }
        finally
        {
            _saveGate.Release();
        }
    }
}
