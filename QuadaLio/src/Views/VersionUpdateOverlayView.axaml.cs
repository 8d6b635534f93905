/*
 * Avalonia view code-behind whose constructor builds the control from its AXAML markup.
 */
using Avalonia.Controls;

namespace QuadaLio.Views;

public partial class VersionUpdateOverlayView : UserControl
{
    public VersionUpdateOverlayView()
    {
        InitializeComponent();
    }
}
