/*
 * Builds, in code, the control tree for one assistant source entry. It is a clickable button laid
 * out as a three-column grid: a badge, then a title and domain stack, then a trailing path. Text
 * and visibility bind to the item's Title, Domain, HasFavicon and FaviconUrl. Brushes and font
 * sizes come from dynamic resources, so theme changes restyle existing rows. A click runs
 * OpenAIAssistantSourceCommand from the nearest ancestor UserControl's data context, passing the
 * item itself.
 */
namespace QuadaLio.Views
{
    using global::System;
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Controls.Shapes;
    using global::Avalonia.Data;
    using global::Avalonia.Layout;
    using global::Avalonia.Markup.Xaml.MarkupExtensions;
    using global::Avalonia.Media;
    using global::Avalonia.Media.Immutable;
    using global::QuadaLio.Controls;

    partial class ChatWorkspaceView : 
        global::Avalonia.Controls.UserControl
    {
        /// <summary>
        /// Build creates a new, independent tree on every call, so each item gets its own controls
        /// and bindings.
        /// </summary>
        private class AssistantSourceItemTemplate
        {
            public static object Build(global::System.IServiceProvider serviceProvider)
            {
                var button = new Button();
                button.Classes.Add("detail-cell");
                button.Margin = new Thickness(0.0, 0.0, 0.0, 4.0);
                button.Padding = new Thickness(12.0, 10.0, 12.0, 10.0);
                button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                // The relative source resolves to the UserControl element, not its data context,
                // which is why the path starts with DataContext.
                button.Bind(Button.CommandProperty, new Binding("DataContext.OpenAIAssistantSourceCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl),
                    },
                });
                // A path-less Binding targets the current DataContext, so the command parameter is
                // the bound source item.
                button.Bind(Button.CommandParameterProperty, new Binding());

                var grid = new Grid();
                button.Content = grid;
                // Column 0 is a fixed 28 px, which holds the 26 px badge. The star column gives
                // the text all remaining width, and Auto sizes the last column to its content.
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(28.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
                };
                grid.ColumnSpacing = 10.0;
                {
                    var badge = new Border();
                    // The badge sets no column, so it sits in column 0 by default.
                    grid.Children.Add(badge);
                    badge.Width = 26.0;
                    badge.Height = 26.0;
                    badge.CornerRadius = new CornerRadius(8.0, 8.0, 8.0, 8.0);
                    badge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BrandBlueSoftBrush"));
                    // Top alignment keeps the badge level with the title's first line when the
                    // title wraps.
                    badge.VerticalAlignment = VerticalAlignment.Top;

                    var badgeGrid = new Grid();
                    badge.Child = badgeGrid;
                    {
                        var globe = new Path();
                        // The globe path is added before the icon, so in this single-cell grid the
                        // icon draws over it.
                        badgeGrid.Children.Add(globe);
                        globe.Data = Geometry.Parse("M12 2 A10 10 0 1 0 12 22 A10 10 0 1 0 12 2 M2 12 L22 12 M12 2 C14.5 4.74 15.92 8.28 16 12 C15.92 15.72 14.5 19.26 12 22 M12 2 C9.5 4.74 8.08 8.28 8 12 C8.08 15.72 9.5 19.26 12 22");
                        globe.Fill = new ImmutableSolidColorBrush(Colors.Transparent);
                        globe.Bind(Shape.StrokeProperty, new DynamicResourceExtension("BrandBlueBrush"));
                        globe.StrokeThickness = 1.6;
                        globe.StrokeLineCap = PenLineCap.Round;
                        globe.Width = 16.0;
                        globe.Height = 16.0;
                        // Uniform stretch scales the geometry into the 16 by 16 box while keeping
                        // its aspect ratio.
                        globe.Stretch = Stretch.Uniform;
                        globe.HorizontalAlignment = HorizontalAlignment.Center;
                        globe.VerticalAlignment = VerticalAlignment.Center;

                        var icon = new RemoteImageView();
                        badgeGrid.Children.Add(icon);
                        // The icon is shown only when HasFavicon is true; otherwise only the globe
                        // path is seen.
                        icon.Bind(Visual.IsVisibleProperty, new Binding("HasFavicon"));
                        icon.Bind(RemoteImageView.ImageUrlProperty, new Binding("FaviconUrl"));
                        icon.PlaceholderBackground = new ImmutableSolidColorBrush(Colors.Transparent);
                        icon.ImageStretch = Stretch.Uniform;
                        // A 4 px margin on each side leaves an 18 by 18 area inside the 26 px
                        // badge.
                        icon.Margin = new Thickness(4.0, 4.0, 4.0, 4.0);
                    }

                    var textPanel = new StackPanel();
                    grid.Children.Add(textPanel);
                    Grid.SetColumn(textPanel, 1);
                    textPanel.Spacing = 3.0;
                    {
                        var title = new TextBlock();
                        textPanel.Children.Add(title);
                        title.Bind(TextBlock.TextProperty, new Binding("Title"));
                        title.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize12"));
                        title.FontWeight = FontWeight.SemiBold;
                        title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("InkBrush"));
                        title.TextWrapping = TextWrapping.Wrap;
                        // With wrapping, MaxLines and CharacterEllipsis together, a long title
                        // takes at most two lines, and the second line ends with an ellipsis.
                        title.MaxLines = 2;
                        title.TextTrimming = TextTrimming.CharacterEllipsis;

                        var subtitle = new TextBlock();
                        textPanel.Children.Add(subtitle);
                        subtitle.Bind(TextBlock.TextProperty, new Binding("Domain"));
                        subtitle.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize10"));
                        subtitle.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedInkBrush"));
                        // The domain has no wrapping, so it stays on one line and is trimmed with
                        // an ellipsis when too wide.
                        subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
                    }

                    var chevron = new Path();
                    grid.Children.Add(chevron);
                    Grid.SetColumn(chevron, 2);
                    chevron.Data = Geometry.Parse("M8 5 L13 10 L8 15");
                    chevron.Bind(Shape.StrokeProperty, new DynamicResourceExtension("MutedInkBrush"));
                    chevron.StrokeThickness = 1.6;
                    chevron.StrokeLineCap = PenLineCap.Round;
                    chevron.StrokeJoin = PenLineJoin.Round;
                    // Because its column is Auto, this 10 px width sets the width of column 2.
                    chevron.Width = 10.0;
                    chevron.Height = 10.0;
                    chevron.Stretch = Stretch.Uniform;
                    chevron.VerticalAlignment = VerticalAlignment.Center;
                }
                // The button is the root element returned for the item.
                return button;
            }
        }
    }
}
