/*
 * History page built on PagedResult. Messages aliases Items, with group info, the peer's last read
 * sequence and the next sequence added.
 */
using System.Collections.Generic;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Groups;

namespace QuadaLio.Infrastructure.Messages;

public class HistoryMessagesPage : PagedResult<HistoryMessageItem>
{
    public IReadOnlyList<HistoryMessageItem> Messages => Items;
    public GroupListItem? GroupInfo { get; init; }
    public long PeerLastReadSeq { get; init; }
    public long NextSequence { get; init; }
}
