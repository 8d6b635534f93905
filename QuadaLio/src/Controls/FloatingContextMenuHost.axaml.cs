/*
 * Shows a context menu as its own FloatingContextMenuWindow, owned by the window that contains
 * this host. The host tracks at most one open window in _window, and ShowAt closes any previous
 * window before it opens the next. MenuClosed fires once per menu, whether the host hides it or
 * the window closes itself, because each close path detaches the handler or checks the current
 * window first. FloatingContextMenuItem describes the entries: plain actions, selectable choices,
 * submenus, quick reactions and info headers. It also exposes derived sizes, fonts and brushes for
 * the view to bind.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using QuadaLio.Appearance;

namespace QuadaLio.Controls;

public partial class FloatingContextMenuHost : UserControl
{
    private FloatingContextMenuWindow? _window;

    public event EventHandler? MenuClosed;

    public FloatingContextMenuHost()
    {
        InitializeComponent();
    }

    public void ShowAt(Point pointerPosition, IReadOnlyList<FloatingContextMenuItem> items)
    {
        // If the list is empty or the host is not inside a Window, nothing can be shown, so any
        // open menu is closed and the call ends.
        if (items.Count == 0 || TopLevel.GetTopLevel(this) is not Window owner)
        {
            Hide();
            return;
        }

        // Closing the previous menu first raises MenuClosed for it before the new window exists.
        Hide();

        // The pointer position is relative to this host, so it is converted to screen coordinates
        // for the separate window.
        var screenPosition = this.PointToScreen(pointerPosition);
        _window = new FloatingContextMenuWindow();
        // The handler is attached before showing, so a close that happens during display is still
        // reported.
        _window.Closed += OnWindowClosed;
        _window.ShowAt(owner, screenPosition, items);
    }

    public void Hide()
    {
        var window = _window;
        // The field is cleared before Close, so a re-entrant Hide or close event finds no current
        // window.
        _window = null;
        if (window is null)
        {
            return;
        }

        // Detaching before Close stops OnWindowClosed from raising MenuClosed a second time for
        // the same window.
        window.Closed -= OnWindowClosed;
        window.Close();
        MenuClosed?.Invoke(this, EventArgs.Empty);
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // A close event from a window that is no longer current is ignored; for example, one
        // replaced by a later ShowAt.
        if (!ReferenceEquals(sender, _window))
        {
            return;
        }

        if (sender is FloatingContextMenuWindow closedWindow)
        {
            closedWindow.Closed -= OnWindowClosed;
        }

        _window = null;
        MenuClosed?.Invoke(this, EventArgs.Empty);
    }
}

public sealed class FloatingContextMenuItem
{
    public FloatingContextMenuItem(string header, Geometry? icon, Action action)
    {
        // Headers go through localization here, but quick-reaction text is used verbatim.
        Header = QuadaLio.Localization.LocalizedText.T(header);
        Icon = icon;
        Action = action;
        Children = Array.Empty<FloatingContextMenuItem>();
        ReactionText = string.Empty;
        SecondaryText = string.Empty;
    }

    /// <summary>
    /// An entry that can stay open after its click (closeOnClick false) and show as the selected
    /// choice among its siblings.
    /// </summary>
    public FloatingContextMenuItem(string header, Geometry? icon, Action action, bool closeOnClick, bool isSelected = false)
        : this(header, icon, action)
    {
        CloseOnClick = closeOnClick;
        IsSelected = isSelected;
    }

    public FloatingContextMenuItem(string header, Geometry? icon, IReadOnlyList<FloatingContextMenuItem> children)
    {
        Header = QuadaLio.Localization.LocalizedText.T(header);
        Icon = icon;
        // A submenu entry does nothing itself; its Children carry the actions.
        Action = () => { };
        Children = children;
        ReactionText = string.Empty;
        SecondaryText = string.Empty;
    }

    private FloatingContextMenuItem(string reactionText, bool isSelected, Action action)
    {
        Header = reactionText;
        // The icon is a single move-to path rather than null.
        Icon = Geometry.Parse("M0 0");
        Action = action;
        Children = Array.Empty<FloatingContextMenuItem>();
        ReactionText = reactionText;
        SecondaryText = string.Empty;
        IsQuickReaction = true;
        IsQuickReactionSelected = isSelected;
    }

    private FloatingContextMenuItem(string header, string secondaryText, Geometry? icon)
    {
        Header = QuadaLio.Localization.LocalizedText.T(header);
        SecondaryText = QuadaLio.Localization.LocalizedText.T(secondaryText);
        Icon = icon;
        Action = () => { };
        Children = Array.Empty<FloatingContextMenuItem>();
        ReactionText = string.Empty;
        IsInfoHeader = true;
    }

    public static FloatingContextMenuItem QuickReaction(string reactionText, Action action)
    {
        return new FloatingContextMenuItem(reactionText, false, action);
    }

    public static FloatingContextMenuItem QuickReaction(string reactionText, bool isSelected, Action action)
    {
        return new FloatingContextMenuItem(reactionText, isSelected, action);
    }

    public static FloatingContextMenuItem InfoHeader(string header, string secondaryText, Geometry? icon)
    {
        return new FloatingContextMenuItem(header, secondaryText, icon);
    }

    public string Header { get; }
    public string SecondaryText { get; }
    public Geometry? Icon { get; }
    public Action Action { get; }
    public IReadOnlyList<FloatingContextMenuItem> Children { get; }
    public bool HasChildren => Children.Count > 0;
    public bool IsQuickReaction { get; }
    public bool IsQuickReactionSelected { get; }
    public bool IsInfoHeader { get; }
    /// <summary>
    /// This defaults to true; only the selectable-entry constructor sets it.
    /// </summary>
    public bool CloseOnClick { get; } = true;
    public bool IsSelected { get; }
    public bool IsInteractive => !IsInfoHeader;
    public bool HasSecondaryText => !string.IsNullOrWhiteSpace(SecondaryText);
    /// <summary>
    /// Info headers get 54 units of height instead of 40, which leaves room for the secondary line.
    /// </summary>
    public double MenuHeight => IsInfoHeader ? 54 : 40;
    /// <summary>
    /// The size is scaled on every read, so it follows the current appearance scale.
    /// </summary>
    public double HeaderFontSize => ClientAppearanceManager.ScaleFont(IsInfoHeader ? 11 : 13);
    public FontWeight HeaderFontWeight => IsInfoHeader ? FontWeight.Normal : FontWeight.Medium;
    public IBrush HeaderForegroundBrush => IsInfoHeader ? HeaderTitleBrush : DefaultHeaderBrush;
    public IBrush SecondaryForegroundBrush => HeaderSubtitleBrush;
    public IBrush IconBrush => IsInfoHeader ? HeaderIconBrush : DefaultIconBrush;
    /// <summary>
    /// Info-header styling takes precedence over IsSelected; only non-header selected entries get
    /// the highlighted background.
    /// </summary>
    public IBrush MenuItemBackgroundBrush => IsInfoHeader ? HeaderMenuItemBackgroundBrush
        : IsSelected ? SelectedQuickReactionBackgroundBrush : DefaultMenuItemBackgroundBrush;
    public IBrush QuickReactionBackgroundBrush => IsQuickReactionSelected ? SelectedQuickReactionBackgroundBrush : TransparentBrush;
    public IBrush QuickReactionBorderBrush => IsQuickReactionSelected ? SelectedQuickReactionBorderBrush : TransparentBrush;
    /// <summary>
    /// A selected quick reaction is drawn at 0.52 opacity, on top of its tinted background and
    /// border.
    /// </summary>
    public double QuickReactionOpacity => IsQuickReactionSelected ? 0.52 : 1;
    public string ReactionText { get; }

    private static readonly IBrush TransparentBrush = Brushes.Transparent;
    private static readonly IBrush SelectedQuickReactionBackgroundBrush = new SolidColorBrush(Color.Parse("#30FFFFFF"), 1);
    private static readonly IBrush SelectedQuickReactionBorderBrush = new SolidColorBrush(Color.Parse("#55FFFFFF"), 1);
    private static readonly IBrush DefaultMenuItemBackgroundBrush = Brushes.Transparent;
    private static readonly IBrush HeaderMenuItemBackgroundBrush = new SolidColorBrush(Color.Parse("#1AFFFFFF"), 1);
    private static readonly IBrush DefaultHeaderBrush = new SolidColorBrush(Color.Parse("#F7F9FC"), 1);
    /// <summary>
    /// Static brushes are resolved once, on first use of the type; these two come from
    /// ClientAppearanceManager by key, with a hex fallback.
    /// </summary>
    private static readonly IBrush HeaderTitleBrush = ClientAppearanceManager.GetBrush("MutedInkBrush", "#AEB6C2");
    private static readonly IBrush HeaderSubtitleBrush = ClientAppearanceManager.GetBrush("PanelBrush", "#FFFFFF");
    private static readonly IBrush DefaultIconBrush = new SolidColorBrush(Color.Parse("#F2F5FA"), 1);
    private static readonly IBrush HeaderIconBrush = new SolidColorBrush(Color.Parse("#BFD8FF"), 1);
}
