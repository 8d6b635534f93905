/*
 * Declares the backdrop's Avalonia property identifiers, which are left unassigned here, along
 * with its per-instance brush, point and size fields and the owner and subscription flag of the
 * nested ChromeResources helper.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace QuadaLio.Controls;

/// <summary>
/// The properties registered in the static constructor and the drawing state of the backdrop.
/// </summary>
public sealed partial class ChatChromeBackdrop
{
    /// <summary>
    /// These static readonly fields have no initializer, so each one must be assigned in a static
    /// constructor of this partial class; until that runs they are null.
    /// </summary>
    public static readonly AttachedProperty<bool> UsePaletteProperty;
    public static readonly StyledProperty<bool> ThemeSurfaceProperty;
    public static readonly StyledProperty<Control?> AnchorProperty;
    public static readonly AttachedProperty<Control?> WallpaperRootProperty;
    public static readonly StyledProperty<bool> IsFrostedProperty;

    private IBrush? _wallpaper;
    private IBrush? _tint;
    private bool _custom;
    private Point _origin;
    private Size _rootSize;

    private sealed partial class ChromeResources
    {
        private readonly Control _owner;
        private bool _subscribed;
    }
}
