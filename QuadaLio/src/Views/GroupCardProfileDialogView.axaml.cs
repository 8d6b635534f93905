/*
 * Avalonia control whose constructor only loads the layout defined in its paired markup.
 */
using Avalonia.Controls;

namespace QuadaLio.Views;

public partial class GroupCardProfileDialogView : UserControl
{
    public GroupCardProfileDialogView()
    {
        InitializeComponent();
    }
}
