/*
 * Builds, in code, the item template for a selectable member row and the panel that lays such rows
 * out. Each row is a flat button whose command comes from the nearest enclosing UserControl's data
 * context and whose parameter is the row's own item, so one shared command toggles whichever
 * member was clicked. All colours, texts, the avatar and the check mark's visibility are bound to
 * properties of that item, so selection state is shown by changing item values, not by the
 * template.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using QuadaLio.Controls;

namespace QuadaLio.Views;

public partial class ShellView : UserControl
{
    private partial class TemplateBuilders
    {
        public static object BuildCreateGroupMemberItem(IServiceProvider serviceProvider)
        {
            // The background is fully transparent (alpha 0) rather than left unset, so the whole
            // row still receives pointer input while only the inner border is visible.
            var button = new Button
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            // The item's own data context has no such command, so the binding walks up to the
            // first UserControl ancestor and reads the command from that control's DataContext.
            button.Bind(Button.CommandProperty, new Binding("DataContext.ToggleCreateGroupMemberCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // An empty binding yields the current data context, so the clicked member item itself
            // is passed to the toggle command.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var shell = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(10)
            };
            // Card fill and outline come from the item, which lets a selected row look different
            // without any trigger in the template.
            shell.Bind(Border.BackgroundProperty, new Binding("BackgroundBrush"));
            shell.Bind(Border.BorderBrushProperty, new Binding("BorderBrush"));
            button.Content = shell;

            // The 42-pixel column holds the 38-pixel avatar, the star column gives the texts all
            // remaining width, and the 28-pixel column holds the 22-pixel check box.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("42,*,28"),
                ColumnSpacing = 10
            };
            shell.Child = grid;

            var avatar = new AvatarView
            {
                Width = 38,
                Height = 38
            };
            avatar.Bind(AvatarView.ImageUrlProperty, new Binding("AvatarUrl"));
            avatar.Bind(AvatarView.FallbackTextProperty, new Binding("AvatarText"));
            grid.Children.Add(avatar);

            var textPanel = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);

            var nameText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            // Dynamic resources are looked up at runtime, so font size and colour follow later
            // changes to those resources.
            nameText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize13"));
            nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("InkBrush"));
            textPanel.Children.Add(nameText);

            var accountText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            accountText.Bind(TextBlock.TextProperty, new Binding("AccountText"));
            accountText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"));
            accountText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedInkBrush"));
            textPanel.Children.Add(accountText);

            var checkShell = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(7),
                BorderThickness = new Thickness(1.6),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(checkShell, 2);
            checkShell.Bind(Border.BackgroundProperty, new Binding("CheckBackgroundBrush"));
            checkShell.Bind(Border.BorderBrushProperty, new Binding("CheckBorderBrush"));
            grid.Children.Add(checkShell);

            // Uniform stretch scales the tick geometry into the 13 by 13 box while keeping its
            // shape, centred inside the check border.
            var checkMark = new Path
            {
                Data = Geometry.Parse("M5.2 11 L9 14.7 L16.5 7"),
                Width = 13,
                Height = 13,
                Stretch = Stretch.Uniform,
                Stroke = new ImmutableSolidColorBrush(0xFFFFFFFFu),
                StrokeThickness = 2,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Only visibility is bound here; the white stroke is fixed and relies on the check
            // background from the item for contrast.
            checkMark.Bind(Visual.IsVisibleProperty, new Binding("IsCheckVisible"));
            checkShell.Child = checkMark;

            return button;
        }

        /// <summary>
        /// Returns a virtualizing stack panel, which lays items out in a stack and realizes
        /// controls only for rows in view.
        /// </summary>
        public static object BuildVirtualizingPanel(IServiceProvider serviceProvider)
        {
            return new VirtualizingStackPanel();
        }
    }
}
