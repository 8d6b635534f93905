using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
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
        var last = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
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
        unread.Bind(Visual.IsVisibleProperty, new Binding(nameof(ConversationItemViewModel.HasUnread)));
        meta.Children.Add(time);
        meta.Children.Add(unread);
        row.Children.Add(meta);
        return row;
    }
}
