/*
 * Builds, in code, the visual tree for one selectable contact row. A rounded card holds a
 * four-column grid: an avatar, then a stacked name and meta line, then a coloured type capsule,
 * then a checkbox. Each binding path resolves against the DataContext the row receives. Theme
 * colours and font sizes come from resources, while the capsule colours come from the bound item.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using QuadaLio.Controls;

namespace QuadaLio.Views
{
    public partial class ContactsView : UserControl
    {
        private partial class TemplateBuilders
        {
            /// <summary>
            /// The returned Border is the row's root. The bound item must expose the binding paths
            /// used below for the row to fill in.
            /// </summary>
            public static object BuildSelectableContactRow(IServiceProvider serviceProvider)
            {
                var card = new Border
                {
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(16),
                    Padding = new Thickness(11)
                };
                // Dynamic resources are looked up again whenever the resource changes, so the card
                // follows theme switches without being rebuilt.
                card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SoftPanelBrush"));
                card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("LineBrush"));

                // The 42-pixel first column fits the 40-pixel avatar. The star column takes
                // whatever width the two Auto columns and the 3 × 11 spacing leave over.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(42, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                        new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                    },
                    ColumnSpacing = 11
                };
                card.Child = grid;

                var avatar = new AvatarView
                {
                    Width = 40,
                    Height = 40
                };
                avatar.Bind(AvatarView.ImageUrlProperty, new Binding("AvatarUrl"));
                avatar.Bind(AvatarView.FallbackTextProperty, new Binding("AvatarText"));
                // No column is set, so the avatar stays in the grid's default column 0.
                grid.Children.Add(avatar);

                var textPanel = new StackPanel
                {
                    Spacing = 2,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(textPanel, 1);
                grid.Children.Add(textPanel);

                // The star column can shrink, so long names end in an ellipsis instead of pushing
                // the capsule and checkbox out of view.
                var nameText = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                nameText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize13"));
                // A StaticResource is resolved once, here, through the serviceProvider, so this
                // brush won't follow later theme changes. The `as` cast leaves the foreground null
                // if the resource isn't an IBrush.
                nameText.Foreground = new StaticResourceExtension("InkBrush").ProvideValue(serviceProvider) as IBrush;
                textPanel.Children.Add(nameText);

                var metaText = new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                metaText.Bind(TextBlock.TextProperty, new Binding("MetaText"));
                metaText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"));
                metaText.Foreground = new StaticResourceExtension("MutedInkBrush").ProvideValue(serviceProvider) as IBrush;
                textPanel.Children.Add(metaText);

                var typeCapsule = new Border
                {
                    CornerRadius = new CornerRadius(9),
                    Padding = new Thickness(7, 2, 7, 2),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(typeCapsule, 2);
                // The capsule's background and its text colour are bound to the item, so each
                // contact type can carry its own colours.
                typeCapsule.Bind(Border.BackgroundProperty, new Binding("TypeCapsuleBrush"));
                grid.Children.Add(typeCapsule);

                var typeText = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold
                };
                typeText.Bind(TextBlock.TextProperty, new Binding("TypeText"));
                typeText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize10"));
                typeText.Bind(TextBlock.ForegroundProperty, new Binding("TypeTextBrush"));
                typeCapsule.Child = typeText;

                var selectBox = new CheckBox
                {
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(selectBox, 3);
                // TwoWay lets a click on the checkbox write the new state back to the item's
                // IsSelected, and changes to the item also show here.
                selectBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
                grid.Children.Add(selectBox);

                return card;
            }
        }
    }
}
