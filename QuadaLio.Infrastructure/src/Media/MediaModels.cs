using System.Text.Json.Serialization;
using QuadaLio.Infrastructure.Users;

namespace QuadaLio.Infrastructure.Media;

/// <summary>
/// Pixel size read from a local image.
/// </summary>
public sealed record ImageMetadata(int Width, int Height);

/// <summary>
/// An uploaded file as the upload endpoints return it. The Display members pick the first value
/// the server filled.
/// </summary>
public sealed class UploadedMediaResult
{
    [JsonPropertyName("id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("name")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Name { get; set; } = string.Empty;
    [JsonPropertyName("file_name")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string FileName { get; set; } = string.Empty;
    [JsonPropertyName("path")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Path { get; set; } = string.Empty;
    [JsonPropertyName("url")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Url { get; set; } = string.Empty;
    [JsonPropertyName("thumb_url")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string ThumbUrl { get; set; } = string.Empty;
    [JsonPropertyName("mime_type")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string MimeType { get; set; } = string.Empty;
    /// <summary>
    /// Reads as 0 when absent.
    /// </summary>
    [JsonPropertyName("size")] public long Size { get; set; }

    [JsonIgnore] public string DisplayUrl => First(Url, Path);
    [JsonIgnore] public string DisplayThumbUrl => First(ThumbUrl, Url, Path);
    /// <summary>
    /// After the name fields, this falls back to the last path segment of DisplayUrl. A URL ending
    /// in "/a/b.png" gives "b.png"; if DisplayUrl is empty, Id is used.
    /// </summary>
    [JsonIgnore] public string DisplayTitle => First(Name, FileName, System.IO.Path.GetFileName(DisplayUrl), Id);

    /// <summary>
    /// Whitespace-only values are skipped, and the chosen value is trimmed. If every value is
    /// blank, the result is an empty string.
    /// </summary>
    private static string First(params string[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
}
