/*
 * Replays queued outbox messages while the connection lasts. It repeatedly loads a batch through
 * load and replays each item in order. On the first failure it waits a backoff from
 * MessageOutboxRetryPolicy, then reloads instead of going on with the rest of that batch. It stops
 * when a load returns no items, the connection drops or cancellation is requested.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuadaLio.Infrastructure.Messages;

public static class MessageOutboxReplayPump
{
    public static async Task DrainAsync(
        Func<CancellationToken, Task<IReadOnlyList<LocalMessageOutboxItem>>> load,
        Func<LocalMessageOutboxItem, CancellationToken, Task<bool>> replay,
        Func<bool> connected,
        CancellationToken cancellationToken,
        Func<TimeSpan, CancellationToken, Task>? wait = null)
    {
        // Each pass reloads, so items sent by a previous pass are not replayed unless load returns
        // them again.
        while (connected() && !cancellationToken.IsCancellationRequested)
        {
            var items = await load(cancellationToken).ConfigureAwait(false);
            if (items.Count == 0)
                return;
            foreach (var item in items)
            {
                if (!connected() || cancellationToken.IsCancellationRequested)
                    return;
                // A false result ends this batch: the delay grows with item.AttemptCount, e.g. 2
                // failures wait 4 s.
                if (!await replay(item, cancellationToken).ConfigureAwait(false))
                {
                    if (!connected() || cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    var delay = MessageOutboxRetryPolicy.Delay(item.AttemptCount);
                    if (wait is null)
                    {
                        // Default wait adds 0–249 ms of random jitter; cancellation during it
                        // surfaces as the exception Task.Delay throws.
                        await Task.Delay(
                                delay + TimeSpan.FromMilliseconds(System.Random.Shared.Next(250)),
                                cancellationToken)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        await wait(delay, cancellationToken).ConfigureAwait(false);
                    }
                    // Leaves the batch so the next pass reloads fresh state, retrying the failed
                    // item first if load still returns it first.
                    break;
                }
            }
        }
    }
}
