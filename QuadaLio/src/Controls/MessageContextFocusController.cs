/*
 * Shows a focus overlay window over one chat message's on-screen surface and marks every message
 * in the passed set with context-focus state, with only the chosen one flagged as the target. Show
 * first hides any earlier overlay at once, then checks the surface, builds the window and
 * subscribes to the owner window. Hide reverses this: it unsubscribes from the owner, closes or
 * fades out the window, and clears the state on the same messages it marked. While shown, a
 * dismiss request from the overlay, a move of the owner, or a change of its client size each call
 * the dismiss callback given at construction.
 */
using Avalonia;
using Avalonia.Controls;
using QuadaLio.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadaLio.Controls;

internal sealed class MessageContextFocusController
{
    private readonly Action _dismiss;
    private MessageContextFocusWindow _window;
    /// <summary>
    /// A window fading out after a non-immediate Hide; the next Hide closes it at once, and its own
    /// Closed handler clears this field.
    /// </summary>
    private MessageContextFocusWindow _retiring;
    private ChatMessageItemViewModel[] _messages;
    private Window _owner;

    public MessageContextFocusController(Action dismiss)
    {
        _dismiss = dismiss;
        _messages = Array.Empty<ChatMessageItemViewModel>();
    }

    public void Show(
        Control host,
        Control viewport,
        Control surface,
        ChatMessageItemViewModel message,
        IEnumerable<ChatMessageItemViewModel> messages)
    {
        // Immediate, so a previous overlay and any fading one are gone and earlier messages lose
        // their focus state before a new overlay is built.
        Hide(immediate: true);
        // A hidden or zero-sized surface has nothing to frame, so no overlay is shown.
        if (surface is null || !surface.IsEffectivelyVisible || surface.Bounds.Width <= 0 || surface.Bounds.Height <= 0)
        {
            return;
        }

        var owner = TopLevel.GetTopLevel(host) as Window;
        if (owner is null ||
            surface.TranslatePoint(new Point(0, 0), owner) is not { } origin)
        {
            return;
        }

        // Uses the largest corner of a Border surface so the cutout matches it; other surfaces get
        // a fixed radius by kind: 14 for media, 16 for card or forward bundle, 13 otherwise.
        var cornerRadius = surface is Border border
            ? Math.Max(
                Math.Max(border.CornerRadius.TopLeft, border.CornerRadius.TopRight),
                Math.Max(border.CornerRadius.BottomLeft, border.CornerRadius.BottomRight))
            : message.IsMediaMessage ? 14 : message.IsCardMessage || message.IsForwardBundleMessage ? 16 : 13;
        // The viewport's top and bottom in owner coordinates bound the cutout, so a bubble
        // scrolled partly out of view is framed only where it is visible.
        var viewportTop = viewport.TranslatePoint(new Point(0, 0), owner)?.Y ?? 0;
        var window = new MessageContextFocusWindow();
        window.DismissRequested += OnDismiss;
        _window = window;
        _owner = owner;
        owner.PropertyChanged += OnOwnerChanged;
        owner.PositionChanged += OnOwnerMoved;
        window.ShowFocus(owner, origin, surface.Bounds.Size, cornerRadius, viewportTop, viewportTop + viewport.Bounds.Height);
        // A snapshot of the sequence, so Hide resets exactly these items even if the source
        // collection changes later.
        _messages = messages.ToArray();
        foreach (var item in _messages)
        {
            item.SetContextFocusState(true, ReferenceEquals(item, message));
        }
    }

    public void Hide(bool immediate = false)
    {
        _retiring?.Close();
        _retiring = null;
        if (_owner is not null)
        {
            _owner.PropertyChanged -= OnOwnerChanged;
            _owner.PositionChanged -= OnOwnerMoved;
        }

        _owner = null;
        var window = _window;
        _window = null;
        if (window is not null)
        {
            window.DismissRequested -= OnDismiss;
            if (immediate)
            {
                window.Close();
            }
            else
            {
                _retiring = window;
                // The reference check keeps a later Hide, which may already have set a newer
                // retiring window, from being cleared by this older window's close.
                window.Closed += (_, _) =>
                {
                    if (ReferenceEquals(_retiring, window))
                    {
                        _retiring = null;
                    }
                };
                window.HideFocus();
            }
        }
        foreach (var item in _messages)
        {
            item.SetContextFocusState(false, false);
        }

        _messages = Array.Empty<ChatMessageItemViewModel>();
    }

    private void OnDismiss(object sender, EventArgs args)
    {
        _dismiss();
    }

    private void OnOwnerMoved(object sender, PixelPointEventArgs args)
    {
        _dismiss();
    }

    private void OnOwnerChanged(object sender, AvaloniaPropertyChangedEventArgs args)
    {
        // Only a client-size change dismisses; other owner property changes are ignored.
        if (args.Property == TopLevel.ClientSizeProperty)
        {
            _dismiss();
        }
    }
}
