/*
 * Persists endpoint settings as an encrypted JSON file in the shared app-data directory and
 * replaces a plain legacy JSON file. Load hands both paths to SecureLocalFileStore, then hands
 * every non-blank URL it finds to HttpSecurityPinStore for pin migration. Save writes the new file
 * and then deletes the legacy one. SaveResolved builds a settings object from a resolved config
 * before saving it.
 */
using System.Text.Json;
using QuadaLio.Shared;
using QuadaLio.Infrastructure.Security;
using System.Security.Cryptography;
using QuadaLio.Infrastructure.Http;

namespace QuadaLio.Infrastructure.Runtime;

public sealed class EndpointSettingsStore
{
    private const string FileName = "endpoint-settings.smi";
    private const string LegacyFileName = "endpoint-settings.json";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _settingsPath;
    private readonly string _legacySettingsPath;

    public EndpointSettingsStore()
    {
        var config = AppRuntimePaths.SharedAppDataDirectory;
        // The directory is created here so later reads and writes can assume it exists.
        Directory.CreateDirectory(config);
        _settingsPath = Path.Combine(config, FileName);
        _legacySettingsPath = Path.Combine(config, LegacyFileName);
    }

    public EndpointSettings Load()
    {
        // With neither file on disk, defaults are returned without touching the secure store.
        if (!File.Exists(_settingsPath) && !File.Exists(_legacySettingsPath))
        {
            return new EndpointSettings();
        }

        try
        {
            var settings = SecureLocalFileStore.ReadJson<EndpointSettings>(_settingsPath, _legacySettingsPath, JsonOptions, "endpoint-settings")
                ?? new EndpointSettings();
            MigrateLegacySecurityPins(settings);
            return settings;
        }
        catch (JsonException)
        {
            // Unparsable JSON clears both files, so the next Load starts from defaults instead of
            // failing again.
            Clear();
            return new EndpointSettings();
        }
        catch (CryptographicException)
        {
            return new EndpointSettings();
        }
        catch (IOException)
        {
            return new EndpointSettings();
        }
    }

    public void Save(EndpointSettings settings)
    {
        SecureLocalFileStore.WriteJson(_settingsPath, settings, JsonOptions, "endpoint-settings");
        // The legacy file is removed only after the write returns, so a throwing write leaves the
        // old settings readable.
        SecureLocalFileStore.Delete(_legacySettingsPath);
    }

    public void SaveResolved(string entryUrl, RuntimeEndpointConfig config, string[] bootstrapApiList)
    {
        Save(new EndpointSettings
        {
            BootstrapEntryUrl = entryUrl.Trim(),
            LastGoodApiBaseUrl = config.BootstrapApiBaseUrl,
            BootstrapApiList = bootstrapApiList,
            CurrentEndpoint = RuntimeEndpointRegistry.Normalize(config)
        });
    }

    public void Clear()
    {
        SecureLocalFileStore.Delete(_settingsPath, _legacySettingsPath);
    }

    private static void MigrateLegacySecurityPins(EndpointSettings settings)
    {
        // The API list, last good URL and both current-endpoint URLs are merged, with blank values
        // filtered out.
        var urls = settings.BootstrapApiList
            .Concat([settings.LastGoodApiBaseUrl, settings.CurrentEndpoint?.ApiBaseUrl ?? string.Empty, settings.CurrentEndpoint?.BootstrapApiBaseUrl ?? string.Empty])
            .Where(value => !string.IsNullOrWhiteSpace(value));
        HttpSecurityPinStore.MigrateLegacyPins(settings.BootstrapEntryUrl, urls);
    }
}

public sealed class EndpointSettings
{
    public string BootstrapEntryUrl { get; init; } = string.Empty;
    public string LastGoodApiBaseUrl { get; init; } = string.Empty;
    public string[] BootstrapApiList { get; init; } = Array.Empty<string>();
    public RuntimeEndpointConfig? CurrentEndpoint { get; init; }
}
