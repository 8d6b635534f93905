/*
 * Runs the pretty-number screen of the shell. It loads config, tag and duration metadata in
 * parallel, then pages in three lists: the shop, the user's own numbers, and bills. It also
 * exposes the computed text and visibility values the view binds to, and drives the buy and renew
 * dialogs that end in CreatePrettyNumberOrderAsync. The loaders share per-list state: page
 * counters, has-more flags, loading flags and cancellation sources. The metadata step must run
 * before the shop page, because the config decides whether the shop loads at all and the tags
 * decide its filter.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.PrettyNumbers;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// With no shop item selected, the number falls back to the fixed text "888888" and the
    /// description and tag to localized placeholders.
    /// </summary>
    public string PrettyNumberSelectedNumber => SelectedPrettyNumberShopItem?.NumberText ?? "888888";
    public string PrettyNumberSelectedDescription => SelectedPrettyNumberShopItem?.DescriptionText ?? T("左侧选择号码后，可查看价格与购买信息。");
    public string PrettyNumberSelectedTag => SelectedPrettyNumberShopItem?.TagName ?? T("靓号商城");
    public string PrettyNumberSelectedPriceText => SelectedPrettyNumberPriceOption?.PriceText ?? T("请选择使用时长");
    public string PrettyNumberBuyDurationText => SelectedPrettyNumberPriceOption?.DurationName ?? T("请选择使用时长");
    /// <summary>
    /// Unlike the neighbouring captions, the empty buy price is the literal "¥0.00" and does not go
    /// through T.
    /// </summary>
    public string PrettyNumberBuyPriceText => SelectedPrettyNumberPriceOption?.PriceText ?? "¥0.00";
    public string PrettyNumberBuyOriginalPriceText => SelectedPrettyNumberPriceOption?.OriginalPriceLabel ?? T("暂无原价");
    public string PrettyNumberBuyDiscountText => SelectedPrettyNumberPriceOption?.DiscountText ?? T("暂无优惠");
    /// <summary>
    /// Comparing with true makes a missing price option count as hidden, not as null.
    /// </summary>
    public bool IsPrettyNumberBuyOriginalPriceVisible => SelectedPrettyNumberPriceOption?.HasOriginalPrice == true;
    public bool IsPrettyNumberBuyDiscountVisible => SelectedPrettyNumberPriceOption?.HasDiscount == true;
    public string PrettyNumberBuyButtonText => IsPrettyNumberCreatingOrder ? T("创建订单中...") : T("立即购买");
    public string PrettyNumberRenewSubmitText => IsPrettyNumberCreatingOrder ? T("创建订单中...") : T("确认续费");
    /// <summary>
    /// Buying needs no order in flight, a selected item flagged CanBuy, and a chosen price option.
    /// BuyPrettyNumberAsync checks this again before creating the order.
    /// </summary>
    public bool CanBuySelectedPrettyNumber => !IsPrettyNumberCreatingOrder && SelectedPrettyNumberShopItem?.CanBuy == true && SelectedPrettyNumberPriceOption is not null;
    public bool HasPrettyNumberShopItems => PrettyNumberShopItems.Count > 0;
    public bool HasPrettyNumberMineItems => PrettyNumberMineItems.Count > 0;
    public bool HasPrettyNumberBills => PrettyNumberBills.Count > 0;
    public bool IsPrettyNumberContentVisible => !IsPrettyNumberLoading;
    /// <summary>
    /// An empty-list placeholder appears only when no reset load is running for that list, so an
    /// empty collection during the first fetch shows no empty state.
    /// </summary>
    public bool IsPrettyNumberShopEmptyVisible => !IsPrettyNumberShopLoading && PrettyNumberShopItems.Count == 0;
    public bool IsPrettyNumberMineEmptyVisible => !IsPrettyNumberMineLoading && PrettyNumberMineItems.Count == 0;
    public bool IsPrettyNumberBillsEmptyVisible => !IsPrettyNumberBillsLoading && PrettyNumberBills.Count == 0;
    public bool IsMorePrettyNumberShopLoadingVisible => IsMorePrettyNumberShopLoading;
    public bool IsMorePrettyNumberMineLoadingVisible => IsMorePrettyNumberMineLoading;
    public bool IsMorePrettyNumberBillsLoadingVisible => IsMorePrettyNumberBillsLoading;
    /// <summary>
    /// Whitespace-only status text counts as no status and keeps the line hidden.
    /// </summary>
    public bool IsPrettyNumberPayStatusVisible => !string.IsNullOrWhiteSpace(PrettyNumberPayStatusText);
    /// <summary>
    /// The keypad accepts digits only while the pay dialog is open and no payment request is
    /// running, so the entered password cannot change mid-payment.
    /// </summary>
    public bool IsPrettyNumberKeyboardEnabled => IsPrettyNumberPayDialogOpen && !IsPrettyNumberPaying;
    /// <summary>
    /// While an order is pending, the pay dialog's title, number, amount and subtitle come from
    /// that order. Otherwise they fall back to the current selection or to defaults, with the
    /// amount defaulting to "0.00" before formatting.
    /// </summary>
    public string PrettyNumberPayTitle => _pendingPrettyNumberOrder is not null ? _pendingPrettyNumberOrder.ActionText + T("靓号") : T("支付靓号订单");
    public string PrettyNumberPayNumberText => _pendingPrettyNumberOrder is not null ? _pendingPrettyNumberOrder.Number : PrettyNumberSelectedNumber;
    public string PrettyNumberPayAmountText => FormatWalletCurrency(_pendingPrettyNumberOrder?.Amount ?? "0.00");
    public string PrettyNumberPaySubtitle => _pendingPrettyNumberOrder is not null
        ? _pendingPrettyNumberOrder.DurationName + " · " + FormatPrettyNumberPayDeadline(_pendingPrettyNumberOrder.PayDeadline)
        : T("输入支付密码完成支付");
    public string PrettyNumberPayActionText => IsPrettyNumberPaying ? T("支付中...") : T("输入6位支付密码");
    /// <summary>
    /// Six mask slots: slot n shows a dot once the input has at least n characters. For example,
    /// with 3 characters slots 1 to 3 show dots and slots 4 to 6 stay empty.
    /// </summary>
    public string PrettyNumberPayMask1 => _prettyNumberPayPasswordInput.Length >= 1 ? "●" : string.Empty;
    public string PrettyNumberPayMask2 => _prettyNumberPayPasswordInput.Length >= 2 ? "●" : string.Empty;
    public string PrettyNumberPayMask3 => _prettyNumberPayPasswordInput.Length >= 3 ? "●" : string.Empty;
    public string PrettyNumberPayMask4 => _prettyNumberPayPasswordInput.Length >= 4 ? "●" : string.Empty;
    public string PrettyNumberPayMask5 => _prettyNumberPayPasswordInput.Length >= 5 ? "●" : string.Empty;
    public string PrettyNumberPayMask6 => _prettyNumberPayPasswordInput.Length >= 6 ? "●" : string.Empty;

    /// <summary>
    /// Load-more is skipped when the last page reported no more data, or when a reset or another
    /// load-more for the same list is already running, so repeated scroll triggers cannot request
    /// one page twice. It passes no token, so a new full reload does not cancel it.
    /// </summary>
    public async Task LoadMorePrettyNumberShopAsync()
    {
        if (!_hasMorePrettyNumberShop || IsPrettyNumberShopLoading || IsMorePrettyNumberShopLoading)
        {
            return;
        }

        await LoadPrettyNumberShopPageAsync(false, CancellationToken.None);
    }

    public async Task LoadMorePrettyNumberMineAsync()
    {
        if (!_hasMorePrettyNumberMine || IsPrettyNumberMineLoading || IsMorePrettyNumberMineLoading)
        {
            return;
        }

        await LoadPrettyNumberMinePageAsync(false, CancellationToken.None);
    }

    public async Task LoadMorePrettyNumberBillsAsync()
    {
        if (!_hasMorePrettyNumberBills || IsPrettyNumberBillsLoading || IsMorePrettyNumberBillsLoading)
        {
            return;
        }

        await LoadPrettyNumberBillsPageAsync(false, CancellationToken.None);
    }

    /// <summary>
    /// Cancelling the previous source makes an older full load's pending service calls end with
    /// OperationCanceledException, which is swallowed below. Only the newest run then applies its
    /// results.
    /// </summary>
    private async Task LoadPrettyNumbersAsync(bool isManualRefresh)
    {
        _prettyNumberLoadCts?.Cancel();
        _prettyNumberLoadCts = new CancellationTokenSource();
        var cancellationToken = _prettyNumberLoadCts.Token;

        await RunOnUiThreadAsync(() =>
        {
            // The blocking loading state, which hides content through
            // IsPrettyNumberContentVisible, is used only on the first load or a manual refresh.
            // Later automatic reloads keep the current content on screen.
            IsPrettyNumberLoading = !_hasLoadedPrettyNumbers || isManualRefresh;
            PrettyNumberStatusText = T("正在加载靓号商城");
        });

        try
        {
            // The three metadata requests run concurrently. If any of them fails, WhenAll throws
            // and none of the results are applied. After WhenAll, reading .Result cannot block,
            // because every task has finished.
            var configTask = _prettyNumberService.GetConfigAsync(_session, cancellationToken);
            var tagsTask = _prettyNumberService.GetTagsAsync(_session, cancellationToken);
            var durationsTask = _prettyNumberService.GetDurationsAsync(_session, cancellationToken);
            await Task.WhenAll(configTask, tagsTask, durationsTask);

            await RunOnUiThreadAsync(() =>
            {
                // Config goes first because it sets _isPrettyNumberShopEnabled, which gates the
                // shop page load below. The tags settle _selectedPrettyNumberTagId, which filters
                // that load.
                ApplyPrettyNumberConfig(configTask.Result);
                ApplyPrettyNumberTags(tagsTask.Result);
                ApplyPrettyNumberDurations(durationsTask.Result);
                _hasLoadedPrettyNumbers = true;
            });

            // The lists load one after another with the shared token. Each page method catches its
            // own errors and toasts them, so one failing list does not stop the next.
            await LoadPrettyNumberShopPageAsync(true, cancellationToken);
            await LoadPrettyNumberMinePageAsync(true, cancellationToken);
            await LoadPrettyNumberBillsPageAsync(true, cancellationToken);
            await RunOnUiThreadAsync(() => PrettyNumberStatusText = T("靓号商城已就绪"));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // A failure is always stored as the status text, but it is toasted only on a manual
            // refresh, so background reloads fail quietly.
            await RunOnUiThreadAsync(() =>
            {
                PrettyNumberStatusText = FormatExceptionMessage(exception);
                if (isManualRefresh)
                {
                    _showToast(PrettyNumberStatusText);
                }
            });
        }
        finally
        {
            // The loading flag is cleared on every exit path, including cancellation and errors.
            await RunOnUiThreadAsync(() => IsPrettyNumberLoading = false);
        }
    }

    private async Task RefreshPrettyNumberAsync()
    {
        await LoadPrettyNumbersAsync(true);
    }

    /// <summary>
    /// Search reloads only the shop list from page 1, keeping the loaded metadata, and uses no
    /// cancellation token.
    /// </summary>
    private async Task SearchPrettyNumberAsync()
    {
        await LoadPrettyNumberShopPageAsync(true, CancellationToken.None);
    }

    /// <summary>
    /// The ids "shop", "mine" and "bills" are the values SelectPrettyNumberSection compares
    /// ordinally. Marking selection afterwards highlights whichever tab matches the stored id.
    /// </summary>
    private void InitializePrettyNumberSections()
    {
        PrettyNumberSections.Clear();
        PrettyNumberSections.Add(new PrettyNumberSectionViewModel("shop", T("购买靓号")));
        PrettyNumberSections.Add(new PrettyNumberSectionViewModel("mine", T("我的靓号")));
        PrettyNumberSections.Add(new PrettyNumberSectionViewModel("bills", T("靓号账单")));
        ApplyPrettyNumberSectionSelection();
    }

    /// <summary>
    /// Non-section parameters and re-selecting the current section are ignored. Switching to mine
    /// or bills starts a first-page load only when that list is empty and not already loading. The
    /// load is fire-and-forget because the page method handles its own errors.
    /// </summary>
    private void SelectPrettyNumberSection(object? parameter)
    {
        if (parameter is not PrettyNumberSectionViewModel section || string.Equals(_selectedPrettyNumberSectionId, section.Id, StringComparison.Ordinal))
        {
            return;
        }

        _selectedPrettyNumberSectionId = section.Id;
        ApplyPrettyNumberSectionSelection();
        RefreshPrettyNumberVisualState();

        if (string.Equals(section.Id, "mine", StringComparison.Ordinal) && PrettyNumberMineItems.Count == 0 && !IsPrettyNumberMineLoading)
        {
            _ = LoadPrettyNumberMinePageAsync(true, CancellationToken.None);
            return;
        }

        if (string.Equals(section.Id, "bills", StringComparison.Ordinal) && PrettyNumberBills.Count == 0 && !IsPrettyNumberBillsLoading)
        {
            _ = LoadPrettyNumberBillsPageAsync(true, CancellationToken.None);
        }
    }

    /// <summary>
    /// Every tab whose id matches ordinally is selected. If the stored id matches none, all tabs
    /// end up unselected.
    /// </summary>
    private void ApplyPrettyNumberSectionSelection()
    {
        foreach (var section in PrettyNumberSections)
        {
            section.IsSelected = string.Equals(section.Id, _selectedPrettyNumberSectionId, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Each call cancels the previous pending delay, so only the last keystroke within 420 ms
    /// triggers a reload. The page-visibility check comes after the delay, so typing and then
    /// leaving the page sends no request. The same token is passed to the load, so a newer
    /// keystroke also cancels an in-flight search.
    /// </summary>
    private async Task DebouncePrettyNumberSearchAsync()
    {
        _prettyNumberSearchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _prettyNumberSearchCts = cts;

        try
        {
            await Task.Delay(420, cts.Token);
            if (IsPrettyNumberPageVisible)
            {
                await LoadPrettyNumberShopPageAsync(true, cts.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The shop is skipped only when it is disabled and the list is empty. Existing items can still
    /// be reloaded or paged after the shop is disabled.
    /// </summary>
    private async Task LoadPrettyNumberShopPageAsync(bool reset, CancellationToken cancellationToken)
    {
        if (!_isPrettyNumberShopEnabled && PrettyNumberShopItems.Count == 0)
        {
            return;
        }

        await RunOnUiThreadAsync(() =>
        {
            // A reset restarts at page 1 under the main loading flag. Paging sets the separate
            // load-more flag, which drives the bottom spinner and the load-more guard.
            if (reset)
            {
                _prettyNumberShopPage = 1;
                IsPrettyNumberShopLoading = true;
            }
            else
            {
                IsMorePrettyNumberShopLoading = true;
            }
        });

        try
        {
            // The page number is captured before the await so the fallback below uses the page
            // actually requested. The shop uses a page size of 30 and sends the selected tag id
            // and search text.
            var requestedPage = _prettyNumberShopPage;
            var page = await _prettyNumberService.GetShopPageAsync(
                _session,
                requestedPage,
                30,
                _selectedPrettyNumberTagId,
                PrettyNumberSearchText,
                cancellationToken);
            // A null item array or null entries are tolerated, and missing page info is replaced
            // with PaginationInfo.Empty.
            var items = (page.Items ?? Array.Empty<PrettyNumberShopItem>())
                .Where(item => item is not null)
                .ToArray();
            var pageInfo = page.PageInfo ?? PaginationInfo.Empty;

            await RunOnUiThreadAsync(() =>
            {
                // A reset also clears the selected item, so the selection never refers to a row
                // that was removed from the list.
                if (reset)
                {
                    PrettyNumberShopItems.Clear();
                    SelectedPrettyNumberShopItem = null;
                }

                foreach (var item in items)
                {
                    PrettyNumberShopItems.Add(new PrettyNumberShopItemViewModel(item));
                }

                // HasMore decides from the page info and the received item count. The next page is
                // the server-reported page if positive, else the requested one, at least 1, plus
                // one. For example: requested 3, server reports 0, next is 4; server reports 5,
                // next is 6.
                _hasMorePrettyNumberShop = pageInfo.HasMore(items.Length);
                _prettyNumberShopPage = Math.Max(1, pageInfo.Page > 0 ? pageInfo.Page : requestedPage) + 1;
                RefreshPrettyNumberVisualState();
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Shop errors always update the status text and show a toast, unlike errors in the
            // full reload.
            await RunOnUiThreadAsync(() =>
            {
                PrettyNumberStatusText = FormatExceptionMessage(exception);
                _showToast(PrettyNumberStatusText);
            });
        }
        finally
        {
            // Both flags are cleared whichever one was set, so neither can stay stuck after an
            // error or cancellation.
            await RunOnUiThreadAsync(() =>
            {
                IsPrettyNumberShopLoading = false;
                IsMorePrettyNumberShopLoading = false;
            });
        }
    }

    /// <summary>
    /// Same paging flow as the shop, but with no enable gate, no filters and a page size of 20.
    /// Errors are only toasted and leave the status text unchanged.
    /// </summary>
    private async Task LoadPrettyNumberMinePageAsync(bool reset, CancellationToken cancellationToken)
    {
        await RunOnUiThreadAsync(() =>
        {
            if (reset)
            {
                _prettyNumberMinePage = 1;
                IsPrettyNumberMineLoading = true;
            }
            else
            {
                IsMorePrettyNumberMineLoading = true;
            }
        });

        try
        {
            var requestedPage = _prettyNumberMinePage;
            var page = await _prettyNumberService.GetMinePageAsync(_session, requestedPage, 20, cancellationToken);
            var items = (page.Items ?? Array.Empty<PrettyNumberMineItem>())
                .Where(item => item is not null)
                .ToArray();
            var pageInfo = page.PageInfo ?? PaginationInfo.Empty;

            await RunOnUiThreadAsync(() =>
            {
                if (reset)
                {
                    PrettyNumberMineItems.Clear();
                }

                foreach (var item in items)
                {
                    PrettyNumberMineItems.Add(new PrettyNumberMineItemViewModel(item));
                }

                _hasMorePrettyNumberMine = pageInfo.HasMore(items.Length);
                _prettyNumberMinePage = Math.Max(1, pageInfo.Page > 0 ? pageInfo.Page : requestedPage) + 1;
                RefreshPrettyNumberVisualState();
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            await RunOnUiThreadAsync(() => _showToast(FormatExceptionMessage(exception)));
        }
        finally
        {
            await RunOnUiThreadAsync(() =>
            {
                IsPrettyNumberMineLoading = false;
                IsMorePrettyNumberMineLoading = false;
            });
        }
    }

    /// <summary>
    /// Bills follow the same flow as owned numbers: page size 20, errors toasted, the page counter
    /// advanced from the reported or requested page.
    /// </summary>
    private async Task LoadPrettyNumberBillsPageAsync(bool reset, CancellationToken cancellationToken)
    {
        await RunOnUiThreadAsync(() =>
        {
            if (reset)
            {
                _prettyNumberBillsPage = 1;
                IsPrettyNumberBillsLoading = true;
            }
            else
            {
                IsMorePrettyNumberBillsLoading = true;
            }
        });

        try
        {
            var requestedPage = _prettyNumberBillsPage;
            var page = await _prettyNumberService.GetBillsPageAsync(_session, requestedPage, 20, cancellationToken);
            var items = (page.Items ?? Array.Empty<PrettyNumberBillItem>())
                .Where(item => item is not null)
                .ToArray();
            var pageInfo = page.PageInfo ?? PaginationInfo.Empty;

            await RunOnUiThreadAsync(() =>
            {
                if (reset)
                {
                    PrettyNumberBills.Clear();
                }

                foreach (var item in items)
                {
                    PrettyNumberBills.Add(new PrettyNumberBillItemViewModel(item));
                }

                _hasMorePrettyNumberBills = pageInfo.HasMore(items.Length);
                _prettyNumberBillsPage = Math.Max(1, pageInfo.Page > 0 ? pageInfo.Page : requestedPage) + 1;
                RefreshPrettyNumberVisualState();
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            await RunOnUiThreadAsync(() => _showToast(FormatExceptionMessage(exception)));
        }
        finally
        {
            await RunOnUiThreadAsync(() =>
            {
                IsPrettyNumberBillsLoading = false;
                IsMorePrettyNumberBillsLoading = false;
            });
        }
    }

    /// <summary>
    /// The shop counts as enabled only when both the global and the shop flags are set.
    /// ReserveSeconds is clamped at 0, so a negative value shows as 0. On success,
    /// LoadPrettyNumbersAsync later replaces this status with the ready text.
    /// </summary>
    private void ApplyPrettyNumberConfig(PrettyNumberConfig config)
    {
        _isPrettyNumberShopEnabled = config.Enabled && config.ShopEnabled;
        PrettyNumberStatusText = _isPrettyNumberShopEnabled
            ? string.Format(T("订单保留 {0} 秒，请及时完成支付"), Math.Max(0, config.ReserveSeconds))
            : T("靓号商城暂未开放");
    }

    /// <summary>
    /// Rebuilds the filter chips while keeping the previous choice. The leading "all" chip has an
    /// empty id and is selected when no tag was chosen. The remaining chips are sorted by Sort and
    /// matched to the previous id ordinally.
    /// </summary>
    private void ApplyPrettyNumberTags(IReadOnlyList<PrettyNumberTag> tags)
    {
        var previousSelectedTagId = _selectedPrettyNumberTagId;
        PrettyNumberTags.Clear();
        PrettyNumberTags.Add(new PrettyNumberTagFilterViewModel(string.Empty, T("全部"), "#2384FF", string.IsNullOrWhiteSpace(previousSelectedTagId)));

        var hasSelection = string.IsNullOrWhiteSpace(previousSelectedTagId);
        foreach (var tag in (tags ?? Array.Empty<PrettyNumberTag>())
                     .Where(item => item is not null)
                     .OrderBy(item => item.Sort))
        {
            var isSelected = string.Equals(tag.Id, previousSelectedTagId, StringComparison.Ordinal);
            var chip = new PrettyNumberTagFilterViewModel(tag.Id, tag.Name, tag.Color, isSelected);
            PrettyNumberTags.Add(chip);
            hasSelection |= chip.IsSelected;
        }

        // If the previously chosen tag no longer exists, selection falls back to the "all" chip
        // and the id is cleared, so the next shop query is not filtered by a vanished tag.
        if (!hasSelection)
        {
            _selectedPrettyNumberTagId = string.Empty;
            PrettyNumberTags[0].IsSelected = true;
        }
    }

    /// <summary>
    /// Only durations with Status 1 are kept, sorted by Sort. The renew options are then rebuilt
    /// from this filtered set.
    /// </summary>
    private void ApplyPrettyNumberDurations(IReadOnlyList<PrettyNumberDuration> durations)
    {
        _prettyNumberDurations = (durations ?? Array.Empty<PrettyNumberDuration>())
            .Where(item => item is not null)
            .Where(item => item.Status == 1)
            .OrderBy(item => item.Sort)
            .ToArray();
        RebuildPrettyNumberRenewDurationOptions();
    }

    /// <summary>
    /// Choosing the already selected tag does nothing. Otherwise chips are marked by reference
    /// identity and the shop reloads from page 1 in the background.
    /// </summary>
    private void SelectPrettyNumberTag(object? parameter)
    {
        if (parameter is not PrettyNumberTagFilterViewModel tag)
        {
            return;
        }

        if (string.Equals(_selectedPrettyNumberTagId, tag.Id, StringComparison.Ordinal))
        {
            return;
        }

        _selectedPrettyNumberTagId = tag.Id;
        foreach (var item in PrettyNumberTags)
        {
            item.IsSelected = ReferenceEquals(item, tag);
        }

        _ = LoadPrettyNumberShopPageAsync(true, CancellationToken.None);
    }

    /// <summary>
    /// Parameters of any other type are ignored and the current selection is kept.
    /// </summary>
    private void SelectPrettyNumberShopItem(object? parameter)
    {
        if (parameter is PrettyNumberShopItemViewModel item)
        {
            SelectedPrettyNumberShopItem = item;
        }
    }

    private void SelectPrettyNumberPrice(object? parameter)
    {
        if (parameter is PrettyNumberPriceOptionViewModel option)
        {
            SelectedPrettyNumberPriceOption = option;
        }
    }

    /// <summary>
    /// An item that cannot be bought gets a toast and never opens the dialog. A buyable one becomes
    /// the selection before the dialog shows.
    /// </summary>
    private void OpenPrettyNumberBuyDialog(object? parameter)
    {
        if (parameter is not PrettyNumberShopItemViewModel item)
        {
            return;
        }

        if (!item.CanBuy)
        {
            _showToast(T("该靓号暂不可购买"));
            return;
        }

        SelectedPrettyNumberShopItem = item;
        IsPrettyNumberBuyDialogOpen = true;
        RefreshPrettyNumberVisualState();
    }

    /// <summary>
    /// Closing is refused while an order is being created, so the dialog cannot disappear under an
    /// in-flight request.
    /// </summary>
    private void ClosePrettyNumberBuyDialog()
    {
        if (IsPrettyNumberCreatingOrder)
        {
            return;
        }

        IsPrettyNumberBuyDialogOpen = false;
    }

    /// <summary>
    /// The explicit null checks repeat what CanBuySelectedPrettyNumber implies, which lets the
    /// compiler treat both values as non-null below. A purchase is sent as order kind 1; renewal
    /// uses 2.
    /// </summary>
    private async Task BuyPrettyNumberAsync()
    {
        if (!CanBuySelectedPrettyNumber || SelectedPrettyNumberShopItem is null || SelectedPrettyNumberPriceOption is null)
        {
            _showToast(T("请选择靓号和使用时长"));
            return;
        }

        await CreatePrettyNumberOrderAsync(
            SelectedPrettyNumberShopItem.Id,
            SelectedPrettyNumberPriceOption.DurationId,
            1,
            T("购买靓号") + " " + SelectedPrettyNumberShopItem.NumberText);
    }

    /// <summary>
    /// Only renewable owned numbers open the dialog. The renew options are rebuilt before opening,
    /// and the submit command is told to re-evaluate whether it can run.
    /// </summary>
    private void OpenPrettyNumberRenewDialog(object? parameter)
    {
        if (parameter is not PrettyNumberMineItemViewModel item || !item.CanRenew)
        {
            return;
        }

        _selectedPrettyNumberMineForRenew = item;
        RebuildPrettyNumberRenewDurationOptions();
        IsPrettyNumberRenewDialogOpen = true;
        SubmitPrettyNumberRenewCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Closing clears the remembered number and duration so the next renew starts with nothing
    /// selected. Like the buy dialog, it refuses to close while an order is being created.
    /// </summary>
    private void ClosePrettyNumberRenewDialog()
    {
        if (IsPrettyNumberCreatingOrder)
        {
            return;
        }

        IsPrettyNumberRenewDialogOpen = false;
        _selectedPrettyNumberMineForRenew = null;
        SelectedPrettyNumberRenewDuration = null;
    }

    private void SelectPrettyNumberRenewDuration(object? parameter)
    {
        if (parameter is PrettyNumberDurationOptionViewModel option)
        {
            SelectedPrettyNumberRenewDuration = option;
        }
    }

    /// <summary>
    /// Submission needs a remembered number, a chosen duration and no order in flight.
    /// </summary>
    private async Task SubmitPrettyNumberRenewAsync()
    {
        if (_selectedPrettyNumberMineForRenew is null || SelectedPrettyNumberRenewDuration is null || IsPrettyNumberCreatingOrder)
        {
            return;
        }

        await CreatePrettyNumberOrderAsync(
            _selectedPrettyNumberMineForRenew.Id,
            SelectedPrettyNumberRenewDuration.DurationId,
            2,
            T("续费靓号") + " " + _selectedPrettyNumberMineForRenew.NumberText);
        // The dialog closes only after the order call returns; if that call throws, this line is
        // not reached. Closing here bypasses ClosePrettyNumberRenewDialog, so the remembered
        // number and duration are kept.
        IsPrettyNumberRenewDialogOpen = false;
    }
}
