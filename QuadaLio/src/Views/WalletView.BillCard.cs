/*
 * Builds, in code, the item template for a wallet's bill list: a bordered card with an icon, a
 * column of title, description and time/balance text, and an amount on the right. Each element
 * binds by property name to the item it is shown for, so items are expected to expose IconSource,
 * Title, Description, TimeText, BalanceText, AmountText and AmountBrush. Font sizes, line heights
 * and most brushes come from dynamic resources through BindResource, so a theme or resource change
 * also reaches cards that already exist. The panel template pairs these cards with a virtualizing
 * stack panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace QuadaLio.Views;

public partial class WalletView : UserControl
{
    /// <summary>
    /// A virtualizing panel only keeps cards near the viewport realised, so a long bill list does
    /// not build one card per bill up front.
    /// </summary>
    public static readonly FuncTemplate<Panel?> BillsItemsPanelTemplate =
        new(() => new VirtualizingStackPanel
        {
            CacheLength = 1.15
        });

    /// <summary>
    /// Both template arguments are ignored, and each call builds a fresh card; the bill reaches the
    /// card through its DataContext, which the bindings below read.
    /// </summary>
    public static readonly FuncDataTemplate<object> BillCardTemplate =
        new((_, _) => BuildBillCard());

    private static Control BuildBillCard()
    {
        var icon = new Image
        {
            Width = 40,
            Height = 40,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Bind(Image.SourceProperty, new Binding("IconSource"));

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        BindResource(title, TextBlock.FontSizeProperty, "AppFontSize14");
        BindResource(title, TextBlock.LineHeightProperty, "AppLineHeight20");
        BindResource(title, TextBlock.ForegroundProperty, "InkBrush");

        var description = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        BindResource(description, TextBlock.FontSizeProperty, "AppFontSize12");
        BindResource(description, TextBlock.LineHeightProperty, "AppLineHeight18");
        BindResource(description, TextBlock.ForegroundProperty, "MutedInkBrush");

        var time = new TextBlock();
        time.Bind(TextBlock.TextProperty, new Binding("TimeText"));
        BindResource(time, TextBlock.FontSizeProperty, "AppFontSize11");
        BindResource(time, TextBlock.ForegroundProperty, "MutedInkBrush");

        var balance = new TextBlock();
        balance.Bind(TextBlock.TextProperty, new Binding("BalanceText"));
        BindResource(balance, TextBlock.FontSizeProperty, "AppFontSize11");
        BindResource(balance, TextBlock.ForegroundProperty, "MutedInkBrush");

        var meta = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        meta.Children.Add(time);
        meta.Children.Add(balance);

        var details = new StackPanel
        {
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(details, 1);
        details.Children.Add(title);
        details.Children.Add(description);
        details.Children.Add(meta);

        var amount = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(amount, 2);
        amount.Bind(TextBlock.TextProperty, new Binding("AmountText"));
        BindResource(amount, TextBlock.FontSizeProperty, "AppFontSize15");
        // The amount's colour is bound from the item, not from a resource, so each bill can supply
        // its own brush.
        amount.Bind(TextBlock.ForegroundProperty, new Binding("AmountBrush"));

        // The icon's 40-pixel image sits in the fixed 46 column. The star column takes what is
        // left, so long titles and descriptions trim with an ellipsis. The Auto column sizes to
        // the amount so it is never cut.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("46,*,Auto"),
            ColumnSpacing = 12
        };
        grid.Children.Add(icon);
        grid.Children.Add(details);
        grid.Children.Add(amount);

        var card = new Border
        {
            Child = grid
        };
        // The Border sets no padding, background or corners itself; its look is left to any style
        // that selects this class.
        card.Classes.Add("wallet-bill-card");
        return card;
    }

    /// <summary>
    /// A dynamic resource is looked up from the control's place in the tree at run time and follows
    /// later changes to the resource, unlike a value read once.
    /// </summary>
    private static void BindResource(
        Control control,
        AvaloniaProperty property,
        string key) =>
        control.Bind(property, new DynamicResourceExtension(key));
}
