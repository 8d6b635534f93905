/*
 * Runs the wallet drawer's recharge and withdraw forms. Recharge presets and payment channels are
 * rebuilt from `_settings` into buttons whose `Tag` carries the amount or channel, and the
 * matching refresh methods restyle them against `_selectedPresetAmount` and
 * `_selectedRechargeChannel`. A recharge order switches the view to a cashier with a QR code, and
 * a timer then polls the order through `RefreshRechargeOrderAsync`. A withdraw goes through these
 * steps in order: an amount edit drops the quote and restarts a debounce timer, the tick fetches a
 * quote, submit checks that the quote matches the current text and opens the password prompt, and
 * finishing the prompt sends the order. Results that arrive after an await are checked against the
 * captured session, the drawer lifetime (`_drawerCts`), the order id or the amount text, and stale
 * ones are discarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using QuadaLio.Controls;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Wallet;
using NetHttpMethod = System.Net.Http.HttpMethod;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace QuadaLio.Views;

public partial class WalletDrawerView
{
    /// <summary>
    /// Rebuilds the preset amount buttons from settings. Non-positive amounts are dropped and the
    /// rest are normalized by `FormatAmount`, with exact-text duplicates removed and at most 12
    /// kept. When settings are null or nothing survives, `DefaultRechargePresets` is used instead.
    /// </summary>
    private void BuildRechargePresets()
    {
        // Clearing both the panel and `_presetButtons` keeps the list matched to what is shown, so
        // `RefreshPresetButtons` never restyles buttons that have been removed.
        RechargePresetPanel.Children.Clear();
        _presetButtons.Clear();
        var presets = _settings?.RechargePresetAmounts
            .Where(IsPositiveAmount)
            .Select(FormatAmount)
            .Distinct(StringComparer.Ordinal)
            .Take(12)
            .ToList();
        if (presets == null || presets.Count == 0)
        {
            presets = DefaultRechargePresets.ToList();
        }

        foreach (var preset in presets)
        {
            // The label uses `TrimAmount`, while `Tag` keeps the `FormatAmount` text that
            // selection is compared against.
            var button = new Button
            {
                Content = "¥" + TrimAmount(preset),
                Tag = preset,
                Width = 160,
                Height = 42,
                Margin = new Thickness(0, 0, 10, 10),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(7)
            };
            button.Click += OnRechargePresetClick;
            RechargePresetPanel.Children.Add(button);
            _presetButtons.Add(button);
        }

        // New buttons are styled against the current `_selectedPresetAmount`, so a selection that
        // is still among the presets stays highlighted.
        RefreshPresetButtons();
    }

    /// <summary>
    /// Rebuilds the channel cards in ascending `Sort` order and resets the selection to the first
    /// channel, or to null when there are none, so any earlier choice is lost.
    /// </summary>
    private void BuildRechargeChannels()
    {
        RechargeChannelsPanel.Children.Clear();
        _rechargeChannelButtons.Clear();
        var channels = _settings?.RechargeChannels
            .OrderBy(item => item.Sort)
            .ToList()
            ?? new List<WalletPaymentChannel>();
        _selectedRechargeChannel = channels.FirstOrDefault();

        foreach (var channel in channels)
        {
            var button = CreateRechargeChannelButton(channel);
            RechargeChannelsPanel.Children.Add(button);
            _rechargeChannelButtons.Add(button);
        }

        RefreshRechargeChannelButtons();
    }

    /// <summary>
    /// Builds a transparent button whose content is a bordered card with a three-column grid: a
    /// 46-wide icon column, the name and description, and a 26-wide column for the selection
    /// circle. The card and the circle are tagged "card" and "selection" so that
    /// `RefreshRechargeChannelButtons` can find them again.
    /// </summary>
    private Button CreateRechargeChannelButton(WalletPaymentChannel channel)
    {
        var button = new Button
        {
            Tag = channel,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        button.Click += OnRechargeChannelClick;

        var card = new Border
        {
            Tag = "card",
            Padding = new Thickness(15, 12),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1)
        };
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("46,*,26"),
            ColumnSpacing = 12
        };
        grid.Children.Add(new WalletPaymentMethodIcon
        {
            Channel = channel.Code,
            Width = 42,
            Height = 42,
            VerticalAlignment = VerticalAlignment.Center
        });
        var text = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(text, 1);
        text.Children.Add(new TextBlock
        {
            Text = channel.DisplayName,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = FindBrush("InkBrush", Brushes.Black)
        });
        // A blank description falls back to fixed text: one message for the "manual_qr" code and a
        // scan-to-pay message for every other code.
        text.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(channel.Description)
                ? (channel.Code == "manual_qr" ? "上传支付码，付款后等待到账确认" : "使用手机扫码完成支付")
                : channel.Description,
            FontSize = 11,
            Foreground = FindBrush("MutedInkBrush", Brushes.Gray),
            TextWrapping = TextWrapping.Wrap
        });
        grid.Children.Add(text);
        var selection = new Border
        {
            Tag = "selection",
            Width = 20,
            Height = 20,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1.5),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(selection, 2);
        grid.Children.Add(selection);
        card.Child = grid;
        button.Content = card;
        return button;
    }

    /// <summary>
    /// Recolors each channel card and its selection circle. Buttons whose `Tag` or `Content` do not
    /// have the shape built by `CreateRechargeChannelButton` are skipped. If the grid or the circle
    /// cannot be found, the card colors still change and the circle is left as it was.
    /// </summary>
    private void RefreshRechargeChannelButtons()
    {
        foreach (var button in _rechargeChannelButtons)
        {
            if (button.Tag is not WalletPaymentChannel channel ||
                button.Content is not Border card)
            {
                continue;
            }

            // Channels are matched by `Code`, not by reference. When nothing is selected the right
            // side is null, so only a channel whose `Code` is also null would match.
            var isSelected = string.Equals(
                channel.Code,
                _selectedRechargeChannel?.Code,
                StringComparison.Ordinal);
            card.Background = isSelected
                ? new SolidColorBrush(Color.Parse("#F2F7FF"))
                : FindBrush("PanelBrush", Brushes.White);
            card.BorderBrush = isSelected
                ? new SolidColorBrush(Color.Parse("#4B8DF8"))
                : FindBrush("LineBrush", Brushes.LightGray);
            if (card.Child is not Grid grid ||
                grid.Children.OfType<Border>().FirstOrDefault(item =>
                    Equals(item.Tag, "selection")) is not { } selection)
            {
                continue;
            }

            selection.BorderBrush = isSelected
                ? new SolidColorBrush(Color.Parse("#2F6FED"))
                : new SolidColorBrush(Color.Parse("#C8D0DC"));
            selection.Background = isSelected ? new SolidColorBrush(Color.Parse("#2F6FED")) : Brushes.Transparent;
            // A selected circle gets a white check mark, and setting `Child` to null removes the
            // mark when the channel is deselected.
            selection.Child = isSelected
                ? new PathIcon
                {
                    Width = 11,
                    Height = 11,
                    Foreground = Brushes.White,
                    Data = Geometry.Parse("M4 8 L7 11 L13 5")
                }
                : null;
        }
    }

    /// <summary>
    /// Reloads the withdraw accounts and re-selects one. An explicit `preferredId` wins over the
    /// current selection's id. With no id, the default account is chosen, or else the first one.
    /// With an id that is no longer in the list, the selection becomes null; for example, if the
    /// selected account "a1" was deleted, the placeholder prompt is shown.
    /// </summary>
    private async System.Threading.Tasks.Task LoadWithdrawAccountsAsync(string? preferredId = null)
    {
        if (_service == null || _session == null) return;
        // The id is captured before the await, because the list and the selection are replaced
        // after it.
        var selectedId = preferredId ?? _selectedWithdrawAccount?.Id;
        _withdrawAccounts = await _service.GetWithdrawAccountsAsync(_session, DrawerToken);
        _selectedWithdrawAccount = string.IsNullOrWhiteSpace(selectedId)
            ? _withdrawAccounts.FirstOrDefault(account => account.IsDefault)
                ?? _withdrawAccounts.FirstOrDefault()
            : _withdrawAccounts.FirstOrDefault(account => string.Equals(
                account.Id,
                selectedId,
                StringComparison.Ordinal));
        UpdateSelectedWithdrawAccount();
    }

    /// <summary>
    /// Pushes the selected account into the summary widgets. A null account shows the bank_card
    /// icon, a placeholder name and a hint. Otherwise the detail line joins the account name, the
    /// display account and an optional branch with a dot separator, skipping blank parts.
    /// </summary>
    private void UpdateSelectedWithdrawAccount()
    {
        var account = _selectedWithdrawAccount;
        SelectedWithdrawAccountIcon.Channel = account?.Channel ?? "bank_card";
        SelectedWithdrawAccountIcon.LogoUrl = account == null
            ? string.Empty
            : ResolveResourceUrl(account.BankLogoUrl);
        WithdrawAccountNameText.Text = account?.DisplayName ?? "请选择收款账户";
        WithdrawAccountDefaultBadge.IsVisible = account?.IsDefault == true;
        if (account == null)
        {
            WithdrawAccountDetailText.Text = "添加或选择支付宝、微信、银行卡收款账户";
        }
        else
        {
            var parts = new List<string> { account.AccountName, account.DisplayAccount };
            if (!string.IsNullOrWhiteSpace(account.BranchName))
            {
                parts.Add(account.BranchName);
            }

            WithdrawAccountDetailText.Text = string.Join(
                "  ·  ",
                parts.Where(part => !string.IsNullOrWhiteSpace(part)));
        }

        // Called last so the submit button state reflects the account that was just chosen.
        UpdatePrimarySubmitState();
    }

    /// <summary>
    /// Ignores clicks while busy, while unavailable, or before the service, session and settings
    /// exist, then routes to recharge or withdraw according to `_isRecharge`.
    /// </summary>
    private async void OnPrimarySubmit(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_busy || !_available || _service == null || _session == null || _settings == null)
        {
            return;
        }

        if (_isRecharge)
        {
            await RunPrimaryActionAsync();
        }
        else
        {
            await HandleWithdrawAsync();
        }
    }

    /// <summary>
    /// Switches from the form to the cashier. A manual channel shows its own `QrUrl` as a remote
    /// image and waits for the user's confirmation. Any other channel encodes the order's
    /// `PaymentUrl` into a local QR bitmap and starts polling. A missing URL throws before any UI
    /// change, so the form stays visible.
    /// </summary>
    private void ShowRechargeCashier(
        WalletPaymentChannel channel,
        WalletRechargeOrder order)
    {
        var isManual = IsManualChannel(channel);
        var cashierUrl = isManual ? channel.QrUrl : order.PaymentUrl;
        if (string.IsNullOrWhiteSpace(cashierUrl))
        {
            throw new ApiRequestException(
                isManual ? "支付码暂不可用，请联系管理员" : "支付通道未返回收银台地址");
        }

        RechargeFormPanel.IsVisible = false;
        RechargeCashierPanel.IsVisible = true;
        CashierChannelIcon.Channel = channel.Code;
        CashierChannelIcon.LogoUrl = string.Empty;
        CashierChannelText.Text = isManual
            ? "请使用支付宝或微信扫码付款"
            : $"请使用{channel.DisplayName}扫码付款";
        CashierAmountText.Text = $"¥{FormatAmount(order.Amount)}";
        CashierOrderText.Text = $"订单号  {order.OrderNo}";
        CashierStatusText.Text = isManual
            ? "付款后请点击“我已完成付款”"
            : "等待支付结果";
        CashierHintText.Text = isManual
            ? FirstNonEmpty(
                channel.Instructions,
                "付款金额必须与订单金额一致，请勿重复支付。")
            : "二维码仅用于当前订单，请在有效期内完成支付。支付成功后本页会自动更新。";
        BackToRechargeButton.IsVisible = true;
        PrimaryStatusText.Text = string.Empty;

        // The previous bitmap is disposed and cleared, so the image never shows an earlier order's
        // code.
        _cashierQrBitmap?.Dispose();
        _cashierQrBitmap = null;
        CashierQrImage.Source = null;
        CashierQrImage.IsVisible = !isManual;
        CashierRemoteQrImage.IsVisible = isManual;
        if (isManual)
        {
            CashierRemoteQrImage.ImageUrl = ResolveResourceUrl(cashierUrl);
            PrimarySubmitButton.Content = "我已完成付款";
        }
        else
        {
            _cashierQrBitmap = CreatePaymentQrBitmap(cashierUrl);
            CashierQrImage.Source = _cashierQrBitmap;
            PrimarySubmitButton.Content = "等待支付结果";
            // Only non-manual channels are polled; a manual payment moves on when the user presses
            // the confirm button.
            _rechargePollTimer.Start();
        }
        UpdatePrimarySubmitState();
    }

    /// <summary>
    /// Fetches the current recharge order's latest state. A call made while another is in flight
    /// does not run; it only sets `_rechargeRefreshPending`, and the finishing call posts a single
    /// follow-up. Any number of poll ticks during one request therefore collapse into one extra
    /// request.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshRechargeOrderAsync(bool showError)
    {
        if (_rechargeOrder == null || _service == null || _session == null)
        {
            return;
        }
        if (_refreshingOrder)
        {
            _rechargeRefreshPending = true;
            return;
        }
        _refreshingOrder = true;
        _rechargeRefreshPending = false;

        // The session, lifetime and order id are captured so that after the await the code can
        // tell whether the drawer was closed or reopened, the session changed, or another order
        // took over. In any of those cases the response is dropped.
        var session = _session;
        var lifetime = _drawerCts;
        var orderId = _rechargeOrder.Id;
        try
        {
            var order = await _service.GetRechargeOrderAsync(
                session,
                orderId,
                DrawerToken);
            if (lifetime == null || lifetime.IsCancellationRequested ||
                !ReferenceEquals(_session, session) || _rechargeOrder?.Id != orderId)
            {
                return;
            }

            _rechargeOrder = order;
            await ApplyRechargeOrderStatusAsync(_rechargeOrder);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors are shown only when the caller asked for them and the drawer lifetime is
            // unchanged. Poll ticks pass false, so their failures stay silent.
            if (showError && ReferenceEquals(_drawerCts, lifetime))
            {
                PrimaryStatusText.Text = ex.Message;
            }
        }
        finally
        {
            // The flags are reset only when `_drawerCts` is still the same object that was
            // captured at the start of this call.
            if (ReferenceEquals(_drawerCts, lifetime))
            {
                _refreshingOrder = false;
                if (_rechargeRefreshPending && lifetime is { IsCancellationRequested: false })
                {
                    _rechargeRefreshPending = false;
                    // The follow-up is posted rather than awaited, so it starts after this call
                    // has unwound and `_refreshingOrder` is already false.
                    Dispatcher.UIThread.Post(() => _ = RefreshRechargeOrderAsync(false));
                }
            }
        }
    }

    /// <summary>
    /// Checks the amount and the account, then makes sure a quote exists for exactly the current
    /// text, fetching one with errors shown if needed, and finally opens the password prompt. The
    /// compare is ordinal, so "100" and "100.00" count as different amounts. Nothing is sent until
    /// the prompt completes.
    /// </summary>
    private async System.Threading.Tasks.Task HandleWithdrawAsync()
    {
        var amount = WithdrawAmountBox.Text?.Trim() ?? string.Empty;
        if (!IsPositiveAmount(amount))
        {
            PrimaryStatusText.Text = "请输入正确的提现金额";
            return;
        }

        if (_selectedWithdrawAccount == null)
        {
            PrimaryStatusText.Text = "请先选择收款账户";
            return;
        }
        // If the quote fetch fails, `_withdrawQuote` stays null and the prompt is not opened.
        if (_withdrawQuote == null || !string.Equals(_quotedAmount, amount, StringComparison.Ordinal))
        {
            await LoadWithdrawQuoteAsync(amount, true);
            if (_withdrawQuote == null)
            {
                return;
            }
        }

        PrimaryStatusText.Text = string.Empty;
        WithdrawPayPasswordPrompt.Show(
            "确认提现",
            _selectedWithdrawAccount.DisplayName + "  ·  " + _selectedWithdrawAccount.DisplayAccount,
            "¥" + FormatAmount(amount));
    }

    private async void OnWithdrawPasswordCompleted(
        object? sender,
        PaymentPasswordCompletedEventArgs e)
    {
        await SubmitWithdrawAsync(e.Password);
    }

    private void OnWithdrawPasswordCancelled(object? sender, EventArgs e)
    {
        PrimaryStatusText.Text = string.Empty;
    }

    /// <summary>
    /// Re-reads the amount and the account, because either may have changed while the prompt was
    /// open. If they are no longer valid, the prompt stays open with a retry message. Each
    /// submission passes a newly generated Guid string in "N" format.
    /// </summary>
    private async System.Threading.Tasks.Task SubmitWithdrawAsync(string password)
    {
        var amount = WithdrawAmountBox.Text?.Trim() ?? string.Empty;
        var account = _selectedWithdrawAccount;
        if (_service == null || _session == null || account == null ||
            !IsPositiveAmount(amount))
        {
            WithdrawPayPasswordPrompt.ResetForRetry("提现信息已变化，请关闭后重新确认");
            return;
        }

        // The prompt and the primary button are both marked busy, and the finally block always
        // clears the primary busy state.
        WithdrawPayPasswordPrompt.SetSubmitting("正在安全提交提现申请...");
        SetPrimaryBusy(true, "正在提交提现申请...");
        try
        {
            _withdrawOrder = await _service.CreateWithdrawOrderAsync(
                _session,
                amount,
                account.Channel,
                account.Id,
                password,
                Guid.NewGuid().ToString("N"),
                DrawerToken);
            WithdrawPayPasswordPrompt.Close();
            PrimaryStatusText.Text = "提现申请已提交，订单号 " + _withdrawOrder.OrderNo;
            // The withdrawn amount has left the balance, so the wallet page reloads it.
            _ = _viewModel?.RefreshWalletAfterOrderCompletedAsync();
            await OpenHistoryAsync(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            PrimaryStatusText.Text = string.Empty;
            WithdrawPayPasswordPrompt.ResetForRetry(ex.Message);
        }
        catch (OperationCanceledException)
        {
            WithdrawPayPasswordPrompt.Close();
        }
        finally
        {
            SetPrimaryBusy(false, null);
        }
    }

    /// <summary>
    /// Fetches the fee and net amount for the given amount. The result is applied only if the box
    /// still holds the same text after the await, so a late answer for an older amount never
    /// overwrites a newer one. `_quotedAmount` records which text the quote belongs to; invalid
    /// input or a failure resets the quote.
    /// </summary>
    private async System.Threading.Tasks.Task LoadWithdrawQuoteAsync(string amount, bool showError)
    {
        if (_service == null || _session == null || !IsPositiveAmount(amount))
        {
            ResetWithdrawQuote();
            return;
        }

        try
        {
            var quote = await _service.GetWithdrawQuoteAsync(_session, amount, DrawerToken);
            // A stale result returns early, but the finally block still recomputes the submit
            // state.
            if (!string.Equals(amount, WithdrawAmountBox.Text?.Trim(), StringComparison.Ordinal))
            {
                return;
            }

            _withdrawQuote = quote;
            _quotedAmount = amount;
            WithdrawFeeText.Text = "¥" + FormatAmount(quote.FeeAmount);
            WithdrawNetText.Text = "¥" + FormatAmount(quote.NetAmount);
            PrimaryStatusText.Text = string.Empty;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ResetWithdrawQuote();
            if (showError)
            {
                PrimaryStatusText.Text = ex.Message;
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            UpdatePrimarySubmitState();
        }
    }

    /// <summary>
    /// Selects the clicked preset's `Tag` amount and clears the custom box. The resulting
    /// `OnRechargeAmountChanged` sees empty text and leaves the preset selected.
    /// </summary>
    private void OnRechargePresetClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string amount })
        {
            return;
        }

        _selectedPresetAmount = amount;
        RechargeAmountBox.Text = string.Empty;
        RefreshPresetButtons();
        PrimaryStatusText.Text = string.Empty;
        UpdatePrimarySubmitState();
    }

    /// <summary>
    /// Typing a custom amount deselects any preset, but clearing the box does not bring the preset
    /// back.
    /// </summary>
    private void OnRechargeAmountChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(RechargeAmountBox.Text))
        {
            _selectedPresetAmount = string.Empty;
            RefreshPresetButtons();
        }
        UpdatePrimarySubmitState();
    }

    private void RefreshPresetButtons()
    {
        foreach (var button in _presetButtons)
        {
            var isSelected = string.Equals(button.Tag as string, _selectedPresetAmount, StringComparison.Ordinal);
            button.Background = isSelected
                ? new SolidColorBrush(Color.Parse("#E8F1FF"))
                : FindBrush("SoftPanelBrush", new SolidColorBrush(Color.Parse("#F3F5F8")));
            button.BorderThickness = new Thickness(0);
            button.Foreground = isSelected
                ? new SolidColorBrush(Color.Parse("#2F6FED"))
                : FindBrush("InkBrush", Brushes.Black);
        }
    }

    private void OnRechargeChannelClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Button { Tag: WalletPaymentChannel channel })
        {
            _selectedRechargeChannel = channel;
            RefreshRechargeChannelButtons();
            PrimaryStatusText.Text = string.Empty;
            UpdatePrimarySubmitState();
        }
    }

    /// <summary>
    /// Debounces quote requests. Each edit drops the quote and restarts the timer, and only a
    /// positive amount that stays unchanged for the timer's interval reaches `OnWithdrawQuoteTick`.
    /// Invalid text leaves the timer stopped.
    /// </summary>
    private void OnWithdrawAmountChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e)
    {
        ResetWithdrawQuote();
        _withdrawQuoteTimer.Stop();
        if (IsPositiveAmount(WithdrawAmountBox.Text ?? string.Empty))
        {
            _withdrawQuoteTimer.Start();
        }
        UpdatePrimarySubmitState();
    }

    private async void OnWithdrawQuoteTick(object? sender, EventArgs e)
    {
        // Stopping the timer first makes each debounce fire only once. The quote is loaded with
        // errors hidden.
        _withdrawQuoteTimer.Stop();
        await LoadWithdrawQuoteAsync(WithdrawAmountBox.Text?.Trim() ?? string.Empty, false);
    }

    /// <summary>
    /// Overlapping ticks are absorbed by the pending flag in `RefreshRechargeOrderAsync`, so a slow
    /// response does not stack requests.
    /// </summary>
    private async void OnRechargePollTick(object? sender, EventArgs e)
    {
        await RefreshRechargeOrderAsync(false);
    }
}
