/*
 * Builds in code the price options of the pretty number view. Each option is a button whose
 * content is a four-row grid of text blocks bound to one price item's properties. A wrap panel
 * lays these buttons out. Clicking a button sends its own item to a command on the enclosing
 * view's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace QuadaLio.Views;

public partial class PrettyNumberView : UserControl
{
    // One selectable price option: duration, price, original price and discount.
    private static Control BuildPriceOption()
    {
        var button = new Button
        {
            Width = 154,
            Margin = new Thickness(0, 0, 10, 0)
        };
        button.Classes.Add("pretty-price");
        // The button's own DataContext is the price item, so the command is taken from the
        // DataContext of the nearest ancestor UserControl instead.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectPrettyNumberPriceCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // An empty Binding resolves to the button's own DataContext, so the command receives the
        // clicked price item as its parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            RowSpacing = 3
        };
        button.Content = grid;

        var durationText = new TextBlock();
        grid.Children.Add(durationText);
        durationText.Bind(TextBlock.TextProperty, new Binding("DurationName"));
        // A dynamic resource reference is used, so the size follows any later change to that
        // resource.
        durationText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize12"));
        durationText.FontWeight = FontWeight.SemiBold;
        durationText.Bind(TextBlock.ForegroundProperty, new Binding("ForegroundBrush"));

        var priceText = new TextBlock();
        grid.Children.Add(priceText);
        // The duration text stays in the default row 0, so only the later rows set Grid.Row.
        Grid.SetRow(priceText, 1);
        priceText.Bind(TextBlock.TextProperty, new Binding("PriceText"));
        priceText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize18"));
        priceText.FontWeight = FontWeight.Bold;
        priceText.Bind(TextBlock.ForegroundProperty, new Binding("ForegroundBrush"));

        var originalPriceText = new TextBlock();
        grid.Children.Add(originalPriceText);
        Grid.SetRow(originalPriceText, 2);
        originalPriceText.Bind(TextBlock.TextProperty, new Binding("OriginalPriceLabel"));
        originalPriceText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"));
        originalPriceText.Bind(TextBlock.ForegroundProperty, new Binding("SecondaryForegroundBrush"));
        // The original price and discount rows are shown only while their bound flags are true.
        originalPriceText.Bind(Visual.IsVisibleProperty, new Binding("HasOriginalPrice"));

        var discountText = new TextBlock();
        grid.Children.Add(discountText);
        Grid.SetRow(discountText, 3);
        discountText.Bind(TextBlock.TextProperty, new Binding("DiscountText"));
        discountText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"));
        discountText.FontWeight = FontWeight.SemiBold;
        discountText.Bind(TextBlock.ForegroundProperty, new Binding("DiscountBrush"));
        discountText.Bind(Visual.IsVisibleProperty, new Binding("HasDiscount"));

        return button;
    }

    // Panel that wraps the price options.
    private static Panel BuildPriceOptionsPanel()
    {
        var panel = new WrapPanel();
        // With 154-wide buttons and a 10 right margin, each button takes 164, so 392 fits two per
        // row (328), while a third would need 492. These values are set at Template priority, so a
        // local value set later overrides them, but plain styles do not.
        panel.SetValue(Layoutable.WidthProperty, 392d, BindingPriority.Template);
        panel.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
        return panel;
    }
}
