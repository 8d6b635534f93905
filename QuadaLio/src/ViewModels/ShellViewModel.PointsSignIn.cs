/*
 * Drives the points sign-in page: balance, sign-in streaks, a month calendar of signed days,
 * recent logs and a dialog for converting points into balance. It also declares the state and
 * commands for the pretty-number pages. LoadPointsAsync fetches one month's detail from
 * _pointsService and passes it to ApplyPointsDetail. That method sets plain backing fields,
 * rebuilds the calendar and log collections, then calls RefreshPointsVisualState to raise every
 * derived property at once. SignInPointsAsync and ConvertPointsAsync call the service, update the
 * balance locally right away, then reload. After a sign-in, _pointsBalanceOptimisticUntil opens an
 * 8-second window in which a lower server balance cannot overwrite the locally raised one.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using QuadaLio.Infrastructure.Points;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel
{
    /// <summary>
    /// A blank or whitespace value becomes "0", so the balance label never shows empty.
    /// </summary>
    public string PointsBalanceText { get => _pointsBalanceText; private set => SetProperty(ref _pointsBalanceText, string.IsNullOrWhiteSpace(value) ? "0" : value); }
    public string PointsStatusText { get => _pointsStatusText; private set => SetProperty(ref _pointsStatusText, value); }
    /// <summary>
    /// Raises IsPointsErrorVisible only when SetProperty reports a change, because that flag is
    /// derived from this text.
    /// </summary>
    public string PointsErrorText
    {
        get => _pointsErrorText;
        private set
        {
            if (SetProperty(ref _pointsErrorText, value))
            {
                OnPropertyChanged(nameof(IsPointsErrorVisible));
            }
        }
    }
    public bool IsPointsErrorVisible => !string.IsNullOrWhiteSpace(PointsErrorText);
    public int PointsContinuousSignDays { get => _pointsContinuousSignDays; private set => SetProperty(ref _pointsContinuousSignDays, value); }
    public int PointsTotalSignDays { get => _pointsTotalSignDays; private set => SetProperty(ref _pointsTotalSignDays, value); }
    public string PointsNextRuleText { get => _pointsNextRuleText; private set => SetProperty(ref _pointsNextRuleText, value); }
    /// <summary>
    /// A blank value falls back to "100". The two hint texts that format this value are not
    /// notified here; RefreshPointsVisualState raises them.
    /// </summary>
    public string PointsConvertPointsPerYuan { get => _pointsConvertPointsPerYuan; private set => SetProperty(ref _pointsConvertPointsPerYuan, string.IsNullOrWhiteSpace(value) ? "100" : value); }
    public string PointsConvertInput
    {
        get => _pointsConvertInput;
        set
        {
            // Keeps only digits, capped at 10 characters; for example "1,2a34" becomes "1234". Ten
            // digits (at most 9999999999) always fit in a long, so IsPositiveIntegerText cannot
            // overflow on this value.
            var normalized = new string((value ?? string.Empty).Where(char.IsDigit).Take(10).ToArray());
            if (SetProperty(ref _pointsConvertInput, normalized))
            {
                // Uses a null-conditional call so the setter still works while the command
                // property holds no instance yet.
                SubmitPointsConvertCommand?.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(CanSubmitPointsConvert));
            }
        }
    }
    public string PointsMonthDisplayText => _pointsDisplayMonth.ToString("yyyy年MM月", CultureInfo.InvariantCulture);
    /// <summary>
    /// Forward navigation is allowed only while the displayed month is earlier than the first day
    /// of the current month. When the current month is shown, the comparison is false.
    /// </summary>
    public bool CanShowNextPointsMonth => _pointsDisplayMonth < new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    /// <summary>
    /// The spinner shows only until the first successful load. Later reloads keep the content
    /// visible even while IsPointsLoading is true.
    /// </summary>
    public bool IsPointsLoadingVisible => IsPointsLoading && !_hasLoadedPoints;
    public bool IsPointsContentVisible => !IsPointsLoadingVisible;
    public bool HasPointsRecentLogs => PointsRecentLogs.Count > 0;
    /// <summary>
    /// The empty-log message is held back while loading, so it does not flash before logs arrive.
    /// </summary>
    public bool IsPointsRecentLogEmptyVisible => !IsPointsLoading && PointsRecentLogs.Count == 0;
    public bool IsPointsRecentPlaceholderVisible => !IsPointsRecentDetailVisible;
    public string PointsRecentLogCountText => PointsRecentLogs.Count > 0
        ? $"{PointsRecentLogs.Count} {T("条记录")}"
        : T("暂无签到记录");
    /// <summary>
    /// The checks run in order of precedence: signing, then disabled, then loading, then already
    /// signed, then the default text.
    /// </summary>
    public string PointsSignButtonText
    {
        get
        {
            if (IsPointsSigning)
            {
                return T("签到中...");
            }

            if (!_pointsSignInEnabled)
            {
                return T("暂未开放");
            }

            return IsPointsLoading ? T("加载中...") : _pointsTodaySigned ? T("今日已签") : T("立即签到");
        }
    }
    /// <summary>
    /// All four conditions must hold; any one of them blocks the sign-in command.
    /// </summary>
    public bool CanSignInPoints => !IsPointsLoading && !IsPointsSigning && !_pointsTodaySigned && _pointsSignInEnabled;
    public bool IsPointsSigningAnimationVisible => IsPointsSigning;
    public bool IsPointsSignButtonTextVisible => !IsPointsSigning;
    public double PointsSignButtonScale => IsPointsSigning ? 1.04 : 1;
    public string PointsConvertHintText => string.Format(T("每 {0} 积分 = 1 元，点击兑换"), PointsConvertPointsPerYuan);
    public string PointsConvertDialogHintText => string.Format(T("请输入要兑换的积分（{0} 积分 = 1 元）"), PointsConvertPointsPerYuan);
    public bool IsPointsConvertEntryVisible => IsPointsContentVisible && _pointsConvertEnabled;
    /// <summary>
    /// Needs the dialog open, no conversion running and a positive number; an input such as "000"
    /// fails the last check.
    /// </summary>
    public bool CanSubmitPointsConvert => IsPointsConvertDialogOpen
        && !IsPointsConverting
        && IsPositiveIntegerText(PointsConvertInput);
    public string PointsConvertSubmitText => IsPointsConverting ? T("提交中...") : T("立即兑换");
    public bool IsPointsConvertInputEnabled => !IsPointsConverting;

    /// <summary>
    /// Cancels the previous load's token first, so a response for a month that has since been left
    /// is abandoned. The isManualRefresh flag controls both the loading flag and the error toast.
    /// </summary>
    private async Task LoadPointsAsync(bool isManualRefresh)
    {
        _pointsLoadCts?.Cancel();
        _pointsLoadCts = new CancellationTokenSource();
        var cancellationToken = _pointsLoadCts.Token;

        await RunOnUiThreadAsync(() =>
        {
            // Background reloads after the first success leave IsPointsLoading false. A first load
            // or a manual refresh turns it on.
            IsPointsLoading = !_hasLoadedPoints || isManualRefresh;
            if (isManualRefresh)
            {
                // A manual refresh clears the old error up front, so a stale message does not stay
                // during the new request.
                PointsErrorText = string.Empty;
            }
        });

        try
        {
            try
            {
                // Requests the displayed month in "yyyy-MM" form. _hasLoadedPoints becomes true
                // only after a successful apply.
                var detail = await _pointsService.GetSignInDetailAsync(_session, FormatPointsMonth(_pointsDisplayMonth), cancellationToken);
                await RunOnUiThreadAsync(() =>
                {
                    ApplyPointsDetail(detail);
                    _hasLoadedPoints = true;
                    PointsErrorText = string.Empty;
                });
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any failure other than cancellation is stored as PointsErrorText. The toast
                // appears only for manual refreshes; background failures show just the error text.
                await RunOnUiThreadAsync(() =>
                {
                    PointsErrorText = FormatExceptionMessage(ex);
                    if (isManualRefresh)
                    {
                        _showToast(PointsErrorText);
                    }
                });
            }
        }
        finally
        {
            // Runs after success, cancellation or failure, so the loading flag is always cleared.
            await RunOnUiThreadAsync(() => IsPointsLoading = false);
        }
    }

    /// <summary>
    /// Guards with CanSignInPoints, calls the service, applies the result locally, then reloads
    /// twice: once now and once after a delay.
    /// </summary>
    private async Task SignInPointsAsync()
    {
        if (!CanSignInPoints)
        {
            // Only the already-signed case gives feedback. Other blocked states, such as loading
            // or disabled, return silently.
            if (_pointsTodaySigned)
            {
                _showToast(FirstNonEmpty(_pointsAlreadySignedText, T("今日已签到，请明天再来")));
            }
            return;
        }

        // Set before the first await, so CanSignInPoints turns false and a second tap is rejected
        // by the guard above.
        IsPointsSigning = true;
        try
        {
            try
            {
                // Uses CancellationToken.None, so starting a page reload (which cancels
                // _pointsLoadCts) cannot abort the sign-in request.
                var result = await _pointsService.SignInAsync(_session, CancellationToken.None);
                await RunOnUiThreadAsync(() =>
                {
                    // Records today so that ApplyPointsDetail keeps the day marked as signed even
                    // if a following detail response still reports TodaySigned as false.
                    _pointsOptimisticSignedDate = DateTime.Today;
                    _pointsTodaySigned = true;
                    ApplyOptimisticPointsSignInBalance(result);
                    // Negative counts from the service are clamped to 0.
                    PointsContinuousSignDays = Math.Max(0, result.ContinuousSignDays);
                    PointsTotalSignDays = Math.Max(0, result.TotalSignDays);
                    PointsStatusText = T("今日已签到，明天继续");
                    RefreshPointsVisualState();
                    var toastText = FirstNonEmpty(result.Message, _pointsSuccessText, T("签到成功，积分已到账"));
                    _showToast(toastText);
                });

                // The immediate reload is awaited. The 900 ms follow-up is fire-and-forget and
                // picks up data the server may not have had on the first pass.
                await LoadPointsAsync(false);
                _ = RefreshPointsAfterSignInDelayAsync();
            }
            catch (Exception ex)
            {
                // On failure only a toast is shown; the signed flags and balance are left
                // unchanged.
                _showToast(FormatExceptionMessage(ex));
            }
        }
        finally
        {
            // Resets the signing flag and raises the button properties that depend on it, whether
            // the call succeeded or failed.
            await RunOnUiThreadAsync(() =>
            {
                IsPointsSigning = false;
                RefreshPointsVisualState();
            });
        }
    }

    /// <summary>
    /// Moves the displayed month by delta; negative values go back without a lower bound. The load
    /// that follows may replace _pointsDisplayMonth with the server's CurrentMonth.
    /// </summary>
    private void ShiftPointsMonth(int delta)
    {
        if (delta > 0 && !CanShowNextPointsMonth)
        {
            return;
        }

        // AddMonths keeps the day, so a first-of-month value stays on the first.
        _pointsDisplayMonth = _pointsDisplayMonth.AddMonths(delta);
        OnPropertyChanged(nameof(PointsMonthDisplayText));
        OnPropertyChanged(nameof(CanShowNextPointsMonth));
        PointsNextMonthCommand.NotifyCanExecuteChanged();
        _ = LoadPointsAsync(false);
    }

    private void OpenPointsConvertDialog()
    {
        if (!_pointsConvertEnabled)
        {
            _showToast(T("积分兑换余额暂未开放"));
            return;
        }

        // The input is cleared before opening, so every dialog session starts empty and
        // CanSubmitPointsConvert starts false.
        PointsConvertInput = string.Empty;
        IsPointsConvertDialogOpen = true;
        SubmitPointsConvertCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanSubmitPointsConvert));
    }

    private void ClosePointsConvertDialog()
    {
        // Closing is refused while a conversion runs, so the dialog and its input stay until the
        // request ends.
        if (IsPointsConverting)
        {
            return;
        }

        IsPointsConvertDialogOpen = false;
        PointsConvertInput = string.Empty;
    }

    /// <summary>
    /// Re-checks CanSubmitPointsConvert, which requires a positive digit string. The validated text
    /// is sent as-is to the service.
    /// </summary>
    private async Task ConvertPointsAsync()
    {
        if (!CanSubmitPointsConvert)
        {
            return;
        }

        IsPointsConverting = true;
        try
        {
            try
            {
                var result = await _pointsService.ConvertAsync(_session, PointsConvertInput, CancellationToken.None);
                await RunOnUiThreadAsync(() =>
                {
                    // Ends any sign-in window before applying the result. Otherwise a conversion,
                    // which lowers the points, would be hidden by SetPointsBalanceFromServer
                    // during the next reload.
                    _pointsBalanceOptimisticUntil = DateTimeOffset.MinValue;
                    // A blank balance in the result keeps the current text; the reload that
                    // follows supplies the real value.
                    if (!string.IsNullOrWhiteSpace(result.PointsBalance))
                    {
                        PointsBalanceText = result.PointsBalance;
                    }
                    IsPointsConvertDialogOpen = false;
                    PointsConvertInput = string.Empty;
                    var balanceAmount = result.BalanceAmount.Trim();
                    // The amount credited is shown only when the result carries a non-blank
                    // amount.
                    var message = string.IsNullOrWhiteSpace(balanceAmount)
                        ? T("兑换成功")
                        : string.Format(T("兑换成功，到账 ¥{0}"), balanceAmount);
                    _showToast(message);
                });

                await LoadPointsAsync(false);
            }
            catch (Exception ex)
            {
                _showToast(FormatExceptionMessage(ex));
            }
        }
        finally
        {
            // Cleared in finally, so the dialog can be closed again after a failure.
            await RunOnUiThreadAsync(() => IsPointsConverting = false);
        }
    }

    /// <summary>
    /// Copies a detail response into view state. The order matters: the month is parsed before
    /// RebuildPointsCalendar, so the grid follows the server's month.
    /// </summary>
    private void ApplyPointsDetail(PointsSignInDetail detail)
    {
        if (detail.TodaySigned)
        {
            _pointsOptimisticSignedDate = DateTime.Today;
        }

        // Today counts as signed if the server says so, or if a local sign-in was recorded today.
        // For example, after a successful sign-in, a lagging detail with TodaySigned false still
        // leaves the flag true. On the next day the dates differ, so the flag follows the server
        // again.
        _pointsTodaySigned = detail.TodaySigned || _pointsOptimisticSignedDate.Date == DateTime.Today;
        SetPointsBalanceFromServer(detail.PointsBalance);
        PointsContinuousSignDays = Math.Max(0, detail.ContinuousSignDays);
        PointsTotalSignDays = Math.Max(0, detail.TotalSignDays);
        // If Settings is missing, sign-in defaults to enabled and conversion to disabled.
        _pointsSignInEnabled = detail.Settings?.SignInEnabled ?? true;
        _pointsConvertEnabled = detail.Settings?.ConvertEnabled ?? false;
        if (!_pointsConvertEnabled)
        {
            // When conversion is turned off, an open dialog closes, unless a conversion is in
            // flight.
            ClosePointsConvertDialogIfNeeded();
        }
        PointsConvertPointsPerYuan = FirstNonEmpty(detail.Settings?.ConvertPointsPerYuan ?? string.Empty, "100");
        // The copy texts fall back to built-in strings when the server sends blank values. They
        // are kept for later toasts and status lines.
        _pointsSuccessText = FirstNonEmpty(detail.Settings?.Copy?.SuccessText ?? string.Empty, T("签到成功，积分已到账"));
        _pointsAlreadySignedText = FirstNonEmpty(detail.Settings?.Copy?.AlreadyText ?? string.Empty, T("今日已签到，请明天再来"));
        _pointsSignInDisabledText = FirstNonEmpty(detail.Settings?.Copy?.DisabledText ?? string.Empty, T("签到功能暂未开放"));
        PointsStatusText = !_pointsSignInEnabled
            ? FirstNonEmpty(_pointsSignInDisabledText, T("签到功能暂未开放"))
            : _pointsTodaySigned ? T("今日已签到，明天继续") : T("今日未签到，点按钮立即领取积分");
        PointsNextRuleText = BuildPointsNextRuleText(detail.NextRule);

        // An unparseable CurrentMonth leaves the displayed month unchanged.
        if (TryParsePointsMonth(detail.CurrentMonth, out var parsedMonth))
        {
            _pointsDisplayMonth = parsedMonth;
        }

        // Dates are normalized to "yyyy-MM-dd", the same key format RebuildPointsCalendar uses.
        // The ordinal set drops duplicates, and blank keys from unparseable dates are skipped.
        var signedDaySet = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in detail.SignedDays ?? Array.Empty<string>())
        {
            var key = NormalizePointsDateKey(value);
            if (!string.IsNullOrWhiteSpace(key))
            {
                signedDaySet.Add(key);
            }
        }

        RebuildPointsCalendar(signedDaySet);

        // Recent logs are replaced wholesale on each apply.
        PointsRecentLogs.Clear();
        foreach (var log in detail.RecentLogs ?? Array.Empty<PointsSignInLog>())
        {
            PointsRecentLogs.Add(new PointsRecentLogViewModel(log));
        }

        // Needed because the fields set above, such as _pointsTodaySigned and
        // _pointsSignInEnabled, raise no notifications themselves.
        RefreshPointsVisualState();
    }

    /// <summary>
    /// Exceptions are swallowed because the caller discards the task, so nothing would observe
    /// them.
    /// </summary>
    private async Task RefreshPointsAfterSignInDelayAsync()
    {
        try
        {
            await Task.Delay(900);
            await LoadPointsAsync(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Picks the largest of three values: the current balance, the balance the service returned,
    /// and the current balance plus the award. For example, current 120, returned "120" (stale) and
    /// award "10" give candidates 120, 120 and 130, so the label shows "130".
    /// </summary>
    private void ApplyOptimisticPointsSignInBalance(PointsSignInResult result)
    {
        var optimisticBalance = FirstNonEmpty(result.PointsBalance, PointsBalanceText);
        if (TryParsePointsLong(PointsBalanceText, out var currentBalance))
        {
            var candidates = new List<long> { currentBalance };
            if (TryParsePointsLong(optimisticBalance, out var parsedBalance))
            {
                candidates.Add(parsedBalance);
            }

            if (!result.AlreadySigned && TryParsePointsLong(result.AwardPoints, out var award) && award > 0)
            {
                candidates.Add(currentBalance + award);
                // The 8-second window opens only when an award was actually added.
                _pointsBalanceOptimisticUntil = DateTimeOffset.UtcNow.AddSeconds(8);
            }

            PointsBalanceText = candidates.Max().ToString(CultureInfo.InvariantCulture);
            return;
        }

        // If the current text is not a number, the returned balance is shown, or the current text
        // if that is blank.
        PointsBalanceText = optimisticBalance;
    }

    /// <summary>
    /// Inside the optimistic window, a server value lower than the local one is ignored. For
    /// example, with local 130 and server 120, the label keeps 130 for up to 8 s, then accepts 120.
    /// Equal or higher values are accepted at any time.
    /// </summary>
    private void SetPointsBalanceFromServer(string value)
    {
        var serverBalance = FirstNonEmpty(value, "0");
        if (DateTimeOffset.UtcNow < _pointsBalanceOptimisticUntil &&
            TryParsePointsLong(serverBalance, out var parsedServerBalance) &&
            TryParsePointsLong(PointsBalanceText, out var localBalance) &&
            parsedServerBalance < localBalance)
        {
            return;
        }

        PointsBalanceText = serverBalance;
    }

    /// <summary>
    /// Builds a Monday-first grid of whole weeks. DayOfWeek counts Sunday as 0, so (0+6)%7 gives 6
    /// leading cells, and a Monday gives 0. A 31-day month starting on Sunday needs 6+31=37 cells,
    /// rounded up to 42 (6 rows). A 28-day month starting on Monday needs exactly 28.
    /// </summary>
    private void RebuildPointsCalendar(ISet<string> signedDays)
    {
        PointsCalendarCells.Clear();
        var today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var monthStart = new DateTime(_pointsDisplayMonth.Year, _pointsDisplayMonth.Month, 1);
        var leadingDays = ((int)monthStart.DayOfWeek + 6) % 7;
        var gridStart = monthStart.AddDays(-leadingDays);
        var daysInMonth = DateTime.DaysInMonth(_pointsDisplayMonth.Year, _pointsDisplayMonth.Month);
        var cellCount = (int)Math.Ceiling((leadingDays + daysInMonth) / 7d) * 7;

        for (var index = 0; index < cellCount; index++)
        {
            var date = gridStart.AddDays(index);
            var key = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Cells from the neighbouring months are flagged so the view can dim them. Their keys
            // can still match signed days.
            var isOutsideMonth = date.Month != _pointsDisplayMonth.Month || date.Year != _pointsDisplayMonth.Year;
            var isWeekend = date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
            PointsCalendarCells.Add(new PointsCalendarCellViewModel(
                date.Day.ToString(CultureInfo.InvariantCulture),
                isOutsideMonth,
                signedDays.Contains(key),
                string.Equals(key, today, StringComparison.Ordinal),
                isWeekend));
        }
    }

    /// <summary>
    /// Raises every derived points property and refreshes the three commands, since much of their
    /// state lives in plain fields.
    /// </summary>
    private void RefreshPointsVisualState()
    {
        OnPropertyChanged(nameof(IsPointsLoadingVisible));
        OnPropertyChanged(nameof(IsPointsContentVisible));
        OnPropertyChanged(nameof(HasPointsRecentLogs));
        OnPropertyChanged(nameof(IsPointsRecentLogEmptyVisible));
        OnPropertyChanged(nameof(IsPointsRecentPlaceholderVisible));
        OnPropertyChanged(nameof(PointsRecentLogCountText));
        OnPropertyChanged(nameof(PointsMonthDisplayText));
        OnPropertyChanged(nameof(CanShowNextPointsMonth));
        OnPropertyChanged(nameof(PointsSignButtonText));
        OnPropertyChanged(nameof(CanSignInPoints));
        OnPropertyChanged(nameof(IsPointsSigningAnimationVisible));
        OnPropertyChanged(nameof(IsPointsSignButtonTextVisible));
        OnPropertyChanged(nameof(PointsSignButtonScale));
        OnPropertyChanged(nameof(PointsConvertHintText));
        OnPropertyChanged(nameof(PointsConvertDialogHintText));
        OnPropertyChanged(nameof(IsPointsConvertEntryVisible));
        PointsSignInCommand?.NotifyCanExecuteChanged();
        PointsPreviousMonthCommand?.NotifyCanExecuteChanged();
        PointsNextMonthCommand?.NotifyCanExecuteChanged();
    }

    private void OpenPointsRecentLogs()
    {
        IsPointsRecentDetailVisible = true;
    }

    /// <summary>
    /// Same as ClosePointsConvertDialog, but does nothing when the dialog is already closed.
    /// </summary>
    private void ClosePointsConvertDialogIfNeeded()
    {
        if (IsPointsConvertDialogOpen && !IsPointsConverting)
        {
            IsPointsConvertDialogOpen = false;
            PointsConvertInput = string.Empty;
        }
    }

    private static string BuildPointsNextRuleText(PointsSignRule nextRule)
    {
        // A missing rule, non-positive days or a blank award all produce the completed-round text.
        if (nextRule is null || nextRule.ContinuousDays <= 0 || string.IsNullOrWhiteSpace(nextRule.AwardPoints))
        {
            return T("已完成本轮连续签到奖励");
        }

        return string.Format(T("再连续签到{0}天，可得{1}积分奖励"), nextRule.ContinuousDays, nextRule.AwardPoints);
    }

    private static bool IsPositiveIntegerText(string value)
    {
        // NumberStyles.None rejects signs, whitespace and separators, so only bare digits parse,
        // and "0" is rejected.
        return long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) && parsed > 0;
    }

    private static bool TryParsePointsLong(string value, out long parsed)
    {
        // Trims and accepts a leading sign, so negative balances parse here.
        return long.TryParse((value ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed);
    }

    private static string FormatPointsMonth(DateTime value)
    {
        return value.ToString("yyyy-MM", CultureInfo.InvariantCulture);
    }

    private static bool TryParsePointsMonth(string value, out DateTime month)
    {
        // Needs an exact "yyyy-MM" match; the result falls on day 1 of that month.
        return DateTime.TryParseExact((value ?? string.Empty).Trim(), "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out month);
    }

    /// <summary>
    /// First tries the first 10 characters, so a date with a time part is cut to its date.
    /// Otherwise the whole string is parsed. An empty result tells the caller to skip the value.
    /// </summary>
    private static string NormalizePointsDateKey(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (normalized.Length >= 10 && DateTime.TryParse(normalized[..10], CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateOnly))
        {
            return dateOnly.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        return DateTime.TryParse(normalized, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : string.Empty;
    }

    public ObservableCollection<PrettyNumberSectionViewModel> PrettyNumberSections { get; } = [];

    /// <summary>
    /// The page is visible only when the selected menu item's Id is "vanity".
    /// </summary>
    public bool IsPrettyNumberPageVisible => SelectedMenuItem?.Id == "vanity";

    /// <summary>
    /// The shop, mine and bills flags all read one field, so at most one section is visible at a
    /// time.
    /// </summary>
    public bool IsPrettyNumberShopSectionVisible => _selectedPrettyNumberSectionId == "shop";

    public bool IsPrettyNumberMineSectionVisible => _selectedPrettyNumberSectionId == "mine";

    /// <summary>
    /// Besides refreshing visuals, this toggles RefreshPrettyNumberCommand's can-execute state.
    /// </summary>
    public bool IsPrettyNumberLoading
    {
        get => _isPrettyNumberLoading;
        private set
        {
            if (SetProperty(ref _isPrettyNumberLoading, value))
            {
                RefreshPrettyNumberCommand?.NotifyCanExecuteChanged();
                RefreshPrettyNumberVisualState();
            }
        }
    }

    public bool IsPrettyNumberShopLoading
    {
        get => _isPrettyNumberShopLoading;
        private set
        {
            if (SetProperty(ref _isPrettyNumberShopLoading, value))
            {
                RefreshPrettyNumberVisualState();
            }
        }
    }

    public bool IsMorePrettyNumberShopLoading
    {
        get => _isMorePrettyNumberShopLoading;
        private set
        {
            if (SetProperty(ref _isMorePrettyNumberShopLoading, value))
            {
                RefreshPrettyNumberVisualState();
            }
        }
    }

    public bool IsPrettyNumberMineLoading
    {
        get => _isPrettyNumberMineLoading;
        private set
        {
            if (SetProperty(ref _isPrettyNumberMineLoading, value))
            {
                RefreshPrettyNumberVisualState();
            }
        }
    }

    public bool IsMorePrettyNumberMineLoading
    {
        get => _isMorePrettyNumberMineLoading;
        private set
        {
            if (SetProperty(ref _isMorePrettyNumberMineLoading, value))
            {
                RefreshPrettyNumberVisualState();
            }
        }
    }

    public bool IsPrettyNumberBillsSectionVisible => _selectedPrettyNumberSectionId == "bills";

    public bool IsPrettyNumberBillsLoading
    {
        get => _isPrettyNumberBillsLoading;
        private set
        {
            if (SetProperty(ref _isPrettyNumberBillsLoading, value))
            {
                RefreshPrettyNumberVisualState();
            }
        }
    }

    public bool IsMorePrettyNumberBillsLoading
    {
        get => _isMorePrettyNumberBillsLoading;
        private set
        {
            if (SetProperty(ref _isMorePrettyNumberBillsLoading, value))
            {
                RefreshPrettyNumberVisualState();
            }
        }
    }

    /// <summary>
    /// Re-evaluates the buy and renew submit commands and both dialog close commands, and updates
    /// the two button labels that depend on this flag.
    /// </summary>
    public bool IsPrettyNumberCreatingOrder
    {
        get => _isPrettyNumberCreatingOrder;
        private set
        {
            if (SetProperty(ref _isPrettyNumberCreatingOrder, value))
            {
                BuyPrettyNumberCommand?.NotifyCanExecuteChanged();
                SubmitPrettyNumberRenewCommand?.NotifyCanExecuteChanged();
                ClosePrettyNumberBuyDialogCommand?.NotifyCanExecuteChanged();
                ClosePrettyNumberRenewDialogCommand?.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(PrettyNumberBuyButtonText));
                OnPropertyChanged(nameof(PrettyNumberRenewSubmitText));
            }
        }
    }

    /// <summary>
    /// Raises IsPrettyNumberKeyboardEnabled because it depends on this flag.
    /// </summary>
    public bool IsPrettyNumberPayDialogOpen
    {
        get => _isPrettyNumberPayDialogOpen;
        private set
        {
            if (SetProperty(ref _isPrettyNumberPayDialogOpen, value))
            {
                OnPropertyChanged(nameof(IsPrettyNumberKeyboardEnabled));
            }
        }
    }

    public bool IsPrettyNumberBuyDialogOpen
    {
        get => _isPrettyNumberBuyDialogOpen;
        private set => SetProperty(ref _isPrettyNumberBuyDialogOpen, value);
    }

    public bool IsPrettyNumberRenewDialogOpen
    {
        get => _isPrettyNumberRenewDialogOpen;
        private set => SetProperty(ref _isPrettyNumberRenewDialogOpen, value);
    }

    /// <summary>
    /// Also affects whether the pay dialog can close, whether the keyboard is enabled and what the
    /// pay action label shows.
    /// </summary>
    public bool IsPrettyNumberPaying
    {
        get => _isPrettyNumberPaying;
        private set
        {
            if (SetProperty(ref _isPrettyNumberPaying, value))
            {
                ClosePrettyNumberPayDialogCommand?.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(IsPrettyNumberKeyboardEnabled));
                OnPropertyChanged(nameof(PrettyNumberPayActionText));
            }
        }
    }

    /// <summary>
    /// Null becomes empty. Each real change starts DebouncePrettyNumberSearchAsync without awaiting
    /// it.
    /// </summary>
    public string PrettyNumberSearchText
    {
        get => _prettyNumberSearchText;
        set
        {
            if (SetProperty(ref _prettyNumberSearchText, value ?? string.Empty))
            {
                _ = DebouncePrettyNumberSearchAsync();
            }
        }
    }

    public string PrettyNumberStatusText
    {
        get => _prettyNumberStatusText;
        private set => SetProperty(ref _prettyNumberStatusText, value);
    }

    public string PrettyNumberPayStatusText
    {
        get => _prettyNumberPayStatusText;
        private set
        {
            if (SetProperty(ref _prettyNumberPayStatusText, value))
            {
                OnPropertyChanged(nameof(IsPrettyNumberPayStatusVisible));
            }
        }
    }

    /// <summary>
    /// Clears the old item's IsSelected before assigning, then marks the new item. The price
    /// options are rebuilt for the newly selected item.
    /// </summary>
    public PrettyNumberShopItemViewModel? SelectedPrettyNumberShopItem
    {
        get => _selectedPrettyNumberShopItem;
        private set
        {
            if (_selectedPrettyNumberShopItem is not null)
            {
                _selectedPrettyNumberShopItem.IsSelected = false;
            }

            if (SetProperty(ref _selectedPrettyNumberShopItem, value))
            {
                if (_selectedPrettyNumberShopItem is not null)
                {
                    _selectedPrettyNumberShopItem.IsSelected = true;
                }

                RebuildPrettyNumberPriceOptions();
                RefreshPrettyNumberVisualState();
            }
        }
    }

    /// <summary>
    /// Same selection pattern as the shop item, but no options are rebuilt.
    /// </summary>
    public PrettyNumberPriceOptionViewModel? SelectedPrettyNumberPriceOption
    {
        get => _selectedPrettyNumberPriceOption;
        private set
        {
            if (_selectedPrettyNumberPriceOption is not null)
            {
                _selectedPrettyNumberPriceOption.IsSelected = false;
            }

            if (SetProperty(ref _selectedPrettyNumberPriceOption, value))
            {
                if (_selectedPrettyNumberPriceOption is not null)
                {
                    _selectedPrettyNumberPriceOption.IsSelected = true;
                }

                RefreshPrettyNumberVisualState();
            }
        }
    }

    /// <summary>
    /// Uses the same selection pattern; a change re-evaluates whether renewal can be submitted.
    /// </summary>
    public PrettyNumberDurationOptionViewModel? SelectedPrettyNumberRenewDuration
    {
        get => _selectedPrettyNumberRenewDuration;
        private set
        {
            if (_selectedPrettyNumberRenewDuration is not null)
            {
                _selectedPrettyNumberRenewDuration.IsSelected = false;
            }

            if (SetProperty(ref _selectedPrettyNumberRenewDuration, value))
            {
                if (_selectedPrettyNumberRenewDuration is not null)
                {
                    _selectedPrettyNumberRenewDuration.IsSelected = true;
                }

                SubmitPrettyNumberRenewCommand?.NotifyCanExecuteChanged();
            }
        }
    }

    public ObservableCollection<PrettyNumberTagFilterViewModel> PrettyNumberTags { get; } = [];

    public ObservableCollection<PrettyNumberShopItemViewModel> PrettyNumberShopItems { get; } = [];

    public ObservableCollection<PrettyNumberPriceOptionViewModel> PrettyNumberPriceOptions { get; } = [];

    public ObservableCollection<PrettyNumberMineItemViewModel> PrettyNumberMineItems { get; } = [];

    public ObservableCollection<PrettyNumberBillItemViewModel> PrettyNumberBills { get; } = [];

    public ObservableCollection<PrettyNumberDurationOptionViewModel> PrettyNumberRenewDurationOptions { get; } = [];

    /// <summary>
    /// Shows a prompt text while no shop item is selected.
    /// </summary>
    public string PrettyNumberSelectedTitle => SelectedPrettyNumberShopItem is not null
        ? SelectedPrettyNumberShopItem.TitleText
        : T("选择一个靓号查看详情");

    /// <summary>
    /// The null! initializer means these commands hold null until they are assigned, which is why
    /// the setters above call them with ?.
    /// </summary>
    public AsyncRelayCommand RefreshPrettyNumberCommand { get; private set; } = null!;

    public AsyncRelayCommand SearchPrettyNumberCommand { get; private set; } = null!;

    public RelayCommand SelectPrettyNumberTagCommand { get; private set; } = null!;

    public RelayCommand SelectPrettyNumberShopItemCommand { get; private set; } = null!;

    public RelayCommand SelectPrettyNumberPriceCommand { get; private set; } = null!;

    public RelayCommand SelectPrettyNumberSectionCommand { get; private set; } = null!;

    public RelayCommand OpenPrettyNumberBuyDialogCommand { get; private set; } = null!;

    public RelayCommand ClosePrettyNumberBuyDialogCommand { get; private set; } = null!;

    public AsyncRelayCommand BuyPrettyNumberCommand { get; private set; } = null!;

    public RelayCommand OpenPrettyNumberRenewDialogCommand { get; private set; } = null!;

    public RelayCommand ClosePrettyNumberRenewDialogCommand { get; private set; } = null!;

    public RelayCommand SelectPrettyNumberRenewDurationCommand { get; private set; } = null!;

    public AsyncRelayCommand SubmitPrettyNumberRenewCommand { get; private set; } = null!;

    public RelayCommand ClosePrettyNumberPayDialogCommand { get; private set; } = null!;

    public RelayCommand PrettyNumberPayDigitCommand { get; private set; } = null!;

    public RelayCommand PrettyNumberPayDeleteCommand { get; private set; } = null!;
}
