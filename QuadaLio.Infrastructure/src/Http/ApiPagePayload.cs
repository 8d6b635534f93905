using System.Text.Json;

namespace QuadaLio.Infrastructure.Http;

/// <summary>
/// Reads the paged data shape {list, total, page, page_size, has_more} that the list endpoints
/// share. A missing or non-array list gives no items; missing paging values fall back to the
/// requested ones.
/// </summary>
internal static class ApiPagePayload
{
    public static T[] List<T>(JsonElement data, JsonSerializerOptions options, string name = "list")
    {
        var list = data;
        if (data.ValueKind == JsonValueKind.Object)
        {
            if (!data.TryGetProperty(name, out list))
            {
                return [];
            }
        }

        if (list.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        return (list.Deserialize<T?[]>(options) ?? [])
            .Where(item => item is not null)
            .Select(item => item!)
            .ToArray();
    }

    public static PaginationInfo Info(JsonElement data, int requestedPage, int requestedPageSize)
    {
        var page = Int(data, "page");
        var pageSize = Int(data, "page_size");
        bool? hasMore = null;
        if (data.ValueKind == JsonValueKind.Object
            && data.TryGetProperty("has_more", out var raw)
            && raw.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            hasMore = raw.GetBoolean();
        }

        return new PaginationInfo
        {
            Page = page is > 0 ? page.Value : requestedPage,
            PageSize = pageSize is > 0 ? pageSize.Value : requestedPageSize,
            Total = Math.Max(0, Int(data, "total") ?? 0),
            ExplicitHasMore = hasMore,
        };
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string; anything else is null.
    /// </summary>
    public static int? Int(JsonElement data, string name)
    {
        if (data.ValueKind != JsonValueKind.Object || !data.TryGetProperty(name, out var raw))
        {
            return null;
        }

        return raw.ValueKind switch
        {
            JsonValueKind.Number when raw.TryGetInt32(out var value) => value,
            JsonValueKind.String when int.TryParse(raw.GetString(), out var value) => value,
            _ => null
        };
    }
}
