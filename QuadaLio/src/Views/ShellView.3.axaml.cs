/*
 * Avalonia user control whose constructor builds its markup-defined content through
 * InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Threading;

namespace QuadaLio.Views
{
    public partial class ShellView : UserControl
    {
        public ShellView()
        {
            InitializeComponent();
        }
    }
}
