/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using QuadaLio.Behaviors;

namespace QuadaLio.Views;

public partial class CardShareDialogView : UserControl
{
    public CardShareDialogView()
    {
        // Builds the child controls declared in the paired markup file.
        InitializeComponent();
    }
}
