/*
 * Builds in code the item template and container panel for a list of selectable friend entries.
 * Each item is a button whose DataContext is one entry: its IsSelected flag drives a "selected"
 * style class and a badge, and a click passes the entry to a toggle command taken from the nearest
 * enclosing UserControl's DataContext. Items are laid out in a wrap panel.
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

public partial class MomentsView : UserControl
{
    private static Control BuildMomentAudienceFriendItem()
    {
        // Margin only on the right and bottom, so neighbouring items in the wrap panel get an
        // 8-pixel gap.
        var button = new Button
        {
            Margin = new Thickness(0d, 0d, 8d, 8d)
        };
        button.Classes.Add("moment-audience-item");
        button.BindClass("selected", new Binding("IsSelected"), null);
        // The button's own DataContext is the entry, so the command is found on the ancestor
        // UserControl's DataContext instead.
        button.Bind(Button.CommandProperty, new Binding("DataContext.ToggleMomentAudienceFriendCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // A path-less Binding passes the whole entry as the parameter, telling the command which
        // friend to toggle.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("32,*,Auto"),
            ColumnSpacing = 8d
        };
        button.Content = grid;

        var avatar = new AvatarView
        {
            Width = 32d,
            Height = 32d
        };
        avatar.Bind(AvatarView.ImageUrlProperty, new Binding("AvatarUrl"));
        avatar.Bind(AvatarView.FallbackTextProperty, new Binding("AvatarText"));
        grid.Children.Add(avatar);

        var textPanel = new StackPanel
        {
            Spacing = 1d,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(textPanel, 1);
        grid.Children.Add(textPanel);

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        // Dynamic resources keep font size and brushes in step when the resources change at
        // runtime.
        nameText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize12"));
        nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("InkBrush"));
        textPanel.Children.Add(nameText);

        var accountText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        accountText.Bind(TextBlock.TextProperty, new Binding("AccountText"));
        accountText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize10"));
        accountText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedInkBrush"));
        textPanel.Children.Add(accountText);

        var checkBadge = new Border
        {
            Width = 18d,
            Height = 18d,
            CornerRadius = new CornerRadius(9d),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(checkBadge, 2);
        checkBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BrandBlueBrush"));
        // The badge shows only while the entry's IsSelected is true.
        checkBadge.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        grid.Children.Add(checkBadge);

        checkBadge.Child = new PathIcon
        {
            Width = 11d,
            Height = 11d,
            Foreground = new ImmutableSolidColorBrush(uint.MaxValue),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Data = Geometry.Parse("M9 16.2 L4.8 12 L3.4 13.4 L9 19 L21 7 L19.6 5.6 Z")
        };

        return button;
    }

    private static Panel BuildMomentAudienceFriendsPanel()
    {
        return new WrapPanel();
    }
}
