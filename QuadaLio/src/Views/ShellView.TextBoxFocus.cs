/*
 * Focuses a text box and puts the caret after its last character, skipping hidden, disabled or
 * window-less boxes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace QuadaLio.Views;

public partial class ShellView : UserControl
{
    private static void FocusTextBoxAtEnd(TextBox textBox)
    {
        if (!textBox.IsEffectivelyVisible || !textBox.IsEnabled || TopLevel.GetTopLevel(textBox) is null)
        {
            return;
        }

        textBox.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        // Null Text counts as empty, putting the caret at 0.
        int length = textBox.Text?.Length ?? 0;
        // Equal start and end leave no text selected.
        textBox.SelectionStart = length;
        textBox.SelectionEnd = length;
        textBox.CaretIndex = length;
    }
}
