/*
 * Handles the wallet drawer's secondary actions: a data template for bank choices, saving a
 * withdrawal account, making an account the default, and loading one order's detail. Each handler
 * first checks that the service and session exist, then calls the service with DrawerToken and
 * afterwards reloads the withdraw-account list and the accounts panel so the view follows server
 * state. Progress and error messages go to status text blocks, and cancellation is swallowed
 * without a message. The _secondaryIsRecharge flag decides whether recharge or withdraw calls are
 * made.
 */
using System;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using QuadaLio.Controls;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Wallet;
using QuadaLio.Shared;
using ZXing;
using ZXing.Common;
using MediaColor = Avalonia.Media.Color;
using IOPath = System.IO.Path;

namespace QuadaLio.Views
{
    public partial class WalletDrawerView : UserControl
    {
        /// <summary>
        /// Panels the secondary area can show; None is 0 and so is the field default.
        /// </summary>
        private enum SecondaryMode
        {
            None = 0,
            History = 1,
            OrderDetail = 2,
            Accounts = 3,
            AccountEditor = 4
        }

        /// <summary>
        /// Each item becomes a grid with a 34-pixel icon column and a name column, bound by name to
        /// LogoUrl and DisplayName on the item, so any object with those properties fits; Channel
        /// is fixed to "bank_card" for every option.
        /// </summary>
        private static FuncDataTemplate<object> CreateBankOptionTemplate()
        {
            return new FuncDataTemplate<object>((_, _) =>
            {
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("34,*"),
                    ColumnSpacing = 10,
                    Margin = new Thickness(2, 4, 2, 4)
                };

                var icon = new WalletPaymentMethodIcon
                {
                    Width = 30,
                    Height = 30,
                    Channel = "bank_card"
                };
                icon.Bind(WalletPaymentMethodIcon.LogoUrlProperty, new Binding("LogoUrl"));
                grid.Children.Add(icon);

                var nameText = new TextBlock();
                Grid.SetColumn(nameText, 1);
                nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
                nameText.VerticalAlignment = VerticalAlignment.Center;
                grid.Children.Add(nameText);

                return grid;
            });
        }

        /// <summary>
        /// Returns without a message while busy, before the service or session is set, or when no
        /// editor channel is selected.
        /// </summary>
        private async void AddWithdrawAccountButton_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (_busy || _service == null || _session == null || _selectedEditorChannel == null)
            {
                return;
            }

            // Text is trimmed and null turns into an empty string, so validation sees empty
            // strings rather than null; BankCode is empty when no bank is selected.
            var input = new WalletWithdrawAccountInput
            {
                Channel = _selectedEditorChannel.Code,
                AccountName = EditorAccountNameBox.Text?.Trim() ?? string.Empty,
                AccountNo = EditorAccountNoBox.Text?.Trim() ?? string.Empty,
                Mobile = EditorMobileBox.Text?.Trim() ?? string.Empty,
                QrUrl = _editorQrUrl,
                BankCode = _selectedEditorBank?.Code ?? string.Empty,
                BranchName = EditorBranchNameBox.Text?.Trim() ?? string.Empty,
                IsDefault = EditorDefaultCheckBox.IsChecked == true
            };
            // An empty string means valid; any other text is shown and nothing is sent.
            var validateMsg = ValidateAccountInput(input);
            if (validateMsg.Length > 0)
            {
                EditorStatusText.Text = validateMsg;
                return;
            }

            SetEditorBusy(true, "正在保存收款账户...");
            try
            {
                // A null _editingAccount means the editor holds a new account; otherwise the
                // existing one is updated by Id.
                if (_editingAccount == null)
                {
                    await _service.CreateWithdrawAccountAsync(_session, input, DrawerToken);
                }
                else
                {
                    await _service.UpdateWithdrawAccountAsync(_session, _editingAccount.Id, input, DrawerToken);
                }
                // Passes the edited account's Id, or null after a create.
                await LoadWithdrawAccountsAsync(_editingAccount?.Id);
                // The return mode is reset before switching to the accounts list.
                _secondaryReturnMode = SecondaryMode.None;
                ShowSecondary(SecondaryMode.Accounts, "收款账户", "账户资料会同步至所有登录设备");
                await LoadAccountsPanelAsync();
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // On failure the editor stays open with the message; the finally block always
                // clears the busy state.
                EditorStatusText.Text = error.Message;
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                SetEditorBusy(false);
            }
        }

        private async void SetDefaultWithdrawAccount_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            // _accountsLoading blocks repeated clicks; the account is read from the button's Tag,
            // so each button must carry a WalletWithdrawAccount.
            if (_accountsLoading || _service == null || _session == null || sender is not Button button || button.Tag is not WalletWithdrawAccount account)
            {
                return;
            }

            _accountsLoading = true;
            AccountsStatusText.Text = "正在设置默认账户...";
            try
            {
                await _service.SetDefaultWithdrawAccountAsync(_session, account.Id, DrawerToken);
                // The local selection changes only after the server call succeeds.
                _selectedWithdrawAccount = account;
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                AccountsStatusText.Text = error.Message;
            }
            catch (OperationCanceledException) when (DrawerToken.IsCancellationRequested)
            {
                return;
            }
            finally
            {
                _accountsLoading = false;
            }
            // Runs after both success and a non-cancel error, so the panel reflects the server
            // either way.
            await LoadAccountsPanelAsync();
            await LoadWithdrawAccountsAsync(account.Id);
        }

        private async Task LoadOrderDetailPanelAsync(string orderId)
        {
            if (_service == null || _session == null)
            {
                return;
            }

            // Sets the return mode to History before the detail panel is shown.
            _secondaryReturnMode = SecondaryMode.History;
            ShowSecondary(SecondaryMode.OrderDetail, _secondaryIsRecharge ? "充值详情" : "提现详情", "订单数据以服务端记录为准");
            OrderDetailLoadStatusText.Text = "正在加载订单详情...";
            // Old rows are cleared first so a failed load leaves an empty panel under the error
            // text.
            OrderDetailsPanel.Children.Clear();
            try
            {
                if (_secondaryIsRecharge)
                {
                    var order = await _service.GetRechargeOrderAsync(_session, orderId, DrawerToken);
                    RenderRechargeDetail(order);
                }
                else
                {
                    var order = await _service.GetWithdrawOrderAsync(_session, orderId, DrawerToken);
                    RenderWithdrawDetail(order);
                }
                // The loading message is cleared only after the detail has been rendered.
                OrderDetailLoadStatusText.Text = string.Empty;
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                OrderDetailLoadStatusText.Text = error.Message;
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
