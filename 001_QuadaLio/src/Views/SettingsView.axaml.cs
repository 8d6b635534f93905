using Avalonia.Controls;
using Avalonia.Threading;

namespace QuadaLio.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Code-behind for the settings page; its layout comes from SettingsView.axaml.
    /// </summary>
    public SettingsView()
    {
        // Builds the controls from the markup; named elements are unset before this.
        InitializeComponent();
    }
}
