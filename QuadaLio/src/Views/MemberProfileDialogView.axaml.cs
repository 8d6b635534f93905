using Avalonia.Controls;

namespace QuadaLio.Views;

/// <summary>
/// The member profile dialog over the shell's MemberProfile* members: opened from a group member,
/// a scanned friend QR code or a received personal card.
/// </summary>
public partial class MemberProfileDialogView : UserControl
{
    public MemberProfileDialogView()
    {
        InitializeComponent();
    }
}
