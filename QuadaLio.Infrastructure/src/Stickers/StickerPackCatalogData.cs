/*
 * Holds a sticker pack catalog response, whose JSON "list" array maps to a list of catalog items.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuadaLio.Infrastructure.Stickers;

/// <summary>表情包目录响应数据。</summary>
public sealed class StickerPackCatalogData
{
    [JsonPropertyName("list")]
    public List<StickerPackCatalogItem> List { get; set; } = [];
}
