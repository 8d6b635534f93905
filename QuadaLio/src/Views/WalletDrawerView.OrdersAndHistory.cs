/*
 * Keeps the wallet drawer's recharge order, withdraw order and order history in step with the
 * server, and builds the history cards and order-detail rows in code. Realtime events are posted
 * to the UI thread. Each one captures the session and the drawer cancellation source at the moment
 * it fires, then compares them by reference before and after every await, so work for a replaced
 * session or a closed drawer stops. The withdraw and history refreshes each pair a loading flag
 * with a pending flag. A call made during a load only marks it pending, and the finally block
 * posts one follow-up load while the drawer lifetime is still current. The submit button's enabled
 * state is recomputed from the busy and available flags and from the recharge or withdraw form
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using QuadaLio.Controls;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Infrastructure.Wallet;
using QRCoder;

namespace QuadaLio.Views;

public partial class WalletDrawerView : UserControl
{
    /// <summary>
    /// Acts only when the realtime state becomes Connected. It then re-fetches the recharge order,
    /// the withdraw order and, if the history page is open, the history list, in that order.
    /// </summary>
    private void OnWalletConnectionChanged(object? sender, RealtimeConnectionStateChangedEventArgs e)
    {
        if (e.State != RealtimeConnectionState.Connected)
            return;

        // These snapshots are taken before posting because the lambda runs later. Reference
        // comparison means a new session object counts as a change even if its contents are equal.
        var session = _session;
        var lifetime = _drawerCts;
        Dispatcher.UIThread.Post(async () =>
        {
            if (!IsVisible || lifetime is null || lifetime.IsCancellationRequested || !ReferenceEquals(_session, session))
                return;

            await RefreshRechargeOrderAsync(false);
            // Checked again after each await because the UI thread may have closed the drawer or
            // switched sessions in between. A failed check skips all remaining steps.
            if (lifetime.IsCancellationRequested || !ReferenceEquals(_session, session))
                return;
            await RefreshWithdrawOrderAsync();
            if (lifetime.IsCancellationRequested || !ReferenceEquals(_session, session))
                return;
            if (_secondaryMode == SecondaryMode.History)
                await LoadHistoryAsync();
        });
    }

    /// <summary>
    /// Recharge updates are matched by id or order number inside ApplyRechargeNotificationAsync.
    /// Withdraw updates refresh only when OrderId equals the displayed withdraw order's Id. Any
    /// update reloads history while the history page is open, whatever its type.
    /// </summary>
    private void OnWalletOrderUpdated(object? sender, WalletOrderUpdatedNotification update)
    {
        var session = _session;
        var lifetime = _drawerCts;
        Dispatcher.UIThread.Post(async () =>
        {
            if (!IsVisible || lifetime is null || lifetime.IsCancellationRequested || !ReferenceEquals(_session, session))
                return;
            // The order type is compared case-insensitively, so "Recharge" and "RECHARGE" both
            // take this branch.
            if (string.Equals(update.OrderType, "recharge", StringComparison.OrdinalIgnoreCase))
                await ApplyRechargeNotificationAsync(update);
            else if (string.Equals(update.OrderType, "withdraw", StringComparison.OrdinalIgnoreCase) && _withdrawOrder?.Id == update.OrderId)
                await RefreshWithdrawOrderAsync();
            if (!lifetime.IsCancellationRequested && ReferenceEquals(_session, session) && _secondaryMode == SecondaryMode.History)
                await LoadHistoryAsync();
        });
    }

    /// <summary>
    /// Coalesces calls. While a fetch runs, further calls only set _withdrawRefreshPending. For
    /// example, three calls during one fetch cause exactly one extra fetch afterwards, not three.
    /// It returns early when there is no withdraw order, service or session.
    /// </summary>
    private async Task RefreshWithdrawOrderAsync()
    {
        if (_withdrawOrder is null || _service is null || _session is null)
            return;
        if (_refreshingWithdrawOrder)
        {
            _withdrawRefreshPending = true;
            return;
        }

        var session = _session;
        var lifetime = _drawerCts;
        // The id is captured so that a result can be discarded if a different order, or none, is
        // displayed by the time the fetch returns.
        var orderId = _withdrawOrder.Id;
        _refreshingWithdrawOrder = true;
        _withdrawRefreshPending = false;
        try
        {
            var order = await _service.GetWithdrawOrderAsync(session, orderId, DrawerToken);
            // Drops the fetched order if the drawer lifetime ended, the session changed, or the
            // displayed order is no longer the one requested.
            if (lifetime is null || lifetime.IsCancellationRequested || !ReferenceEquals(_session, session) || _withdrawOrder?.Id != orderId)
                return;
            _withdrawOrder = order;
            // Only the status text is updated from the fresh order. On any exception, caught
            // below, the previous order and text stay as they were.
            PrimaryStatusText.Text = WalletOrderStatus.ResolveWithdraw(order).Text;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
        finally
        {
            // The busy flag is cleared and a pending refresh is scheduled only while the drawer
            // lifetime captured at the start is still the current one. Otherwise both flags are
            // left as they are here.
            if (ReferenceEquals(_drawerCts, lifetime))
            {
                _refreshingWithdrawOrder = false;
                if (_withdrawRefreshPending && lifetime is not null && !lifetime.IsCancellationRequested)
                {
                    _withdrawRefreshPending = false;
                    // Posting instead of awaiting lets this call finish first. The follow-up then
                    // starts as a separate UI-thread job, and its task is discarded.
                    Dispatcher.UIThread.Post(() => _ = RefreshWithdrawOrderAsync());
                }
            }
        }
    }

    /// <summary>
    /// Matches either by OrderId or by OrderNo, both ordinal and case-sensitive. A blank id or
    /// number on the notification never counts, so an update with no id but an equal OrderNo still
    /// matches.
    /// </summary>
    private bool IsCurrentRechargeOrder(WalletOrderUpdatedNotification update)
    {
        return _rechargeOrder != null &&
               ((!string.IsNullOrWhiteSpace(update.OrderId) &&
                 string.Equals(update.OrderId, _rechargeOrder.Id, StringComparison.Ordinal)) ||
                (!string.IsNullOrWhiteSpace(update.OrderNo) &&
                 string.Equals(update.OrderNo, _rechargeOrder.OrderNo, StringComparison.Ordinal)));
    }

    private async Task ApplyRechargeNotificationAsync(WalletOrderUpdatedNotification update)
    {
        // Notifications for other recharge orders are ignored. A matching one triggers a full
        // refetch instead of copying fields from the notification.
        if (_rechargeOrder is null || !IsCurrentRechargeOrder(update))
            return;
        await RefreshRechargeOrderAsync(false);
    }

    private void OnBackToRecharge(object? sender, RoutedEventArgs e)
    {
        ResetRechargeForm();
    }

    /// <summary>
    /// Stops the poll timer first so it no longer fires for an order that is being cleared. It then
    /// clears every recharge-order flag and both QR images, swaps back to the amount form and
    /// restores the submit label.
    /// </summary>
    private void ResetRechargeForm()
    {
        _rechargePollTimer.Stop();
        _rechargeOrder = null;
        _rechargeCompleted = false;
        _rechargeTerminal = false;
        _manualRechargeSubmitted = false;
        // Releases the bitmap's resources before the reference is dropped.
        _cashierQrBitmap?.Dispose();
        _cashierQrBitmap = null;
        CashierQrImage.Source = null;
        CashierRemoteQrImage.ImageUrl = string.Empty;
        RechargeCashierPanel.IsVisible = false;
        RechargeFormPanel.IsVisible = true;
        PrimarySubmitButton.Content = "立即充值";
        PrimaryStatusText.Text = string.Empty;
        UpdatePrimarySubmitState();
    }

    /// <summary>
    /// Clears the stored quote together with the amount it was computed for, and shows zero fee and
    /// net amounts.
    /// </summary>
    private void ResetWithdrawQuote()
    {
        _withdrawQuote = null;
        _quotedAmount = string.Empty;
        WithdrawFeeText.Text = "¥0.00";
        WithdrawNetText.Text = "¥0.00";
    }

    /// <summary>
    /// The status text is replaced only when non-blank, so passing null keeps the current message.
    /// The button state is recomputed whether busy is being set or cleared.
    /// </summary>
    private void SetPrimaryBusy(bool busy, string? status = null)
    {
        _busy = busy;
        if (!string.IsNullOrWhiteSpace(status))
            PrimaryStatusText.Text = status;
        UpdatePrimarySubmitState();
    }

    /// <summary>
    /// Busy or unavailable always disables the button. For recharge with an order open, the button
    /// is enabled when the order is terminal, or when it is a manual_qr order that is neither
    /// submitted nor completed. For example, a manual order already submitted and not terminal
    /// stays disabled. Without an order, it needs a positive amount and a channel. Withdraw needs
    /// an account and a positive amount.
    /// </summary>
    private void UpdatePrimarySubmitState()
    {
        // Guards against being called before the named control exists.
        if (PrimarySubmitButton is null)
            return;

        if (_busy || !_available)
        {
            PrimarySubmitButton.IsEnabled = false;
            return;
        }

        if (_isRecharge)
        {
            if (_rechargeOrder != null)
            {
                PrimarySubmitButton.IsEnabled = _rechargeTerminal ||
                                                (IsManualChannel(_selectedRechargeChannel)
                                                 && !_manualRechargeSubmitted && !_rechargeCompleted);
                return;
            }

            PrimarySubmitButton.IsEnabled = IsPositiveAmount(SelectedRechargeAmount()) && _selectedRechargeChannel != null;
        }
        else
        {
            PrimarySubmitButton.IsEnabled = _selectedWithdrawAccount != null &&
                                            IsPositiveAmount(WithdrawAmountBox.Text ?? string.Empty);
        }
    }

    /// <summary>
    /// Typed text wins over the preset. " 50 " gives "50", while empty or whitespace-only text
    /// falls back to _selectedPresetAmount.
    /// </summary>
    private string SelectedRechargeAmount() => RechargeAmountBox.Text?.Trim() is { Length: > 0 } text
        ? text
        : _selectedPresetAmount;

    /// <summary>
    /// Returns the fallback when the key is not found or the resource is not a brush.
    /// </summary>
    private IBrush FindBrush(string key, IBrush fallback)
    {
        return this.FindResource(key) as IBrush ?? fallback;
    }

    /// <summary>
    /// A null channel gives a null code, which never equals the manual code.
    /// </summary>
    private static bool IsManualChannel(WalletPaymentChannel? channel)
    {
        return string.Equals(channel?.Code, "manual_qr", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Always starts with the single-transaction min–max range. The daily count clause is added
    /// only when the count is above zero, and the daily amount clause only when that amount is
    /// positive, with count before amount. A count of 3 and a zero amount limit give the range
    /// followed only by the count clause.
    /// </summary>
    private static string BuildWithdrawLimitText(WalletPaymentSettings settings)
    {
        var dailyAmount = IsPositiveAmount(settings.DailyAmountLimit)
            ? $"，每日累计不超过 ¥{FormatAmount(settings.DailyAmountLimit)}"
            : string.Empty;
        var dailyCount = settings.DailyCountLimit > 0
            ? $"，每日最多 {settings.DailyCountLimit} 笔"
            : string.Empty;
        return $"单笔 ¥{FormatAmount(settings.WithdrawMinAmount)} - ¥{FormatAmount(settings.WithdrawMaxAmount)}{dailyCount}{dailyAmount}";
    }

    /// <summary>
    /// Trims the content and encodes it as UTF-8 with no BOM, UTF-8 ECI and error-correction level
    /// Q. Version -1 lets the library choose the smallest version that fits. The PNG uses 9 pixels
    /// per module, the given dark and light RGB colors and a quiet zone, and is decoded into a
    /// Bitmap that the holder must dispose.
    /// </summary>
    private static Bitmap CreatePaymentQrBitmap(string content)
    {
        using var generator = new QRCodeGenerator();
        using var qrData = generator.CreateQrCode(content.Trim(), QRCodeGenerator.ECCLevel.Q, true, false,
            QRCodeGenerator.EciMode.Utf8, -1);
        var qrCode = new PngByteQRCode(qrData);
        var pngBytes = qrCode.GetGraphic(9, new byte[]
        {
            17, 24, 39
        }, new byte[]
        {
            255, 255, 255
        }, true);
        using var stream = new MemoryStream(pngBytes);
        return new Bitmap(stream);
    }

    private async void OnOpenHistory(object? sender, RoutedEventArgs e)
    {
        await OpenHistoryAsync(_isRecharge);
    }

    /// <summary>
    /// Sets which order type to list before loading, because LoadHistoryAsync reads
    /// _secondaryIsRecharge. It also resets the return mode to None.
    /// </summary>
    private async Task OpenHistoryAsync(bool isRecharge)
    {
        _secondaryIsRecharge = isRecharge;
        _secondaryReturnMode = SecondaryMode.None;
        ShowSecondary(SecondaryMode.History, isRecharge ? "充值记录" : "提现记录", "点击订单可查看完整详情");
        await LoadHistoryAsync();
    }

    private async void OnRefreshHistory(object? sender, RoutedEventArgs e)
    {
        await LoadHistoryAsync();
    }

    /// <summary>
    /// Uses the same coalescing scheme as RefreshWithdrawOrderAsync. A queued reload runs only
    /// while the history page is still showing.
    /// </summary>
    private async Task LoadHistoryAsync()
    {
        if (_service is null || _session is null)
            return;
        if (_historyLoading)
        {
            _historyRefreshPending = true;
            return;
        }

        _historyLoading = true;
        _historyRefreshPending = false;
        var session = _session;
        var lifetime = _drawerCts;
        // Captured so that a switch between the recharge and withdraw lists during the fetch is
        // detected after the await and the stale rows are discarded.
        var isRecharge = _secondaryIsRecharge;
        HistoryStatusText.Text = "正在加载记录...";
        try
        {
            IReadOnlyList<WalletDrawerOrderRow> rows;
            if (isRecharge)
            {
                // Only the first page of 50 orders is requested, so anything beyond that is never
                // listed.
                var data = await _service.GetRechargeOrdersAsync(session, 1, 50, DrawerToken);
                rows = data.Items.Select(CreateRechargeRow).ToList();
            }
            else
            {
                var data = await _service.GetWithdrawOrdersAsync(session, 1, 50, DrawerToken);
                rows = data.Items.Select(CreateWithdrawRow).ToList();
            }

            if (lifetime is null || lifetime.IsCancellationRequested || !ReferenceEquals(_session, session) ||
                isRecharge != _secondaryIsRecharge)
                return;
            RenderHistoryRows(rows);
            // An empty result clears the status line, and RenderHistoryRows shows the empty panel
            // instead.
            HistoryStatusText.Text = rows.Count > 0 ? $"已加载 {rows.Count} 条记录" : string.Empty;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // The error message is shown only for the current drawer lifetime. Cancellation is
            // silent.
            if (ReferenceEquals(_drawerCts, lifetime))
                HistoryStatusText.Text = "记录加载失败：" + ex.Message;
        }
        finally
        {
            if (ReferenceEquals(_drawerCts, lifetime))
            {
                _historyLoading = false;
                if (_historyRefreshPending && lifetime is not null && !lifetime.IsCancellationRequested &&
                    _secondaryMode == SecondaryMode.History)
                {
                    _historyRefreshPending = false;
                    Dispatcher.UIThread.Post(() => _ = LoadHistoryAsync());
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the list from scratch. Each row is a transparent, borderless button whose Tag holds
    /// the row so the click handler can open its detail. The card grid has a 48-wide icon column
    /// spanning both rows, then the title above the order text, then the amount above a status
    /// line.
    /// </summary>
    private void RenderHistoryRows(IReadOnlyList<WalletDrawerOrderRow> rows)
    {
        HistoryItemsPanel.Children.Clear();
        HistoryEmptyPanel.IsVisible = rows.Count == 0;
        foreach (var row in rows)
        {
            var button = new Button
            {
                Tag = row,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            button.Click += OnOpenOrderDetailClick;

            var card = new Border
            {
                Padding = new Thickness(16, 14),
                CornerRadius = new CornerRadius(8),
                Background = FindBrush("PanelBrush", Brushes.White),
                BorderBrush = FindBrush("LineBrush", Brushes.LightGray),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            // The middle column takes the remaining width, and the Auto column sizes to the amount
            // and status stack.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("48,*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnSpacing = 12,
                RowSpacing = 4
            };
            var icon = new WalletPaymentMethodIcon
            {
                Channel = row.Channel,
                LogoUrl = row.LogoUrl,
                Width = 42,
                Height = 42,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRowSpan(icon, 2);
            grid.Children.Add(icon);

            var title = new TextBlock
            {
                Text = row.ChannelText,
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                Foreground = FindBrush("InkBrush", Brushes.Black),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(title, 1);
            grid.Children.Add(title);

            var orderNo = new TextBlock
            {
                Text = row.OrderText,
                FontSize = 11,
                Foreground = FindBrush("MutedInkBrush", Brushes.Gray),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(orderNo, 1);
            Grid.SetRow(orderNo, 1);
            grid.Children.Add(orderNo);

            var details = new StackPanel { Spacing = 5, HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(details, 2);
            Grid.SetRowSpan(details, 2);
            var amount = new TextBlock { Text = row.AmountText, FontSize = 17, FontWeight = FontWeight.SemiBold };
            amount.HorizontalAlignment = HorizontalAlignment.Right;
            details.Children.Add(amount);
            var status = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            var statusIcon = new Image
            {
                Source = WalletBillIcons.StatusImage(row.StatusCode),
                Width = 16,
                Height = 16,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center
            };
            status.Children.Add(statusIcon);
            status.Children.Add(new TextBlock
            {
                Text = row.StatusText,
                FontSize = 11,
                Foreground = row.StatusBrush,
                VerticalAlignment = VerticalAlignment.Center
            });
            status.Children.Add(new TextBlock
            {
                Text = row.TimeText,
                FontSize = 11,
                Foreground = FindBrush("MutedInkBrush", Brushes.Gray),
                VerticalAlignment = VerticalAlignment.Center
            });
            status.Children.Add(new PathIcon
            {
                Width = 13,
                Height = 13,
                Foreground = FindBrush("MutedInkBrush", Brushes.Gray),
                Data = Geometry.Parse("M8 5 L15 12 L8 19 L6.6 17.6 L12.2 12 L6.6 6.4 Z")
            });
            details.Children.Add(status);
            grid.Children.Add(details);
            card.Child = grid;
            button.Content = card;
            HistoryItemsPanel.Children.Add(button);
        }
    }

    /// <summary>
    /// Header first, then the detail rows. Blank values are skipped by AddOrderDetailRow, so only
    /// fields that are present appear. The channel name falls back to the name resolved from the
    /// channel code. A blank remark swaps in the default summary, and because the remark row is
    /// then skipped, the row above it keeps its divider.
    /// </summary>
    private void RenderRechargeDetail(WalletRechargeOrder order)
    {
        var status = WalletOrderStatus.ResolveRecharge(order);
        ApplyOrderDetailHeader(
            status,
            order.Amount,
            string.IsNullOrWhiteSpace(order.Remark) ? "充值金额到账后可用于红包、转账等钱包业务" : order.Remark,
            order.Channel,
            string.Empty,
            FirstNonEmpty(order.ChannelName, WalletOrderStatus.ResolveChannelName(order.Channel)));

        AddOrderDetailRow("支付方式", FirstNonEmpty(order.ChannelName, WalletOrderStatus.ResolveChannelName(order.Channel)));
        AddOrderDetailRow("订单状态", status.Text);
        AddOrderDetailRow("充值订单号", order.OrderNo);
        AddOrderDetailRow("支付流水号", order.ProviderTradeNo);
        AddOrderDetailRow("付款凭证号", order.EvidenceTradeNo);
        AddOrderDetailRow("创建时间", FormatTime(order.CreatedAt));
        AddOrderDetailRow("完成时间", FormatTime(order.CompletedAt));
        AddOrderDetailRow("订单备注", order.Remark, true);
    }

    /// <summary>
    /// The header logo comes from the bank logo URL, and its text prefers bank name, then channel
    /// name, then the resolved name. The account falls back to the mobile number. The three amount
    /// rows always appear, because the "¥" prefix keeps them from being blank.
    /// </summary>
    private void RenderWithdrawDetail(WalletWithdrawOrder order)
    {
        var status = WalletOrderStatus.ResolveWithdraw(order);
        ApplyOrderDetailHeader(
            status,
            order.Amount,
            string.IsNullOrWhiteSpace(order.Remark) ? "实际到账时间以收款渠道处理进度为准" : order.Remark,
            order.Channel,
            ResolveResourceUrl(order.BankLogoUrl),
            FirstNonEmpty(order.BankName, order.ChannelName, WalletOrderStatus.ResolveChannelName(order.Channel)));

        AddOrderDetailRow("收款方式", FirstNonEmpty(order.ChannelName, WalletOrderStatus.ResolveChannelName(order.Channel)));
        AddOrderDetailRow("收款人", order.AccountName);
        AddOrderDetailRow("收款账号", FirstNonEmpty(order.AccountNo, order.Mobile));
        AddOrderDetailRow("银行", order.BankName);
        AddOrderDetailRow("开户行", order.BranchName);
        AddOrderDetailRow("提现金额", "¥" + WalletOrderStatus.FormatAmount(order.Amount));
        AddOrderDetailRow("手续费", "¥" + WalletOrderStatus.FormatAmount(order.FeeAmount));
        AddOrderDetailRow("预计到账", "¥" + WalletOrderStatus.FormatAmount(order.NetAmount));
        AddOrderDetailRow("订单状态", status.Text);
        AddOrderDetailRow("提现订单号", order.OrderNo);
        AddOrderDetailRow("出款流水号", order.PayoutTradeNo);
        AddOrderDetailRow("创建时间", FormatTime(order.CreatedAt));
        AddOrderDetailRow("完成时间", FormatTime(order.CompletedAt));
        AddOrderDetailRow("订单备注", order.Remark, true);
    }

    private void ApplyOrderDetailHeader(
        WalletOrderDisplayStatus status,
        string amount,
        string summary,
        string? channel,
        string? logoUrl,
        string? channelName)
    {
        OrderDetailStatusText.Text = status.Text;
        OrderDetailAmountText.Text = "¥" + WalletOrderStatus.FormatAmount(amount);
        OrderDetailSummaryText.Text = summary;
        OrderDetailPaymentIcon.Channel = channel;
        OrderDetailPaymentIcon.LogoUrl = logoUrl;
        OrderDetailChannelText.Text = channelName;
        OrderDetailStatusIcon.Source = WalletBillIcons.StatusImage(status.Code);
    }

    /// <summary>
    /// Skips blank values entirely. The label sits in a 120-wide column, and the value is
    /// right-aligned, wrapping and selectable. A one-pixel divider follows unless isLast is set.
    /// </summary>
    private void AddOrderDetailRow(string label, string? value, bool isLast = false)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;

        var row = new StackPanel();
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("120,*"),
            ColumnSpacing = 14,
            Margin = new Thickness(0, 11)
        };
        var labelText = new TextBlock
        {
            Text = label,
            Foreground = FindBrush("MutedInkBrush", Brushes.Gray),
            VerticalAlignment = VerticalAlignment.Top
        };
        grid.Children.Add(labelText);

        var valueText = new SelectableTextBlock
        {
            Text = value,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Right,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        Grid.SetColumn(valueText, 1);
        grid.Children.Add(valueText);

        row.Children.Add(grid);
        if (!isLast)
        {
            row.Children.Add(new Border
            {
                Height = 1,
                Background = FindBrush("LineBrush", Brushes.LightGray)
            });
        }

        OrderDetailsPanel.Children.Add(row);
    }

    private async void OnManageWithdrawAccounts(object? sender, RoutedEventArgs e)
    {
        await OpenAccountsAsync();
    }

    private async Task OpenAccountsAsync()
    {
        _secondaryReturnMode = SecondaryMode.None;
        ShowSecondary(SecondaryMode.Accounts, "收款账户", "账户资料会同步至所有登录设备");
        await LoadAccountsPanelAsync();
    }

    private async Task LoadAccountsPanelAsync()
    {
        // A call made while accounts are loading is dropped rather than queued, unlike the history
        // and withdraw refreshes.
        if (_accountsLoading || _service is null || _session is null)
            return;

        _accountsLoading = true;
        AccountsStatusText.Text = "正在加载收款账户...";
        try
        {
            // There is no lifetime or session check after this await, so the result is applied
            // even if the drawer closed meanwhile. Cancellation is caught and ignored.
            _withdrawAccounts = await _service.GetWithdrawAccountsAsync(_session, DrawerToken);
            RenderAccountRows(_withdrawAccounts);
            // With no accounts the status is cleared. Otherwise it shows the count.
            AccountsStatusText.Text = _withdrawAccounts.Count == 0 ? string.Empty : $"共 {_withdrawAccounts.Count} 个收款账户";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The exception's own message is shown as the status.
            AccountsStatusText.Text = ex.Message;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _accountsLoading = false;
        }
    }
}
