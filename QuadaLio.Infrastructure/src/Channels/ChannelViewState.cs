
/*
 * Immutable snapshot of a channel view's data, paging and error state.
 */
namespace QuadaLio.Infrastructure.Channels;

/// <summary>
/// Defaults to loading, with no data and a Before cursor of "0".
/// </summary>
public sealed record ChannelViewState(ChannelDetail? Detail = null, ChannelReplica? Replica = null, bool Loading = true, bool HasMore = false, string Before = "0", bool Denied = false, string Error = "");
