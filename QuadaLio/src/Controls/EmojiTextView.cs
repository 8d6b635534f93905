using System.Text;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using QuadaLio.Infrastructure.Media;

namespace QuadaLio.Controls;

/// <summary>
/// Text with emoji tokens: "[name]" for a known emoji name shows that emoji, "[sticker:id]" for a
/// store sticker shows the sticker image when its pack is installed, "@name" entries listed in
/// HighlightedMentions show in the mention brush, and web links show in the link brush (and open
/// on click when LinksEnabled).
/// </summary>
public partial class EmojiTextView : UserControl
{
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<EmojiTextView, string?>(nameof(Text));

    public static readonly StyledProperty<double> TextFontSizeProperty =
        AvaloniaProperty.Register<EmojiTextView, double>(nameof(TextFontSize), 13.0);

    public static readonly StyledProperty<double> TextLineHeightProperty =
        AvaloniaProperty.Register<EmojiTextView, double>(nameof(TextLineHeight), double.NaN);

    public static readonly StyledProperty<bool> InlineFlowProperty =
        AvaloniaProperty.Register<EmojiTextView, bool>(nameof(InlineFlow));

    public static readonly StyledProperty<bool> LinksEnabledProperty =
        AvaloniaProperty.Register<EmojiTextView, bool>(nameof(LinksEnabled));

    public static readonly StyledProperty<IBrush?> LinkBrushProperty =
        AvaloniaProperty.Register<EmojiTextView, IBrush?>(nameof(LinkBrush));

    public static readonly StyledProperty<IBrush?> MentionBrushProperty =
        AvaloniaProperty.Register<EmojiTextView, IBrush?>(nameof(MentionBrush));

    public static readonly StyledProperty<string?> HighlightedMentionsProperty =
        AvaloniaProperty.Register<EmojiTextView, string?>(nameof(HighlightedMentions));

    private const string StoreStickerPrefix = "sticker:";

    private static readonly Regex TokenPattern = new(@"\[([^\[\]\r\n]{1,64})\]", RegexOptions.Compiled);
    private static readonly Regex LinkPattern = new(@"(https?://|www\.)[^\s<>""\[\]]+", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private readonly TextBlock _textBlock;

    static EmojiTextView()
    {
        TextProperty.Changed.AddClassHandler<EmojiTextView>((view, _) => view.Rebuild());
        TextFontSizeProperty.Changed.AddClassHandler<EmojiTextView>((view, _) => view.Rebuild());
        TextLineHeightProperty.Changed.AddClassHandler<EmojiTextView>((view, _) => view.Rebuild());
        InlineFlowProperty.Changed.AddClassHandler<EmojiTextView>((view, _) => view.Rebuild());
        LinksEnabledProperty.Changed.AddClassHandler<EmojiTextView>((view, _) => view.Rebuild());
        LinkBrushProperty.Changed.AddClassHandler<EmojiTextView>((view, _) => view.Rebuild());
        MentionBrushProperty.Changed.AddClassHandler<EmojiTextView>((view, _) => view.Rebuild());
        HighlightedMentionsProperty.Changed.AddClassHandler<EmojiTextView>((view, _) => view.Rebuild());
    }

    public EmojiTextView()
    {
        _textBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Content = _textBlock;
        Rebuild();
    }

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public double TextFontSize
    {
        get => GetValue(TextFontSizeProperty);
        set => SetValue(TextFontSizeProperty, value);
    }

    public double TextLineHeight
    {
        get => GetValue(TextLineHeightProperty);
        set => SetValue(TextLineHeightProperty, value);
    }

    /// <summary>
    /// True keeps stickers at the text's line size so they flow inside the line; false shows them
    /// at sticker size.
    /// </summary>
    public bool InlineFlow
    {
        get => GetValue(InlineFlowProperty);
        set => SetValue(InlineFlowProperty, value);
    }

    public bool LinksEnabled
    {
        get => GetValue(LinksEnabledProperty);
        set => SetValue(LinksEnabledProperty, value);
    }

    public IBrush? LinkBrush
    {
        get => GetValue(LinkBrushProperty);
        set => SetValue(LinkBrushProperty, value);
    }

    public IBrush? MentionBrush
    {
        get => GetValue(MentionBrushProperty);
        set => SetValue(MentionBrushProperty, value);
    }

    /// <summary>'|'-separated names to highlight, as the message view models build them.</summary>
    public string? HighlightedMentions
    {
        get => GetValue(HighlightedMentionsProperty);
        set => SetValue(HighlightedMentionsProperty, value);
    }

    /// <summary>True when the text holds at least one known emoji or store sticker token.</summary>
    public static bool ContainsEmojiToken(string? text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('[') < 0)
        {
            return false;
        }

        foreach (Match match in TokenPattern.Matches(text))
        {
            if (IsTokenName(match.Groups[1].Value))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The token for a store sticker id ("pack_file"), or an empty string when the value is not a
    /// store sticker id.
    /// </summary>
    public static string CreateStoreStickerToken(string? stickerId)
    {
        var id = (stickerId ?? string.Empty).Trim();
        if (!StickerPackLocalStore.TryParseStickerId(id, out _, out _))
        {
            return string.Empty;
        }

        return "[" + StoreStickerPrefix + id + "]";
    }

    public static bool IsKnownEmojiName(string? name)
    {
        var value = (name ?? string.Empty).Trim();
        return value.Length > 0 && EmojiGlyphs.ContainsKey(value);
    }

    /// <summary>True when the text holds one of the highlighted "@name" entries.</summary>
    public static bool ContainsHighlightedMentionToken(string? text, string? highlightedMentions)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        foreach (var mention in ParseMentions(highlightedMentions))
        {
            if (text.Contains(mention, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsTokenName(string name) =>
        EmojiGlyphs.ContainsKey(name)
        || (name.StartsWith(StoreStickerPrefix, StringComparison.Ordinal)
            && StickerPackLocalStore.TryParseStickerId(name[StoreStickerPrefix.Length..], out _, out _));

    private static IEnumerable<string> ParseMentions(string? highlightedMentions) =>
        (highlightedMentions ?? string.Empty)
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(value => value.Length > 1 && value[0] == '@')
            .OrderByDescending(value => value.Length);

    private void Rebuild()
    {
        if (_textBlock is null)
        {
            return;
        }

        _textBlock.FontSize = TextFontSize > 0 ? TextFontSize : 13.0;
        _textBlock.LineHeight = TextLineHeight;
        var inlines = _textBlock.Inlines ??= new InlineCollection();
        inlines.Clear();

        var text = Text ?? string.Empty;
        var mentions = ParseMentions(HighlightedMentions).ToList();
        var plain = new StringBuilder();
        var index = 0;
        while (index < text.Length)
        {
            if (TryReadToken(text, index, out var tokenLength, out var tokenInline)
                || TryReadLink(text, index, out tokenLength, out tokenInline)
                || TryReadMention(text, index, mentions, out tokenLength, out tokenInline))
            {
                FlushPlain(inlines, plain);
                inlines.Add(tokenInline!);
                index += tokenLength;
                continue;
            }

            plain.Append(text[index]);
            index++;
        }

        FlushPlain(inlines, plain);
    }

    private static void FlushPlain(InlineCollection inlines, StringBuilder plain)
    {
        if (plain.Length == 0)
        {
            return;
        }

        inlines.Add(new Run(plain.ToString()));
        plain.Clear();
    }

    private bool TryReadToken(string text, int index, out int length, out Inline? inline)
    {
        length = 0;
        inline = null;
        if (text[index] != '[')
        {
            return false;
        }

        var match = TokenPattern.Match(text, index);
        if (!match.Success || match.Index != index)
        {
            return false;
        }

        var name = match.Groups[1].Value;
        if (EmojiGlyphs.TryGetValue(name, out var glyph))
        {
            length = match.Length;
            inline = new Run(glyph);
            return true;
        }

        if (!name.StartsWith(StoreStickerPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        var stickerId = name[StoreStickerPrefix.Length..];
        if (!StickerPackLocalStore.TryParseStickerId(stickerId, out _, out _))
        {
            return false;
        }

        length = match.Length;
        var path = StickerPackLocalStore.ResolveStickerPath(stickerId);
        if (string.IsNullOrWhiteSpace(path))
        {
            inline = new Run(QuadaLio.Localization.LocalizedText.T("[贴纸]"));
            return true;
        }

        var size = InlineFlow ? Math.Max(16, _textBlock.FontSize * 1.4) : 64;
        inline = new InlineUIContainer(new RemoteImageView
        {
            Width = size,
            Height = size,
            ImageStretch = Stretch.Uniform,
            PlaceholderBackground = null,
            ImageUrl = path,
        })
        {
            BaselineAlignment = BaselineAlignment.Center,
        };
        return true;
    }

    private bool TryReadLink(string text, int index, out int length, out Inline? inline)
    {
        length = 0;
        inline = null;
        if (index > 0 && !char.IsWhiteSpace(text[index - 1]) && text[index - 1] is not ('(' or '（' or '：' or ':' or '，' or ','))
        {
            return false;
        }

        var match = LinkPattern.Match(text, index);
        if (!match.Success || match.Index != index)
        {
            return false;
        }

        var url = match.Value.TrimEnd('.', ',', '，', '。', ')', '）', '!', '?');
        length = url.Length;
        if (!LinksEnabled)
        {
            // Without a link brush the run keeps the text colour (a null brush would draw nothing).
            inline = new Run(url) { TextDecorations = TextDecorations.Underline };
            if (LinkBrush is not null) inline.Foreground = LinkBrush;
            return true;
        }

        var link = new TextBlock
        {
            Text = url,
            Foreground = LinkBrush,
            FontSize = _textBlock.FontSize,
            TextDecorations = TextDecorations.Underline,
            Cursor = new Cursor(StandardCursorType.Hand),
            TextWrapping = TextWrapping.Wrap,
        };
        link.PointerReleased += async (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Left)
            {
                return;
            }

            var target = url.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + url : url;
            if (Uri.TryCreate(target, UriKind.Absolute, out var uri) && TopLevel.GetTopLevel(this) is { } topLevel)
            {
                e.Handled = true;
                await topLevel.Launcher.LaunchUriAsync(uri);
            }
        };
        inline = new InlineUIContainer(link) { BaselineAlignment = BaselineAlignment.TextBottom };
        return true;
    }

    private bool TryReadMention(string text, int index, List<string> mentions, out int length, out Inline? inline)
    {
        length = 0;
        inline = null;
        if (text[index] != '@' || mentions.Count == 0)
        {
            return false;
        }

        foreach (var mention in mentions)
        {
            if (string.CompareOrdinal(text, index, mention, 0, mention.Length) == 0)
            {
                length = mention.Length;
                inline = new Run(mention) { Foreground = MentionBrush, FontWeight = FontWeight.SemiBold };
                return true;
            }
        }

        return false;
    }
}
