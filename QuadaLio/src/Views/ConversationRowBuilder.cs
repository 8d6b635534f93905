using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using QuadaLio.Controls;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

/// <summary>
/// One conversation row (avatar, name, last message, time and unread count) bound to a
/// ConversationItemViewModel through its DataContext; shared by the conversation lists.
/// </summary>
internal static class ConversationRowBuilder
{
    public static Grid Build()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10,
            Margin = new Thickness(0, 4),
            Background = Brushes.Transparent
        };

        var avatar = new AvatarView { Width = 40, Height = 40 };
        avatar.Bind(AvatarView.ImageUrlProperty, new Binding(nameof(ConversationItemViewModel.AvatarUrl)));
        avatar.Bind(AvatarView.FallbackTextProperty, new Binding(nameof(ConversationItemViewModel.AvatarText)));
        row.Children.Add(avatar);

        var texts = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(texts, 1);
        var name = new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding(nameof(ConversationItemViewModel.Name)));
        var last = new TextBlock { FontSize = 12, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis };
        last.Bind(TextBlock.TextProperty, new Binding(nameof(ConversationItemViewModel.DisplayLastMessage)));
        texts.Children.Add(name);
        texts.Children.Add(last);
        row.Children.Add(texts);

        var meta = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(meta, 2);
        var time = new TextBlock { FontSize = 11, HorizontalAlignment = HorizontalAlignment.Right };
        time.Bind(TextBlock.TextProperty, new Binding(nameof(ConversationItemViewModel.Time)));
        var unread = new TextBlock { FontSize = 11, Foreground = Brushes.Red, HorizontalAlignment = HorizontalAlignment.Right };
        unread.Bind(TextBlock.TextProperty, new Binding(nameof(ConversationItemViewModel.UnreadText)));
        unread.Bind(Visual.IsVisibleProperty, new Binding(nameof(ConversationItemViewModel.IsUnreadBadgeVisible)));
        // Muted rows show a dot in the badge's colour; pinned and muted rows carry their mark.
        var dot = new Avalonia.Controls.Shapes.Ellipse { Width = 8, Height = 8 };
        dot.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, new Binding(nameof(TextBlock.Foreground)) { Source = unread });
        dot.Bind(Visual.IsVisibleProperty, new Binding(nameof(ConversationItemViewModel.IsUnreadDotVisible)));
        var marks = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
        marks.Children.Add(Mark(ConversationListView.PinIcon, nameof(ConversationItemViewModel.IsPinned)));
        marks.Children.Add(Mark(ConversationListView.BellIcon, nameof(ConversationItemViewModel.IsMuted)));
        marks.Children.Add(dot);
        marks.Children.Add(unread);
        meta.Children.Add(time);
        meta.Children.Add(marks);
        row.Children.Add(meta);
        return row;
    }

    private static PathIcon Mark(Geometry icon, string flag)
    {
        var mark = new PathIcon { Data = icon, Width = 11, Height = 11, [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("MutedInkBrush") };
        mark.Bind(Visual.IsVisibleProperty, new Binding(flag));
        return mark;
    }
}
