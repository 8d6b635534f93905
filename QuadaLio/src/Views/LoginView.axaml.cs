/*
 * Login control code-behind: focusing or clicking the account text box asks the view model to open
 * the remembered-accounts popup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }

    private void OnAccountTextBoxGotFocus(object? sender, GotFocusEventArgs e)
    {
        OpenRememberedAccountsPopup();
    }

    private void OnAccountTextBoxPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        OpenRememberedAccountsPopup();
    }

    private void OpenRememberedAccountsPopup()
    {
        // Does nothing when DataContext is unset or is not a LoginViewModel.
        if (DataContext is LoginViewModel viewModel)
        {
            viewModel.OpenRememberedAccountsPopup();
        }
    }
}
