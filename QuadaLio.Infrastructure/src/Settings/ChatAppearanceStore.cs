using System.Security.Cryptography;
using System.Text.Json;
using QuadaLio.Infrastructure.Security;
using QuadaLio.Shared;

namespace QuadaLio.Infrastructure.Settings;

/// <summary>
/// Chat look of one account: bubble palette, wallpaper background, the stored photo file name for
/// a photo wallpaper and the two custom bubble colours (#RRGGBB).
/// </summary>
public sealed record ChatAppearanceSettings(
    string Palette,
    string Background,
    string Photo,
    string CustomMine,
    string CustomPeer);

/// <summary>
/// One protected settings file per account, with wallpaper photos kept beside it.
/// </summary>
public sealed class ChatAppearanceStore
{
    private const string Purpose = "chat-appearance";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private static string RootDirectory => Path.Combine(AppRuntimePaths.AppDataDirectory, "chat-appearance");

    public ChatAppearanceSettings Load(string userId)
    {
        var path = SettingsPath(userId);
        try
        {
            var settings = SecureLocalFileStore.ReadJson<ChatAppearanceSettings>(path, null, JsonOptions, Purpose);
            if (settings is not null)
            {
                // Fields missing from an older file read as null; they become the defaults.
                return new ChatAppearanceSettings(
                    settings.Palette ?? "default",
                    settings.Background ?? "default",
                    settings.Photo ?? string.Empty,
                    settings.CustomMine ?? string.Empty,
                    settings.CustomPeer ?? string.Empty);
            }
        }
        catch (Exception exception) when (exception is JsonException or CryptographicException or IOException)
        {
        }

        return new ChatAppearanceSettings("default", "default", string.Empty, string.Empty, string.Empty);
    }

    public Task SaveAsync(string userId, ChatAppearanceSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return SecureLocalFileStore.WriteJsonAsync(SettingsPath(userId), settings, JsonOptions, Purpose);
    }

    /// <summary>
    /// Null when no photo name is set. Only the file name part of the stored name is used, so a
    /// stored value cannot point outside the account folder.
    /// </summary>
    public string? PhotoPath(string userId, string? photo)
    {
        var fileName = Path.GetFileName((photo ?? string.Empty).Trim());
        return string.IsNullOrWhiteSpace(fileName)
            ? null
            : Path.Combine(AccountDirectory(userId), fileName);
    }

    public void DeletePhoto(string userId, string? photo)
    {
        var path = PhotoPath(userId, photo);
        try
        {
            if (path is not null && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static string SettingsPath(string userId)
        => Path.Combine(AccountDirectory(userId), "chat-appearance.smi");

    /// <summary>
    /// The account folder name keeps letters, digits, '-' and '_' only; a blank id uses "default".
    /// </summary>
    private static string AccountDirectory(string userId)
    {
        var safe = new string((userId ?? string.Empty).Trim().Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_').ToArray());
        var directory = Path.Combine(RootDirectory, string.IsNullOrWhiteSpace(safe) ? "default" : safe);
        Directory.CreateDirectory(directory);
        return directory;
    }
}
