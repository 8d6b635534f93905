/*
 * Builds, in code, the item template for a pretty-number card and the panel that hosts a list of
 * such cards. The card's bindings read properties of each item's data context. The renew command
 * comes from the data context of the nearest `UserControl` ancestor, and the item itself is passed
 * as the command parameter. The panel factory returns a virtualizing stack panel with a preset
 * cache length.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace QuadaLio.Views;

public partial class PrettyNumberView : UserControl
{
    private partial class TemplateBuilders
    {
        /// <summary>
        /// Returns a `Border` whose visual tree is built once per item. Plain binding paths resolve
        /// against that item, so it must expose `NumberText`, `TagName`, `TagBrush`, `TitleText`,
        /// `ValidityText`, `ExpiryTimeText` and `CanRenew`.
        /// </summary>
        public static object BuildMyNumberCard(IServiceProvider serviceProvider)
        {
            var card = new Border();
            card.Classes.Add("pretty-number-card");

            // The five `Auto` rows hold, in order, the header, title, validity, expiry row and
            // renew button. `RowSpacing` puts 9 between neighbouring rows, so four gaps add 36 in
            // total.
            var layout = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
                RowSpacing = 9d
            };
            card.Child = layout;

            // `*,Auto` lets the number take the leftover width while the tag keeps its content
            // width at the right edge.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            // With no `Grid.SetRow` call the header stays in row 0.
            layout.Children.Add(header);

            // The number and the expiry label use the same fixed ARGB brush literal, so they share
            // a colour.
            var numberText = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFFC65315u)
            };
            numberText.Bind(TextBlock.TextProperty, new Binding("NumberText"));
            // A dynamic resource, rather than a fixed size, lets the font size follow later
            // changes to `AppFontSize30`.
            numberText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize30"));
            header.Children.Add(numberText);

            var tag = new Border
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(tag, 1);
            tag.Classes.Add("pretty-tag");
            header.Children.Add(tag);

            var tagText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold
            };
            tagText.Bind(TextBlock.TextProperty, new Binding("TagName"));
            tagText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"));
            // The tag colour comes from the item's `TagBrush`, so it can differ per card, whereas
            // the title and expiry value use theme brushes.
            tagText.Bind(TextBlock.ForegroundProperty, new Binding("TagBrush"));
            tag.Child = tagText;

            var titleText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold
            };
            Grid.SetRow(titleText, 1);
            titleText.Bind(TextBlock.TextProperty, new Binding("TitleText"));
            titleText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize14"));
            titleText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("InkBrush"));
            layout.Children.Add(titleText);

            var validityText = new TextBlock();
            Grid.SetRow(validityText, 2);
            validityText.Bind(TextBlock.TextProperty, new Binding("ValidityText"));
            validityText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize12"));
            validityText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedInkBrush"));
            layout.Children.Add(validityText);

            // `Auto,*` sizes the label column to its text and gives the value the remaining width.
            var expiryRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 8d
            };
            Grid.SetRow(expiryRow, 3);
            layout.Children.Add(expiryRow);

            var expiryLabel = new TextBlock
            {
                Text = "到期时间",
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(0xFFC65315u),
                VerticalAlignment = VerticalAlignment.Center
            };
            expiryLabel.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize12"));
            expiryRow.Children.Add(expiryLabel);

            // The value column is width-limited by `*`, so long expiry text is cut with an
            // ellipsis instead of widening the card.
            var expiryText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(expiryText, 1);
            expiryText.Bind(TextBlock.TextProperty, new Binding("ExpiryTimeText"));
            expiryText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize12"));
            expiryText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("InkBrush"));
            expiryRow.Children.Add(expiryText);

            var renewButton = new Button
            {
                Content = "续费"
            };
            Grid.SetRow(renewButton, 4);
            renewButton.Classes.Add("pretty-secondary");
            // The button is shown only when the item's `CanRenew` is true.
            renewButton.Bind(Visual.IsVisibleProperty, new Binding("CanRenew"));
            // The command lives on the page's data context, not on the item, so the binding walks
            // up to the nearest `UserControl` ancestor and reads
            // `DataContext.OpenPrettyNumberRenewDialogCommand` there.
            renewButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenPrettyNumberRenewDialogCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // An empty `Binding` yields the card's own data context, so the command receives the
            // item to renew.
            renewButton.Bind(Button.CommandParameterProperty, new Binding());
            layout.Children.Add(renewButton);

            return card;
        }

        /// <summary>
        /// Creates the items panel so that only cards near the viewport are realized.
        /// </summary>
        public static object BuildVirtualizingPanel(IServiceProvider serviceProvider)
        {
            var panel = new VirtualizingStackPanel();
            // Setting the value at `Template` priority lets a local value on the panel override
            // this 1.15 cache length.
            panel.SetValue(VirtualizingStackPanel.CacheLengthProperty, 1.15, BindingPriority.Template);
            return panel;
        }
    }
}
