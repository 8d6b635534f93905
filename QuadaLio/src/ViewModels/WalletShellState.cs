/*
 * Holds the wallet page state of the shell view model: balance overview, a paged bill list, and
 * the state behind the pay-password and SMS reset dialogs. LoadWalletAsync fetches the overview,
 * the SMS config and, when the bills panel is open, the first bill page, then applies them on the
 * UI thread through ApplyWalletOverview and ApplyWalletBillsPage; the bill-only loaders reuse
 * ApplyWalletBillsPage. Most displayed flags are computed properties, so state changes are
 * followed by explicit change notifications gathered in RefreshWalletVisualState and the other
 * refresh methods. ResetWalletPageState cancels the wallet token sources and returns every field
 * to its initial value.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Wallet;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel
{
    /// <summary>
    /// Raised by ShowWalletRecharge and ShowWalletWithdraw; the properties below hand the
    /// subscriber the services, session and realtime client held by this view model.
    /// </summary>
    internal event EventHandler<WalletDrawerRequestedEventArgs>? WalletDrawerRequested;
    internal WalletService WalletDrawerService => _walletService;
    internal Infrastructure.Media.MediaUploadService WalletDrawerMediaUploadService => _mediaUploadService;
    internal LoginSession WalletDrawerSession => _session;
    internal Infrastructure.Realtime.TcpMessageClient? WalletDrawerTcpMessageClient => _tcpMessageClient;
    /// <summary>
    /// Runs as a non-manual refresh, so a failing request shows a toast only if the wallet has
    /// never loaded.
    /// </summary>
    internal Task RefreshWalletAfterOrderCompletedAsync()
    {
        return LoadWalletAsync(isManualRefresh: false);
    }

    public ObservableCollection<WalletBillItemViewModel> WalletBills { get; } = new();

    /// <summary>
    /// Assigned elsewhere after construction; the property setters below call
    /// NotifyCanExecuteChanged through ?. so they tolerate running before assignment.
    /// </summary>
    public AsyncRelayCommand RefreshWalletCommand { get; private set; } = null!;
    public AsyncRelayCommand LoadMoreWalletBillsCommand { get; private set; } = null!;
    public RelayCommand WalletRechargeCommand { get; private set; } = null!;
    public RelayCommand WalletWithdrawCommand { get; private set; } = null!;
    public AsyncRelayCommand WalletShowBillsCommand { get; private set; } = null!;
    public RelayCommand OpenWalletPayPasswordDialogCommand { get; private set; } = null!;
    public RelayCommand CloseWalletPayPasswordDialogCommand { get; private set; } = null!;
    public RelayCommand WalletPayPasswordDigitCommand { get; private set; } = null!;
    public RelayCommand WalletPayPasswordDeleteCommand { get; private set; } = null!;
    public RelayCommand OpenWalletResetPayPasswordDialogCommand { get; private set; } = null!;
    public RelayCommand CloseWalletResetPayPasswordDialogCommand { get; private set; } = null!;
    public AsyncRelayCommand SendWalletResetPayPasswordSmsCodeCommand { get; private set; } = null!;
    public AsyncRelayCommand SubmitWalletResetPayPasswordCommand { get; private set; } = null!;

    public bool IsWalletPageVisible => SelectedMenuItem?.Id == "wallet";

    public bool IsWalletBillsPanelOpen
    {
        get => _isWalletBillsPanelOpen;
        private set
        {
            // Opening or closing the panel changes most of the bill visibility flags, so the full
            // visual refresh runs only on an actual change.
            if (SetProperty(ref _isWalletBillsPanelOpen, value))
            {
                RefreshWalletVisualState();
            }
        }
    }

    public bool IsWalletLoading
    {
        get => _isWalletLoading;
        private set
        {
            // The three visibility flags derive from this value and have no setters, so they are
            // re-announced here along with the refresh command's CanExecute.
            if (SetProperty(ref _isWalletLoading, value))
            {
                OnPropertyChanged(nameof(IsWalletLoadingVisible));
                OnPropertyChanged(nameof(IsWalletContentVisible));
                OnPropertyChanged(nameof(IsWalletResetPayPasswordVisible));
                RefreshWalletCommand?.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsWalletBillsLoading
    {
        get => _isWalletBillsLoading;
        private set
        {
            if (SetProperty(ref _isWalletBillsLoading, value))
            {
                OnPropertyChanged(nameof(IsWalletBillsLoadingVisible));
                OnPropertyChanged(nameof(IsWalletBillEmptyVisible));
                LoadMoreWalletBillsCommand?.NotifyCanExecuteChanged();
                WalletShowBillsCommand?.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsMoreWalletBillsLoading
    {
        get => _isMoreWalletBillsLoading;
        private set
        {
            if (SetProperty(ref _isMoreWalletBillsLoading, value))
            {
                OnPropertyChanged(nameof(IsWalletLoadMoreVisible));
                OnPropertyChanged(nameof(IsWalletLoadMoreLoadingVisible));
                LoadMoreWalletBillsCommand?.NotifyCanExecuteChanged();
            }
        }
    }

    public string WalletBalanceDisplayText
    {
        get => _walletBalanceDisplayText;
        private set => SetProperty(ref _walletBalanceDisplayText, value);
    }

    public string WalletFrozenBalanceDisplayText
    {
        get => _walletFrozenBalanceDisplayText;
        private set => SetProperty(ref _walletFrozenBalanceDisplayText, value);
    }

    public string WalletStatusText
    {
        get => _walletStatusText;
        private set => SetProperty(ref _walletStatusText, value);
    }

    public string WalletPayPasswordStatusText
    {
        get => _walletPayPasswordStatusText;
        private set => SetProperty(ref _walletPayPasswordStatusText, value);
    }

    /// <summary>
    /// Computed from _walletHasPayPassword; ApplyWalletOverview raises its change notification
    /// after updating that field.
    /// </summary>
    public IBrush WalletPayPasswordStatusBrush => _walletHasPayPassword ? WalletPayPasswordSetBrush : WalletPayPasswordUnsetBrush;

    public string WalletUpdatedAtText
    {
        get => _walletUpdatedAtText;
        private set => SetProperty(ref _walletUpdatedAtText, value);
    }

    /// <summary>
    /// The full-page spinner appears only before the first successful load; later refreshes keep
    /// the existing content on screen.
    /// </summary>
    public bool IsWalletLoadingVisible => IsWalletLoading && !_hasLoadedWallet;
    public bool IsWalletContentVisible => !IsWalletLoadingVisible;
    /// <summary>
    /// The reset entry needs visible content, an existing pay password and SMS verification enabled
    /// by the server config.
    /// </summary>
    public bool IsWalletResetPayPasswordVisible => IsWalletContentVisible && _walletHasPayPassword && _walletPayPasswordResetSmsEnabled;
    /// <summary>
    /// With the panel open and the list empty, the loading flag picks between the spinner and the
    /// empty message, so exactly one of them shows.
    /// </summary>
    public bool IsWalletBillsLoadingVisible => IsWalletBillsPanelOpen && IsWalletBillsLoading && WalletBills.Count == 0;
    public bool HasWalletBills => IsWalletBillsPanelOpen && WalletBills.Count > 0;
    public bool IsWalletBillEmptyVisible => IsWalletBillsPanelOpen && !IsWalletBillsLoading && WalletBills.Count == 0;
    public bool IsWalletBillsPlaceholderVisible => !IsWalletBillsPanelOpen;
    /// <summary>
    /// Hidden while a further page is loading, so the button and its loading indicator never show
    /// together.
    /// </summary>
    public bool IsWalletLoadMoreVisible => IsWalletBillsPanelOpen && _hasMoreWalletBills && WalletBills.Count > 0 && !IsMoreWalletBillsLoading;
    public bool IsWalletLoadMoreLoadingVisible => IsWalletBillsPanelOpen && IsMoreWalletBillsLoading;
    public string WalletRightTitle => IsWalletBillsPanelOpen ? T("账单") : T("钱包服务");
    public string WalletRightDescription => IsWalletBillsPanelOpen ? WalletBillSummaryText : T("点击左侧“账单”查看资金流水");
    /// <summary>
    /// Prefers the server total when positive, then the local count, then a generic caption. A
    /// total of 0 with 20 loaded bills shows the count of 20.
    /// </summary>
    public string WalletBillSummaryText =>
        _walletBillTotal > 0
            ? $"{T("共")} {_walletBillTotal} {T("条账单")}"
            : WalletBills.Count > 0
                ? $"{WalletBills.Count} {T("条账单")}"
                : T("资金流水");

    public bool IsWalletPayPasswordDialogOpen
    {
        get => _isWalletPayPasswordDialogOpen;
        private set => SetProperty(ref _isWalletPayPasswordDialogOpen, value);
    }

    public bool IsWalletPayPasswordSubmitting
    {
        get => _isWalletPayPasswordSubmitting;
        private set
        {
            if (SetProperty(ref _isWalletPayPasswordSubmitting, value))
            {
                OnPropertyChanged(nameof(IsWalletPayPasswordKeyboardEnabled));
                OnPropertyChanged(nameof(WalletPayPasswordStepText));
                WalletPayPasswordDigitCommand?.NotifyCanExecuteChanged();
                WalletPayPasswordDeleteCommand?.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsWalletPayPasswordKeyboardEnabled => !IsWalletPayPasswordSubmitting;
    public string WalletPayPasswordDialogTitle => _isWalletPayPasswordChangeMode ? T("修改支付密码") : T("设置支付密码");
    /// <summary>
    /// Change mode (a pay password already exists) has three steps: verify old, enter new, confirm;
    /// set mode has two, so any step index other than 1 means confirm.
    /// </summary>
    public string WalletPayPasswordDialogSubtitle =>
        _isWalletPayPasswordChangeMode
            ? _walletPayPasswordStepIndex switch
            {
                1 => T("请输入当前支付密码"),
                2 => T("请设置新的6位数字支付密码"),
                _ => T("请再次输入新的支付密码")
            }
            : _walletPayPasswordStepIndex == 1 ? T("请设置6位数字支付密码") : T("请再次输入支付密码");
    /// <summary>
    /// While submitting, step 1 of change mode shows the verifying text and every other step shows
    /// the submitting text; otherwise it reads like "step 2/3 · name".
    /// </summary>
    public string WalletPayPasswordStepText => IsWalletPayPasswordSubmitting
        ? (_isWalletPayPasswordChangeMode && _walletPayPasswordStepIndex == 1 ? T("正在验证") : T("正在提交"))
        : $"{T("当前步骤")} {_walletPayPasswordStepIndex}/{WalletPayPasswordStepTotal} · {WalletPayPasswordStepName}";
    public int WalletPayPasswordStepTotal => _isWalletPayPasswordChangeMode ? 3 : 2;
    public string WalletPayPasswordStepName =>
        _isWalletPayPasswordChangeMode
            ? _walletPayPasswordStepIndex switch
            {
                1 => T("验证旧密码"),
                2 => T("设置新密码"),
                _ => T("确认新密码")
            }
            : _walletPayPasswordStepIndex == 1 ? T("设置密码") : T("确认密码");
    public bool IsWalletPayPasswordStep3Visible => _isWalletPayPasswordChangeMode;
    public IBrush WalletPayPasswordStep1Brush => ResolveWalletPayPasswordStepBrush(1);
    public IBrush WalletPayPasswordStep2Brush => ResolveWalletPayPasswordStepBrush(2);
    public IBrush WalletPayPasswordStep3Brush => ResolveWalletPayPasswordStepBrush(3);
    public IBrush WalletPayPasswordStep1Foreground => ResolveWalletPayPasswordStepForeground(1);
    public IBrush WalletPayPasswordStep2Foreground => ResolveWalletPayPasswordStepForeground(2);
    public IBrush WalletPayPasswordStep3Foreground => ResolveWalletPayPasswordStepForeground(3);
    /// <summary>
    /// The current step is enlarged to 1.12 times its normal size; the other steps stay at 1.0.
    /// </summary>
    public double WalletPayPasswordStep1Scale => _walletPayPasswordStepIndex == 1 ? 1.12 : 1.0;
    public double WalletPayPasswordStep2Scale => _walletPayPasswordStepIndex == 2 ? 1.12 : 1.0;
    public double WalletPayPasswordStep3Scale => _walletPayPasswordStepIndex == 3 ? 1.12 : 1.0;
    /// <summary>
    /// Six mask slots each fill once the input reaches their position, e.g. four entered digits
    /// fill masks 1 to 4.
    /// </summary>
    public string WalletPayPasswordMask1 => _walletPayPasswordInput.Length >= 1 ? "●" : string.Empty;
    public string WalletPayPasswordMask2 => _walletPayPasswordInput.Length >= 2 ? "●" : string.Empty;
    public string WalletPayPasswordMask3 => _walletPayPasswordInput.Length >= 3 ? "●" : string.Empty;
    public string WalletPayPasswordMask4 => _walletPayPasswordInput.Length >= 4 ? "●" : string.Empty;
    public string WalletPayPasswordMask5 => _walletPayPasswordInput.Length >= 5 ? "●" : string.Empty;
    public string WalletPayPasswordMask6 => _walletPayPasswordInput.Length >= 6 ? "●" : string.Empty;

    public bool IsWalletResetPayPasswordDialogOpen
    {
        get => _isWalletResetPayPasswordDialogOpen;
        private set
        {
            // Each reset-dialog input below triggers RefreshWalletResetPayPasswordState on change,
            // keeping the send and submit states in step with the form.
            if (SetProperty(ref _isWalletResetPayPasswordDialogOpen, value))
            {
                RefreshWalletResetPayPasswordState();
            }
        }
    }

    public bool IsWalletResetPayPasswordSubmitting
    {
        get => _isWalletResetPayPasswordSubmitting;
        private set
        {
            if (SetProperty(ref _isWalletResetPayPasswordSubmitting, value))
            {
                RefreshWalletResetPayPasswordState();
            }
        }
    }

    public bool IsWalletResetCodeSending
    {
        get => _isWalletResetCodeSending;
        private set
        {
            if (SetProperty(ref _isWalletResetCodeSending, value))
            {
                RefreshWalletResetPayPasswordState();
            }
        }
    }

    public int WalletResetCodeCooldownRemaining
    {
        get => _walletResetCodeCooldownRemaining;
        private set
        {
            if (SetProperty(ref _walletResetCodeCooldownRemaining, value))
            {
                RefreshWalletResetPayPasswordState();
            }
        }
    }

    public string WalletResetPayPasswordCode
    {
        get => _walletResetPayPasswordCode;
        set
        {
            // A null from the binding is stored as an empty string, so the value is never null.
            if (SetProperty(ref _walletResetPayPasswordCode, value ?? string.Empty))
            {
                RefreshWalletResetPayPasswordState();
            }
        }
    }

    public string WalletResetPayPasswordNewPassword
    {
        get => _walletResetPayPasswordNewPassword;
        set
        {
            if (SetProperty(ref _walletResetPayPasswordNewPassword, value ?? string.Empty))
            {
                RefreshWalletResetPayPasswordState();
            }
        }
    }

    public string WalletResetPayPasswordConfirmPassword
    {
        get => _walletResetPayPasswordConfirmPassword;
        set
        {
            if (SetProperty(ref _walletResetPayPasswordConfirmPassword, value ?? string.Empty))
            {
                RefreshWalletResetPayPasswordState();
            }
        }
    }

    public string WalletResetPayPasswordStatusText
    {
        get => _walletResetPayPasswordStatusText;
        private set => SetProperty(ref _walletResetPayPasswordStatusText, value);
    }

    public bool IsWalletResetPayPasswordFormEnabled => !IsWalletResetPayPasswordSubmitting;
    /// <summary>
    /// Sending a code also needs the cooldown to have run out; submitting ignores the cooldown.
    /// </summary>
    public bool CanSendWalletResetPayPasswordSmsCode => IsWalletResetPayPasswordDialogOpen && !IsWalletResetPayPasswordSubmitting && !IsWalletResetCodeSending && WalletResetCodeCooldownRemaining <= 0;
    public bool CanSubmitWalletResetPayPassword => IsWalletResetPayPasswordDialogOpen && !IsWalletResetPayPasswordSubmitting && !IsWalletResetCodeSending;
    /// <summary>
    /// Sending text takes precedence; otherwise a cooldown of 42 shows "42 秒" until it reaches 0
    /// and the get-code text returns.
    /// </summary>
    public string WalletResetPayPasswordCodeButtonText =>
        IsWalletResetCodeSending
            ? T("发送中...")
            : WalletResetCodeCooldownRemaining > 0
                ? $"{WalletResetCodeCooldownRemaining} {T("秒")}"
                : T("获取验证码");
    public string WalletResetPayPasswordSubmitText => IsWalletResetPayPasswordSubmitting ? T("重置中...") : T("重置支付密码");

    public IBrush WalletStatusBackground => _isWalletFrozen ? WalletFrozenStatusBackground : WalletNormalStatusBackground;
    public IBrush WalletStatusForeground => _isWalletFrozen ? WalletFrozenStatusForeground : WalletNormalStatusForeground;

    public Task<WalletBillItem> LoadPaymentBillDetailAsync(string billId, CancellationToken cancellationToken = default)
    {
        // A pass-through to the service with the current session; it touches no view-model state.
        return _walletService.GetBillDetailAsync(_session, billId, cancellationToken);
    }

    private async Task LoadWalletAsync(bool isManualRefresh)
    {
        // Cancels any load still running, so only the newest call applies results and clears the
        // loading flags.
        _walletLoadCts?.Cancel();
        _walletLoadCts = new CancellationTokenSource();
        var cancellationToken = _walletLoadCts.Token;

        // Set only before the first load; on refresh the flag stays false and the old content
        // remains visible.
        IsWalletLoading = !_hasLoadedWallet;
        if (IsWalletBillsPanelOpen)
        {
            IsWalletBillsLoading = true;
        }

        try
        {
            var overview = await _walletService.GetOverviewAsync(_session, cancellationToken);
            var resetSmsEnabled = false;
            try
            {
                // The SMS config is optional: an API failure just disables the reset option, and a
                // cancellation of this load's own token is rethrown to stop the whole load.
                var smsConfig = await _walletService.GetSmsConfigAsync(_session, cancellationToken);
                resetSmsEnabled = smsConfig.SmsVerificationEnabled;
                // A non-positive resend interval from the server keeps the interval already
                // stored.
                _walletResetSmsResendIntervalSeconds = smsConfig.SmsCodeResendIntervalSeconds > 0 ? smsConfig.SmsCodeResendIntervalSeconds : _walletResetSmsResendIntervalSeconds;
            }
            catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            catch (ApiRequestException)
            {
                resetSmsEnabled = false;
            }

            WalletBillsPage? billsPage = null;
            if (IsWalletBillsPanelOpen)
            {
                // The bills are fetched only if the panel is already open; otherwise they wait for
                // OpenWalletBillsAsync.
                billsPage = await _walletService.GetBillsPageAsync(_session, 1, 20, cancellationToken);
            }

            // Results are applied on the Avalonia UI thread because they change bound properties
            // and the WalletBills collection.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                ApplyWalletOverview(overview, resetSmsEnabled);
                if (billsPage is not null)
                {
                    ApplyWalletBillsPage(billsPage, reset: true);
                    _hasLoadedWalletBills = true;
                }

                _hasLoadedWallet = true;
                RefreshWalletVisualState();
            });
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (ApiRequestException ex)
        {
            // Background refresh errors stay silent once the wallet has been shown; manual
            // refreshes and the first load report them.
            if (isManualRefresh || !_hasLoadedWallet)
            {
                _showToast(ex.Message);
            }
        }
        finally
        {
            // A cancelled load leaves the flags alone, because whatever cancelled it, a newer load
            // or ResetWalletPageState, sets them itself.
            if (!cancellationToken.IsCancellationRequested)
            {
                IsWalletLoading = false;
                IsWalletBillsLoading = false;
            }
        }
    }

    private async Task OpenWalletBillsAsync()
    {
        IsWalletBillsPanelOpen = true;
        // Reopening the panel reuses the loaded bills; an empty list fetches again.
        if (_hasLoadedWalletBills && WalletBills.Count > 0)
        {
            return;
        }

        await LoadWalletBillsFirstPageAsync(isManualRefresh: true);
    }

    private async Task LoadWalletBillsFirstPageAsync(bool isManualRefresh)
    {
        // Skips the fetch while another first-page fetch or LoadWalletAsync already has the bills
        // loading.
        if (IsWalletBillsLoading)
        {
            return;
        }

        IsWalletBillsLoading = true;
        try
        {
            // Uses no cancellation token, so ResetWalletPageState does not stop this request.
            var page = await _walletService.GetBillsPageAsync(_session, 1, 20, CancellationToken.None);
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                ApplyWalletBillsPage(page, reset: true);
                _hasLoadedWalletBills = true;
                RefreshWalletVisualState();
            });
        }
        catch (ApiRequestException ex)
        {
            if (isManualRefresh)
            {
                _showToast(ex.Message);
            }
        }
        finally
        {
            IsWalletBillsLoading = false;
        }
    }

    public async Task LoadMoreWalletBillsAsync()
    {
        // Guards against paging while the panel is closed, while any bill request is in flight, or
        // after the server has reported no more pages.
        if (!IsWalletBillsPanelOpen || IsWalletBillsLoading || IsMoreWalletBillsLoading || !_hasMoreWalletBills)
        {
            return;
        }

        IsMoreWalletBillsLoading = true;
        try
        {
            // Requests the page after the last one applied, 20 bills per page, the same size as
            // the first-page requests.
            var page = await _walletService.GetBillsPageAsync(_session, _walletBillPage + 1, 20, CancellationToken.None);
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                ApplyWalletBillsPage(page, reset: false);
                RefreshWalletVisualState();
            });
        }
        catch (ApiRequestException ex)
        {
            _showToast(ex.Message);
        }
        finally
        {
            IsMoreWalletBillsLoading = false;
        }
    }

    private void ApplyWalletOverview(WalletOverview overview, bool resetSmsEnabled)
    {
        WalletBalanceDisplayText = FormatWalletCurrency(overview.Balance);
        WalletFrozenBalanceDisplayText = $"{T("冻结余额：")}{FormatWalletCurrency(overview.FrozenAmount)}";
        // Status 2 is shown as frozen, and every other value as normal.
        _isWalletFrozen = overview.Status == 2;
        WalletStatusText = _isWalletFrozen ? T("钱包已冻结") : T("钱包正常");
        _walletHasPayPassword = overview.HasPayPassword;
        _walletPayPasswordResetSmsEnabled = resetSmsEnabled;
        WalletPayPasswordStatusText = overview.HasPayPassword ? T("修改支付密码") : T("未设置");
        WalletUpdatedAtText = string.Empty;
        // These four properties are computed from the fields just set and have no setters, so
        // their notifications are raised by hand.
        OnPropertyChanged(nameof(WalletPayPasswordStatusBrush));
        OnPropertyChanged(nameof(IsWalletResetPayPasswordVisible));
        OnPropertyChanged(nameof(WalletStatusBackground));
        OnPropertyChanged(nameof(WalletStatusForeground));
    }

    private void ApplyWalletBillsPage(WalletBillsPage page, bool reset)
    {
        if (reset)
        {
            // A reset clears the list and counters before adding, so a first-page reload replaces
            // the list rather than extending it.
            WalletBills.Clear();
            _walletBillPage = 1;
            _walletBillTotal = 0;
        }

        // Ids already listed are collected with ordinal comparison, so items repeated across pages
        // are dropped; bills with blank ids are always added.
        var existingIds = WalletBills
            .Select(item => item.Id)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.Ordinal);
        foreach (var item in page.Bills)
        {
            if (!string.IsNullOrWhiteSpace(item.Id) && existingIds.Contains(item.Id))
            {
                continue;
            }

            WalletBills.Add(new WalletBillItemViewModel(item));
            if (!string.IsNullOrWhiteSpace(item.Id))
            {
                existingIds.Add(item.Id);
            }
        }

        // The page number is kept at 1 or above, and the total never falls below the local count,
        // e.g. a reported total of 0 with 20 items gives 20.
        _walletBillPage = Math.Max(1, page.PageInfo.Page);
        _walletBillTotal = Math.Max(WalletBills.Count, page.PageInfo.Total);
        _hasMoreWalletBills = page.HasMore;
    }

    /// <summary>
    /// Call after any change to WalletBills, paging fields or the panel flag, since the derived
    /// flags don't react to those changes themselves.
    /// </summary>
    private void RefreshWalletVisualState()
    {
        OnPropertyChanged(nameof(IsWalletBillsPanelOpen));
        OnPropertyChanged(nameof(IsWalletContentVisible));
        OnPropertyChanged(nameof(IsWalletResetPayPasswordVisible));
        OnPropertyChanged(nameof(IsWalletLoadingVisible));
        OnPropertyChanged(nameof(IsWalletBillsLoadingVisible));
        OnPropertyChanged(nameof(HasWalletBills));
        OnPropertyChanged(nameof(IsWalletBillEmptyVisible));
        OnPropertyChanged(nameof(IsWalletBillsPlaceholderVisible));
        OnPropertyChanged(nameof(IsWalletLoadMoreVisible));
        OnPropertyChanged(nameof(IsWalletLoadMoreLoadingVisible));
        OnPropertyChanged(nameof(WalletBillSummaryText));
        OnPropertyChanged(nameof(WalletRightTitle));
        OnPropertyChanged(nameof(WalletRightDescription));
        WalletShowBillsCommand?.NotifyCanExecuteChanged();
        LoadMoreWalletBillsCommand?.NotifyCanExecuteChanged();
    }

    private void ResetWalletPageState()
    {
        // Cancels the load, pay-password, reset and countdown work first so late completions do
        // not write into the cleared state.
        _walletLoadCts?.Cancel();
        _walletPayPasswordCts?.Cancel();
        _walletPayPasswordResetCts?.Cancel();
        _walletPayPasswordResetCountdownCts?.Cancel();

        _hasLoadedWallet = false;
        _hasLoadedWalletBills = false;
        _hasMoreWalletBills = false;
        _walletBillPage = 1;
        _walletBillTotal = 0;
        IsWalletLoading = false;
        IsWalletBillsLoading = false;
        IsMoreWalletBillsLoading = false;
        IsWalletBillsPanelOpen = false;
        IsWalletPayPasswordSubmitting = false;
        IsWalletPayPasswordDialogOpen = false;
        IsWalletResetPayPasswordSubmitting = false;
        IsWalletResetCodeSending = false;
        IsWalletResetPayPasswordDialogOpen = false;
        _walletPayPasswordResetSmsEnabled = false;
        WalletResetCodeCooldownRemaining = 0;
        WalletBills.Clear();
        _walletPayPasswordStepIndex = 1;
        _walletPayPasswordInput = string.Empty;
        _walletPayPasswordOldValue = string.Empty;
        _walletPayPasswordFirstValue = string.Empty;
        // Also clears the SMS cooldown, so a new session can request a code at once.
        ResetWalletResetPayPasswordForm(clearCooldown: true);
        RefreshWalletVisualState();
        RefreshWalletPayPasswordState();
        RefreshWalletResetPayPasswordState();
    }

    private void ShowWalletRecharge()
    {
        WalletDrawerRequested?.Invoke(this, new WalletDrawerRequestedEventArgs(isRecharge: true));
    }

    private void ShowWalletWithdraw()
    {
        WalletDrawerRequested?.Invoke(this, new WalletDrawerRequestedEventArgs(isRecharge: false));
    }

    private void OpenWalletPayPasswordDialog()
    {
        _walletPayPasswordCts?.Cancel();
        // The mode is fixed when the dialog opens: an existing pay password means change mode with
        // three steps.
        _isWalletPayPasswordChangeMode = _walletHasPayPassword;
        _walletPayPasswordStepIndex = 1;
        _walletPayPasswordInput = string.Empty;
        _walletPayPasswordOldValue = string.Empty;
        _walletPayPasswordFirstValue = string.Empty;
        IsWalletPayPasswordSubmitting = false;
        IsWalletPayPasswordDialogOpen = true;
        RefreshWalletPayPasswordState();
    }

    public void CloseWalletPayPasswordDialog()
    {
        // Closing is ignored during submission so the in-flight request keeps its dialog state.
        if (IsWalletPayPasswordSubmitting)
        {
            return;
        }

        _walletPayPasswordCts?.Cancel();
        IsWalletPayPasswordDialogOpen = false;
        _walletPayPasswordInput = string.Empty;
        _walletPayPasswordOldValue = string.Empty;
        _walletPayPasswordFirstValue = string.Empty;
        RefreshWalletPayPasswordState();
    }

    private void OpenWalletResetPayPasswordDialog()
    {
        // Without SMS reset enabled the request is dropped silently; a missing pay password shows
        // a toast instead.
        if (!_walletPayPasswordResetSmsEnabled)
        {
            return;
        }

        if (!_walletHasPayPassword)
        {
            _showToast(T("请先设置支付密码"));
            return;
        }

        _walletPayPasswordResetCts?.Cancel();
        // Each opening starts from an empty form with no cooldown.
        ResetWalletResetPayPasswordForm(clearCooldown: true);
        WalletResetPayPasswordStatusText = T("通过短信验证码验证身份后，可重新设置支付密码");
        IsWalletResetPayPasswordDialogOpen = true;
        RefreshWalletResetPayPasswordState();
    }

    public void CloseWalletResetPayPasswordDialog()
    {
        // Like the pay-password dialog, it cannot close mid-submit; closing otherwise cancels the
        // reset request and the countdown and clears the form.
        if (IsWalletResetPayPasswordSubmitting)
        {
            return;
        }

        _walletPayPasswordResetCts?.Cancel();
        _walletPayPasswordResetCountdownCts?.Cancel();
        IsWalletResetPayPasswordDialogOpen = false;
        ResetWalletResetPayPasswordForm(clearCooldown: true);
        RefreshWalletResetPayPasswordState();
    }
}
