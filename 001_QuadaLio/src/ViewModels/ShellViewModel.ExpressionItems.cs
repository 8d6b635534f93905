using System;
using System.Collections.Generic;
using System.Linq;
using QuadaLio.Controls;

namespace QuadaLio.ViewModels;

/// <summary>
/// The fixed entries of the composer's expression panel: the emoji sets and the defaults of the
/// "mine" tab.
/// </summary>
public sealed partial class ShellViewModel
{
    /// <summary>
    /// Names shown in the "frequently used" row, in this order; each is one of the known emoji.
    /// </summary>
    private static readonly string[] CommonEmojiNames =
    [
        "微笑", "呲牙", "偷笑", "破涕为笑", "捂脸", "强", "抱拳", "OK", "爱心", "玫瑰",
    ];

    private const string RockPaperScissorsIconUrl = "avares://QuadaLio.Presentation/Assets/Game/RockPaperScissors/石头.gif";

    /// <summary>
    /// The frequently used emoji; names that are not known emoji are skipped.
    /// </summary>
    private static IEnumerable<ComposerExpressionItemViewModel> BuildCommonEmojiItems()
    {
        return CommonEmojiNames
            .Where(name => EmojiTextView.EmojiGlyphs.ContainsKey(name))
            .Select(name => new ComposerExpressionItemViewModel(name, string.Empty, ComposerExpressionKind.Emoji, name));
    }

    /// <summary>
    /// Every known emoji in catalog order. Picking one inserts "[name]", which messages render as
    /// its glyph.
    /// </summary>
    private static IEnumerable<ComposerExpressionItemViewModel> BuildEmojiItems()
    {
        return EmojiTextView.EmojiGlyphs.Keys
            .Select(name => new ComposerExpressionItemViewModel(name, string.Empty, ComposerExpressionKind.Emoji, name));
    }

    /// <summary>
    /// The "mine" tab starts with the add-from-file entry (kept first, uploaded stickers are
    /// inserted after it), then the dice and rock-paper-scissors games.
    /// </summary>
    private IEnumerable<ComposerExpressionItemViewModel> BuildMyExpressionItems()
    {
        yield return new ComposerExpressionItemViewModel(T("添加"), string.Empty, ComposerExpressionKind.AddLocal);
        yield return new ComposerExpressionItemViewModel(T("骰子"), string.Empty, ComposerExpressionKind.Dice);
        yield return new ComposerExpressionItemViewModel(T("石头剪刀布"), RockPaperScissorsIconUrl, ComposerExpressionKind.RockPaperScissors);
    }

    /// <summary>
    /// Adds the items' downloadable images (web addresses and local files, not bundled assets)
    /// to the preload list, each once.
    /// </summary>
    private static void AppendImageUrls(List<string> imageUrls, IEnumerable<ComposerExpressionItemViewModel> items)
    {
        foreach (var item in items)
        {
            var url = item.ImageUrl?.Trim();
            if (string.IsNullOrWhiteSpace(url)
                || url.StartsWith("avares://", StringComparison.OrdinalIgnoreCase)
                || imageUrls.Contains(url, StringComparer.Ordinal))
            {
                continue;
            }

            imageUrls.Add(url);
        }
    }
}
