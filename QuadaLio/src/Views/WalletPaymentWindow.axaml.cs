/*
 * Runs one wallet dialog that either tops up or withdraws balance, depending on a mode fixed in
 * the constructor. When the window opens it fetches payment settings. In top-up mode it builds
 * preset amount buttons and a channel list; in withdrawal mode it loads the saved payout accounts.
 * A top-up creates an order and shows a cashier panel. Its status is then tracked by a 2-second
 * poll timer and by realtime TCP notifications, which both lead into RefreshRechargeOrderAsync. A
 * withdrawal debounces amount edits into a fee quote and submits with a six-digit password, while
 * shared flags are folded into the submit button's enabled state by UpdateSubmitState after each
 * change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Infrastructure.Wallet;
using QRCoder;

namespace QuadaLio.Views;

public partial class WalletPaymentWindow : Window
{
    /// <summary>
    /// Fallback amounts, used only when the settings yield no positive presets. They are already in
    /// "0.00" form, so they compare equal to the button Tags checked in RefreshPresetButtons.
    /// </summary>
    private static readonly IReadOnlyList<string> DefaultRechargePresets =
    [
        "10.00",
        "20.00",
        "50.00",
        "100.00",
        "200.00",
        "500.00"
    ];

    /// <summary>
    /// Set only by the full constructor. The parameterless constructor leaves it false and the
    /// services null, so the null guards in each handler make such an instance do nothing.
    /// </summary>
    private readonly bool _isRecharge;
    private readonly WalletService? _service;
    private readonly MediaUploadService? _mediaUploadService;
    private readonly LoginSession? _session;
    private readonly TcpMessageClient? _tcpMessageClient;
    /// <summary>
    /// Holds the buttons created by BuildRechargePresets, so their selection styling can be
    /// repainted without walking the panel.
    /// </summary>
    private readonly List<Button> _presetButtons = [];
    private readonly DispatcherTimer _rechargePollTimer;
    private readonly DispatcherTimer _withdrawQuoteTimer;
    private WalletPaymentSettings? _settings;
    private WalletRechargeOrder? _rechargeOrder;
    private WalletWithdrawQuote? _withdrawQuote;
    private WalletWithdrawOrder? _withdrawOrder;
    private IReadOnlyList<WalletWithdrawAccount> _withdrawAccounts = Array.Empty<WalletWithdrawAccount>();
    /// <summary>
    /// True while a submit-flow server call runs. It makes OnSubmit ignore clicks and keeps the
    /// submit button disabled.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Becomes true only after settings loaded and the chosen feature is enabled with at least one
    /// channel. A load failure leaves it false, and nothing here sets it again.
    /// </summary>
    private bool _available;
    /// <summary>
    /// Poll ticks, notifications and button clicks can overlap, so only one order fetch runs at a
    /// time. Calls made during a fetch are dropped, not queued.
    /// </summary>
    private bool _refreshingOrder;
    /// <summary>
    /// Set by ApplyRechargeStatus, together with the terminal flag below. They turn the submit
    /// button into "close" or "start over", and only ResetRechargeForm clears them.
    /// </summary>
    private bool _rechargeCompleted;
    private bool _rechargeTerminal;
    private bool _manualRechargeSubmitted;
    private string _selectedPresetAmount = string.Empty;
    /// <summary>
    /// The exact text the current quote was fetched for. HandleWithdrawAsync compares it ordinally
    /// with the trimmed box text, so "10" and "10.00" count as different and force a new quote.
    /// </summary>
    private string _quotedAmount = string.Empty;
    /// <summary>
    /// Owned by this window. It is disposed before being replaced, on reset, and on close.
    /// </summary>
    private Bitmap? _cashierQrBitmap;

    public WalletPaymentWindow()
    {
        InitializeComponent();

        _rechargePollTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        _rechargePollTimer.Tick += OnRechargePollTick;

        // Debounce delay. OnWithdrawAmountChanged restarts this timer on each edit, so a quote is
        // requested only after typing pauses for 450 ms.
        _withdrawQuoteTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(450)
        };
        _withdrawQuoteTimer.Tick += OnWithdrawQuoteTick;
    }

    public WalletPaymentWindow(
        bool isRecharge,
        WalletService service,
        MediaUploadService mediaUploadService,
        LoginSession session,
        TcpMessageClient tcpMessageClient)
        : this()
    {
        _isRecharge = isRecharge;
        _service = service;
        _mediaUploadService = mediaUploadService;
        _session = session;
        _tcpMessageClient = tcpMessageClient;

        RechargeFormPanel.IsVisible = isRecharge;
        RechargeCashierPanel.IsVisible = false;
        WithdrawPanel.IsVisible = !isRecharge;
        TitleText.Text = isRecharge ? "钱包充值" : "余额提现";
        HistoryButtonText.Text = isRecharge ? "充值记录" : "提现记录";
        SubtitleText.Text = isRecharge
            ? "选择金额和支付方式后，使用手机扫码完成支付"
            : "选择已保存的收款账户，手续费与到账金额由服务端实时计算";
        SubmitButton.Content = isRecharge ? "立即充值" : "确认提现";
        // Removed again in OnClosed, so the client stops calling into a closed window.
        _tcpMessageClient.WalletOrderUpdatedReceived += OnWalletOrderUpdated;
        // Settings load after the window is shown, so the busy text is visible. LoadSettingsAsync
        // catches every exception and shows its message in StatusText.
        Opened += async (_, _) => await LoadSettingsAsync();
        Closed += OnClosed;
    }

    private async Task LoadSettingsAsync()
    {
        if (_service is null || _session is null)
        {
            return;
        }

        SetBusy(true, "正在加载服务端配置...");
        try
        {
            _settings = await _service.GetPaymentSettingsAsync(_session);
            if (_isRecharge)
            {
                // A disabled or channel-less feature is turned into an exception. The shared catch
                // below then shows its message and leaves _available false.
                if (!_settings.RechargeEnabled || _settings.RechargeChannels.Count == 0)
                {
                    throw new ApiRequestException("充值功能即将上线");
                }

                BuildRechargePresets();
                var channels = _settings.RechargeChannels
                    .OrderBy(item => item.Sort)
                    .Select(item => new WalletChannelOption(item))
                    .ToList();
                RechargeChannelList.ItemsSource = channels;
                // The guard above ensures at least one channel, so the first channel in Sort order
                // is preselected.
                RechargeChannelList.SelectedIndex = channels.Count > 0 ? 0 : -1;
                RechargeLimitText.Text =
                    $"单笔充值限额 ¥{FormatAmount(_settings.RechargeMinAmount)} - ¥{FormatAmount(_settings.RechargeMaxAmount)}";
            }
            else
            {
                if (!_settings.WithdrawEnabled || _settings.WithdrawChannels.Count == 0)
                {
                    throw new ApiRequestException("提现功能即将上线");
                }

                WithdrawLimitText.Text = BuildWithdrawLimitText(_settings);
                WithdrawNoticeText.Text = string.IsNullOrWhiteSpace(_settings.ArrivalNotice)
                    ? "提现申请提交后，实际到账时间以收款渠道为准。"
                    : _settings.ArrivalNotice;
                // Exceptions from the account fetch are not caught inside it. They reach the catch
                // below, so a failed account load also makes the window unavailable.
                await LoadWithdrawAccountsAsync();
            }

            _available = true;
            StatusText.Text = string.Empty;
        }
        catch (Exception exception)
        {
            _available = false;
            StatusText.Text = exception.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void BuildRechargePresets()
    {
        RechargePresetPanel.Children.Clear();
        _presetButtons.Clear();

        // Drops unparsable and non-positive entries, normalizes the rest to two decimals so
        // duplicates merge, and keeps at most 12. For example, ["10","10.00","-5","abc","20"]
        // becomes ["10.00","20.00"].
        var presets = _settings?.RechargePresetAmounts
            .Where(IsPositiveAmount)
            .Select(FormatAmount)
            .Distinct(StringComparer.Ordinal)
            .Take(12)
            .ToList();
        // Null when settings are missing; empty when every entry was filtered out.
        if (presets is null || presets.Count == 0)
        {
            presets = DefaultRechargePresets.ToList();
        }

        foreach (var amount in presets)
        {
            // The label uses the trimmed form ("10.00" shows as ¥10). The Tag keeps the normalized
            // string, which becomes the amount sent when the preset is chosen.
            var button = new Button
            {
                Content = $"¥{TrimAmount(amount)}",
                Tag = amount,
                Width = 178,
                Height = 44,
                Margin = new Thickness(0, 0, 10, 10),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7)
            };
            button.Click += OnRechargePresetClick;
            RechargePresetPanel.Children.Add(button);
            _presetButtons.Add(button);
        }

        RefreshPresetButtons();
    }

    private async Task LoadWithdrawAccountsAsync(string? preferredId = null)
    {
        if (_service is null || _session is null)
        {
            return;
        }

        // The id is captured before the list is rebuilt, because the new option objects replace
        // the current selection.
        var selectedId = preferredId ?? SelectedWithdrawAccount()?.Id;
        _withdrawAccounts = await _service.GetWithdrawAccountsAsync(_session);
        // The default account comes first, then the others in ordinal order of display name.
        var options = _withdrawAccounts
            .OrderByDescending(account => account.IsDefault)
            .ThenBy(account => account.DisplayName, StringComparer.Ordinal)
            .Select(account => new WalletWithdrawAccountOption(account))
            .ToList();
        WithdrawAccountBox.ItemsSource = options;
        WithdrawAccountBox.IsVisible = options.Count > 0;
        WithdrawNoAccountPanel.IsVisible = options.Count == 0;
        if (options.Count == 0)
        {
            WithdrawAccountDetailText.Text = string.Empty;
            UpdateSubmitState();
            return;
        }

        // Selection preference is the remembered id, then the default account, then the first
        // entry. If the remembered account was deleted in the manage dialog, FindIndex returns -1
        // and index 0 is chosen.
        var selectedIndex = !string.IsNullOrWhiteSpace(selectedId)
            ? options.FindIndex(option => string.Equals(option.Account.Id, selectedId, StringComparison.Ordinal))
            : options.FindIndex(option => option.Account.IsDefault);
        WithdrawAccountBox.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;
        ApplySelectedWithdrawAccount();
    }

    /// <summary>
    /// Single entry point for the submit button, whose meaning depends on mode and recharge state.
    /// The guard rejects clicks while busy or before settings are loaded.
    /// </summary>
    private async void OnSubmit(object? sender, RoutedEventArgs e)
    {
        if (_busy || !_available || _service is null || _session is null || _settings is null)
        {
            return;
        }

        if (_isRecharge)
        {
            await HandleRechargeAsync();
        }
        else
        {
            await HandleWithdrawAsync();
        }
    }

    private async Task HandleRechargeAsync()
    {
        // Acts as a state machine. A completed order closes the window, an ended order returns to
        // the form, a pending order is confirmed or rechecked, and otherwise a new order is
        // created.
        if (_rechargeCompleted)
        {
            Close();
            return;
        }
        if (_rechargeTerminal)
        {
            ResetRechargeForm();
            return;
        }

        if (_rechargeOrder is not null)
        {
            var channel = SelectedRechargeChannel();
            // A manual channel confirms that the user paid. Other channels force a status check
            // that shows errors, unlike the silent background poll.
            if (channel is not null && IsManualChannel(channel))
            {
                await ConfirmManualRechargeAsync();
                return;
            }

            await RefreshRechargeOrderAsync(showError: true);
            return;
        }

        var amount = SelectedRechargeAmount();
        if (!IsPositiveAmount(amount))
        {
            StatusText.Text = "请选择或输入正确的充值金额";
            return;
        }

        if (RechargeChannelList.SelectedItem is not WalletChannelOption selectedChannel)
        {
            StatusText.Text = "请选择支付方式";
            return;
        }

        SetBusy(true, "正在创建充值订单...");
        try
        {
            // A new hyphen-free GUID is sent with each creation attempt, so a retry after failure
            // sends a different value.
            _rechargeOrder = await _service!.CreateRechargeOrderAsync(
                _session!,
                amount,
                selectedChannel.Channel.Code,
                Guid.NewGuid().ToString("N"));
            // This can throw when the channel gives no QR content. The catch below then runs with
            // _rechargeOrder already assigned.
            ShowRechargeCashier(selectedChannel.Channel, _rechargeOrder);
        }
        catch (Exception exception)
        {
            // If the cashier never appeared, the order is dropped, so the next submit creates a
            // new order instead of checking one the user never saw.
            if (!RechargeCashierPanel.IsVisible)
            {
                _rechargeOrder = null;
            }

            StatusText.Text = exception.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void ShowRechargeCashier(WalletPaymentChannel channel, WalletRechargeOrder order)
    {
        // A manual channel shows its own static QR image by URL. Other channels encode the order's
        // PaymentUrl into a locally drawn QR code. Blank content throws before any UI changes, so
        // the form stays in place.
        var useManualCashier = IsManualChannel(channel);
        var content = useManualCashier
            ? channel.QrUrl
            : order.PaymentUrl;
        if (string.IsNullOrWhiteSpace(content))
        {
            throw new ApiRequestException(useManualCashier ? "支付码暂不可用，请联系管理员" : "支付通道未返回收银台地址");
        }

        RechargeFormPanel.IsVisible = false;
        RechargeCashierPanel.IsVisible = true;
        CashierChannelText.Text = useManualCashier
            ? "请使用支付宝或微信扫码付款"
            : $"请使用{channel.DisplayName}扫码付款";
        CashierAmountText.Text = $"¥{FormatAmount(order.Amount)}";
        CashierOrderText.Text = $"订单号  {order.OrderNo}";
        CashierStatusText.Text = useManualCashier ? "付款后请点击“我已完成付款”" : "等待支付结果";
        CashierHintText.Text = useManualCashier
            ? FirstNonEmpty(
                channel.Instructions,
                "付款金额必须与订单金额一致，请勿重复支付。")
            : "二维码仅用于当前订单，请在有效期内完成支付。支付成功后本页会自动更新。";
        BackToRechargeButton.IsVisible = true;
        StatusText.Text = string.Empty;

        // The previous order's bitmap is released before a new one is drawn.
        _cashierQrBitmap?.Dispose();
        _cashierQrBitmap = null;
        CashierQrImage.Source = null;
        CashierQrImage.IsVisible = !useManualCashier;
        CashierRemoteQrImage.IsVisible = useManualCashier;
        // Only the automatic path starts polling at once. The manual path starts it in
        // ConfirmManualRechargeAsync, after the user reports payment.
        if (useManualCashier)
        {
            CashierRemoteQrImage.ImageUrl = ResolveResourceUrl(content);
            SubmitButton.Content = "我已完成付款";
        }
        else
        {
            _cashierQrBitmap = CreatePaymentQrBitmap(content);
            CashierQrImage.Source = _cashierQrBitmap;
            SubmitButton.Content = "检查支付结果";
            _rechargePollTimer.Start();
        }

        UpdateSubmitState();
    }

    private async Task ConfirmManualRechargeAsync()
    {
        if (_rechargeOrder is null || _service is null || _session is null)
        {
            return;
        }

        SetBusy(true, "正在提交充值审核...");
        try
        {
            await _service.ConfirmRechargeOrderAsync(_session, _rechargeOrder.Id, string.Empty);
            // Excludes the pending-order case in UpdateSubmitState, so a second confirmation is
            // not offered that way.
            _manualRechargeSubmitted = true;
            CashierStatusText.Text = "已提交，等待到账确认";
            CashierHintText.Text = "审核结果会通过订单状态实时更新，请勿重复提交。";
            BackToRechargeButton.IsVisible = false;
            SubmitButton.Content = "等待处理";
            SubmitButton.IsEnabled = false;
            // Polling picks up the review result; notifications for this order also trigger
            // refreshes.
            _rechargePollTimer.Start();
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task RefreshRechargeOrderAsync(bool showError)
    {
        // showError is true only for user-triggered checks. Poll and notification refreshes fail
        // silently and retry on the next tick.
        if (_refreshingOrder || _rechargeOrder is null || _service is null || _session is null)
        {
            return;
        }

        _refreshingOrder = true;
        try
        {
            var order = await _service.GetRechargeOrderAsync(_session, _rechargeOrder.Id);
            // The cached order is replaced with the server copy, so later comparisons by Id use
            // fresh data.
            _rechargeOrder = order;
            ApplyRechargeStatus(order);
        }
        catch (Exception exception)
        {
            if (showError)
            {
                StatusText.Text = exception.Message;
            }
        }
        finally
        {
            _refreshingOrder = false;
        }
    }

    private void ApplyRechargeStatus(WalletRechargeOrder order)
    {
        // "success" finishes the order and "failed", "timeout" or "closed" end it; both stop
        // polling. Any other code, such as "paying", "reviewing" or an unknown display code, keeps
        // polling running.
        var statusCode = ResolveRechargeStatusCode(order);
        CashierStatusText.Text = ResolveRechargeStatusText(order);
        if (statusCode == "success")
        {
            _rechargeCompleted = true;
            _rechargePollTimer.Stop();
            BackToRechargeButton.IsVisible = false;
            CashierHintText.Text = "充值金额已进入钱包余额。";
            SubmitButton.Content = "完成";
        }
        else if (statusCode is "failed" or "timeout" or "closed")
        {
            _rechargeTerminal = true;
            _rechargePollTimer.Stop();
            BackToRechargeButton.IsVisible = false;
            CashierHintText.Text = "本订单已结束，未产生重复扣款时可重新发起充值。";
            SubmitButton.Content = "重新充值";
        }
        else
        {
            // IsManualChannel returns false for a null channel, so without a selected channel the
            // label falls back to "check result".
            SubmitButton.Content = IsManualChannel(SelectedRechargeChannel())
                ? "等待处理"
                : "检查支付结果";
        }

        UpdateSubmitState();
    }

    private async Task HandleWithdrawAsync()
    {
        // Checks run in order (amount, account, then password), and only the first failure is
        // shown.
        var amount = WithdrawAmountBox.Text?.Trim() ?? string.Empty;
        var account = SelectedWithdrawAccount();
        var password = WithdrawPasswordBox.Text?.Trim() ?? string.Empty;
        if (!IsPositiveAmount(amount))
        {
            StatusText.Text = "请输入正确的提现金额";
            return;
        }

        if (account is null)
        {
            StatusText.Text = "请先选择收款账户";
            return;
        }

        // Requires exactly six characters, each passing char.IsDigit. That method also accepts
        // non-ASCII Unicode decimal digits.
        if (password.Length != 6 || password.Any(character => !char.IsDigit(character)))
        {
            StatusText.Text = "请输入 6 位数字支付密码";
            return;
        }

        // The debounce may not have fired yet, or may have fetched a different text, so a quote
        // for the exact current text is ensured before creating the order.
        if (_withdrawQuote is null || !string.Equals(_quotedAmount, amount, StringComparison.Ordinal))
        {
            // No status text is passed, so the current message stays. LoadWithdrawQuoteAsync
            // writes any error because showError is true.
            SetBusy(true);
            await LoadWithdrawQuoteAsync(amount, showError: true);
            // Still null if the quote request failed or the amount text changed during it.
            if (_withdrawQuote is null)
            {
                SetBusy(false);
                return;
            }
        }

        SetBusy(true, "正在提交提现申请...");
        try
        {
            _withdrawOrder = await _service!.CreateWithdrawOrderAsync(
                _session!,
                amount,
                account.Channel,
                account.Id,
                password,
                Guid.NewGuid().ToString("N"));
            WithdrawPasswordBox.Text = string.Empty;
            StatusText.Text = $"提现申请已提交，订单号 {_withdrawOrder.OrderNo}";
            // After success, the withdrawal history is shown modally (false selects withdrawal
            // records), and this window closes when that dialog returns.
            var dialog = new WalletOrderHistoryWindow(false, _service!, _session!);
            await dialog.ShowDialog(this);
            Close();
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task LoadWithdrawQuoteAsync(string amount, bool showError)
    {
        if (_service is null || _session is null || !IsPositiveAmount(amount))
        {
            ResetWithdrawQuote();
            return;
        }

        try
        {
            var quote = await _service.GetWithdrawQuoteAsync(_session, amount);
            // A response is discarded if the box text changed during the request. For example,
            // when a quote for "10" returns after the user typed "100", it is ignored, and "100"
            // gets its own quote after the debounce.
            if (!string.Equals(amount, WithdrawAmountBox.Text?.Trim(), StringComparison.Ordinal))
            {
                return;
            }

            _withdrawQuote = quote;
            _quotedAmount = amount;
            WithdrawFeeText.Text = $"¥{FormatAmount(quote.FeeAmount)}";
            WithdrawNetText.Text = $"¥{FormatAmount(quote.NetAmount)}";
            StatusText.Text = string.Empty;
        }
        catch (Exception exception)
        {
            ResetWithdrawQuote();
            if (showError)
            {
                StatusText.Text = exception.Message;
            }
        }
        finally
        {
            // Runs on every outcome, including the stale-response return above.
            UpdateSubmitState();
        }
    }

    private void OnRechargePresetClick(object? sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is a string are handled, which holds for those built in
        // BuildRechargePresets.
        if (sender is not Button { Tag: string amount })
        {
            return;
        }

        _selectedPresetAmount = amount;
        // Clearing the custom box fires OnRechargeAmountChanged with empty text. That leaves the
        // preset just chosen intact.
        RechargeAmountBox.Text = string.Empty;
        RefreshPresetButtons();
        StatusText.Text = string.Empty;
        UpdateSubmitState();
    }

    private void OnRechargeAmountChanged(object? sender, TextChangedEventArgs e)
    {
        // Typing a custom amount deselects any preset. Clearing the text afterwards does not
        // restore it.
        if (!string.IsNullOrWhiteSpace(RechargeAmountBox.Text))
        {
            _selectedPresetAmount = string.Empty;
            RefreshPresetButtons();
        }

        UpdateSubmitState();
    }

    private void RefreshPresetButtons()
    {
        foreach (var button in _presetButtons)
        {
            // New brushes are created on every repaint. The unselected foreground falls back to
            // black if the InkBrush resource is missing.
            var selected = string.Equals(button.Tag as string, _selectedPresetAmount, StringComparison.Ordinal);
            button.Background = selected
                ? new SolidColorBrush(Color.Parse("#E8F1FF"))
                : Brushes.Transparent;
            button.BorderBrush = selected
                ? new SolidColorBrush(Color.Parse("#2F6FED"))
                : new SolidColorBrush(Color.Parse("#D7DCE4"));
            button.Foreground = selected
                ? new SolidColorBrush(Color.Parse("#2F6FED"))
                : this.FindResource("InkBrush") as IBrush ?? Brushes.Black;
        }
    }

    private void OnRechargeChannelChanged(object? sender, SelectionChangedEventArgs e)
    {
        StatusText.Text = string.Empty;
        UpdateSubmitState();
    }

    private void OnWithdrawAmountChanged(object? sender, TextChangedEventArgs e)
    {
        // Every edit invalidates the shown quote. The debounce only starts for a parseable
        // positive amount, so invalid text just shows ¥0.00.
        ResetWithdrawQuote();
        _withdrawQuoteTimer.Stop();
        if (IsPositiveAmount(WithdrawAmountBox.Text ?? string.Empty))
        {
            _withdrawQuoteTimer.Start();
        }

        UpdateSubmitState();
    }

    private async void OnWithdrawQuoteTick(object? sender, EventArgs e)
    {
        // Stopped first so each debounce fires once. Errors are suppressed so background failures
        // do not overwrite the status line.
        _withdrawQuoteTimer.Stop();
        await LoadWithdrawQuoteAsync(WithdrawAmountBox.Text?.Trim() ?? string.Empty, showError: false);
    }

    private void OnWithdrawAccountChanged(object? sender, SelectionChangedEventArgs e)
    {
        ApplySelectedWithdrawAccount();
        UpdateSubmitState();
    }

    private void ApplySelectedWithdrawAccount()
    {
        var account = SelectedWithdrawAccount();
        if (account is null)
        {
            WithdrawAccountDetailText.Text = string.Empty;
            return;
        }

        // Blank parts are filtered when joining. An account with a name, a masked number and no
        // branch shows as "name  ·  number".
        var detail = new List<string> { account.AccountName, account.DisplayAccount };
        if (!string.IsNullOrWhiteSpace(account.BranchName))
        {
            detail.Add(account.BranchName);
        }

        WithdrawAccountDetailText.Text = string.Join("  ·  ", detail.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    private async void OnManageWithdrawAccounts(object? sender, RoutedEventArgs e)
    {
        if (_service is null || _mediaUploadService is null || _session is null || _settings is null)
        {
            return;
        }

        // The selection is captured before the modal dialog, so after adding or deleting accounts
        // the reload keeps it when the account still exists.
        var selectedId = SelectedWithdrawAccount()?.Id;
        var dialog = new WalletWithdrawAccountsWindow(_service, _mediaUploadService, _session, _settings);
        await dialog.ShowDialog(this);
        try
        {
            // LoadWithdrawAccountsAsync does not catch its own errors, so this handler catches
            // them to avoid throwing out of an async void method.
            await LoadWithdrawAccountsAsync(selectedId);
            StatusText.Text = string.Empty;
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
        }
    }

    private async void OnRechargePollTick(object? sender, EventArgs e)
    {
        // Silent refresh. The _refreshingOrder guard drops the tick if a fetch is already in
        // flight.
        await RefreshRechargeOrderAsync(showError: false);
    }

    /// <summary>
    /// Only notifications whose type and id match the current order are handled. Work is posted to
    /// Dispatcher.UIThread so the controls are updated there, whatever thread raised the event.
    /// </summary>
    private void OnWalletOrderUpdated(object? sender, WalletOrderUpdatedNotification update)
    {
        if (string.Equals(update.OrderType, "recharge", StringComparison.Ordinal)
            && _rechargeOrder is not null
            && string.Equals(update.OrderId, _rechargeOrder.Id, StringComparison.Ordinal))
        {
            // For a top-up, the order is fetched again rather than read from the notification, so
            // ApplyRechargeStatus sees the full server state.
            Dispatcher.UIThread.Post(async () => await RefreshRechargeOrderAsync(showError: false));
            return;
        }

        if (string.Equals(update.OrderType, "withdraw", StringComparison.Ordinal)
            && _withdrawOrder is not null
            && string.Equals(update.OrderId, _withdrawOrder.Id, StringComparison.Ordinal))
        {
            // For a withdrawal, the payload is read directly: Status 1 or PayoutStatus 3 gives the
            // success text, Status 2 or PayoutStatus 4 the refunded text, and anything else
            // "processing". This matters while the history dialog is still open over this window.
            Dispatcher.UIThread.Post(() => StatusText.Text =
                update.Status == 1 || update.PayoutStatus == 3
                    ? "提现成功"
                    : update.Status == 2 || update.PayoutStatus == 4
                        ? "提现未完成，资金已退回"
                        : "提现处理中");
        }
    }

    private void OnBackToRecharge(object? sender, RoutedEventArgs e)
    {
        ResetRechargeForm();
    }

    /// <summary>
    /// Discards the order and returns to the form. The chosen preset, custom amount and channel are
    /// kept for a quick retry.
    /// </summary>
    private void ResetRechargeForm()
    {
        _rechargePollTimer.Stop();
        _rechargeOrder = null;
        _rechargeCompleted = false;
        _rechargeTerminal = false;
        _manualRechargeSubmitted = false;
        _cashierQrBitmap?.Dispose();
        _cashierQrBitmap = null;
        CashierQrImage.Source = null;
        CashierRemoteQrImage.ImageUrl = string.Empty;
        RechargeCashierPanel.IsVisible = false;
        RechargeFormPanel.IsVisible = true;
        SubmitButton.Content = "立即充值";
        StatusText.Text = string.Empty;
        UpdateSubmitState();
    }

    private void ResetWithdrawQuote()
    {
        _withdrawQuote = null;
        _quotedAmount = string.Empty;
        // The null check lets this run even when the named text blocks are not yet assigned.
        if (WithdrawFeeText is not null)
        {
            WithdrawFeeText.Text = "¥0.00";
            WithdrawNetText.Text = "¥0.00";
        }
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void OnOpenHistory(object? sender, RoutedEventArgs e)
    {
        if (_service is null || _session is null)
        {
            return;
        }

        var dialog = new WalletOrderHistoryWindow(_isRecharge, _service, _session);
        await dialog.ShowDialog(this);
    }

    private void SetBusy(bool busy, string? status = null)
    {
        // A null or blank status leaves the current status text unchanged.
        _busy = busy;
        if (!string.IsNullOrWhiteSpace(status))
        {
            StatusText.Text = status;
        }

        UpdateSubmitState();
    }

    private void UpdateSubmitState()
    {
        // Can run before the named controls exist, for example from change handlers raised early.
        if (SubmitButton is null)
        {
            return;
        }

        if (_busy || !_available)
        {
            SubmitButton.IsEnabled = false;
            return;
        }

        if (_isRecharge)
        {
            // In top-up mode, submit is enabled for a pending order not yet confirmed, for a
            // finished or ended order, or for a valid amount with a chosen channel. Withdrawal
            // checks only account and amount; the password and quote are checked on submit.
            SubmitButton.IsEnabled = (_rechargeOrder is not null && !_manualRechargeSubmitted) ||
                                     _rechargeCompleted ||
                                     _rechargeTerminal ||
                                     (IsPositiveAmount(SelectedRechargeAmount()) &&
                                      RechargeChannelList.SelectedItem is not null);
        }
        else
        {
            SubmitButton.IsEnabled = SelectedWithdrawAccount() is not null &&
                                     IsPositiveAmount(WithdrawAmountBox.Text ?? string.Empty);
        }
    }

    private WalletPaymentChannel? SelectedRechargeChannel()
    {
        return (RechargeChannelList.SelectedItem as WalletChannelOption)?.Channel;
    }

    private WalletWithdrawAccount? SelectedWithdrawAccount()
    {
        return (WithdrawAccountBox.SelectedItem as WalletWithdrawAccountOption)?.Account;
    }

    private string SelectedRechargeAmount()
    {
        var custom = RechargeAmountBox.Text?.Trim() ?? string.Empty;
        // Any non-blank custom text overrides the preset.
        return custom.Length > 0 ? custom : _selectedPresetAmount;
    }

    private string ResolveResourceUrl(string value)
    {
        // A value starting with "/" skips the absolute check because, on Unix, .NET parses such
        // paths as absolute file URIs. Relative values are joined to StaticBaseUrl with a single
        // slash, so "base/" plus "/qr/a.png" gives "base/qr/a.png".
        if (!value.StartsWith("/", StringComparison.Ordinal) && Uri.TryCreate(value, UriKind.Absolute, out _))
        {
            return value;
        }

        return (_session?.StaticBaseUrl ?? string.Empty).TrimEnd('/') + "/" + value.TrimStart('/');
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _rechargePollTimer.Stop();
        _withdrawQuoteTimer.Stop();
        // The bitmap is released here because the window no longer draws it.
        _cashierQrBitmap?.Dispose();
        if (_tcpMessageClient is not null)
        {
            _tcpMessageClient.WalletOrderUpdatedReceived -= OnWalletOrderUpdated;
        }
    }

    private static Bitmap CreatePaymentQrBitmap(string content)
    {
        // Builds a QR code at error-correction level Q with forced UTF-8 and no BOM. It renders as
        // a PNG at 9 pixels per module with quiet zones, using the given RGB dark and white light
        // colours, then decodes the PNG into an Avalonia bitmap.
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(
            content.Trim(),
            QRCodeGenerator.ECCLevel.Q,
            forceUtf8: true,
            utf8BOM: false,
            QRCodeGenerator.EciMode.Utf8);
        var qrCode = new PngByteQRCode(data);
        var bytes = qrCode.GetGraphic(9, [17, 24, 39], [255, 255, 255], drawQuietZones: true);
        return new Bitmap(new MemoryStream(bytes));
    }

    private static string BuildWithdrawLimitText(WalletPaymentSettings settings)
    {
        // The daily amount clause is left out when that limit is missing, zero or not a number.
        var dailyAmount = IsPositiveAmount(settings.DailyAmountLimit)
            ? $"，每日累计不超过 ¥{FormatAmount(settings.DailyAmountLimit)}"
            : string.Empty;
        return $"单笔 ¥{FormatAmount(settings.WithdrawMinAmount)} - ¥{FormatAmount(settings.WithdrawMaxAmount)}，每日最多 {settings.DailyCountLimit} 笔{dailyAmount}";
    }

    private static string ResolveRechargeStatusCode(WalletRechargeOrder order)
    {
        // A server-provided display code wins and is trimmed and lowercased. Otherwise the numeric
        // fields are checked for success, then failure, then closed, and anything else counts as
        // "paying". Success is checked first, so Status 1 with PaymentStatus 3 counts as success.
        // "timeout" and "reviewing" can only come from the display code.
        if (!string.IsNullOrWhiteSpace(order.DisplayStatusCode))
        {
            return order.DisplayStatusCode.Trim().ToLowerInvariant();
        }

        if (order.Status == 1 || order.PaymentStatus == 2)
        {
            return "success";
        }
        if (order.PaymentStatus == 3 || order.Status == 2)
        {
            return "failed";
        }
        if (order.PaymentStatus == 4)
        {
            return "closed";
        }

        return "paying";
    }

    private static string ResolveRechargeStatusText(WalletRechargeOrder order)
    {
        // Server display text is shown verbatim when present.
        if (!string.IsNullOrWhiteSpace(order.DisplayStatus))
        {
            return order.DisplayStatus;
        }

        return ResolveRechargeStatusCode(order) switch
        {
            "success" => "充值成功",
            "failed" => "支付失败",
            "timeout" => "支付超时",
            "closed" => "支付已关闭",
            "reviewing" => "审核中",
            _ => "支付中"
        };
    }

    private static bool IsManualChannel(WalletPaymentChannel? channel)
    {
        // Compared case-insensitively; a null channel or code gives false.
        return string.Equals(channel?.Code, "manual_qr", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPositiveAmount(string value)
    {
        // Uses invariant culture with NumberStyles.Number, so "." is the only decimal mark and
        // group separators are accepted: "1,000.50" passes, while "0", "-1" and "" fail.
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) && amount > 0;
    }

    private static string FormatAmount(string value)
    {
        // Normalizes to two decimals: "5" gives "5.00" and "1,000" gives "1000.00". Unparsable
        // input gives "0.00".
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount)
            ? amount.ToString("0.00", CultureInfo.InvariantCulture)
            : "0.00";
    }

    private static string TrimAmount(string value)
    {
        // Drops trailing zeros for labels: "10.00" gives "10" and "12.50" gives "12.5". Unparsable
        // input is returned unchanged.
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount)
            ? amount.ToString("0.##", CultureInfo.InvariantCulture)
            : value;
    }

    private static string FirstNonEmpty(params string?[] values)
    {
        // Returns the first non-blank value, trimmed, or an empty string when all values are
        // blank.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }
}
