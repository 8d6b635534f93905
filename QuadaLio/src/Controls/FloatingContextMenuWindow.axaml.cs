/*
 * Shows a popup menu window beside a screen point for an owner window, with an optional row of
 * quick reaction items above the ordinary items and a single submenu panel beside them. ShowAt
 * splits the items, sizes the window from the item heights and places it through
 * CalculatePosition, which flips it across the pointer and clamps it inside the screen's working
 * area. ShowSubmenu and HideSubmenu resize the same window and place it again from the stored
 * owner and pointer. Quick reaction text blocks register as they load, and a timer wobbles them
 * for two seconds with a fading amplitude. Releasing an item runs its action at once, or closes
 * the menu and then runs it; losing activation or pressing Escape also closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace QuadaLio.Controls;

public partial class FloatingContextMenuWindow : Window
{
    /// <summary>
    /// Sizes here are layout units that CalculatePosition scales to screen pixels, while
    /// MenuPadding and MenuOffset are added to pixel coordinates unscaled.
    /// </summary>
    private const int MenuWidth = 236;
    private const int ReactionMenuWidth = 236;
    private const int SubmenuWidth = 236;
    private const int SubmenuGap = 8;
    private const int MenuPadding = 10;
    private const int MenuOffset = 8;
    /// <summary>
    /// CalculateMenuHeight adds MenuChromeHeight once per panel, plus QuickReactionAreaHeight when
    /// the reaction row is shown.
    /// </summary>
    private const int MenuChromeHeight = 12;
    private const int QuickReactionAreaHeight = 42;
    
    private Window? _owner;
    private PixelPoint _pointerPosition;
    /// <summary>
    /// Height of the root panel alone, kept so that ShowSubmenu can grow the window and HideSubmenu
    /// can shrink it back.
    /// </summary>
    private double _rootMenuHeight;
    private int _currentMenuWidth;
    private bool _hasQuickReactions;
    private readonly DispatcherTimer _quickReactionMotionTimer;
    /// <summary>
    /// Filled by OnQuickReactionTextLoaded as glyphs load; a glyph's index in this list sets its
    /// phase offset in the wobble.
    /// </summary>
    private readonly List<TextBlock> _quickReactionTextBlocks = new();
    /// <summary>
    /// The tick handler measures elapsed time from here instead of counting ticks, so late ticks do
    /// not stretch the two second play.
    /// </summary>
    private DateTimeOffset _quickReactionAnimationStartedAt;
    private const double QuickReactionAnimationDurationMs = 2000;

    public FloatingContextMenuWindow()
    {
        InitializeComponent();
        // About 60 frames a second for the quick reaction wobble.
        _quickReactionMotionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _quickReactionMotionTimer.Tick += OnQuickReactionMotionTick;
        Deactivated += OnWindowDeactivated;
        Closed += OnWindowClosed;
        KeyDown += OnWindowKeyDown;
    }

    /// <summary>
    /// An empty list, or one that leaves nothing after the split, closes the window instead of
    /// showing an empty menu.
    /// </summary>
    public void ShowAt(Window owner, PixelPoint pointerPosition, IReadOnlyList<FloatingContextMenuItem> items)
    {
        if (items.Count == 0)
        {
            Close();
            return;
        }

        // Each group keeps the incoming order.
        var quickReactionItems = items.Where(item => item.IsQuickReaction).ToArray();
        var menuItems = items.Where(item => !item.IsQuickReaction).ToArray();
        if (quickReactionItems.Length == 0 && menuItems.Length == 0)
        {
            Close();
            return;
        }

        QuickReactionsHost.ItemsSource = quickReactionItems;
        QuickReactionsHost.IsVisible = quickReactionItems.Length > 0;
        // The divider is shown only when both sections are visible.
        QuickReactionDivider.IsVisible = quickReactionItems.Length > 0 && menuItems.Length > 0;
        ItemsHost.ItemsSource = menuItems;
        // A submenu left from an earlier show is cleared so the window starts at root size.
        SubmenuItemsHost.ItemsSource = null;
        SubmenuHost.IsVisible = false;
        _owner = owner;
        _pointerPosition = pointerPosition;
        _hasQuickReactions = quickReactionItems.Length > 0;
        _currentMenuWidth = _hasQuickReactions ? ReactionMenuWidth : MenuWidth;
        // Clears glyphs registered by an earlier show and restarts the animation clock; the new
        // glyphs add themselves as they load.
        StartQuickReactionMotion(_hasQuickReactions);
        SetRootMenuWidth(_currentMenuWidth);
        _rootMenuHeight = CalculateMenuHeight(menuItems, _hasQuickReactions);
        MenuHost.Height = _rootMenuHeight;
        Width = _currentMenuWidth;
        Height = _rootMenuHeight;
        // Position is in screen pixels while Width and Height are in layout units; CalculatePosition
        // scales the sizes by the screen's scaling.
        Position = CalculatePosition(owner, pointerPosition, Width, Height);
        Show(owner);
        Activate();
        // Keys go to the focused element, which stays in the owner unless the menu takes focus
        // itself; taking it lets Escape reach OnWindowKeyDown.
        Focus();
    }

    /// <summary>
    /// Example: a pointer at (1000, 500) and width 236 at scaling 1.5 give menuWidth 354 and x
    /// 1008; with a working area Right of 1300, 1008 + 354 + 10 is past it, so x flips to 1000 -
    /// 354 - 8 = 638, which the clamp keeps because it is below 1300 - 354 - 10 = 936.
    /// </summary>
    private static PixelPoint CalculatePosition(Window owner, PixelPoint pointerPosition, double width, double height)
    {
        // With no screen found, the point is returned unclamped and the scaling is taken as 1.
        var screen = owner.Screens.ScreenFromPoint(pointerPosition) ?? owner.Screens.ScreenFromWindow(owner);
        var workingArea = screen?.WorkingArea;

        var x = pointerPosition.X + MenuOffset;
        var y = pointerPosition.Y + MenuOffset;
        var scaling = screen?.Scaling ?? 1.0;
        var menuWidth = (int)Math.Ceiling(width * scaling);
        var menuHeight = (int)Math.Ceiling(height * scaling);

        if (workingArea is { } area)
        {
            if (x + menuWidth + MenuPadding > area.Right)
            {
                x = pointerPosition.X - menuWidth - MenuOffset;
            }

            if (y + menuHeight + MenuPadding > area.Bottom)
            {
                y = pointerPosition.Y - menuHeight - MenuOffset;
            }

            // If the menu is larger than the working area minus padding, it is kept at the top-left
            // padding edge.
            x = Math.Max(area.X + MenuPadding, Math.Min(x, area.Right - menuWidth - MenuPadding));
            y = Math.Max(area.Y + MenuPadding, Math.Min(y, area.Bottom - menuHeight - MenuPadding));
        }

        return new PixelPoint(x, y);
    }

    private void OnMenuItemPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border border)
        {
            return;
        }

        // The pressed class is removed again on release; handling the event stops the press from
        // reaching elements underneath.
        border.Classes.Add("pressed");
        e.Handled = true;
    }

    private void OnMenuItemPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not Border border || border.DataContext is not FloatingContextMenuItem item)
        {
            return;
        }

        border.Classes.Remove("pressed");
        // An item with children opens its submenu instead of running an action.
        if (item.HasChildren)
        {
            ShowSubmenu(item.Children);
            e.Handled = true;
            return;
        }

        if (!item.CloseOnClick)
        {
            // The menu stays open, so the action runs at once.
            item.Action();
            e.Handled = true;
            return;
        }

        // Action and owner go into locals before Close, so they are still at hand once the window
        // shuts.
        var action = item.Action;
        var owner = _owner;
        Close();
        owner?.Activate();
        // Background priority lets the close and the owner's activation be handled before the
        // action runs.
        Dispatcher.UIThread.Post(action, DispatcherPriority.Background);
        e.Handled = true;
    }

    /// <summary>
    /// Hovering switches the submenu to the item's children, or hides it for a leaf, so at most one
    /// submenu shows.
    /// </summary>
    private void OnRootMenuItemPointerEntered(object? sender, PointerEventArgs e)
    {
        if (sender is not Border border || border.DataContext is not FloatingContextMenuItem item)
        {
            return;
        }

        if (item.HasChildren)
        {
            ShowSubmenu(item.Children);
            return;
        }

        HideSubmenu();
    }

    private void ShowSubmenu(IReadOnlyList<FloatingContextMenuItem> items)
    {
        // Without an owner there is nothing to position against, so the submenu is hidden instead.
        if (items.Count == 0 || _owner is null)
        {
            HideSubmenu();
            return;
        }

        SubmenuItemsHost.ItemsSource = items;
        SubmenuHost.IsVisible = true;
        var submenuHeight = CalculateMenuHeight(items, hasQuickReactions: false);
        MenuHost.Height = _rootMenuHeight;
        SubmenuHost.Height = submenuHeight;
        // Example: 236 + 236 + 8 = 480 units wide, and as tall as the taller panel.
        Width = _currentMenuWidth + SubmenuWidth + SubmenuGap;
        Height = Math.Max(_rootMenuHeight, submenuHeight);
        // Placed from the original pointer with the combined size, so a submenu near the right
        // edge can flip the whole window to the pointer's left.
        Position = CalculatePosition(_owner, _pointerPosition, Width, Height);
    }

    /// <summary>
    /// Goes back to root-only size; repositioning is skipped before ShowAt has set an owner.
    /// </summary>
    private void HideSubmenu()
    {
        SubmenuItemsHost.ItemsSource = null;
        SubmenuHost.IsVisible = false;
        MenuHost.Height = _rootMenuHeight;
        Width = _currentMenuWidth;
        Height = _rootMenuHeight;
        if (_owner is not null)
        {
            Position = CalculatePosition(_owner, _pointerPosition, Width, Height);
        }
    }

    /// <summary>
    /// The first layout column holds the root panel and is pinned to the same width; a layout
    /// without columns gets only the host width.
    /// </summary>
    private void SetRootMenuWidth(double width)
    {
        MenuHost.Width = width;

        if (MenuLayout.ColumnDefinitions.Count > 0)
        {
            MenuLayout.ColumnDefinitions[0].Width = new GridLength(width);
        }
    }

    /// <summary>
    /// Example: three items of MenuHeight 36 with quick reactions give 108 + 12 + 42 = 162.
    /// </summary>
    private static double CalculateMenuHeight(IReadOnlyList<FloatingContextMenuItem> items, bool hasQuickReactions)
    {
        return items.Sum(item => item.MenuHeight) + MenuChromeHeight + (hasQuickReactions ? QuickReactionAreaHeight : 0);
    }

    private void OnQuickReactionTextLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not TextBlock textBlock)
        {
            return;
        }

        // Scale must come first and rotation second, because ApplyQuickReactionTransform finds
        // them by position.
        textBlock.RenderTransform = new TransformGroup
        {
            Children =
            {
                new ScaleTransform(1, 1),
                new RotateTransform(0),
            }
        };

        // A glyph that loads again keeps its single slot and phase.
        if (!_quickReactionTextBlocks.Contains(textBlock))
        {
            _quickReactionTextBlocks.Add(textBlock);
        }

        // The start time is not moved here, so a restart after the two seconds only makes the next
        // tick reset the glyphs and stop.
        if (_hasQuickReactions && !_quickReactionMotionTimer.IsEnabled)
        {
            _quickReactionMotionTimer.Start();
        }
    }

    private void StartQuickReactionMotion(bool enabled)
    {
        // The reset runs first, so a menu without reactions never keeps a timer from a previous
        // show.
        StopQuickReactionMotion(reset: true);

        if (!enabled)
        {
            return;
        }

        _quickReactionAnimationStartedAt = DateTimeOffset.UtcNow;
        _quickReactionMotionTimer.Start();
    }

    private void StopQuickReactionMotion(bool reset)
    {
        _quickReactionMotionTimer.Stop();

        if (reset)
        {
            foreach (var textBlock in _quickReactionTextBlocks)
            {
                ApplyQuickReactionTransform(textBlock, 1, 0);
            }
        }

        // The list is emptied even without a reset; glyphs must load again to take part in a later
        // play.
        _quickReactionTextBlocks.Clear();
    }

    private void OnQuickReactionMotionTick(object? sender, EventArgs e)
    {
        var elapsedMs = (DateTimeOffset.UtcNow - _quickReactionAnimationStartedAt).TotalMilliseconds;
        // Once two seconds have passed, each glyph goes back to rest and the timer stops.
        if (elapsedMs >= QuickReactionAnimationDurationMs)
        {
            foreach (var textBlock in _quickReactionTextBlocks)
            {
                ApplyQuickReactionTransform(textBlock, 1, 0);
            }

            _quickReactionMotionTimer.Stop();
            return;
        }

        // Falls in a straight line from 1 at the start to 0 at two seconds, shrinking both scale
        // and angle.
        var envelope = 1 - Math.Clamp(elapsedMs / QuickReactionAnimationDurationMs, 0, 1);
        for (var index = 0; index < _quickReactionTextBlocks.Count; index++)
        {
            // Keep the wave seamless across 2-second plays: all values return to 1 / 0 when elapsed reaches 2 s.
            var phase = (elapsedMs / 1000.0) * Math.PI * 4.6 + index * 0.62;
            // Example for the first glyph at 500 ms: envelope 0.75 and phase 2.3π give sin ≈
            // 0.809, so scale ≈ 1 + 0.809 × 0.085 × 0.75 ≈ 1.052; sin(2.3π × 1.12) ≈ 0.972 gives
            // an angle of about 4.0 degrees.
            var scale = 1 + Math.Sin(phase) * 0.085 * envelope;
            var angle = Math.Sin(phase * 1.12) * 5.5 * envelope;
            ApplyQuickReactionTransform(_quickReactionTextBlocks[index], scale, angle);
        }
    }

    private static void ApplyQuickReactionTransform(TextBlock textBlock, double scale, double angle)
    {
        // A glyph without this transform layout is left unchanged.
        if (textBlock.RenderTransform is not TransformGroup group
            || group.Children.Count < 2
            || group.Children[0] is not ScaleTransform scaleTransform
            || group.Children[1] is not RotateTransform rotateTransform)
        {
            return;
        }

        scaleTransform.ScaleX = scale;
        scaleTransform.ScaleY = scale;
        rotateTransform.Angle = angle;
    }

    /// <summary>
    /// Clicking outside the menu, or any other loss of activation, closes it.
    /// </summary>
    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        Close();
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // Glyphs go back to rest and the list is emptied on every close, whatever caused it.
        StopQuickReactionMotion(reset: true);
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            var owner = _owner;
            Close();
            // The owner is reactivated after closing so that focus returns to it.
            owner?.Activate();
        }
    }
}
