/*
 * Builds in code a clickable call-record card for the chat workspace: a rounded surface holding a
 * fixed icon column and a text column of three stacked lines. Brushes, alignment, icon geometry
 * and text all come from bindings on the inherited DataContext, so one control tree serves any
 * bound call item. Font sizes and line heights come from dynamic resources rather than fixed
 * numbers. Presses anywhere on the card are routed to OnCallMessagePointerPressed.
 */
using Avalonia;
using Avalonia.Controls;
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
    private Control BuildCallContextMenuItem()
    {
        var surface = new Border();
        surface.Classes.Add("message-context-surface");
        surface.Width = 246.0;
        surface.Padding = new Thickness(12.0, 10.0, 12.0, 10.0);
        surface.CornerRadius = new CornerRadius(15.0, 15.0, 15.0, 15.0);
        // Background and alignment bind to the same item properties a message bubble would use, so
        // the card sits on the item's side and takes the item's tint.
        surface.Bind(Border.BackgroundProperty, new Binding("BubbleBrush"));
        surface.Bind(Layoutable.HorizontalAlignmentProperty, new Binding("BubbleAlignment"));
        surface.Cursor = new Cursor(StandardCursorType.Hand);
        // Listening on Bubble as well as Direct lets a press on the icon or text reach the
        // surface; passing false skips presses a child already marked handled.
        surface.AddHandler(InputElement.PointerPressedEvent, OnCallMessagePointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

        var grid = new Grid();
        surface.Child = grid;
        var columns = new ColumnDefinitions();
        // The 34 px column matches the 34 px disc exactly; the star column gets the rest: 246 − 24
        // padding − 34 − 10 spacing = 178 px for text.
        columns.Add(new ColumnDefinition(new GridLength(34.0, GridUnitType.Pixel)));
        columns.Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
        grid.ColumnDefinitions = columns;
        grid.ColumnSpacing = 10.0;

        var iconCircle = new Border();
        grid.Children.Add(iconCircle);
        iconCircle.Width = 34.0;
        iconCircle.Height = 34.0;
        // A radius of 17, half of 34, turns the square border into a circle.
        iconCircle.CornerRadius = new CornerRadius(17.0, 17.0, 17.0, 17.0);
        // The disc takes the record's accent (green, or rose for a missed call) behind the white
        // glyph.
        iconCircle.Bind(Border.BackgroundProperty, new Binding("CallIconBrush"));
        iconCircle.VerticalAlignment = VerticalAlignment.Center;

        // The Viewbox scales whatever geometry is bound to an 18×18 box, and Uniform stretch keeps
        // its aspect ratio.
        var iconBox = new Viewbox();
        iconCircle.Child = iconBox;
        iconBox.Width = 18.0;
        iconBox.Height = 18.0;
        iconBox.HorizontalAlignment = HorizontalAlignment.Center;
        iconBox.VerticalAlignment = VerticalAlignment.Center;

        var iconPath = new Avalonia.Controls.Shapes.Path();
        iconBox.Child = iconPath;
        iconPath.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("CallIconData"));
        // uint.MaxValue is 0xFFFFFFFF, which reads as opaque white in ARGB.
        iconPath.Fill = new ImmutableSolidColorBrush(uint.MaxValue);
        iconPath.Stretch = Stretch.Uniform;

        var textPanel = new StackPanel();
        grid.Children.Add(textPanel);
        Grid.SetColumn(textPanel, 1);
        textPanel.Spacing = 2.0;
        textPanel.VerticalAlignment = VerticalAlignment.Center;

        var labelText = new TextBlock();
        textPanel.Children.Add(labelText);
        labelText.Bind(TextBlock.TextProperty, new Binding("CallTitle"));
        // DynamicResource lookups let sizes follow resource changes at runtime instead of being
        // fixed at build time.
        labelText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize12"));
        labelText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight16"));
        labelText.FontWeight = FontWeight.SemiBold;
        labelText.Bind(TextBlock.ForegroundProperty, new Binding("TextBrush"));

        var headlineText = new TextBlock();
        textPanel.Children.Add(headlineText);
        headlineText.Bind(TextBlock.TextProperty, new Binding("CallStatusText"));
        headlineText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize13"));
        headlineText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight18"));
        // With no wrapping set, a status longer than the text column is cut to one line ending in
        // an ellipsis.
        headlineText.TextTrimming = TextTrimming.CharacterEllipsis;
        headlineText.Bind(TextBlock.ForegroundProperty, new Binding("TextBrush"));

        var detailText = new TextBlock();
        textPanel.Children.Add(detailText);
        detailText.Bind(TextBlock.TextProperty, new Binding("CallMetaText"));
        // Hiding the detail line when ShowMetaText is false also drops its 2 px spacing,
        // keeping a two-line card compact.
        detailText.Bind(Visual.IsVisibleProperty, new Binding("ShowMetaText"));
        detailText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"));
        detailText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight15"));
        detailText.TextTrimming = TextTrimming.CharacterEllipsis;
        detailText.Bind(TextBlock.ForegroundProperty, new Binding("TextBrush"));
        // Dimming to 0.62 sets the meta line apart while it still uses the same TextBrush as the
        // other lines.
        detailText.Opacity = 0.62;

        return surface;
    }
}
