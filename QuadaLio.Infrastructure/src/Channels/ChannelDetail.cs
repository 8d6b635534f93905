/*
 * Describes a channel's detail view: the channel, an optional subscription, counts as strings, and
 * init-only extras.
 */
using System;
using System.Text.Json.Serialization;

namespace QuadaLio.Infrastructure.Channels;

public sealed record ChannelDetail(
    ChannelInfo Channel,
    ChannelSubscription? Subscription,
    string Subscribers,
    string Unread)
{
    public ChannelGreeting? GreetingMessage { get; init; }

    /// <summary>
    /// Starts as an empty array, so an absent preview reads as empty rather than null.
    /// </summary>
    public ChannelMember[] MemberPreview { get; init; } = Array.Empty<ChannelMember>();

    public bool MembersHasMore { get; init; }

    public string QrScope { get; init; } = "";
}
