/*
 * Context page around an anchor message: its id, sequence, index, and whether more messages lie
 * before or after.
 */
namespace QuadaLio.Infrastructure.Messages;

public sealed class MessageContextPage : HistoryMessagesPage
{
    public string AnchorMessageId { get; init; } = "";
    public string AnchorSeq { get; init; } = "";
    public int AnchorIndex { get; init; }
    public bool HasMoreBefore { get; init; }
    public bool HasMoreAfter { get; init; }
}
