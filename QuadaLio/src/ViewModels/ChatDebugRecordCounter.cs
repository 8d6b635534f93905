namespace QuadaLio.ViewModels;

/// <summary>按 messageId 集合计算「调试中的聊天记录」总条数。</summary>
internal static class ChatDebugRecordCounter
{
    /// <summary>
    /// 统计 messageId 个数，跳过 history-end-tip 锚点以及 <c>ai-stream-</c> / <c>ai-stream:</c> 开头的合成占位 id —— 它们都不是真实的聊天记录。
    /// </summary>
    internal static int Count(IEnumerable<string> messageIds)
    {
        var n = 0;
        foreach (var id in messageIds)
        {
            // Ordinal comparison keeps the prefix match culture-independent; a null id would throw
            // here, so callers must pass non-null ids.
            if (id == "history-end-tip" || id.StartsWith("ai-stream-", StringComparison.Ordinal) || id.StartsWith("ai-stream:", StringComparison.Ordinal)) continue;
            n++;
        }

        return n;
    }
}
