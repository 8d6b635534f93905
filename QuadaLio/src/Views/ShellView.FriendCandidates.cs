/*
 * Builds the friend-candidate list in code instead of XAML: two factories return virtualizing
 * panels for the candidate and following lists, and one builds the row shown for each candidate.
 * Each row binds to the properties of its own item. The apply button reaches up to the enclosing
 * UserControl for its command and passes the item itself as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using QuadaLio.Controls;

namespace QuadaLio.Views;

public partial class ShellView : UserControl
{
    /// <summary>
    /// A cache length of 1.1 keeps items realized a little beyond the visible area, so nearby rows
    /// already exist when the list scrolls.
    /// </summary>
    private static Control CreateCandidateListPanel()
    {
        var panel = new VirtualizingStackPanel();
        panel.SetValue(VirtualizingStackPanel.CacheLengthProperty, 1.1);
        return panel;
    }

    /// <summary>
    /// Returns a new control tree on each call. Every plain Binding here resolves against the row's
    /// DataContext, so the item must expose AvatarUrl, AvatarText, Name, AccountText, Bio,
    /// TitleBrush, MetaBrush, ActionText and CanApply.
    /// </summary>
    private static Control CreateFriendCandidateItem()
    {
        var border = new Border
        {
            Padding = new Thickness(10, 10, 10, 10),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        // Dynamic resources follow later changes to the named resources, such as a theme switch,
        // without rebuilding the row.
        border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("LineBrush"));
        border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("PanelBrush"));

        // The 46-pixel first column holds the 42-pixel avatar with slack. The text takes the
        // remaining width and the button takes only what it needs.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(46, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 11
        };
        border.Child = grid;

        var avatar = new AvatarView
        {
            Width = 42,
            Height = 42
        };
        avatar.Bind(AvatarView.ImageUrlProperty, new Binding("AvatarUrl"));
        avatar.Bind(AvatarView.FallbackTextProperty, new Binding("AvatarText"));
        grid.Children.Add(avatar);

        // Fixed rows of 20+17+17 give 54 pixels. With 10+10 padding and the 1-pixel bottom border,
        // a row is 75 pixels high unless the button is taller than 54.
        var textGrid = new Grid
        {
            RowDefinitions = new RowDefinitions
            {
                new RowDefinition(new GridLength(20, GridUnitType.Pixel)),
                new RowDefinition(new GridLength(17, GridUnitType.Pixel)),
                new RowDefinition(new GridLength(17, GridUnitType.Pixel))
            },
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(textGrid, 1);
        grid.Children.Add(textGrid);

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize13"));
        nameText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight20"));
        // Name and account colours come from brushes on the item, so each candidate can set its
        // own. The bio uses a shared resource instead.
        nameText.Bind(TextBlock.ForegroundProperty, new Binding("TitleBrush"));
        textGrid.Children.Add(nameText);

        var accountText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetRow(accountText, 1);
        accountText.Bind(TextBlock.TextProperty, new Binding("AccountText"));
        accountText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"));
        accountText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight17"));
        accountText.Bind(TextBlock.ForegroundProperty, new Binding("MetaBrush"));
        textGrid.Children.Add(accountText);

        var bioText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetRow(bioText, 2);
        bioText.Bind(TextBlock.TextProperty, new Binding("Bio"));
        bioText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"));
        bioText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight17"));
        bioText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedInkBrush"));
        textGrid.Children.Add(bioText);

        var applyButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(applyButton, 2);
        applyButton.Classes.Add("friend-apply-button");
        applyButton.Bind(ContentControl.ContentProperty, new Binding("ActionText"));
        applyButton.Bind(InputElement.IsEnabledProperty, new Binding("CanApply"));
        // The row's DataContext is the candidate, so the command is read from the DataContext of
        // the nearest UserControl ancestor.
        applyButton.Bind(Button.CommandProperty, new Binding("DataContext.RequestFriendApplicationCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // An empty Binding passes the whole candidate object as the command parameter.
        applyButton.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(applyButton);

        return border;
    }

    /// <summary>
    /// Uses the same 1.1 cache length as the candidate panel.
    /// </summary>
    private static Control CreateFollowingListPanel()
    {
        var panel = new VirtualizingStackPanel();
        panel.SetValue(VirtualizingStackPanel.CacheLengthProperty, 1.1);
        return panel;
    }
}
