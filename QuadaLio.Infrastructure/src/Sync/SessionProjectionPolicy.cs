/*
 * Pure rules for keeping a local session entry after deletion and for detecting local state ahead
 * of the server.
 */
namespace QuadaLio.Infrastructure.Sync;

public static class SessionProjectionPolicy
{
    public static bool PreserveAfterDelete(
        long liveSeq, long committedSeq, long? deletedThroughSeq, bool hasPendingSend)
        => hasPendingSend || liveSeq > (deletedThroughSeq ?? committedSeq);
    public static bool HasOverlay(long localSeq, long localReadSeq, long serverSeq, long serverReadSeq)
        => localSeq > serverSeq || localReadSeq > serverReadSeq;
}
