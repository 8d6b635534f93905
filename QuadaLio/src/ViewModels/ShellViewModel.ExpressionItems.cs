using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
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

    /// <summary>
    /// Inserts an emoji picked from a text cell into the composer. A glyph or a known name is
    /// inserted as "[name]", the form messages carry; any other text is inserted as it is.
    /// </summary>
    public Task<bool> TryInsertExpressionFromInputAsync(string emojiText)
    {
        var text = emojiText?.Trim() ?? string.Empty;
        if (text.Length == 0 || !EnsureCanSendInCurrentConversation(SelectedConversation))
        {
            return Task.FromResult(false);
        }

        var name = EmojiTextView.EmojiGlyphs.ContainsKey(text)
            ? text
            : EmojiTextView.EmojiGlyphs.FirstOrDefault(pair => string.Equals(pair.Value, text, StringComparison.Ordinal)).Key;
        ComposerText = $"{ComposerText}{(name is null ? text : $"[{name}]")}";
        return Task.FromResult(true);
    }

    /// <summary>
    /// A built-in cell identified by an emoji name inserts that emoji into the composer.
    /// </summary>
    public bool TryApplyBuiltInExpressionTemplate(string builtInId)
    {
        if (string.IsNullOrWhiteSpace(builtInId)
            || !EmojiTextView.EmojiGlyphs.ContainsKey(builtInId)
            || !EnsureCanSendInCurrentConversation(SelectedConversation))
        {
            return false;
        }

        ComposerText = $"{ComposerText}[{builtInId}]";
        return true;
    }

    /// <summary>
    /// Built-in burst, long-form, omikuji and greeting expressions: the client holds no catalog of
    /// these kinds, so no id selects one and the view falls through to its other selectors.
    /// </summary>
    public bool TrySelectBuiltInExpressionBurstMarker(string builtInId) => false;

    public bool TrySelectBuiltInExpressionLongForm(string builtInId) => false;

    public bool TrySelectBuiltInExpressionOmikujiMarker(string builtInId) => false;

    public bool TrySelectBuiltInExpressionGreetingMarker(string builtInId) => false;

    /// <summary>
    /// A built-in cell identified by a store sticker id sends that sticker, when the sticker is
    /// in the pack shown or among the user's stickers.
    /// </summary>
    public bool TrySelectOfficialExpressionAsset(string builtInId)
    {
        if (string.IsNullOrWhiteSpace(builtInId))
        {
            return false;
        }

        var item = SelectedStickerPackItems.FirstOrDefault(candidate => string.Equals(candidate.Payload, builtInId, StringComparison.Ordinal))
            ?? MyExpressionItems.FirstOrDefault(candidate =>
                candidate.Kind == ComposerExpressionKind.UserSticker
                && string.Equals(candidate.Payload, builtInId, StringComparison.Ordinal));
        if (item is null)
        {
            return false;
        }

        UseExpressionItem(item);
        return true;
    }

    /// <summary>
    /// Where the composer caret goes after a range ending at <paramref name="deleteEnd"/> was
    /// removed from <paramref name="textBeforeDeletion"/> (a cut). The composer text already holds
    /// the shortened text, so the removed length is the difference: a caret before the range
    /// stays, one after it moves back by the removed length, and one inside it goes to where the
    /// range began. The result always lies within the current text.
    /// </summary>
    public int ResolveDeleteCaretIndex(string textBeforeDeletion, int deleteEnd, int caretIndex)
    {
        var before = textBeforeDeletion ?? string.Empty;
        var current = ComposerText ?? string.Empty;
        var removed = before.Length - current.Length;
        int resolved;
        if (removed <= 0 || deleteEnd > before.Length || deleteEnd < removed)
        {
            // The text does not reflect the deletion (yet); the caret only has to stay inside it.
            resolved = caretIndex;
        }
        else
        {
            var deleteStart = deleteEnd - removed;
            resolved = caretIndex <= deleteStart
                ? caretIndex
                : caretIndex >= deleteEnd
                    ? caretIndex - removed
                    : deleteStart;
        }

        return Math.Clamp(resolved, 0, current.Length);
    }
}
