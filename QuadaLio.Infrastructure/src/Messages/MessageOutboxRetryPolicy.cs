/*
 * Doubles 1 s per failure, clamped at 4, capped at 15 s.
 */
using System;

namespace QuadaLio.Infrastructure.Messages;

public static class MessageOutboxRetryPolicy
{
    public static TimeSpan Delay(int previousFailures) =>
        TimeSpan.FromSeconds(Math.Min(15d, 1 << Math.Clamp(previousFailures, 0, 4)));
}
