/*
 * Decides whether a paged file list has more items, preferring the server's flag, then page
 * arithmetic, then a full-page guess.
 */
namespace QuadaLio.Infrastructure.Http;

/// <summary>
/// 文件列表分页信息
/// </summary>
public sealed class PaginationInfo
{
    /// <summary>空分页信息，用于无数据场景。</summary>
    public static PaginationInfo Empty { get; } = new();

    /// <summary>当前页码</summary>
    public int Page { get; init; }

    /// <summary>每页条数</summary>
    public int PageSize { get; init; }

    /// <summary>总数量</summary>
    public int Total { get; init; }

    /// <summary>服务端显式提供的more字段，优先级在本地计算之上</summary>
    public bool? ExplicitHasMore { get; init; }

    /// <summary>是否还有更多数据，优先使用服务端显式返回的more字段</summary>
    public bool HasMore(int currentItemCount)
    {
        if (ExplicitHasMore.HasValue)
            return ExplicitHasMore.Value;

        // Example: page 2, size 20, total 45 gives 40 < 45, so true; page 3 gives 60, so false.
        if (Page > 0 && PageSize > 0 && Total > 0)
            return Page * PageSize < Total;

        // A full page suggests more; Empty always yields false since its PageSize is 0.
        return PageSize > 0 && currentItemCount >= PageSize;
    }
}
