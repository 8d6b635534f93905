using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using QuadaLio.Shared;

namespace QuadaLio.Views;

/// <summary>
/// Points tab body:
///   - a chronological list of earned awards; each row holds the title
///     and time on a stacked left label and the coloured award on the
///     right;
///   - a seven-column day grid whose cells show their date.
/// </summary>
public partial class PointsView : UserControl
{
    public PointsView()
    {
        // Builds the control tree from PointsView.axaml, including the day-grid and award-list
        // templates; without this call the view renders empty.
        AvaloniaXamlLoader.Load(this);
    }
}
