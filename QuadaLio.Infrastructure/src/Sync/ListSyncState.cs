using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuadaLio.Infrastructure.Sync;

/// <summary>
/// One domain's synced list ("sessions" or "friends") with its sync position. Items and Rows are
/// two views of the same rows: a snapshot sets Items in server order, a delta sets Rows by ID, and
/// each view is derived from the other on first read (derived Items are ordered by ID). Only the
/// metadata is stored as JSON; rows, deletions and the last page's changes live beside it.
/// </summary>
public sealed record ListSyncState
{
    private IReadOnlyList<JsonElement>? _items;
    private ImmutableDictionary<string, JsonElement>? _rows;

    public string Domain { get; init; } = string.Empty;

    public IReadOnlyList<JsonElement> Items
    {
        get => _items ??= (_rows ?? ImmutableDictionary<string, JsonElement>.Empty)
            .OrderBy(x => x.Key, StringComparer.Ordinal)
            .Select(x => x.Value)
            .ToArray();
        init
        {
            _items = value;
            _rows = null;
        }
    }

    [JsonIgnore]
    public ImmutableDictionary<string, JsonElement> Rows
    {
        get
        {
            if (_rows is not null) return _rows;
            var builder = ImmutableDictionary.CreateBuilder<string, JsonElement>(StringComparer.Ordinal);
            foreach (var item in _items ?? []) builder[ListSyncProtocol.Id(item, Domain)] = item;
            return _rows = builder.ToImmutable();
        }
        init
        {
            _rows = value;
            _items = null;
        }
    }

    [JsonIgnore]
    public ImmutableDictionary<string, JsonElement> Deletions { get; init; } =
        ImmutableDictionary.Create<string, JsonElement>(StringComparer.Ordinal);

    public bool Legacy { get; init; }
    public bool BootstrapComplete { get; init; }
    public bool DeltaCaughtUp { get; init; }
    public string Cursor { get; init; } = string.Empty;
    public string AppliedRevision { get; init; } = "0";
    public string UnreadRevision { get; init; } = "0";
    public string? TotalUnread { get; init; }

    /// <summary>Raised on every commit, so observers can drop older publications.</summary>
    public long Version { get; init; }

    /// <summary>Raised only when rows changed; equal values mean equal rows.</summary>
    public long DataVersion { get; init; }

    /// <summary>DataVersion the Changes apply to; set by delta pages only.</summary>
    public long BaseDataVersion { get; init; }

    /// <summary>The changes of the delta page that made this state, null for full lists.</summary>
    [JsonIgnore]
    public IReadOnlyList<JsonElement>? Changes { get; init; }

    [JsonIgnore]
    public int ItemCount => _rows?.Count ?? Items.Count;
}
