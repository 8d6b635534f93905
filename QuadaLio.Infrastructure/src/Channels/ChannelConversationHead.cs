/*
 * Pairs each channel with its optional subscription and session, and a wrapper adds a protocol
 * number to the list.
 */
namespace QuadaLio.Infrastructure.Channels;

public sealed record ChannelConversationHead(
    ChannelInfo Channel,
    ChannelSubscription? Subscription,
    ChannelConversation? Session);

public sealed record ChannelConversationHeads(
    int Protocol,
    ChannelConversationHead[] List);
