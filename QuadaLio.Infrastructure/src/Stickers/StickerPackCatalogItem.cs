/*
 * Binds one sticker-pack catalog entry from JSON: the id, name, version and cover URL strings go
 * through the flexible string converter, while sort and total_count bind as plain integers.
 */
using System.Text.Json.Serialization;
using FlexibleStringJsonConverter = QuadaLio.Infrastructure.Users.FlexibleStringJsonConverter;

namespace QuadaLio.Infrastructure.Stickers;

/// <summary>One sticker pack of the catalog; Version changes when the pack's stickers change.</summary>
public sealed class StickerPackCatalogItem
{
    [JsonPropertyName("id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("name")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Version is nullable. It is the value IsPackInstalled and DownloadPackAsync compare against
    /// or send to the server.
    /// </summary>
    [JsonPropertyName("version")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string? Version { get; set; }
    [JsonPropertyName("cover_url")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string CoverUrl { get; set; } = string.Empty;
    [JsonPropertyName("sort")] public int Sort { get; set; }
    [JsonPropertyName("total_count")] public int TotalCount { get; set; }
}
