/*
 * Constructs the channel badge user control by loading its markup.
 */
using Avalonia.Controls;

namespace QuadaLio.Controls;

public partial class ChannelBadgeView : UserControl
{
    public ChannelBadgeView()
    {
        InitializeComponent();
    }
}
