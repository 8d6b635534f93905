/*
 * Builds the blacklist list's item panel and item visuals in code. The panel template supplies a
 * virtualizing stack panel, and the data template calls BuildBlacklistItem for each item, giving a
 * button whose bindings read AvatarUrl, AvatarText, Name and AccountText from that item. Clicking
 * runs the host view model's OpenBlacklistConversationCommand with the item as its parameter.
 */
using Avalonia;
using Avalonia.Data;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using QuadaLio.Controls;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

public partial class SettingsView : UserControl
{
    private ITemplate<Panel?> CreateBlacklistItemsPanelTemplate()
    {
        return new FuncTemplate<Panel?>(() =>
        {
            var panel = new VirtualizingStackPanel();
            // Set at Template priority so a style or local value on the panel can still override
            // this cache length.
            panel.SetValue(VirtualizingStackPanel.CacheLengthProperty, 1.1, BindingPriority.Template);
            return panel;
        });
    }

    private IDataTemplate CreateBlacklistItemTemplate()
    {
        // The item and scope arguments are unused; the bindings inside resolve against the
        // DataContext the list gives the built control, so one factory serves every item.
        return new FuncDataTemplate<object>((item, scope) => BuildBlacklistItem());
    }

    private Control BuildBlacklistItem()
    {
        // These brushes are looked up once per build and assigned directly, so unlike the
        // DynamicResourceExtension bindings they do not follow later resource changes; a missing
        // key yields null.
        this.TryFindResource("InkBrush", out var inkBrush);
        this.TryFindResource("MutedInkBrush", out var mutedInkBrush);

        var button = new Button();
        button.Classes.Add("settings-section-button");
        // The item's DataContext is the blacklist entry, so the command is reached by climbing to
        // the nearest UserControl ancestor and reading its DataContext.
        button[!Button.CommandProperty] = new Binding("DataContext.OpenBlacklistConversationCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        };
        // A path-less binding passes the item's own DataContext, the entry, as the command
        // parameter.
        button[!Button.CommandParameterProperty] = new Binding();

        var card = new Border();
        card.Classes.Add("settings-section-card");
        card[!Border.BackgroundProperty] = new DynamicResourceExtension("PanelBrush");
        card[!Border.BorderBrushProperty] = new DynamicResourceExtension("LineBrush");
        card.BorderThickness = new Thickness(1);
        card.CornerRadius = new CornerRadius(14);
        card.Padding = new Thickness(10);
        button.Content = card;

        // The 42 column fits the 38-wide avatar, the star column gives the text the remaining
        // width so ellipsis trimming can apply, and Auto sizes to the 13-wide arrow.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("42,*,Auto"),
            ColumnSpacing = 10,
            MinHeight = 40
        };
        card.Child = grid;

        var avatar = new AvatarView
        {
            Width = 38,
            Height = 38
        };
        avatar[!AvatarView.ImageUrlProperty] = new Binding("AvatarUrl");
        avatar[!AvatarView.FallbackTextProperty] = new Binding("AvatarText");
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
            Foreground = inkBrush as IBrush,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameText[!TextBlock.TextProperty] = new Binding("Name");
        nameText[!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize13");
        nameText[!TextBlock.LineHeightProperty] = new DynamicResourceExtension("AppLineHeight18");
        textPanel.Children.Add(nameText);

        var accountText = new TextBlock
        {
            Foreground = mutedInkBrush as IBrush,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        accountText[!TextBlock.TextProperty] = new Binding("AccountText");
        accountText[!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize11");
        accountText[!TextBlock.LineHeightProperty] = new DynamicResourceExtension("AppLineHeight16");
        textPanel.Children.Add(accountText);

        // The path is stretched uniformly into the 13 by 13 box, so its coordinates set only its
        // shape, not its size.
        var arrow = new Path
        {
            Data = Geometry.Parse("M9 6 L15 12 L9 18"),
            Width = 13,
            Height = 13,
            Stretch = Stretch.Uniform,
            Stroke = mutedInkBrush as IBrush,
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(arrow, 2);
        grid.Children.Add(arrow);

        return button;
    }
}
