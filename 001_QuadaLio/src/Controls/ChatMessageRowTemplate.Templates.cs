using Avalonia.Controls.Templates;

namespace QuadaLio.Controls;

/// <summary>
/// The body layouts the selector picks from, one per kind of message; set from resources.
/// </summary>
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

/// <summary>
/// RowTemplate builds the row around a "MessageBody" content control; BodyTemplate fills it.
/// </summary>
public sealed partial class ChatMessageRowTemplate
{
    public IDataTemplate? RowTemplate { get; set; }
    public IDataTemplate? BodyTemplate { get; set; }
}
