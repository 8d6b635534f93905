/*
 * Builds Avalonia item templates in code: horizontal or two-column panels, and button templates
 * for section tabs and tag chips. Each button shows one property of its item, runs a command read
 * from the nearest UserControl ancestor's DataContext, and passes the item as the command
 * parameter.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;

namespace QuadaLio.Views;

public partial class PrettyNumberView : UserControl
{
    public static readonly ITemplate<Panel?> SectionTabsPanelTemplate =
        new FuncTemplate<Panel?>(CreateHorizontalPanel);

    public static readonly IDataTemplate SectionTabTemplate =
        new FuncDataTemplate<object>((_, _) =>
            CreateSelectButton("pretty-section-tab", "Title", "DataContext.SelectPrettyNumberSectionCommand"));

    public static readonly ITemplate<Panel?> TagChipsPanelTemplate =
        new FuncTemplate<Panel?>(CreateHorizontalPanel);

    public static readonly IDataTemplate TagChipTemplate =
        new FuncDataTemplate<object>((_, _) =>
            CreateSelectButton("pretty-chip", "Name", "DataContext.SelectPrettyNumberTagCommand"));

    /// <summary>
    /// UniformGrid gives every item an equal cell and fills two per row.
    /// </summary>
    public static readonly ITemplate<Panel?> TwoColumnPanelTemplate =
        new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 2 });

    private static Panel CreateHorizontalPanel()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
    }

    private static Button CreateSelectButton(string styleClass, string contentPath, string commandPath)
    {
        var button = new Button();
        button.Classes.Add(styleClass);
        button.Bind(ContentControl.ContentProperty, new Binding(contentPath));
        // The source is the ancestor control, not the item, so the path must go through its
        // DataContext to reach the command.
        button.Bind(Button.CommandProperty, new Binding(commandPath)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // A path-less Binding yields the whole DataContext, which is the templated item.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }
}
