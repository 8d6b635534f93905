/*
 * Chooses which data template renders an expression section. For a render state it uses the
 * Section string; for the shell view model it uses the section visibility flags. When the matching
 * template is unset, or nothing matches, it falls back to EmptyTemplate. Build returns null when
 * even that fallback is null.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using QuadaLio.ViewModels;

namespace QuadaLio.Controls;

public sealed partial class ExpressionSectionTemplateSelector
{
    public Control? Build(object? param)
    {
        switch (param)
        {
            case ExpressionSectionRenderState state:
                // The null-conditional means a null template yields a null control instead of
                // throwing.
                return SelectTemplate(state)?.Build(state);
            case ShellViewModel shell:
                return SelectTemplate(shell)?.Build(shell);
            default:
                // Any other input, including null, is passed unchanged to the empty template.
                return EmptyTemplate?.Build(param);
        }
    }

    public bool Match(object? data)
    {
        return data is ShellViewModel or ExpressionSectionRenderState;
    }

    private IDataTemplate? SelectTemplate(ExpressionSectionRenderState state)
    {
        // Matching is exact and case-sensitive, so "Emoji" falls to EmptyTemplate.
        return state.Section switch
        {
            "emoji" => EmojiTemplate ?? EmptyTemplate,
            "mine" => MineTemplate ?? EmptyTemplate,
            "pack" => StickerPackTemplate ?? EmptyTemplate,
            _ => EmptyTemplate
        };
    }

    private IDataTemplate? SelectTemplate(ShellViewModel shell)
    {
        // The checks run in a fixed priority: if several flags are true, emoji wins over mine, and
        // mine wins over the sticker pack.
        if (shell.IsEmojiSectionVisible)
        {
            return EmojiTemplate ?? EmptyTemplate;
        }

        if (shell.IsMineSectionVisible)
        {
            return MineTemplate ?? EmptyTemplate;
        }

        if (shell.IsStickerPackSectionVisible)
        {
            return StickerPackTemplate ?? EmptyTemplate;
        }

        return EmptyTemplate;
    }
}
