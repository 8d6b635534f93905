/*
 * Maps the server's snake_case update response onto init-only properties. Strings default to empty
 * when a key is absent, and IsMandatory is computed here and left out of serialization.
 */
using System.Text.Json.Serialization;

namespace QuadaLio.Infrastructure.Updates;

public sealed class VersionRelease
{
    [JsonPropertyName("has_update")]
    public bool HasUpdate { get; init; }
    [JsonPropertyName("version_name")]
    public string VersionName { get; init; } = "";
    [JsonPropertyName("version_code")]
    public string VersionCode { get; init; } = "";
    [JsonPropertyName("build_version")]
    public string BuildVersion { get; init; } = "";
    [JsonPropertyName("internal_version")]
    public long InternalVersion { get; init; }
    [JsonPropertyName("release_notes")]
    public string ReleaseNotes { get; init; } = "";
    [JsonPropertyName("download_url")]
    public string DownloadUrl { get; init; } = "";
    [JsonPropertyName("update_mode")]
    public string UpdateMode { get; init; } = "";
    [JsonPropertyName("force_update")]
    public bool ForceUpdate { get; init; }
    /// <summary>
    /// Mandatory only when an update exists and either force_update is true or update_mode equals
    /// "force" in any casing; for example has_update false with force_update true gives false.
    /// </summary>
    [JsonIgnore]
    public bool IsMandatory => HasUpdate && (ForceUpdate || string.Equals(UpdateMode, "force", StringComparison.OrdinalIgnoreCase));
}
