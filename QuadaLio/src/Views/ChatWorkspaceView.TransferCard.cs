/*
 * Builds a clickable card for a transfer message entirely in code, with no XAML template. Text,
 * icon geometry, badge colours, card background and horizontal alignment all come from bindings
 * against the card's inherited data context, while fonts, line heights and ink colours come from
 * dynamic theme resources. The layout is a vertical stack: a header row (icon badge, title, status
 * badge), a large headline, a thin divider and a muted detail line. Presses anywhere on the card
 * go to OnTransferMessagePointerPressed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace QuadaLio.Views;

public partial class ChatWorkspaceView : UserControl
{
    /// <summary>
    /// Each call returns a new, independent visual tree, so the card can be used as a per-item
    /// template.
    /// </summary>
    private Control BuildTransferMessageContextCard()
    {
        var card = new Border
        {
            Width = 286,
            Padding = new Thickness(13, 10, 13, 8),
            CornerRadius = new CornerRadius(15),
            Cursor = new Cursor(StandardCursorType.Hand),
            [!Border.BackgroundProperty] = new Binding("Background"),
            [!Layoutable.HorizontalAlignmentProperty] = new Binding("HorizontalAlignment")
        };
        card.Classes.Add("message-context-surface");
        // Direct plus Bubble makes the handler fire both for presses on the border itself and for
        // presses that bubble up from its child text blocks, unless a child marks the event
        // handled first.
        card.AddHandler(InputElement.PointerPressedEvent, OnTransferMessagePointerPressed,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var content = new StackPanel { Spacing = 7 };
        card.Child = content;

        // Column widths: a 30-pixel column matching the icon badge, a star column for the title,
        // and an auto column sized to the status badge. Worked example: 286 minus 26 horizontal
        // padding leaves 260, and after 30 plus two 10-pixel gaps about 220 remain for title and
        // badge together, so a long title is ellipsis-trimmed instead of pushing the badge out.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(30, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            },
            ColumnSpacing = 10
        };
        content.Children.Add(header);

        // Equal width, height and a corner radius of half the side make this badge a circle.
        var iconBadge = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(15),
            VerticalAlignment = VerticalAlignment.Center,
            [!Border.BackgroundProperty] = new DynamicResourceExtension("BrandBlueBrush")
        };
        header.Children.Add(iconBadge);

        var iconBox = new Viewbox
        {
            Width = 16,
            Height = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        iconBadge.Child = iconBox;

        // The fill has zero alpha, so only the white stroke shows, and Uniform stretch scales
        // whatever geometry IconData supplies to fit the 16-pixel box.
        iconBox.Child = new Path
        {
            Stroke = new ImmutableSolidColorBrush(0xFFFFFFFF),
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Fill = new ImmutableSolidColorBrush(0x00FFFFFF),
            Stretch = Stretch.Uniform,
            [!Path.DataProperty] = new Binding("IconData")
        };

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding("Title"),
            [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize13"),
            [!TextBlock.LineHeightProperty] = new DynamicResourceExtension("AppLineHeight17"),
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("InkBrush")
        };
        Grid.SetColumn(title, 1);
        header.Children.Add(title);

        var statusBadge = new Border
        {
            Padding = new Thickness(7, 2, 7, 2),
            CornerRadius = new CornerRadius(9),
            VerticalAlignment = VerticalAlignment.Center,
            [!Border.BackgroundProperty] = new Binding("BadgeBackground")
        };
        Grid.SetColumn(statusBadge, 2);
        header.Children.Add(statusBadge);

        statusBadge.Child = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.TextProperty] = new Binding("BadgeText"),
            [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize10"),
            [!TextBlock.LineHeightProperty] = new DynamicResourceExtension("AppLineHeight13"),
            [!TextBlock.ForegroundProperty] = new Binding("BadgeForeground")
        };

        // The left margin of 40 equals the 30-pixel icon column plus the 10-pixel column spacing,
        // so the headline lines up under the title. The -1 top margin pulls it slightly closer to
        // the header.
        content.Children.Add(new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(40, -1, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding("Headline"),
            [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize20"),
            [!TextBlock.LineHeightProperty] = new DynamicResourceExtension("AppLineHeight25"),
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("InkBrush")
        });

        // This divider uses a fixed colour instead of a theme resource, so it does not change with
        // the theme.
        content.Children.Add(new Border
        {
            Height = 1,
            Background = new ImmutableSolidColorBrush(0xFFD7E7F8)
        });

        content.Children.Add(new TextBlock
        {
            Opacity = 0.76,
            [!TextBlock.TextProperty] = new Binding("Detail"),
            [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize10"),
            [!TextBlock.LineHeightProperty] = new DynamicResourceExtension("AppLineHeight13"),
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedInkBrush")
        });

        return card;
    }
}
