namespace QuadaLio.ViewModels;

/// <summary>
/// Chat type numbers of a conversation (1 private, 2 group).
/// </summary>
internal static class ConversationChatType
{
    public const int Group = 2;
}
