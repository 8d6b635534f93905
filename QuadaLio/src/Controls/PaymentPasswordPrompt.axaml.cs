/*
 * A six-digit payment password pad shown as an overlay control. Show resets the entry and makes
 * the pad visible; digit buttons append their Tag text, and at six characters the pad locks itself
 * as submitting and raises PasswordCompleted. The caller then closes it, relabels it with
 * SetSubmitting, or calls ResetForRetry to clear the entry and show an error. While submitting,
 * digits, delete and cancel are ignored; otherwise the close button or a backdrop press hides the
 * pad and raises Cancelled. RefreshState redraws the mask glyphs and enables the controls from the
 * entered text and the submitting flag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using System;

namespace QuadaLio.Controls;

/// <summary>
/// Event data carrying the entered password once it reaches six characters.
/// </summary>
public sealed class PaymentPasswordCompletedEventArgs : EventArgs
{
    public PaymentPasswordCompletedEventArgs(string password)
    {
        Password = password;
    }

    public string Password { get; }
}

public partial class PaymentPasswordPrompt : UserControl
{
    /// <summary>
    /// A styled property so the backdrop can be set from markup or styles; the default is one
    /// parsed-color brush that every instance shares.
    /// </summary>
    public static readonly StyledProperty<IBrush> BackdropBrushProperty =
        AvaloniaProperty.Register<PaymentPasswordPrompt, IBrush>(
            nameof(BackdropBrush),
            new SolidColorBrush(Color.Parse("#78040B18")));

    /// <summary>
    /// Indexed by password position: mask 0 shows the first entered character.
    /// </summary>
    private readonly TextBlock[] _masks;
    private string _password = string.Empty;
    /// <summary>
    /// Lock flag: while set, entry, delete and cancel are ignored and the keypad and close button
    /// are disabled.
    /// </summary>
    private bool _submitting;

    public PaymentPasswordPrompt()
    {
        InitializeComponent();
        _masks = new[] { Mask1, Mask2, Mask3, Mask4, Mask5, Mask6 };
    }

    public event EventHandler<PaymentPasswordCompletedEventArgs> PasswordCompleted;
    public event EventHandler Cancelled;

    public IBrush BackdropBrush
    {
        get => GetValue(BackdropBrushProperty);
        set => SetValue(BackdropBrushProperty, value);
    }

    public void Show(string title, string subtitle, string amount)
    {
        // Blank or whitespace titles fall back to the default prompt text.
        TitleText.Text = string.IsNullOrWhiteSpace(title) ? "输入支付密码" : title;
        SubtitleText.Text = subtitle ?? string.Empty;
        AmountText.Text = amount ?? string.Empty;
        // The amount line is hidden when the amount is null, empty or whitespace.
        AmountText.IsVisible = !string.IsNullOrWhiteSpace(amount);
        _password = string.Empty;
        _submitting = false;
        StatusText.Text = "输入 6 位支付密码后自动提交";
        StatusText.Foreground = FindBrush("MutedInkBrush", Brushes.Gray);
        RefreshState();
        IsVisible = true;
    }

    public void Close()
    {
        IsVisible = false;
        _password = string.Empty;
        _submitting = false;
        RefreshState();
    }

    /// <summary>
    /// Lets the caller relabel the status while the pad stays locked; a blank status falls back to
    /// the default submitting text.
    /// </summary>
    public void SetSubmitting(string status)
    {
        _submitting = true;
        StatusText.Text = string.IsNullOrWhiteSpace(status) ? "正在安全提交..." : status;
        StatusText.Foreground = FindBrush("BrandBlueBrush", Brushes.DodgerBlue);
        RefreshState();
    }

    /// <summary>
    /// Clears the entry and unlocks the pad, so six new digits raise PasswordCompleted again; the
    /// status is shown in a fixed error color.
    /// </summary>
    public void ResetForRetry(string message)
    {
        _password = string.Empty;
        _submitting = false;
        StatusText.Text = string.IsNullOrWhiteSpace(message) ? "提交失败，请重新输入支付密码" : message;
        StatusText.Foreground = new SolidColorBrush(Color.Parse("#D14343"));
        RefreshState();
    }

    private void OnDigitClick(object sender, RoutedEventArgs e)
    {
        // Ignores taps while submitting, from senders other than Buttons with a string Tag, and
        // once six characters are entered.
        if (_submitting || sender is not Button { Tag: string digit } || _password.Length >= 6)
        {
            return;
        }

        _password += digit;
        RefreshState();
        if (_password.Length != 6)
        {
            return;
        }

        // The pad locks before the event is raised, so taps made while the handler works are
        // ignored.
        _submitting = true;
        StatusText.Text = "正在安全提交...";
        StatusText.Foreground = FindBrush("BrandBlueBrush", Brushes.DodgerBlue);
        RefreshState();
        PasswordCompleted?.Invoke(this, new PaymentPasswordCompletedEventArgs(_password));
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        if (_submitting || _password.Length == 0)
        {
            return;
        }

        // Drops the last character and restores the hint text, which also clears a retry error.
        _password = _password[..^1];
        StatusText.Text = "输入 6 位支付密码后自动提交";
        StatusText.Foreground = FindBrush("MutedInkBrush", Brushes.Gray);
        RefreshState();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Cancel();
    }

    private void OnBackdropPressed(object sender, PointerPressedEventArgs e)
    {
        if (!_submitting)
        {
            Cancel();
        }
        // Handled even while submitting, so the press goes no further.
        e.Handled = true;
    }

    /// <summary>
    /// Marks presses on the dialog surface handled, so ordinary handlers on enclosing elements do
    /// not receive them.
    /// </summary>
    private static void OnSurfacePressed(object sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
    }

    private void Cancel()
    {
        // Cancelling does nothing while submitting, whatever triggered it.
        if (_submitting)
        {
            return;
        }
        Close();
        // Closing first means Cancelled handlers see a hidden pad with an empty entry.
        Cancelled?.Invoke(this, EventArgs.Empty);
    }

    private void RefreshState()
    {
        for (var index = 0; index < _masks.Length; index++)
        {
            // Each filled position shows a dot glyph; the remaining positions are blank.
            _masks[index].Text = index < _password.Length ? "●" : string.Empty;
        }
        KeyboardPanel.IsEnabled = !_submitting;
        CloseButton.IsEnabled = !_submitting;
    }

    private IBrush FindBrush(string key, IBrush fallback)
    {
        // Uses the fallback when the resource key is missing or its value is not a brush.
        return this.FindResource(key) as IBrush ?? fallback;
    }
}
