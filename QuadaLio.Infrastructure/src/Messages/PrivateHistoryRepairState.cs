/*
 * Immutable progress of a private history repair: sequence bounds, a completion flag and scanned
 * rows, which default to zero.
 */
namespace QuadaLio.Infrastructure.Messages;

public sealed record PrivateHistoryRepairState(
    long BeforeSequence,
    long FloorSequence,
    long ClearSequence,
    bool Complete,
    long ScannedRows = 0);
