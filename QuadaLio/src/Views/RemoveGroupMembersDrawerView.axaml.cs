/*
 * Avalonia user control whose content is defined entirely in markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace QuadaLio.Views;

public partial class RemoveGroupMembersDrawerView : UserControl
{
    public RemoveGroupMembersDrawerView()
    {
        // Loads the markup so the child controls exist.
        InitializeComponent();
    }
}
