using Avalonia.Controls.Templates;

namespace QuadaLio.Controls;

/// <summary>
/// Wraps the message body built by BodyTemplate with the channel comments row.
/// </summary>
public sealed partial class ChannelMessageBodyTemplate : IDataTemplate
{
    public IDataTemplate? BodyTemplate { get; set; }
}
