using Avalonia.Controls.Templates;

namespace QuadaLio.Controls;

// The template slots of the message and expression templates; markup or the template
// dictionaries fill them, and Build picks among them.

public sealed partial class ChatMessageBodyTemplateSelector : IDataTemplate
{
    public IDataTemplate? StandardTemplate { get; set; }
    public IDataTemplate? MediaTemplate { get; set; }
    public IDataTemplate? VoiceTemplate { get; set; }
    public IDataTemplate? FileTemplate { get; set; }
    public IDataTemplate? RedPacketTemplate { get; set; }
    public IDataTemplate? TransferTemplate { get; set; }
    public IDataTemplate? CardTemplate { get; set; }
    public IDataTemplate? CallTemplate { get; set; }
    public IDataTemplate? ForwardBundleTemplate { get; set; }
    public IDataTemplate? GomokuTemplate { get; set; }
    public IDataTemplate? NoticeCardTemplate { get; set; }
}

public sealed partial class ChatMessageRowTemplate
{
    /// <summary>Builds the row; it must hold a ContentControl named MessageBody.</summary>
    public IDataTemplate? RowTemplate { get; set; }

    /// <summary>Set as the MessageBody's content template.</summary>
    public IDataTemplate? BodyTemplate { get; set; }
}

public sealed partial class ChannelMessageBodyTemplate : IDataTemplate
{
    public IDataTemplate? BodyTemplate { get; set; }
}

public sealed partial class ExpressionSectionTemplateSelector : IDataTemplate
{
    public IDataTemplate? EmptyTemplate { get; set; }
    public IDataTemplate? EmojiTemplate { get; set; }
    public IDataTemplate? MineTemplate { get; set; }
    public IDataTemplate? StickerPackTemplate { get; set; }
}
