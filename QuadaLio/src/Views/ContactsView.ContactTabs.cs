/*
 * Builds, in code rather than markup, the item panels and item template for the contacts view's
 * tab strip and contact list. Each tab is a button whose command comes from the enclosing
 * UserControl's data context and whose parameter is the tab item itself. The tab's icon, title,
 * font weight and badge bind to properties of that item. The icon and title take their color from
 * the button's Foreground, so button styles decide both. InitializeComponent loads the XAML half
 * of this partial class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using QuadaLio.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace QuadaLio.Views;

public partial class ContactsView : UserControl
{
    public static readonly FuncTemplate<Panel?> ContactTabsPanelTemplate = new(() =>
    {
        var panel = new StackPanel();
        // Template priority lets styles or local values still override this spacing.
        panel.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);
        return panel;
    });

    /// <summary>
    /// The item argument is ignored, so every item gets a new tab tree; its bindings reach the item
    /// through the inherited DataContext.
    /// </summary>
    public static readonly IDataTemplate ContactTabTemplate =
        new FuncDataTemplate<object>((_, _) => CreateContactTab());

    public static readonly FuncTemplate<Panel?> ContactListPanelTemplate = new(() =>
    {
        var panel = new VirtualizingStackPanel();
        // Also set at template priority, so styles can still replace this cache length.
        panel.SetValue(VirtualizingStackPanel.CacheLengthProperty, 1.25, BindingPriority.Template);
        return panel;
    });

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private static Control CreateContactTab()
    {
        var button = new Button();
        button.Classes.Add("contact-tab");
        // The source is the UserControl itself, so the path goes through its DataContext and the
        // command lives on the view's model, not on the tab item.
        button[!Button.CommandProperty] = new Binding("DataContext.SelectContactTabCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        };
        // A pathless binding passes the tab item itself, telling the command which tab was
        // clicked.
        button[!Button.CommandParameterProperty] = new Binding();

        // The icon gets a fixed 22 column, the title takes the remaining width, and the badge
        // column sizes to its content.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("22,*,Auto"),
            ColumnSpacing = 9,
            VerticalAlignment = VerticalAlignment.Center
        };

        var icon = new Path
        {
            Width = 17,
            Height = 17,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon[!Path.DataProperty] = new Binding("IconData");
        icon[!Shape.FillProperty] = CreateButtonForegroundBinding();
        grid.Children.Add(icon);

        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(title, 1);
        title[!TextBlock.TextProperty] = new Binding("Title");
        title[!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize12");
        title[!TextBlock.LineHeightProperty] = new DynamicResourceExtension("AppLineHeight18");
        title[!TextBlock.FontWeightProperty] = new Binding("FontWeight");
        title[!TextBlock.ForegroundProperty] = CreateButtonForegroundBinding();
        grid.Children.Add(title);

        // MinWidth equal to Height with a radius of 8 keeps short counts round and lets longer
        // text stretch the badge.
        var badge = new Border
        {
            Background = new SolidColorBrush(Color.FromUInt32(0xFFE03131)),
            CornerRadius = new CornerRadius(8),
            MinWidth = 17,
            Height = 17,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(badge, 2);
        badge[!Visual.IsVisibleProperty] = new Binding("HasBadge");

        var badgeText = new TextBlock
        {
            Foreground = Brushes.White,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(5, 0, 5, 0)
        };
        badgeText[!TextBlock.TextProperty] = new Binding("Badge");
        badgeText[!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize9");
        badgeText[!TextBlock.LineHeightProperty] = new DynamicResourceExtension("AppLineHeight11");
        badge.Child = badgeText;
        grid.Children.Add(badge);

        button.Content = grid;
        return button;
    }

    /// <summary>
    /// Each call makes a new Binding so that the icon and title each get their own instance; the
    /// source is the nearest Button ancestor, the tab itself.
    /// </summary>
    private static Binding CreateButtonForegroundBinding() => new("Foreground")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
    };
}
