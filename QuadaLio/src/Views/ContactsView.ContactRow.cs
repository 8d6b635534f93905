/*
 * Builds, in code, the visual pieces of the contact list: virtualizing items panels and a row
 * template whose parts read their text, avatar and brushes from the bound item by property name.
 * Each row is a bordered two-column grid, with the avatar in a 38-wide column and a details grid
 * of name and two badges filling the rest. Font sizes, line heights and the divider brush come
 * from dynamic resources, so they follow resource changes at runtime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using QuadaLio.Controls;

namespace QuadaLio.Views;

public partial class ContactsView : UserControl
{
    private static Control BuildContactListItemsPanel()
    {
        var panel = new VirtualizingStackPanel();
        // Template priority keeps this cache length as a default, so local values and style
        // triggers still take precedence over it.
        panel.SetValue(VirtualizingStackPanel.CacheLengthProperty, 1.25, BindingPriority.Template);
        return panel;
    }

    private static Control BuildContactRow()
    {
        // 36 by 36 sits inside the 38-wide first column, leaving a small gap.
        var avatar = new AvatarView
        {
            Width = 36.0,
            Height = 36.0,
            [!AvatarView.ImageUrlProperty] = new Binding("AvatarUrl"),
            [!AvatarView.FallbackTextProperty] = new Binding("AvatarText")
        };

        var title = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name"),
            [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize12"),
            [!TextBlock.LineHeightProperty] = new DynamicResourceExtension("AppLineHeight19"),
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.ForegroundProperty] = new Binding("TitleBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        // Sits in the second row of the details grid, while the title takes the first row by
        // default.
        var badges = new StackPanel
        {
            [Grid.RowProperty] = 1,
            Orientation = Orientation.Horizontal,
            Spacing = 5.0,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                BuildBadge("GroupTypeCapsuleBrush", "GroupTypeText", "GroupTypeTextBrush"),
                BuildBadge("RoleCapsuleBrush", "RoleText", "RoleTextBrush")
            }
        };

        var details = new Grid
        {
            [Grid.ColumnProperty] = 1,
            RowDefinitions = new RowDefinitions("19,18"),
            Margin = new Thickness(8.0, 0.0, 0.0, 0.0),
            VerticalAlignment = VerticalAlignment.Center,
            Children = { title, badges }
        };

        var row = new Border
        {
            Padding = new Thickness(8.0, 9.0, 8.0, 9.0),
            [!Border.BackgroundProperty] = new Binding("BackgroundBrush"),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("LineBrush"),
            BorderThickness = new Thickness(0.0, 0.0, 0.0, 1.0),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("38,*"),
                MinHeight = 38.0,
                Children = { avatar, details }
            }
        };
        // The class name lets styles target contact rows.
        row.Classes.Add("contact-row");
        return row;
    }

    /// <summary>
    /// Each path is bound against the row's data context, so one builder serves both the group-type
    /// badge and the role badge.
    /// </summary>
    private static Border BuildBadge(string backgroundPath, string textPath, string foregroundPath)
    {
        return new Border
        {
            [!Border.BackgroundProperty] = new Binding(backgroundPath),
            CornerRadius = new CornerRadius(8.0, 8.0, 8.0, 8.0),
            Padding = new Thickness(6.0, 1.0, 6.0, 1.0),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(textPath),
                [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize9p5"),
                [!TextBlock.LineHeightProperty] = new DynamicResourceExtension("AppLineHeight14"),
                FontWeight = FontWeight.SemiBold,
                [!TextBlock.ForegroundProperty] = new Binding(foregroundPath)
            }
        };
    }

    private static Control BuildSecondaryListItemsPanel()
    {
        var panel = new VirtualizingStackPanel();
        panel.SetValue(VirtualizingStackPanel.CacheLengthProperty, 1.25, BindingPriority.Template);
        return panel;
    }
}
