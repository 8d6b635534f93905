/*
 * Carries the id of a message to scroll to plus a one-shot result: the handler calls Complete, and
 * the raiser awaits Completion to learn whether it succeeded.
 */
using System;
using System.Threading.Tasks;

namespace QuadaLio.ViewModels;

public sealed class MessageScrollTargetEventArgs : EventArgs
{
    private readonly TaskCompletionSource<bool> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public MessageScrollTargetEventArgs(string messageId)
    {
        MessageId = messageId;
    }

    public string MessageId { get; }
    public Task<bool> Completion => _completion.Task;

    public void Complete(bool success)
    {
        // Only the first call sets the result, and later calls are ignored.
        _completion.TrySetResult(success);
    }
}
