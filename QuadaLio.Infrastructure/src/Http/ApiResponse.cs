using System.Text.Json.Serialization;

namespace QuadaLio.Infrastructure.Http;

/// <summary>
/// The server's JSON envelope: a business code (0 means success), an optional message and the
/// payload.
/// </summary>
public sealed class ApiResponse<T>
{
    [JsonPropertyName("code")]
    public int Code { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("data")]
    public T? Data { get; set; }
}

/// <summary>
/// One page of a list with its paging information; page types of the services derive from it.
/// </summary>
public class PagedResult<T>
{
    public IReadOnlyList<T> Items { get; init; } = Array.Empty<T>();

    public PaginationInfo PageInfo { get; init; } = PaginationInfo.Empty;

    public bool HasMore => PageInfo.HasMore(Items.Count);
}
