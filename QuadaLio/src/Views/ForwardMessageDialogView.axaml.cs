/*
 * A user control whose constructor only loads its Avalonia XAML markup.
 */
using Avalonia.Controls;

namespace QuadaLio.Views;

public partial class ForwardMessageDialogView : UserControl
{
    public ForwardMessageDialogView()
    {
        InitializeComponent();
    }
}
