/*
 * Tracks two sequence watermarks for message sync: AfterSequence, advanced by history pages, and
 * ExpectedSequence, the highest sequence seen so far, updated without locks.
 */
using System;
using System.Threading;

namespace QuadaLio.Infrastructure.Messages;

public sealed class MessageSyncProgress
{
    private long _expectedSequence;

    public MessageSyncProgress(long afterSequence)
    {
        // A negative starting sequence is clamped to 0.
        AfterSequence = Math.Max(0, afterSequence);
    }

    public long AfterSequence { get; private set; }

    public long ExpectedSequence => Interlocked.Read(ref _expectedSequence);

    public void Observe(long sequence)
    {
        // Compare-and-swap raises the value only upward. For example, with 5 stored, Observe(8)
        // stores 8, and if another thread stored 10 first, the retry sees 8 <= 10 and stops.
        while (true)
        {
            var current = ExpectedSequence;
            if (sequence <= current)
                break;

            if (Interlocked.CompareExchange(ref _expectedSequence, sequence, current) == current)
                break;
        }
    }

    public bool ApplyPage(HistoryMessagesPage page)
    {
        var previous = AfterSequence;
        // Takes the maximum of the page cursor and every parsable message sequence; unparsable
        // ones are skipped.
        AfterSequence = Math.Max(AfterSequence, page.NextSequence);

        foreach (var item in page.Messages)
        {
            if (long.TryParse(item.ConversationSeq, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var seq))
            {
                AfterSequence = Math.Max(AfterSequence, seq);
            }
        }

        // True only when the page moved AfterSequence forward.
        return AfterSequence > previous;
    }
}
