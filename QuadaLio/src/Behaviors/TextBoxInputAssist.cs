/*
 * Hides a TextBox watermark while the box has focus. The watermark comes back when the box is
 * empty and either unfocused or removed from the tree. After each focus, a background-priority
 * pass clamps the caret and selection into the text length. Three private attached properties hold
 * the state. IsAttached stops double subscription, and OriginalWatermark keeps the text to restore
 * while Watermark is blanked. CaretRefreshGeneration is a counter that lets later events void a
 * refresh already posted. Setting IsEnabled to true hooks the events, and setting it to false
 * unhooks them and restores the watermark.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;

namespace QuadaLio.Behaviors;

public sealed class TextBoxInputAssist
{
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<TextBoxInputAssist, TextBox, bool>("IsEnabled");

    /// <summary>
    /// Makes Attach and Detach safe to repeat; each acts only when this flag shows the opposite
    /// state.
    /// </summary>
    private static readonly AttachedProperty<bool> IsAttachedProperty =
        AvaloniaProperty.RegisterAttached<TextBoxInputAssist, TextBox, bool>("IsAttached");

    /// <summary>
    /// Holds the watermark to restore, because OnGotFocus overwrites Watermark with an empty
    /// string.
    /// </summary>
    private static readonly AttachedProperty<string?> OriginalWatermarkProperty =
        AvaloniaProperty.RegisterAttached<TextBoxInputAssist, TextBox, string?>("OriginalWatermark");

    /// <summary>
    /// Each queue or invalidate step raises this counter, and a posted refresh runs only if the
    /// value it captured is still current.
    /// </summary>
    private static readonly AttachedProperty<int> CaretRefreshGenerationProperty =
        AvaloniaProperty.RegisterAttached<TextBoxInputAssist, TextBox, int>("CaretRefreshGeneration");

    static TextBoxInputAssist()
    {
        IsEnabledProperty.Changed.AddClassHandler<TextBox>((textBox, args) =>
        {
            if (args.NewValue is true)
                Attach(textBox);
            else
                Detach(textBox);
        });
    }

    public static bool GetIsEnabled(TextBox element) => element.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(TextBox element, bool value) => element.SetValue(IsEnabledProperty, value);

    private static bool GetIsAttached(TextBox element) => element.GetValue(IsAttachedProperty);
    private static void SetIsAttached(TextBox element, bool value) => element.SetValue(IsAttachedProperty, value);
    private static string? GetOriginalWatermark(TextBox element) => element.GetValue(OriginalWatermarkProperty);
    private static void SetOriginalWatermark(TextBox element, string? value) => element.SetValue(OriginalWatermarkProperty, value);
    private static int GetCaretRefreshGeneration(TextBox element) => element.GetValue(CaretRefreshGenerationProperty);
    private static void SetCaretRefreshGeneration(TextBox element, int value) => element.SetValue(CaretRefreshGenerationProperty, value);

    private static void Attach(TextBox textBox)
    {
        if (GetIsAttached(textBox))
            return;

        SetIsAttached(textBox, true);
        // Saved here before any focus blanks it; this may be null when no watermark is set yet.
        SetOriginalWatermark(textBox, textBox.Watermark);
        textBox.GotFocus += OnGotFocus;
        textBox.LostFocus += OnLostFocus;
        textBox.TextChanged += OnTextChanged;
        textBox.DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    private static void Detach(TextBox textBox)
    {
        if (!GetIsAttached(textBox))
            return;

        textBox.GotFocus -= OnGotFocus;
        textBox.LostFocus -= OnLostFocus;
        textBox.TextChanged -= OnTextChanged;
        textBox.DetachedFromVisualTree -= OnDetachedFromVisualTree;
        // Raises the counter so that a refresh already posted exits without touching the box.
        InvalidateQueuedCaretRefresh(textBox);
        // Runs before the flag is cleared, so an empty box shows its placeholder again once the
        // behavior is off.
        RestoreWatermarkIfEmpty(textBox);
        SetIsAttached(textBox, false);
    }

    private static void OnGotFocus(object? sender, GotFocusEventArgs e)
    {
        if (sender is not TextBox textBox) return;
        CaptureWatermarkIfNeeded(textBox);
        // Blanked even when the box is empty, so no placeholder shows while the user is typing.
        textBox.Watermark = string.Empty;
        QueueCaretRefresh(textBox);
    }

    private static void OnLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            InvalidateQueuedCaretRefresh(textBox);
            RestoreWatermarkIfEmpty(textBox);
        }
    }

    private static void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            InvalidateQueuedCaretRefresh(textBox);
            RestoreWatermarkIfEmpty(textBox);
        }
    }

    private static void OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox textBox) return;

        // Text set while unfocused, such as a clear to an empty string, brings the placeholder
        // back. Typing while focused keeps it hidden.
        if (textBox.IsFocused)
            textBox.Watermark = string.Empty;
        else
            RestoreWatermarkIfEmpty(textBox);
    }

    private static void CaptureWatermarkIfNeeded(TextBox textBox)
    {
        // Fills in only a missing value, never the blank that this class writes. For example, if a
        // box was attached with a null watermark and a binding later sets "Search", the next focus
        // saves "Search".
        if (GetOriginalWatermark(textBox) is null && !string.IsNullOrEmpty(textBox.Watermark))
            SetOriginalWatermark(textBox, textBox.Watermark);
    }

    private static void RestoreWatermarkIfEmpty(TextBox textBox)
    {
        // A box that has text keeps its blank watermark until it is emptied.
        if (!string.IsNullOrEmpty(textBox.Text))
            return;

        var watermark = GetOriginalWatermark(textBox);
        // With no saved text, the current watermark is left as it is.
        if (!string.IsNullOrEmpty(watermark))
            textBox.Watermark = watermark;
    }

    private static void QueueCaretRefresh(TextBox textBox)
    {
        // For example, the counter goes from 4 to 5 and the posted callback keeps 5. If focus is
        // lost first, the invalidate step sets 6, and the callback sees 6, not 5, and exits.
        var generation = GetCaretRefreshGeneration(textBox) + 1;
        SetCaretRefreshGeneration(textBox, generation);
        Dispatcher.UIThread.Post(() =>
        {
            // State can change between posting and running, so the focus, attachment and tree
            // checks are repeated here.
            if (GetCaretRefreshGeneration(textBox) != generation ||
                !GetIsEnabled(textBox) ||
                !GetIsAttached(textBox) ||
                !textBox.IsFocused ||
                TopLevel.GetTopLevel(textBox) is null)
            {
                return;
            }

            var length = textBox.Text?.Length ?? 0;
            // Bounds are 0 to the text length: with 3 characters, a caret at 7 becomes 3 and a
            // caret at -1 becomes 0.
            var caret = Math.Clamp(textBox.CaretIndex, 0, length);
            var selectionStart = Math.Clamp(textBox.SelectionStart, 0, length);
            var selectionEnd = Math.Clamp(textBox.SelectionEnd, 0, length);

            // Each value is written only when clamping changed it, so values already in range are
            // left alone.
            if (textBox.CaretIndex != caret) textBox.CaretIndex = caret;
            if (textBox.SelectionStart != selectionStart) textBox.SelectionStart = selectionStart;
            if (textBox.SelectionEnd != selectionEnd) textBox.SelectionEnd = selectionEnd;
        }, DispatcherPriority.Background);
    }

    private static void InvalidateQueuedCaretRefresh(TextBox textBox) =>
        SetCaretRefreshGeneration(textBox, GetCaretRefreshGeneration(textBox) + 1);
}
