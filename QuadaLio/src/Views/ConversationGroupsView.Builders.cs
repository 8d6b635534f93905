/*
 * Builds the panel and the rows of the session group conversation list. Each row is a stretched
 * button that wraps the shared conversation row, and clicking it runs the host's open command for
 * that conversation.
 */
using Avalonia.Controls;

namespace QuadaLio.Views;

// The conversation row and panel the session group list builds from.
public partial class ConversationGroupsView
{
    private static Panel? BuildConversationItemsPanel() => new StackPanel { Spacing = 2 };

    private static Control BuildConversationItem()
    {
        var button = new Button
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            Content = ConversationRowBuilder.Build()
        };
        // The command comes from the nearest UserControl's DataContext, and the row's own
        // conversation item is passed as the parameter.
        button.Bind(Button.CommandProperty, new Avalonia.Data.Binding("DataContext.OpenSessionGroupConversationCommand")
        {
            RelativeSource = new Avalonia.Data.RelativeSource(Avalonia.Data.RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        button.Bind(Button.CommandParameterProperty, new Avalonia.Data.Binding());
        return button;
    }
}
