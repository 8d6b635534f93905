/*
 * Holds the wallet drawer's row models for orders and withdrawal banks, and drives the recharge
 * flow from creating an order to reaching a final state. RunPrimaryActionAsync routes the single
 * primary button by state: a completed recharge closes the drawer, an ended one resets the form,
 * an open manual-channel order is confirmed, and otherwise a new order is created and the cashier
 * shown. ApplyRechargeOrderStatusAsync maps each order status onto the cashier text, button label
 * and poll timer. It sets the _rechargeCompleted and _rechargeTerminal flags that
 * RunPrimaryActionAsync checks first. Deleting a withdrawal account needs a second click within a
 * short window.
 */
#nullable enable
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using QuadaLio.Infrastructure.Wallet;

namespace QuadaLio.Views;

public partial class WalletDrawerView : UserControl
{
    /// <summary>
    /// Read-only display model for one order row; all texts and the status colour are computed once
    /// in the constructor.
    /// </summary>
    private sealed class WalletDrawerOrderRow
    {
        public WalletDrawerOrderRow(string orderId, string channel, string logoUrl, string channelText, string amount, WalletOrderDisplayStatus status, string orderNo, DateTimeOffset? createdAt)
        {
            OrderId = orderId;
            Channel = channel;
            LogoUrl = logoUrl;
            ChannelText = channelText;
            AmountText = "¥" + WalletOrderStatus.FormatAmount(amount);
            StatusText = status.Text;
            StatusCode = status.Code;
            OrderText = "订单号 " + orderNo;
            // A missing creation time gives empty text; otherwise the time is converted to local
            // time and shown as month-day hour:minute.
            TimeText = createdAt?.ToLocalTime().ToString("MM-dd HH:mm") ?? string.Empty;
            // Only "success" is green and the four ended codes are red; any other code, including
            // unknown ones, is shown in orange as pending.
            StatusBrush = status.Code switch
            {
                "success" => Brushes.SeaGreen,
                "failed" or "rejected" or "timeout" or "closed" => Brushes.IndianRed,
                _ => Brushes.DarkOrange
            };
        }

        /// <summary>
        /// OnOpenOrderDetailClick passes this id on to load the detail panel.
        /// </summary>
        public string OrderId { get; }

        public string Channel { get; }

        public string LogoUrl { get; }

        public string ChannelText { get; }

        public string AmountText { get; }

        public string StatusText { get; }

        public string StatusCode { get; }

        public string OrderText { get; }

        public string TimeText { get; }

        public IBrush StatusBrush { get; }
    }

    /// <summary>
    /// Pairs a bank with its logo; DisplayName forwards to the bank so the option can be bound
    /// directly.
    /// </summary>
    private sealed class WalletDrawerBankOption
    {
        public WalletDrawerBankOption(WalletWithdrawBank bank, string logoUrl)
        {
            Bank = bank;
            LogoUrl = logoUrl;
        }

        public WalletWithdrawBank Bank { get; }

        public string LogoUrl { get; }

        public string DisplayName => Bank.DisplayName;
    }

    private async Task ApplyRechargeOrderStatusAsync(WalletRechargeOrder order)
    {
        var status = WalletOrderStatus.ResolveRecharge(order);
        CashierStatusText.Text = status.Text;
        if (status.Code == "success")
        {
            // Because of this guard, later success statuses for the same order only refresh the
            // status text and do not repeat the close sequence.
            if (!_rechargeCompleted)
            {
                _rechargeCompleted = true;
                _rechargePollTimer.Stop();
                BackToRechargeButton.IsVisible = false;
                CashierHintText.Text = "充值金额已进入钱包余额，正在自动返回。";
                PrimarySubmitButton.Content = "充值成功";
                UpdatePrimarySubmitState();
                if (_viewModel != null)
                {
                    // The refresh is not awaited, so the delay and close go ahead while it runs.
                    _ = _viewModel.RefreshWalletAfterOrderCompletedAsync();
                }

                try
                {
                    // Keep the success state visible briefly before closing.
                    await Task.Delay(850, DrawerToken);
                }
                catch (OperationCanceledException)
                {
                    // If the drawer's token is cancelled during the delay, the drawer is not
                    // closed here.
                    return;
                }

                // After the delay, the drawer must still be visible and still hold the same order,
                // so a drawer that was hidden or moved to another order is not closed.
                if (IsVisible && _rechargeOrder != null && string.Equals(_rechargeOrder.Id, order.Id, StringComparison.Ordinal))
                {
                    await CloseAsync();
                }
            }

            return;
        }
        else if (status.Code is "failed" or "rejected" or "timeout" or "closed")
        {
            // With this flag set, the next primary click resets the form instead of submitting.
            _rechargeTerminal = true;
            _rechargePollTimer.Stop();
            BackToRechargeButton.IsVisible = false;
            CashierHintText.Text = "本订单已结束，未产生重复扣款时可重新发起充值。";
            PrimarySubmitButton.Content = "重新充值";
        }
        else
        {
            // For a pending status, the label depends on whether the channel is manual and whether
            // the manual confirmation has already been sent.
            PrimarySubmitButton.Content = IsManualChannel(_selectedRechargeChannel)
                ? (_manualRechargeSubmitted ? "等待到账确认" : "我已完成付款")
                : "等待支付结果";
        }
        UpdatePrimarySubmitState();
    }

    private async void OnDeleteWithdrawAccountClick(object? sender, RoutedEventArgs e)
    {
        if (_accountsLoading || _service == null || _session == null || sender is not Button { Tag: WalletWithdrawAccount account })
        {
            return;
        }

        // The first click, or a click after the 5-second window or on a different account, only
        // arms the confirmation. Clicks at 0s and 3s delete the account; clicks at 0s and 6s just
        // re-arm it.
        if (!string.Equals(_pendingDeleteId, account.Id, StringComparison.Ordinal) || DateTimeOffset.Now > _pendingDeleteUntil)
        {
            _pendingDeleteId = account.Id;
            _pendingDeleteUntil = DateTimeOffset.Now.AddSeconds(5);
            AccountsStatusText.Text = $"再次点击“删除”以确认删除 {account.DisplayName} 收款账户";
            return;
        }

        // Setting this flag makes the guard at the top ignore further clicks while the delete
        // runs.
        _accountsLoading = true;
        AccountsStatusText.Text = "正在删除收款账户...";
        try
        {
            await _service.DeleteWithdrawAccountAsync(_session, account.Id, DrawerToken);
            // Drops the selection if it pointed at the deleted account.
            if (string.Equals(account.Id, _selectedWithdrawAccount?.Id, StringComparison.Ordinal))
            {
                _selectedWithdrawAccount = null;
            }
            _pendingDeleteId = string.Empty;
        }
        catch (OperationCanceledException) when (DrawerToken.IsCancellationRequested)
        {
            // A cancelled drawer returns without reloading the lists.
            return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Other failures show the message but still fall through to the reloads below.
            AccountsStatusText.Text = ex.Message;
        }
        finally
        {
            _accountsLoading = false;
        }

        // Both the account panel and the withdrawal account list are reloaded so that neither
        // keeps the removed account.
        await LoadAccountsPanelAsync();
        await LoadWithdrawAccountsAsync(null);
    }

    private async void OnOpenOrderDetailClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: WalletDrawerOrderRow row })
        {
            await LoadOrderDetailPanelAsync(row.OrderId);
        }
    }

    private async Task ConfirmManualRechargeAsync()
    {
        if (_rechargeOrder == null || _service == null || _session == null)
        {
            return;
        }

        SetPrimaryBusy(true, "正在提交充值审核...");
        try
        {
            await _service.ConfirmRechargeOrderAsync(_session, _rechargeOrder.Id, string.Empty, DrawerToken);
            _manualRechargeSubmitted = true;
            PrimaryStatusText.Text = string.Empty;
            CashierStatusText.Text = "已提交，等待到账确认";
            CashierHintText.Text = "处理结果会通过订单状态实时更新，请勿重复提交。";
            BackToRechargeButton.IsVisible = false;
            PrimarySubmitButton.Content = "等待到账确认";
            // Polling restarts so that ApplyRechargeOrderStatusAsync picks up the final order
            // state.
            _rechargePollTimer.Start();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            PrimaryStatusText.Text = ex.Message;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            SetPrimaryBusy(false);
        }
    }

    private async Task RunPrimaryActionAsync()
    {
        if (_rechargeCompleted)
        {
            await CloseAsync();
            return;
        }

        if (_rechargeTerminal)
        {
            ResetRechargeForm();
            return;
        }

        // With an order already open, only manual channels have a click action; other channels
        // wait for polling, so the click does nothing.
        if (_rechargeOrder != null)
        {
            if (IsManualChannel(_selectedRechargeChannel))
            {
                await ConfirmManualRechargeAsync();
            }

            return;
        }

        var amount = SelectedRechargeAmount();
        if (!IsPositiveAmount(amount))
        {
            PrimaryStatusText.Text = "请选择或输入正确的充值金额";
            return;
        }

        if (_selectedRechargeChannel == null)
        {
            PrimaryStatusText.Text = "请选择支付方式";
            return;
        }

        SetPrimaryBusy(true, "正在创建充值订单...");
        try
        {
            // A new GUID in "N" format is generated for each creation attempt.
            _rechargeOrder = await _service.CreateRechargeOrderAsync(
                _session, amount, _selectedRechargeChannel.Code, Guid.NewGuid().ToString("N"), DrawerToken);
            ShowRechargeCashier(_selectedRechargeChannel, _rechargeOrder);
        }
        catch (OperationCanceledException) when (DrawerToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // If the cashier is already showing, the failure came after the order was created, so
            // the order is kept. Otherwise it is cleared so that the next click creates an order
            // instead of taking the open-order branch.
            if (!RechargeCashierPanel.IsVisible)
            {
                _rechargeOrder = null;
            }

            PrimaryStatusText.Text = ex.Message;
        }
        finally
        {
            SetPrimaryBusy(false);
        }
    }
}
