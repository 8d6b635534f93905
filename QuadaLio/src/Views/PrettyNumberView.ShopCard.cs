/*
 * Builds, in code, the visual tree for one number card and for a two-column panel that can hold
 * such cards. The card is a Border around a four-row grid: a header with the number, its tag and
 * the price, then a title, a trimmed description and a buy button. Text, brushes and the enabled
 * state bind to properties of the item the card shows, while font sizes and some brushes follow
 * named resources through BindResource, so a change to those resources updates the card live. The
 * button's command is taken from the enclosing UserControl's DataContext, and the item itself is
 * passed as its parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace QuadaLio.Views;

public partial class PrettyNumberView : UserControl
{
    private partial class TemplateBuilders
    {
        public static object BuildShopCard(IServiceProvider serviceProvider)
        {
            var card = new Border();
            card.Classes.Add("pretty-number-card");

            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
                RowSpacing = 10d
            };
            card.Child = grid;

            // The star column gives the number and tag whatever width is left, while the price in
            // the Auto column keeps its natural width at the right edge.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            grid.Children.Add(header);

            var numberPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 9d
            };
            header.Children.Add(numberPanel);

            var numberText = new TextBlock();
            numberPanel.Children.Add(numberText);
            // Paths without a source resolve against the DataContext the card inherits, which is
            // expected to be the item being shown.
            numberText.Bind(TextBlock.TextProperty, new Binding("NumberText"));
            BindResource(numberText, TextBlock.FontSizeProperty, "AppFontSize30");
            numberText.FontWeight = FontWeight.Bold;
            numberText.Bind(TextBlock.ForegroundProperty, new Binding("NumberBrush"));

            var tag = new Border();
            numberPanel.Children.Add(tag);
            tag.Classes.Add("pretty-tag");
            tag.VerticalAlignment = VerticalAlignment.Center;

            var tagText = new TextBlock();
            tag.Child = tagText;
            tagText.Bind(TextBlock.TextProperty, new Binding("TagName"));
            BindResource(tagText, TextBlock.FontSizeProperty, "AppFontSize11");
            tagText.FontWeight = FontWeight.SemiBold;
            tagText.Bind(TextBlock.ForegroundProperty, new Binding("TagBrush"));

            var priceText = new TextBlock();
            header.Children.Add(priceText);
            Grid.SetColumn(priceText, 1);
            priceText.Bind(TextBlock.TextProperty, new Binding("PriceText"));
            BindResource(priceText, TextBlock.FontSizeProperty, "AppFontSize17");
            priceText.FontWeight = FontWeight.Bold;
            priceText.Foreground = new ImmutableSolidColorBrush(0xFFEF6D1Fu);
            priceText.VerticalAlignment = VerticalAlignment.Center;

            var titleText = new TextBlock();
            grid.Children.Add(titleText);
            Grid.SetRow(titleText, 1);
            titleText.Bind(TextBlock.TextProperty, new Binding("TitleText"));
            BindResource(titleText, TextBlock.FontSizeProperty, "AppFontSize15");
            titleText.FontWeight = FontWeight.SemiBold;
            BindResource(titleText, TextBlock.ForegroundProperty, "InkBrush");

            var descriptionText = new TextBlock();
            grid.Children.Add(descriptionText);
            Grid.SetRow(descriptionText, 2);
            descriptionText.Bind(TextBlock.TextProperty, new Binding("DescriptionText"));
            BindResource(descriptionText, TextBlock.FontSizeProperty, "AppFontSize12");
            BindResource(descriptionText, TextBlock.ForegroundProperty, "MutedInkBrush");
            // With the default no-wrap setting, a long description stays on one line and is cut
            // with an ellipsis at the card's width.
            descriptionText.TextTrimming = TextTrimming.CharacterEllipsis;

            var buyButton = new Button();
            grid.Children.Add(buyButton);
            Grid.SetRow(buyButton, 3);
            buyButton.Classes.Add("pretty-primary");
            buyButton.Content = "购买";
            // The card's own DataContext is the item, so the command is fetched by climbing to the
            // nearest UserControl ancestor and reading its DataContext.
            buyButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenPrettyNumberBuyDialogCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // A Binding with no path yields the DataContext itself, so the command receives the
            // whole item rather than one of its properties.
            buyButton.Bind(Button.CommandParameterProperty, new Binding());
            // When CanBuy is false the button is disabled even if the command could run.
            buyButton.Bind(InputElement.IsEnabledProperty, new Binding("CanBuy"));

            return card;
        }

        public static object BuildTwoColumnPanel(IServiceProvider serviceProvider)
        {
            var panel = new UniformGrid();
            // Template priority lets a local value set directly on the panel still override this
            // column count.
            panel.SetValue(UniformGrid.ColumnsProperty, 2, BindingPriority.Template);
            return panel;
        }

        /// <summary>
        /// GetResourceObservable pushes the resource's current value and any later change, so the
        /// property tracks the key as it resolves up the tree.
        /// </summary>
        private static void BindResource(Control control, AvaloniaProperty property, string key) =>
            control.Bind(property, control.GetResourceObservable(key));
    }
}
