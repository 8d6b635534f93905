/*
 * Avalonia user control whose constructor builds its layout from the paired AXAML markup.
 */
using Avalonia.Controls;

namespace QuadaLio.Views;

public partial class PointsView : UserControl
{
    public PointsView()
    {
        InitializeComponent();
    }
}
