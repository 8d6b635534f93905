/*
 * Builds, in code, a fixed-width button for one renew-duration option, showing the bound item's
 * name above its sub text in a shared foreground brush. Clicking it runs a command found on the
 * nearest enclosing UserControl's data context, passing the item itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace QuadaLio.Views;

public partial class PrettyNumberView : UserControl
{
    private static Button BuildRenewDurationOption()
    {
        var button = new Button
        {
            Width = 122,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(4)
        };
        button.Classes.Add("pretty-price");
        // The button's own DataContext is the option item, so the command is looked up on the
        // nearest ancestor UserControl's DataContext and resolves only once the button sits inside
        // such a control.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectPrettyNumberRenewDurationCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // An empty-path binding yields the option item itself as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            RowSpacing = 3,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        button.Content = grid;

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        // A dynamic resource lets the font size follow runtime changes to AppFontSize13.
        nameText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize13"));
        nameText.Bind(TextBlock.ForegroundProperty, new Binding("ForegroundBrush"));
        grid.Children.Add(nameText);

        var subText = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        // Row 1 places the sub text under the name, which stays in default row 0.
        Grid.SetRow(subText, 1);
        subText.Bind(TextBlock.TextProperty, new Binding("SubText"));
        subText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"));
        subText.Bind(TextBlock.ForegroundProperty, new Binding("ForegroundBrush"));
        grid.Children.Add(subText);

        return button;
    }
}
