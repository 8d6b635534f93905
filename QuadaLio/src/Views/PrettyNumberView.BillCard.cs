/*
 * Builds in code the control tree for one number card and for the panel that lays such cards out.
 * The card is a rounded border around a three-column grid: a fixed "ID" badge, a details stack
 * with the number and its description, and a right-aligned summary with the amount and time. Text
 * and the amount colour are bound by name to the item's data context. Fonts and most colours come
 * from dynamic resources, so they follow resource changes at runtime. The items panel is a
 * horizontal StackPanel; neither method uses its service provider argument.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;

namespace QuadaLio.Views;

public partial class PrettyNumberView : UserControl
{
    /// <summary>
    /// Each call to these factory methods creates a new tree, so no control instance is shared
    /// between items.
    /// </summary>
    private static class ItemTemplates
    {
        public static object BuildNumberCard(IServiceProvider serviceProvider)
        {
            Border card = new Border();
            // A dynamic resource binding rather than a fixed brush, so the background follows a
            // change to the resource at runtime.
            AvaloniaObjectExtensions.Bind(card, Border.BackgroundProperty, new DynamicResourceExtension("SoftPanelBrush"), null);
            card.BorderBrush = new ImmutableSolidColorBrush(609181522u);
            card.BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0);
            card.CornerRadius = new CornerRadius(14.0, 14.0, 14.0, 14.0);
            card.Padding = new Thickness(13.0, 13.0, 13.0, 13.0);
            card.Margin = new Thickness(0.0, 0.0, 0.0, 10.0);

            Grid grid = new Grid();
            card.Child = grid;
            // Auto, Star, Auto: badge and summary size to their content and details take the rest.
            // For example, a 300-wide card loses 2 to the border and 26 to padding, leaving 272;
            // minus the 42 badge and two 12 spacings, details get 206 minus the summary's width.
            ColumnDefinitions columns = new ColumnDefinitions();
            columns.Capacity = 3;
            columns.Add(new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));
            columns.Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
            columns.Add(new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));
            grid.ColumnDefinitions = columns;
            grid.ColumnSpacing = 12.0;

            Border badge = new Border();
            // No column is set, so the badge stays in the default column 0.
            grid.Children.Add(badge);
            badge.Width = 42.0;
            badge.Height = 42.0;
            badge.CornerRadius = new CornerRadius(14.0, 14.0, 14.0, 14.0);
            badge.Background = new ImmutableSolidColorBrush(4294964454u);

            TextBlock badgeText = new TextBlock();
            badge.Child = badgeText;
            badgeText.Text = "ID";
            AvaloniaObjectExtensions.Bind(badgeText, TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"), null);
            badgeText.FontWeight = FontWeight.Bold;
            badgeText.Foreground = new ImmutableSolidColorBrush(4291187477u);
            badgeText.HorizontalAlignment = HorizontalAlignment.Center;
            badgeText.VerticalAlignment = VerticalAlignment.Center;

            StackPanel details = new StackPanel();
            grid.Children.Add(details);
            // Column 1 is the star column, the only one that shrinks when the card narrows.
            Grid.SetColumn(details, 1);
            details.Spacing = 2.0;

            TextBlock numberText = new TextBlock();
            details.Children.Add(numberText);
            AvaloniaObjectExtensions.Bind(numberText, TextBlock.TextProperty, new Binding("NumberText"), null);
            AvaloniaObjectExtensions.Bind(numberText, TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize15"), null);
            numberText.FontWeight = FontWeight.Bold;
            AvaloniaObjectExtensions.Bind(numberText, TextBlock.ForegroundProperty, new DynamicResourceExtension("InkBrush"), null);

            TextBlock descriptionText = new TextBlock();
            details.Children.Add(descriptionText);
            AvaloniaObjectExtensions.Bind(descriptionText, TextBlock.TextProperty, new Binding("DescriptionText"), null);
            AvaloniaObjectExtensions.Bind(descriptionText, TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"), null);
            AvaloniaObjectExtensions.Bind(descriptionText, TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedInkBrush"), null);
            // Only the description is trimmed; a long number or amount is not cut.
            descriptionText.TextTrimming = TextTrimming.CharacterEllipsis;

            StackPanel summary = new StackPanel();
            grid.Children.Add(summary);
            Grid.SetColumn(summary, 2);
            summary.Spacing = 2.0;
            summary.HorizontalAlignment = HorizontalAlignment.Right;

            TextBlock amountText = new TextBlock();
            summary.Children.Add(amountText);
            AvaloniaObjectExtensions.Bind(amountText, TextBlock.TextProperty, new Binding("AmountText"), null);
            AvaloniaObjectExtensions.Bind(amountText, TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize14"), null);
            amountText.FontWeight = FontWeight.Bold;
            // Unlike the other colours, this one is bound to the item's data, so each entry can
            // colour its own amount.
            AvaloniaObjectExtensions.Bind(amountText, TextBlock.ForegroundProperty, new Binding("AmountBrush"), null);
            amountText.HorizontalAlignment = HorizontalAlignment.Right;

            TextBlock timeText = new TextBlock();
            summary.Children.Add(timeText);
            AvaloniaObjectExtensions.Bind(timeText, TextBlock.TextProperty, new Binding("TimeText"), null);
            AvaloniaObjectExtensions.Bind(timeText, TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"), null);
            AvaloniaObjectExtensions.Bind(timeText, TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedInkBrush"), null);
            timeText.HorizontalAlignment = HorizontalAlignment.Right;

            return card;
        }

        public static object BuildItemsPanel(IServiceProvider serviceProvider)
        {
            StackPanel panel = new StackPanel();
            // Template priority outranks style setters, yet a local value set on the panel still
            // overrides it.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }
    }
}
