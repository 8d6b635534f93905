/*
 * Supplies a display template for chat message items. Match accepts only ChatMessageItemViewModel
 * instances. Build first lets BodyTemplate produce the message body. When the message shows
 * channel comments, Build wraps that body in a rounded bubble with a faint divider and a
 * full-width button that opens the comments; otherwise it returns the body unchanged.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using FluentAvalonia.UI.Controls;
using QuadaLio.ViewModels;

namespace QuadaLio.Controls;

public sealed partial class ChannelMessageBodyTemplate
{
    public bool Match(object data)
    {
        return data is ChatMessageItemViewModel;
    }

    public Control Build(object data)
    {
        // Null when BodyTemplate is unset or builds nothing.
        var content = BodyTemplate?.Build(data);
        // Without a message, with comments hidden or with no body, nothing is wrapped.
        if (data is not ChatMessageItemViewModel message || !message.ShowChannelComments || content is null)
            return content;

        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = message.TextBrush
        };
        // The path binding resolves against the DataContext the title inherits once placed, not
        // against message directly.
        title.Bind(TextBlock.TextProperty, new Binding(nameof(ChatMessageItemViewModel.ChannelCommentsTitle)));
        // Font size tracks the AppFontSize12 resource, so it follows later changes to that
        // resource.
        title.Bind(TextBlock.FontSizeProperty, title.GetResourceObservable("AppFontSize12"));

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            Children =
            {
                new SymbolIcon { Symbol = Symbol.Comment, FontSize = 15, Foreground = message.TextBrush },
                title
            }
        };

        // Colours are read from message once here, not bound, so later brush changes in the view
        // model do not reach this button.
        var commentButton = new Button
        {
            Name = "ChannelCommentAction",
            Content = row,
            Command = message.OpenChannelCommentsCommand,
            Background = Brushes.Transparent,
            Foreground = message.TextBrush,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(12, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            MinHeight = 36,
            CornerRadius = new CornerRadius(0)
        };
        commentButton.Classes.Add("channel-comments");

        // ClipToBounds with the 15 radius trims the square-cornered button and body to the
        // bubble's rounded edges.
        var bubble = new Border
        {
            MinWidth = 164,
            MaxWidth = 486,
            CornerRadius = new CornerRadius(15),
            ClipToBounds = true,
            Background = message.BubbleBrush,
            Child = new StackPanel
            {
                Children =
                {
                    content,
                    new Border
                    {
                        Height = 1,
                        Margin = new Thickness(10, 0),
                        Background = message.TextBrush,
                        Opacity = 0.16
                    },
                    commentButton
                }
            }
        };
        // The style class lets styles select this bubble.
        bubble.Classes.Add("channel-comment-bubble");
        return bubble;
    }
}
