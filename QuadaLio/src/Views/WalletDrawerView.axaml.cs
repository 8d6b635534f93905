/*
 * Drives a slide-in wallet drawer that runs in either recharge or withdraw mode. It subscribes to
 * the ShellViewModel's WalletDrawerRequested event, and each request queues OpenAsync on the UI
 * thread. OpenAsync takes the wallet service, session and TCP client from the view model, hooks
 * the client's order and connection events, creates a per-open cancellation source, resets the
 * form and loads payment settings. CloseAsync moves both drawers off by their widths, waits, then
 * hides the control. ReleaseRuntime undoes everything OpenAsync acquired and runs on reopen,
 * close, detach and DataContext change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using QuadaLio.Controls;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Infrastructure.Wallet;
using QuadaLio.ViewModels;
using QRCoder;
using ZXing;

namespace QuadaLio.Views;

public partial class WalletDrawerView : UserControl
{
    /// <summary>
    /// Off-screen X offsets: setting a drawer's TranslateTransform.X to these values shifts it by
    /// its full width, while 0 is its resting position.
    /// </summary>
    private const double PrimaryDrawerWidth = 600;
    private const double SecondaryDrawerWidth = 560;

    /// <summary>
    /// Created in the constructor and never replaced; ReleaseRuntime stops both whenever the drawer
    /// closes or is reopened.
    /// </summary>
    private readonly DispatcherTimer _rechargePollTimer;
    private readonly DispatcherTimer _withdrawQuoteTimer;

    /// <summary>
    /// The runtime references below are taken from the view model in OpenAsync and cleared by
    /// ReleaseRuntime, so they are null while no drawer is open.
    /// </summary>
    private ShellViewModel? _viewModel;
    private WalletService? _service;
    private MediaUploadService? _mediaUploadService;
    private LoginSession? _session;
    private TcpMessageClient? _tcpMessageClient;
    private CancellationTokenSource? _drawerCts;
    private WalletPaymentSettings? _settings;
    private WalletRechargeOrder? _rechargeOrder;
    private WalletWithdrawQuote? _withdrawQuote;
    private WalletWithdrawOrder? _withdrawOrder;
    private WalletWithdrawAccount? _editingAccount;
    private WalletWithdrawAccount? _selectedWithdrawAccount;
    private WalletPaymentChannel? _selectedRechargeChannel;
    private WalletPaymentChannel? _selectedEditorChannel;
    private WalletWithdrawBank? _selectedEditorBank;
    private IReadOnlyList<WalletWithdrawAccount> _withdrawAccounts = Array.Empty<WalletWithdrawAccount>();
    private List<WalletPaymentChannel> _editorChannels = new();
    private List<WalletWithdrawBank> _editorBanks = new();
    private readonly List<Button> _presetButtons = new();
    private readonly List<Button> _rechargeChannelButtons = new();
    private readonly List<Button> _editorChannelButtons = new();
    private string _selectedPresetAmount = string.Empty;
    private string _quotedAmount = string.Empty;
    private string _editorQrUrl = string.Empty;
    private string _pendingDeleteId = string.Empty;
    private SecondaryMode _secondaryMode;
    private SecondaryMode _secondaryReturnMode;
    private DateTimeOffset _pendingDeleteUntil;
    private bool _isRecharge;
    private bool _busy;
    private bool _available;
    private bool _refreshingOrder;
    private bool _rechargeRefreshPending;
    private bool _refreshingWithdrawOrder;
    private bool _withdrawRefreshPending;
    private bool _historyRefreshPending;
    private bool _rechargeCompleted;
    private bool _rechargeTerminal;
    private bool _manualRechargeSubmitted;
    private bool _secondaryIsRecharge;
    private bool _historyLoading;
    private bool _accountsLoading;
    /// <summary>
    /// True only during CloseAsync's delay; OpenAsync ignores requests while it is set.
    /// </summary>
    private bool _closing;
    private Bitmap? _cashierQrBitmap;

    public WalletDrawerView()
    {
        InitializeComponent();
        _rechargePollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _rechargePollTimer.Tick += OnRechargePollTick;
        _withdrawQuoteTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        _withdrawQuoteTimer.Tick += OnWithdrawQuoteTick;
        // The prompt handlers are attached once for the control's lifetime, unlike the TCP client
        // handlers, which are attached per open.
        WithdrawPayPasswordPrompt.PasswordCompleted += OnWithdrawPasswordCompleted;
        WithdrawPayPasswordPrompt.Cancelled += OnWithdrawPasswordCancelled;
        DataContextChanged += OnDataContextChanged;
        // Leaving the visual tree unhooks the view model and releases timers and TCP handlers, so
        // none of them outlive the control.
        DetachedFromVisualTree += (_, _) => DetachViewModel();
    }

    /// <summary>
    /// Throws if the drawer's RenderTransform in markup is not a TranslateTransform, because every
    /// open and close moves the drawer through X.
    /// </summary>
    private TranslateTransform PrimaryDrawerMotion =>
        PrimaryDrawer.RenderTransform as TranslateTransform
        ?? throw new InvalidOperationException("钱包主抽屉缺少位移动画");

    private TranslateTransform SecondaryDrawerMotion =>
        SecondaryDrawer.RenderTransform as TranslateTransform
        ?? throw new InvalidOperationException("钱包二级抽屉缺少位移动画");

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // The old view model is unhooked first so its handler is removed before a new one is
        // attached; a DataContext that is not a ShellViewModel leaves _viewModel null.
        DetachViewModel();
        _viewModel = DataContext as ShellViewModel;
        if (_viewModel is not null)
        {
            _viewModel.WalletDrawerRequested += OnWalletDrawerRequested;
        }
    }

    private void DetachViewModel()
    {
        if (_viewModel is not null)
        {
            _viewModel.WalletDrawerRequested -= OnWalletDrawerRequested;
            _viewModel = null;
        }
        ReleaseRuntime();
    }

    private void OnWalletDrawerRequested(object? sender, WalletDrawerRequestedEventArgs e)
    {
        // Posting queues the open on the UI thread instead of running it inside the raiser's call;
        // the async lambda is not awaited by the raiser.
        Dispatcher.UIThread.Post(async () => await OpenAsync(e.IsRecharge));
    }

    private async Task OpenAsync(bool isRecharge)
    {
        // Requests are ignored with no view model, during a close, or when the drawer is already
        // open in the same mode. A request for the other mode while open falls through and reopens
        // the drawer in that mode.
        if (_viewModel is null || _closing || (IsVisible && _drawerCts is not null && _isRecharge == isRecharge))
        {
            return;
        }

        // Drops the previous subscriptions, timers and token first so a reopen never leaves two
        // sets of TCP handlers attached.
        ReleaseRuntime();
        _service = _viewModel.WalletDrawerService;
        _mediaUploadService = _viewModel.WalletDrawerMediaUploadService;
        _session = _viewModel.WalletDrawerSession;
        _tcpMessageClient = _viewModel.WalletDrawerTcpMessageClient;
        _tcpMessageClient.WalletOrderUpdatedReceived += OnWalletOrderUpdated;
        _tcpMessageClient.ConnectionStateChanged += OnWalletConnectionChanged;
        _drawerCts = new CancellationTokenSource();
        _isRecharge = isRecharge;
        _closing = false;
        ResetPrimaryState();
        IsVisible = true;
        // The drawer is placed at the off-screen offset before the move to 0, which runs at Loaded
        // priority so the change happens after the now-visible control has been laid out.
        PrimaryDrawerMotion.X = PrimaryDrawerWidth;
        SecondaryDrawer.IsVisible = false;
        SecondaryBackdrop.IsVisible = false;
        SecondaryDrawerMotion.X = SecondaryDrawerWidth;
        await Dispatcher.UIThread.InvokeAsync(() => PrimaryDrawerMotion.X = 0, DispatcherPriority.Loaded);
        await LoadSettingsAsync();
    }

    private async Task CloseAsync()
    {
        if (!IsVisible || _closing)
        {
            return;
        }

        _closing = true;
        SecondaryDrawerMotion.X = SecondaryDrawerWidth;
        PrimaryDrawerMotion.X = PrimaryDrawerWidth;
        // Waits 205 ms after moving the drawers off before hiding the control, so the offset
        // change has time to show.
        await Task.Delay(205);
        IsVisible = false;
        ReleaseRuntime();
        // Any open request that arrives during the delay was dropped by OpenAsync's guard and is
        // not replayed.
        _closing = false;
    }

    private void ReleaseRuntime()
    {
        // Cancel comes before Dispose so operations already holding DrawerToken are notified. Each
        // step here tolerates already-released state, so repeated calls behave the same.
        _drawerCts?.Cancel();
        _drawerCts?.Dispose();
        _drawerCts = null;
        _rechargePollTimer.Stop();
        _withdrawQuoteTimer.Stop();
        // The QR bitmap is owned by this control, so it is disposed here and the image source is
        // cleared as well.
        _cashierQrBitmap?.Dispose();
        _cashierQrBitmap = null;
        CashierQrImage.Source = null;
        WithdrawPayPasswordPrompt.Close();
        if (_tcpMessageClient is not null)
        {
            _tcpMessageClient.WalletOrderUpdatedReceived -= OnWalletOrderUpdated;
            _tcpMessageClient.ConnectionStateChanged -= OnWalletConnectionChanged;
        }
        _service = null;
        _mediaUploadService = null;
        _session = null;
        _tcpMessageClient = null;
    }

    /// <summary>
    /// Returns every flag and text to a fresh-open state and shows the panels for _isRecharge,
    /// which OpenAsync sets before calling this.
    /// </summary>
    private void ResetPrimaryState()
    {
        _settings = null;
        _rechargeOrder = null;
        _withdrawQuote = null;
        _withdrawOrder = null;
        _withdrawAccounts = Array.Empty<WalletWithdrawAccount>();
        _selectedWithdrawAccount = null;
        _selectedRechargeChannel = null;
        _selectedPresetAmount = string.Empty;
        _quotedAmount = string.Empty;
        _busy = false;
        _available = false;
        _refreshingOrder = false;
        _rechargeRefreshPending = false;
        _refreshingWithdrawOrder = false;
        _withdrawRefreshPending = false;
        _historyLoading = false;
        _historyRefreshPending = false;
        _rechargeCompleted = false;
        _rechargeTerminal = false;
        _manualRechargeSubmitted = false;
        _secondaryMode = SecondaryMode.None;
        _secondaryReturnMode = SecondaryMode.None;
        RechargeFormPanel.IsVisible = _isRecharge;
        RechargeCashierPanel.IsVisible = false;
        WithdrawPanel.IsVisible = !_isRecharge;
        PrimaryTitleText.Text = _isRecharge ? "钱包充值" : "余额提现";
        PrimaryHistoryText.Text = _isRecharge ? "充值记录" : "提现记录";
        PrimarySubtitleText.Text = _isRecharge ? "选择金额和支付方式后，使用手机扫码完成支付" : "选择已保存的收款账户，手续费与到账金额由服务端实时计算";
        PrimarySubmitButton.Content = _isRecharge ? "立即充值" : "确认提现";
        PrimaryStatusText.Text = string.Empty;
        RechargeAmountBox.Text = string.Empty;
        WithdrawAmountBox.Text = string.Empty;
        WithdrawPayPasswordPrompt.Close();
        WithdrawFeeText.Text = "¥0.00";
        WithdrawNetText.Text = "¥0.00";
        // Both the panels and the tracking lists are cleared, so building the buttons again after
        // a reopen does not duplicate them.
        RechargePresetPanel.Children.Clear();
        RechargeChannelsPanel.Children.Clear();
        _presetButtons.Clear();
        _rechargeChannelButtons.Clear();
        UpdateSelectedWithdrawAccount();
        UpdatePrimarySubmitState();
    }

    /// <summary>
    /// Falls back to CancellationToken.None when no drawer is open.
    /// </summary>
    private CancellationToken DrawerToken => _drawerCts?.Token ?? CancellationToken.None;

    private async void OnClosePrimary(object? sender, RoutedEventArgs e) => await CloseAsync();

    private async void OnPrimaryBackdropPressed(object? sender, PointerPressedEventArgs e)
    {
        await CloseAsync();
        e.Handled = true;
    }

    private void OnSecondaryBackdropPressed(object? sender, PointerPressedEventArgs e)
    {
        CloseSecondary();
        e.Handled = true;
    }

    /// <summary>
    /// Parses with the invariant culture: "1,234.5" becomes 1234.5 and counts as positive, while
    /// "0", "-3" or unparsable text give false.
    /// </summary>
    private static bool IsPositiveAmount(string value) =>
        decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) && amount > 0;

    /// <summary>
    /// Always two decimals: "12.5" gives "12.50", and unparsable text gives "0.00".
    /// </summary>
    private static string FormatAmount(string value) =>
        decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount)
            ? amount.ToString("0.00", CultureInfo.InvariantCulture)
            : "0.00";

    /// <summary>
    /// Drops trailing zeros: "12.50" gives "12.5" and "12.00" gives "12"; unparsable text is
    /// returned unchanged.
    /// </summary>
    private static string TrimAmount(string value) =>
        decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount)
            ? amount.ToString("0.##", CultureInfo.InvariantCulture)
            : value;

    private string ResolveResourceUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }
        // A leading "/" is tested first because Uri.TryCreate can accept such paths as absolute
        // file URIs on some platforms. Other absolute URLs pass through unchanged.
        if (!value.StartsWith("/", StringComparison.Ordinal) && Uri.TryCreate(value, UriKind.Absolute, out _))
        {
            return value;
        }
        var staticBase = (_session?.StaticBaseUrl ?? string.Empty).TrimEnd('/');
        // Joins with exactly one slash whether the base ends in "/" or the value starts with one;
        // with no static base the value is returned as given.
        return string.IsNullOrWhiteSpace(staticBase) ? value : $"{staticBase}/{value.TrimStart('/')}";
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed: ("", " x ", "y") gives "x", and all blank or no
    /// values gives an empty string.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    private async Task LoadSettingsAsync()
    {
        // Without a service or session nothing loads, and _available stays false from
        // ResetPrimaryState.
        if (_service is null || _session is null)
        {
            return;
        }
        SetPrimaryBusy(true, "正在加载服务端配置...");
        try
        {
            _settings = await _service.GetPaymentSettingsAsync(_session, DrawerToken);
            if (_isRecharge)
            {
                if (!_settings.RechargeEnabled || _settings.RechargeChannels.Count == 0)
                {
                    // A disabled feature or an empty channel list is thrown as an
                    // ApiRequestException so the general catch shows its message and leaves
                    // _available false.
                    throw new ApiRequestException("充值功能即将上线");
                }
                BuildRechargePresets();
                BuildRechargeChannels();
                RechargeLimitText.Text = "单笔充值限额 ¥" + FormatAmount(_settings.RechargeMinAmount) + " - ¥" + FormatAmount(_settings.RechargeMaxAmount);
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
                    : _settings.ArrivalNotice!;
                // In withdraw mode the drawer becomes available only after the saved accounts
                // load; a failure there lands in the same catch.
                await LoadWithdrawAccountsAsync();
            }
            _available = true;
            PrimaryStatusText.Text = string.Empty;
        }
        catch (OperationCanceledException) when (DrawerToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _available = false;
            PrimaryStatusText.Text = ex.Message;
        }
        finally
        {
            // Busy is cleared on success, failure and cancellation alike.
            SetPrimaryBusy(false);
        }
    }
}
