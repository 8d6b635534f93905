/*
 * Supplies this partial view with a template for a gap-free vertical stack panel, and loads the
 * control's XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;

namespace QuadaLio.Views;

public partial class ConversationGroupsView : UserControl
{
    /// <summary>
    /// Each template call builds a new panel, so item hosts never share one panel instance.
    /// </summary>
    private static readonly ITemplate<Panel?> GroupsItemsPanel =
        new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 0 });

    /// <summary>
    /// Builds the controls declared in this view's XAML into this instance.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
