// Stand-in for FluentAvalonia.UI.Controls.SymbolIcon (FluentAvalonia 2.x): draws a plain line
// glyph for each Symbol, FontSize square, in the Foreground brush.
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace FluentAvalonia.UI.Controls;

public class SymbolIcon : TemplatedControl
{
    public static readonly StyledProperty<Symbol> SymbolProperty =
        AvaloniaProperty.Register<SymbolIcon, Symbol>(nameof(Symbol));

    // Glyphs on a 24 x 24 grid: (stroked lines, filled parts), parsed on first use.
    private static readonly Dictionary<Symbol, (string? Stroke, string? Fill)> GlyphData = new()
    {
        [Symbol.Cancel] = Glyph("M6,6 L18,18 M18,6 L6,18"),
        [Symbol.Dismiss] = Glyph("M5,5 L19,19 M19,5 L5,19"),
        [Symbol.Comment] = Glyph("M4,5 L20,5 L20,16 L11,16 L6,20 L7,16 L4,16 Z"),
        [Symbol.Edit] = Glyph("M15,4 L20,9 L9,20 L4,20 L4,15 Z M13,6 L18,11"),
        [Symbol.Emoji] = Glyph("M3,12 A9,9 0 1 1 21,12 A9,9 0 1 1 3,12 Z M8,14.5 Q12,18.5 16,14.5",
            "M8,9 A1.3,1.3 0 1 1 10.6,9 A1.3,1.3 0 1 1 8,9 Z M13.4,9 A1.3,1.3 0 1 1 16,9 A1.3,1.3 0 1 1 13.4,9 Z"),
        [Symbol.More] = Glyph(null,
            "M3.5,12 A2,2 0 1 1 7.5,12 A2,2 0 1 1 3.5,12 Z M10,12 A2,2 0 1 1 14,12 A2,2 0 1 1 10,12 Z M16.5,12 A2,2 0 1 1 20.5,12 A2,2 0 1 1 16.5,12 Z"),
        [Symbol.Refresh] = Glyph("M19,12 A7,7 0 1 1 16.95,7.05 M17,3 L17,7.5 L12.5,7.5"),
        [Symbol.Send] = Glyph("M3,4 L21,12 L3,20 L6,12 Z M6,12 L13,12"),
        [Symbol.VideoPlay] = Glyph(null, "M7,4 L20,12 L7,20 Z"),
    };

    static SymbolIcon()
    {
        AffectsRender<SymbolIcon>(SymbolProperty, ForegroundProperty);
        AffectsMeasure<SymbolIcon>(FontSizeProperty);
    }

    public Symbol Symbol
    {
        get => GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) => new(FontSize, FontSize);

    /// <summary>
    /// This stub draws its own path glyphs on a 24 x 24 grid, centred and scaled to the smaller
    /// side of Bounds. FluentAvalonia's SymbolIcon draws from its symbol font instead. Here a
    /// Symbol with no entry in GlyphData draws nothing.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (!Glyphs.TryGetValue(Symbol, out var glyph))
        {
            if (!GlyphData.TryGetValue(Symbol, out var data))
            {
                return;
            }
            glyph = (Parse(data.Stroke), Parse(data.Fill));
            Glyphs[Symbol] = glyph;
        }
        var brush = Foreground ?? Brushes.Black;
        double size = Math.Min(Bounds.Width, Bounds.Height);
        double scale = size / 24;
        var offset = new Point((Bounds.Width - size) / 2, (Bounds.Height - size) / 2);
        using (context.PushTransform(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(offset.X, offset.Y)))
        {
            if (glyph.Stroke is not null)
            {
                context.DrawGeometry(null, new Pen(brush, 2, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round), glyph.Stroke);
            }
            if (glyph.Fill is not null)
            {
                context.DrawGeometry(brush, null, glyph.Fill);
            }
        }
    }

    private static readonly Dictionary<Symbol, (Geometry? Stroke, Geometry? Fill)> Glyphs = new();

    private static (string?, string?) Glyph(string? stroke, string? fill = null) => (stroke, fill);

    private static Geometry? Parse(string? data) => data is null ? null : Geometry.Parse(data);
}
