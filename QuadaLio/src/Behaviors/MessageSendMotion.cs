/*
 * Attached behaviour that, once enabled on a control, listens for the control joining and leaving
 * the visual tree. On attach, if the DataContext is the user's own message still sending, it plays
 * a 220 ms fade-in with a 16 px upward slide. Leaving the tree, re-setting the property or calling
 * CancelWithin stops the motion. PendingProperty stores each control's running
 * CancellationTokenSource, and Cancel, Run and CancelWithin coordinate through it.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Media.Transformation;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Avalonia.VisualTree;
using QuadaLio.ViewModels;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace QuadaLio.Behaviors;

/// <summary>
/// Attached behaviour that lifts and fades in a message row when it appears for one of the user's
/// own messages that is still being sent.
/// </summary>
public sealed class MessageSendMotion
{
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<MessageSendMotion, Control, bool>("IsEnabled");

    /// <summary>
    /// Holds the running motion's cancellation source; non-null only while a motion is in flight.
    /// </summary>
    private static readonly AttachedProperty<CancellationTokenSource?> PendingProperty =
        AvaloniaProperty.RegisterAttached<MessageSendMotion, Control, CancellationTokenSource?>("Pending");

    static MessageSendMotion()
    {
        // Handlers are removed before being added, so setting the property to true twice does not
        // subscribe twice. Any change also cancels a running motion.
        IsEnabledProperty.Changed.AddClassHandler<Control>((control, args) =>
        {
            control.AttachedToVisualTree -= OnAttached;
            control.DetachedFromVisualTree -= OnDetached;
            Cancel(control);

            if (args.NewValue is not true)
                return;

            control.AttachedToVisualTree += OnAttached;
            control.DetachedFromVisualTree += OnDetached;
        });
    }

    public static bool GetIsEnabled(Control control) => control.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(Control control, bool value) => control.SetValue(IsEnabledProperty, value);

    /// <summary>
    /// Stops every motion running in the control or below it and leaves those rows at rest, so
    /// scrolling or switching conversations never shows a half-finished motion.
    /// </summary>
    public static void CancelWithin(Control? root)
    {
        if (root is null)
            return;

        // The root is cancelled explicitly because GetVisualDescendants does not include it.
        Cancel(root);
        foreach (var control in root.GetVisualDescendants().OfType<Control>())
        {
            // Only controls with a motion in flight are touched.
            if (control.GetValue(PendingProperty) is not null)
                Cancel(control);
        }
    }

    private static void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Both flags are checked at attach time only. A row that is recycled or attached after
        // sending finished does not animate.
        if (sender is Control { DataContext: ChatMessageItemViewModel { IsMine: true, IsDeliverySending: true } } control)
            Run(control);
    }

    private static void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is Control control)
            Cancel(control);
    }

    private static void Cancel(Control control)
    {
        // Cancel first, then clear. The source itself is disposed by Run's using block.
        control.GetValue(PendingProperty)?.Cancel();
        control.ClearValue(PendingProperty);
    }

    private static async void Run(Control control)
    {
        // A new run first stops any earlier motion on the same control.
        Cancel(control);
        // This AppContext switch turns the motion off entirely, so the row simply appears at rest.
        if (AppContext.TryGetSwitch("IM.DisablePageAnimations", out var disabled) && disabled)
            return;

        using var cancellation = new CancellationTokenSource();
        control.SetValue(PendingProperty, cancellation);
        // FillMode None drops the animated values when the motion ends or is cancelled, so the row
        // falls back to its own opacity and transform.
        var animation = new Animation
        {
            Duration = TimeSpan.FromMilliseconds(220),
            Easing = new Avalonia.Animation.Easings.CubicEaseOut(),
            FillMode = FillMode.None,
            Children =
            {
                new KeyFrame
                {
                    // Cue 0 starts fully transparent and 16 px below; cue 1 ends opaque at its
                    // normal position.
                    Cue = new Cue(0d),
                    Setters =
                    {
                        new Setter(Visual.OpacityProperty, 0d),
                        new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("translateY(16px)")),
                    },
                },
                new KeyFrame
                {
                    Cue = new Cue(1d),
                    Setters =
                    {
                        new Setter(Visual.OpacityProperty, 1d),
                        new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("translateY(0px)")),
                    },
                },
            },
        };

        try
        {
            // Cancellation ends the await with OperationCanceledException, which is swallowed.
            // Other errors are only traced, because this async void method must not let them
            // escape.
            await animation.RunAsync(control, cancellation.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("Message send motion skipped: {0}", ex.Message);
        }
        finally
        {
            // The property is cleared only if it still holds this run's source, because a newer
            // run may already have stored its own.
            if (control.GetValue(PendingProperty) == cancellation)
                control.ClearValue(PendingProperty);
        }
    }
}
