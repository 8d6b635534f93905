using Avalonia.Controls.Templates;

namespace QuadaLio.Controls;

public sealed partial class ExpressionSectionTemplateSelector : IDataTemplate
{
    public IDataTemplate? EmptyTemplate { get; set; }
    public IDataTemplate? EmojiTemplate { get; set; }
    public IDataTemplate? MineTemplate { get; set; }
    public IDataTemplate? StickerPackTemplate { get; set; }
}
