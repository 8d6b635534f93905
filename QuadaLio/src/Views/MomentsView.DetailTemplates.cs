/*
 * Builds, in code, the controls for a moment's detail view: a scrollable markdown body, image
 * cells, and chips for likes laid out in a wrapping panel. The templates ignore their item
 * argument and bind by property name against the data context, so any item with ImageUrl, or
 * AvatarUrl, AvatarText and Nickname, can be shown. Brushes and font sizes are bound to theme
 * resources, so they follow resource changes. Image cells forward pointer presses to
 * OnMomentImagePressed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using QuadaLio.Controls;

namespace QuadaLio.Views;

public partial class MomentsView : UserControl
{
    /// <summary>
    /// Anything that is not a string, null included, becomes an empty string, so the markdown
    /// builder never receives null.
    /// </summary>
    private static string GetMarkdownSource(object? value)
    {
        return value as string ?? string.Empty;
    }

    private Control CreateMomentMarkdownContent(string markdown)
    {
        // Disabling the horizontal scroll bar limits the content to the viewport width, so
        // markdown wraps instead of scrolling sideways.
        var scrollViewer = new ScrollViewer
        {
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        scrollViewer.Content = WhatsNewView.CreateMarkdownStackPanel(markdown);
        var frame = new Border
        {
            BorderBrush = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(1),
            Child = scrollViewer
        };
        // This binding replaces the transparent brush set above; it looks the resource up through
        // this view rather than the frame.
        frame[!BorderBrushProperty] = this.GetResourceObservable("AppBorderBrush").ToBinding();
        return frame;
    }

    private IDataTemplate CreateMomentDetailImageTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var imageFrame = new Border();
            imageFrame.Classes.Add("moment-detail-grid-image");
            // Direct plus Bubble lets presses on the inner image bubble up to this frame.
            imageFrame.AddHandler(PointerPressedEvent, OnMomentImagePressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            var image = new RemoteImageView();
            imageFrame.Child = image;
            image[!RemoteImageView.ImageUrlProperty] = new Binding("ImageUrl");
            image.ImageStretch = Stretch.UniformToFill;
            return imageFrame;
        });
    }

    private static ITemplate<Panel?> CreateMomentLikesPanelTemplate()
    {
        return new FuncTemplate<Panel?>(() => new WrapPanel());
    }

    private static IDataTemplate CreateMomentLikeTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            // With the 18px avatar as the tallest item, the chip is 26px high (18 + 4 + 4), so a
            // radius of 13 gives fully rounded ends.
            var chip = new Border
            {
                CornerRadius = new CornerRadius(13),
                Padding = new Thickness(6, 4),
                Margin = new Thickness(0, 0, 6, 6)
            };
            // The lookup starts at the chip itself, so it resolves once the chip joins the visual
            // tree.
            chip[!Border.BackgroundProperty] = chip.GetResourceObservable("PanelBrush").ToBinding();

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
            chip.Child = content;

            var avatar = new AvatarView
            {
                Width = 18,
                Height = 18
            };
            avatar[!AvatarView.ImageUrlProperty] = new Binding("AvatarUrl");
            avatar[!AvatarView.FallbackTextProperty] = new Binding("AvatarText");
            content.Children.Add(avatar);

            var nickname = new TextBlock();
            nickname[!TextBlock.TextProperty] = new Binding("Nickname");
            nickname[!TextBlock.FontSizeProperty] = nickname.GetResourceObservable("AppFontSize11").ToBinding();
            nickname[!TextBlock.ForegroundProperty] = nickname.GetResourceObservable("MutedInkBrush").ToBinding();
            content.Children.Add(nickname);

            return chip;
        });
    }
}
