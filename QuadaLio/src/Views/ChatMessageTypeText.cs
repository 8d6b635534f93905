namespace QuadaLio.Views;

/// <summary>Chat message type codes the views compare against.</summary>
internal static class ChatMessageTypeText
{
    public const int Video = 5;
}
