/*
 * Sealed positional records hold channel data: paged result types carry an int Protocol, item
 * arrays, a HasMore flag and nullable string cursors, while ChannelEvent and ChannelChange hold
 * single entries.
 */
namespace QuadaLio.Infrastructure.Channels;

/// <summary>
/// Record equality compares array members by reference, so two instances holding equal posts in
/// separate arrays are not equal.
/// </summary>
public sealed record ChannelHistory(
    int Protocol,
    ChannelPost[] Messages,
    bool HasMore,
    string? NextBefore,
    string? PostSeq,
    string? EventSeq,
    ChannelSubscription? Subscription);

public sealed record ChannelEvent(
    string ChannelId,
    string EventSeq,
    string PostSeq,
    string ContentVersion,
    string Kind);

public sealed record ChannelEvents(
    int Protocol,
    ChannelEvent[] Events,
    ChannelPost[] Messages,
    string? NextCursor,
    string? EventSeq,
    string? PostSeq,
    bool HasMore);

public sealed record ChannelSubscriptions(
    int Protocol,
    ChannelSubscription[] List,
    ChannelInfo[] Channels,
    bool HasMore,
    string? NextBefore,
    string? BaseRevision);

/// <summary>
/// Revision is nullable, so callers must handle a change that carries no revision.
/// </summary>
public sealed record ChannelChange(
    string ChannelId,
    bool Removed,
    string? Revision);
