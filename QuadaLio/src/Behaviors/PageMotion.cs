/*
 * Fades a control's opacity from 0.65 to 1 over 160 ms when the behavior is turned on, when the
 * control joins the visual tree and when it becomes visible again. Turning the behavior on
 * subscribes to those events. Each run stores its CancellationTokenSource on the control.
 * Detaching, hiding, turning the behavior off or starting a new run cancels the stored source. A
 * run is skipped while any ancestor control has a pending fade, so only the outermost control in a
 * nested set animates at once.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Styling;
using Avalonia.VisualTree;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace QuadaLio.Behaviors;

public sealed class PageMotion
{
    /// <summary>
    /// Setting this to true hooks the control's events and fades it right away; any other value
    /// unhooks the events and cancels a running fade.
    /// </summary>
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<PageMotion, Control, bool>("IsEnabled");

    /// <summary>
    /// Holds the token source of the fade now running on a control. Reveal also reads a non-null
    /// value on an ancestor as a sign that a fade is in progress above.
    /// </summary>
    private static readonly AttachedProperty<CancellationTokenSource?> PendingProperty =
        AvaloniaProperty.RegisterAttached<PageMotion, Control, CancellationTokenSource?>("Pending");

    static PageMotion()
    {
        IsEnabledProperty.Changed.AddClassHandler<Control>((control, args) =>
        {
            // Removing the handlers first means that setting the property to true twice leaves
            // only one subscription, not two.
            control.AttachedToVisualTree -= OnAttached;
            control.DetachedFromVisualTree -= OnDetached;
            control.PropertyChanged -= OnPropertyChanged;
            Cancel(control);

            // False or a cleared value leaves the control unhooked, with any fade already
            // cancelled above.
            if (args.NewValue is not true)
                return;

            control.AttachedToVisualTree += OnAttached;
            control.DetachedFromVisualTree += OnDetached;
            control.PropertyChanged += OnPropertyChanged;
            // Starts a fade at once, because the control may already be in the tree and visible
            // when the behavior is turned on.
            Reveal(control);
        });
    }

    public static bool GetIsEnabled(Control control) => control.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(Control control, bool value) => control.SetValue(IsEnabledProperty, value);

    private static void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is Control control)
            Reveal(control);
    }

    private static void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is Control control)
            Cancel(control);
    }

    private static void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only changes to IsVisible matter here; the handler sees every property change on the
        // control.
        if (sender is not Control control || e.Property != Visual.IsVisibleProperty)
            return;

        if (control.IsVisible)
            Reveal(control);
        else
            Cancel(control);
    }

    private static void Cancel(Control control)
    {
        control.GetValue(PendingProperty)?.Cancel();
        control.ClearValue(PendingProperty);
    }

    public static async void Reveal(Control control)
    {
        Cancel(control);

        // Skips the fade when the control is hidden, is not under a TopLevel, the app switch is
        // set to true, or an ancestor is mid-fade.
        if (!control.IsEffectivelyVisible ||
            TopLevel.GetTopLevel(control) is null ||
            AppContext.TryGetSwitch("IM.DisablePageAnimations", out var disabled) && disabled ||
            control.GetVisualAncestors().OfType<Control>().Any(parent => parent.GetValue(PendingProperty) is not null))
        {
            return;
        }

        // The source is disposed once the awaited run ends, after the finally below has cleared it
        // from the control.
        using var cancellation = new CancellationTokenSource();
        try
        {
            control.SetValue(PendingProperty, cancellation);

            var animation = new Animation
            {
                Duration = TimeSpan.FromMilliseconds(160),
                Easing = new Avalonia.Animation.Easings.CubicEaseOut(),
                FillMode = FillMode.None,
                Children =
                {
                    new KeyFrame
                    {
                        // FillMode.None drops the animated value when the run ends or is
                        // cancelled, so opacity falls back to its normal value.
                        Cue = new Cue(0d),
                        Setters = { new Setter(Visual.OpacityProperty, 0.65d) },
                    },
                    new KeyFrame
                    {
                        Cue = new Cue(1d),
                        Setters = { new Setter(Visual.OpacityProperty, 1d) },
                    },
                },
            };

            try
            {
                // Cancellation is the normal way to stop early. Other errors are only traced,
                // because this async void method has no caller to catch them.
                await animation.RunAsync(control, cancellation.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Page entrance skipped: {0}", ex.Message);
            }
            finally
            {
                // A newer Reveal may already have replaced the stored source. If Reveal B cancels
                // run A and stores its own source, A's finally sees B's source and leaves it in
                // place.
                if (control.GetValue(PendingProperty) == cancellation)
                    control.ClearValue(PendingProperty);
            }
        }
        finally
        {
        }
    }
}
