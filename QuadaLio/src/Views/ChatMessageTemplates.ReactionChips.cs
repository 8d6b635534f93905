/*
 * Builds in code the visual tree for a chat message's reaction chips: a horizontal panel that lays
 * the chips out, and a chip template created once per reaction item. Each chip is a button whose
 * command comes from the enclosing view and whose parameter is the reaction item itself. Inside
 * it, a rounded border holds a row of avatar, reaction symbol and count, each bound to properties
 * of the item's view model. Font sizes and line heights come from dynamic resources.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using QuadaLio.Controls;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

public partial class ChatMessageTemplates : ResourceDictionary
{
    private partial class TemplateBuilders
    {
        public static object BuildReactionItemsPanel(IServiceProvider serviceProvider)
        {
            // Lays the chips side by side in a single row rather than stacking them vertically.
            var panel = new StackPanel();
            // Set at template priority, so a local value set on the panel still takes precedence
            // over this orientation.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        public static object BuildReactionChip(IServiceProvider serviceProvider)
        {
            var button = new Button
            {
                Background = new ImmutableSolidColorBrush(16777215U),
                BorderThickness = new Thickness(0.0, 0.0, 0.0, 0.0),
                Padding = new Thickness(0.0, 0.0, 0.0, 0.0),
                Margin = new Thickness(0.0, 0.0, 4.0, 0.0),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // The chip's DataContext is the reaction item, so the toggle command is looked up on
            // the DataContext of the nearest UserControl ancestor instead.
            button.Bind(Button.CommandProperty, new Binding("DataContext.ToggleMessageReactionFromBubbleCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // A binding with no path resolves to the DataContext itself, so the command receives
            // the reaction item being toggled.
            button.Bind(Button.CommandParameterProperty, new CompiledBindingExtension());

            // A corner radius far larger than half the chip's height rounds both ends fully,
            // giving a pill shape at any size.
            var border = new Border
            {
                Padding = new Thickness(6.0, 1.0, 6.0, 1.0),
                CornerRadius = new CornerRadius(999.0, 999.0, 999.0, 999.0)
            };
            button.Content = border;
            border.Bind(Border.BackgroundProperty, CreatePropertyBinding(nameof(ChatMessageReactionItemViewModel.BackgroundBrush)));
            border.Bind(Border.BorderBrushProperty, CreatePropertyBinding(nameof(ChatMessageReactionItemViewModel.BorderBrush)));
            border.BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0);

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3.0
            };
            border.Child = row;

            var avatar = new AvatarView();
            row.Children.Add(avatar);
            // The avatar is collapsed whenever HasUserAvatar is false; its fallback text is the
            // reaction symbol.
            avatar.Bind(Visual.IsVisibleProperty, CreatePropertyBinding(nameof(ChatMessageReactionItemViewModel.HasUserAvatar)));
            avatar.Width = 14.0;
            avatar.Height = 14.0;
            avatar.Bind(AvatarView.ImageUrlProperty, CreatePropertyBinding(nameof(ChatMessageReactionItemViewModel.UserAvatarUrl)));
            avatar.Bind(AvatarView.FallbackTextProperty, CreatePropertyBinding(nameof(ChatMessageReactionItemViewModel.Reaction)));

            var symbolText = new TextBlock();
            row.Children.Add(symbolText);
            symbolText.Bind(TextBlock.TextProperty, CreatePropertyBinding(nameof(ChatMessageReactionItemViewModel.Reaction)));
            // Dynamic resources are resolved again when the named resource changes, so font size
            // and line height follow updates without rebuilding the chip.
            symbolText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize12"));
            symbolText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight15"));
            symbolText.VerticalAlignment = VerticalAlignment.Center;

            var countText = new TextBlock();
            row.Children.Add(countText);
            countText.Bind(TextBlock.TextProperty, CreatePropertyBinding(nameof(ChatMessageReactionItemViewModel.CountText)));
            countText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize10"));
            countText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight14"));
            countText.FontWeight = FontWeight.SemiBold;
            countText.Bind(TextBlock.ForegroundProperty, CreatePropertyBinding(nameof(ChatMessageReactionItemViewModel.CountBrush)));
            countText.VerticalAlignment = VerticalAlignment.Center;

            // The button is the template's root, so clicks anywhere on the pill trigger the
            // command.
            return button;
        }

        /// <summary>
        /// Builds a one-step path off the DataContext; the target updates when the reaction raises
        /// PropertyChanged for that property.
        /// </summary>
        private static Binding CreatePropertyBinding(string property)
        {
            return new Binding(property);
        }
    }
}
