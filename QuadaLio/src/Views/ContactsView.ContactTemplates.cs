/*
 * Builds the contacts list's Avalonia controls in code: two item panels and the card shown for
 * each contact. The card binds its text, and the status colour, to properties of its data context,
 * which is the contact item. Card brushes and font sizes follow application resources dynamically.
 * Text colours are looked up from the application once, when each card is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace QuadaLio.Views;

public partial class ContactsView : UserControl
{
    private static class ContactTemplates
    {
        public static StackPanel BuildItemsPanel()
        {
            var panel = new StackPanel();
            // Template priority lets a local value set later on the panel take precedence over
            // this spacing.
            panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
            return panel;
        }

        public static Border BuildContactCard()
        {
            var card = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12)
            };
            // Dynamic resource bindings pick up later changes to the resource, such as a theme
            // switch, without rebuilding the card.
            card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SoftPanelBrush"));
            card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("LineBrush"));

            // Two rows by two columns. The star column takes the remaining width, so the name and
            // error text are trimmed with an ellipsis. The auto column is sized to fit the status
            // and type text.
            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                },
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                },
                RowSpacing = 4
            };
            card.Child = grid;

            var displayName = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // Binding paths resolve against the card's inherited DataContext, so each card shows
            // whichever contact it is bound to.
            displayName.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            displayName.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize12"));
            // Looked up once, unlike the dynamic font bindings. If the key is missing or not a
            // brush, the default inherited foreground stays.
            if (FindStaticResource("InkBrush") is IBrush ink)
            {
                displayName.Foreground = ink;
            }
            grid.Children.Add(displayName);

            var status = new TextBlock
            {
                FontWeight = FontWeight.SemiBold
            };
            Grid.SetColumn(status, 1);
            status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            status.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"));
            // The colour comes from the item itself rather than from a resource, so it can vary
            // per contact.
            status.Bind(TextBlock.ForegroundProperty, new Binding("StatusBrush"));
            grid.Children.Add(status);

            var error = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // Second row, first column, below the name.
            Grid.SetRow(error, 1);
            error.Bind(TextBlock.TextProperty, new Binding("ErrorText"));
            error.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize10p5"));
            if (FindStaticResource("MutedInkBrush") is IBrush errorInk)
            {
                error.Foreground = errorInk;
            }
            grid.Children.Add(error);

            var type = new TextBlock();
            // Second row, second column, below the status.
            Grid.SetRow(type, 1);
            Grid.SetColumn(type, 1);
            type.Bind(TextBlock.TextProperty, new Binding("TypeText"));
            type.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize10p5"));
            if (FindStaticResource("MutedInkBrush") is IBrush typeInk)
            {
                type.Foreground = typeInk;
            }
            grid.Children.Add(type);

            return card;
        }

        public static VirtualizingStackPanel BuildVirtualizingItemsPanel()
        {
            var panel = new VirtualizingStackPanel();
            // Template priority again, so a local value can override the cache length that keeps
            // items realized beyond the visible area while scrolling.
            panel.SetValue(VirtualizingStackPanel.CacheLengthProperty, 1.25, BindingPriority.Template);
            return panel;
        }

        private static object? FindStaticResource(string key)
        {
            // Returns null when there is no current application. Callers' type patterns treat that
            // the same as a missing key.
            return Application.Current?.FindResource(key);
        }
    }
}
