/*
 * Deduplicates incoming conversation events by remembering, for each conversation cache key, the
 * highest sequence number seen so far. IsIncomingConversationEventAlreadyKnown checks a parsed
 * sequence against that map and records newer ones through RememberConversationKnownSeq. For
 * events without a sequence, it falls back to a timestamp comparison during the startup window.
 */
namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel
{
    private void RememberConversationKnownSeq(string key, long sequence)
    {
        // Blank keys and non-positive sequences are ignored, so zero never enters the map.
        if (string.IsNullOrWhiteSpace(key) || sequence <= 0)
        {
            return;
        }

        // Only moves forward: with 7 stored, remembering 5 keeps 7.
        _knownConversationSeqByConversation[key] = _knownConversationSeqByConversation.TryGetValue(key, out var current)
            ? Math.Max(current, sequence)
            : sequence;
    }

    private void RememberConversationKnownSeq(ConversationItemViewModel conversation, long sequence)
    {
        RememberConversationKnownSeq(GetConversationCacheKey(conversation), sequence);
    }

    private bool IsIncomingConversationEventAlreadyKnown(
        ConversationItemViewModel conversation,
        string? conversationSeq,
        long sendTimestamp)
    {
        var eventSeq = ParseConversationSeq(conversationSeq);
        // Only a positive parsed sequence takes the sequence path; anything else falls through to
        // the timestamp check.
        if (eventSeq > 0)
        {
            var key = GetConversationCacheKey(conversation);
            // Equal counts as known. With 5 stored, event 5 is a duplicate and event 7 is recorded
            // and reported as new.
            if (_knownConversationSeqByConversation.TryGetValue(key, out var knownSeq) && eventSeq <= knownSeq)
            {
                return true;
            }

            RememberConversationKnownSeq(key, eventSeq);
            return false;
        }

        // Before the startup deadline, an event no newer than the conversation's latest timestamp
        // is treated as already seen; both timestamps must be positive.
        if (DateTimeOffset.UtcNow <= _startupUnreadDedupUntilUtc
            && sendTimestamp > 0
            && conversation.LatestTimestamp > 0
            && sendTimestamp <= conversation.LatestTimestamp)
        {
            return true;
        }

        return false;
    }

    public void ShowUserMessage(string message)
    {
        if (!string.IsNullOrWhiteSpace(message))
        {
            _showToast(message.Trim());
        }
    }
}
