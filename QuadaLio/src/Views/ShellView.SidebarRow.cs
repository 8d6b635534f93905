/*
 * Builds in code the visual tree for one sidebar entry. It is a rounded border around a
 * three-column grid holding an avatar, a stacked nickname and time, and a right-aligned amount
 * with an optional badge. Text and row brushes come from bindings to the row's inherited
 * DataContext. Font sizes, line heights and two text inks follow dynamic resources, so resource
 * changes reach existing rows. Each call creates new controls, so no row shares them with another.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using QuadaLio.Controls;

namespace QuadaLio.Views;

public partial class ShellView : UserControl
{
    /// <summary>
    /// Bindings are by property-name strings, so renaming a property on the bound item silently
    /// breaks the matching binding rather than failing to compile.
    /// </summary>
    private static Control BuildSidebarRow()
    {
        var row = new Border
        {
            Padding = new Thickness(8, 6, 8, 6),
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1)
        };
        // Per-row highlighting comes entirely from these two brushes on the bound item; nothing
        // here changes them on hover or selection.
        row.Bind(Border.BackgroundProperty, new Binding("RowBackgroundBrush"));
        row.Bind(Border.BorderBrushProperty, new Binding("RowBorderBrush"));

        // Fixed 42 fits the 40-wide avatar; Auto sizes to the wider of amount and badge; star
        // takes the rest. For a 300-wide row, with 16 of padding, 2 of border, 20 of spacing and a
        // 50-wide trailing column, the middle gets 300-16-2-42-20-50=170.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("42,*,Auto"),
            ColumnSpacing = 10
        };
        row.Child = grid;

        var avatar = new AvatarView
        {
            Width = 40,
            Height = 40,
            VerticalAlignment = VerticalAlignment.Center
        };
        avatar.Bind(AvatarView.ImageUrlProperty, new Binding("AvatarUrl"));
        avatar.Bind(AvatarView.FallbackTextProperty, new Binding("AvatarText"));
        grid.Children.Add(avatar);

        var infoPanel = new StackPanel
        {
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(infoPanel, 1);
        grid.Children.Add(infoPanel);

        var nickname = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nickname.Bind(TextBlock.TextProperty, new Binding("Nickname"));
        nickname.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize13"));
        nickname.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight18"));
        nickname.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("InkBrush"));
        infoPanel.Children.Add(nickname);

        var time = new TextBlock();
        time.Bind(TextBlock.TextProperty, new Binding("TimeText"));
        time.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"));
        time.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight15"));
        time.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedInkBrush"));
        infoPanel.Children.Add(time);

        var trailingPanel = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(trailingPanel, 2);
        grid.Children.Add(trailingPanel);

        // Unlike the two texts on the left, the amount and badge colours are fixed brushes, so
        // they do not follow resource changes.
        var amount = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF7C2D12)),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        amount.Bind(TextBlock.TextProperty, new Binding("AmountText"));
        amount.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize13"));
        amount.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight18"));
        trailingPanel.Children.Add(amount);

        var badge = new Border
        {
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFFFF0C2)),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(7, 2, 7, 2),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // A hidden badge takes no layout space, so the Auto column shrinks to the amount's width.
        badge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
        trailingPanel.Children.Add(badge);

        var badgeText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFB45309))
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
        badgeText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize10"));
        badgeText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight13"));
        badge.Child = badgeText;

        return row;
    }
}
