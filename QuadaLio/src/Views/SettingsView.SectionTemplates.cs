/*
 * Builds in code the controls the settings view uses to lay out its lists: a virtualizing panel
 * for the section list, the button shown for each section, and a virtualizing panel for the
 * content area. Each section button takes its visuals from the section item it is bound to.
 * Clicking it runs a command on the view's own DataContext and passes that item as the parameter.
 * Sizes and fonts come from dynamic resources, so they follow changes to the resource
 * dictionaries.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace QuadaLio.Views;

public partial class SettingsView : UserControl
{
    private partial class SettingsSectionTemplates
    {
        public static Control CreateSectionsPanel()
        {
            var panel = new VirtualizingStackPanel();
            // CacheLength is set at Template priority, like a control template would set it, so a
            // local value set later still takes precedence.
            panel.SetValue(VirtualizingStackPanel.CacheLengthProperty, 1.1, BindingPriority.Template);
            return panel;
        }

        public static Control CreateSectionButton()
        {
            var button = new Button();
            button.Classes.Add("settings-section-button");
            // The button's DataContext is the section item, so the binding climbs to the nearest
            // UserControl ancestor to reach the command on the view's DataContext.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SelectSettingsSectionCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // An empty path binds to the DataContext itself, so the clicked section item becomes
            // the command parameter.
            button.Bind(Button.CommandParameterProperty, new Binding());

            // Background and border brushes come from the item, so each card can look different,
            // for example when it is selected.
            var card = new Border();
            button.Content = card;
            card.Classes.Add("settings-section-card");
            card.Padding = new Thickness(13d, 12d, 13d, 12d);
            card.CornerRadius = new CornerRadius(15d);
            card.Bind(Border.BackgroundProperty, new Binding("BackgroundBrush"));
            card.Bind(Border.BorderBrushProperty, new Binding("BorderBrush"));
            card.BorderThickness = new Thickness(1d);

            var grid = new Grid();
            card.Child = grid;
            var columns = new ColumnDefinitions();
            columns.Capacity = 2;
            // The 34-pixel icon column leaves a little room around the 32-pixel icon host; the
            // text column takes the remaining width.
            columns.Add(new ColumnDefinition(new GridLength(34d, GridUnitType.Pixel)));
            columns.Add(new ColumnDefinition(new GridLength(1d, GridUnitType.Star)));
            grid.ColumnDefinitions = columns;
            grid.ColumnSpacing = 10d;

            var iconHost = new Border();
            grid.Children.Add(iconHost);
            iconHost.Width = 32d;
            iconHost.Height = 32d;
            iconHost.CornerRadius = new CornerRadius(12d);
            iconHost.Bind(Border.BackgroundProperty, new DynamicResourceExtension("HoverBrush"));
            iconHost.VerticalAlignment = VerticalAlignment.Center;

            var icon = new ShapePath();
            iconHost.Child = icon;
            icon.Bind(ShapePath.DataProperty, new Binding("IconData"));
            icon.Width = 17d;
            icon.Height = 17d;
            // Uniform stretch scales any IconData geometry to fit 17 by 17 without distorting it.
            icon.Stretch = Stretch.Uniform;
            icon.Bind(ShapePath.StrokeProperty, new Binding("IconBrush"));
            icon.StrokeThickness = 1.75;
            icon.StrokeLineCap = PenLineCap.Round;
            icon.StrokeJoin = PenLineJoin.Round;
            // The alpha byte is zero, so the inside of the path is fully transparent and only the
            // stroke shows.
            icon.Fill = new ImmutableSolidColorBrush(0x00FFFFFFu);
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;

            var texts = new StackPanel();
            grid.Children.Add(texts);
            Grid.SetColumn(texts, 1);
            texts.Spacing = 2d;
            texts.VerticalAlignment = VerticalAlignment.Center;

            var title = new TextBlock();
            texts.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize13"));
            title.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight19"));
            title.Bind(TextBlock.FontWeightProperty, new Binding("TitleWeight"));
            title.Bind(TextBlock.ForegroundProperty, new Binding("TitleBrush"));

            var description = new TextBlock();
            texts.Children.Add(description);
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"));
            description.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight16"));
            description.Bind(TextBlock.ForegroundProperty, new Binding("DescriptionBrush"));
            // A description too long for the card's width ends in an ellipsis instead of running
            // past the edge.
            description.TextTrimming = TextTrimming.CharacterEllipsis;

            return button;
        }

        public static Control CreateContentPanel()
        {
            // Built the same way as the sections panel, with the same cache length and priority.
            var panel = new VirtualizingStackPanel();
            panel.SetValue(VirtualizingStackPanel.CacheLengthProperty, 1.1, BindingPriority.Template);
            return panel;
        }
    }
}
