/*
 * Shows a window listing the session's wallet orders, either recharges or withdrawals depending on
 * the constructor flag. LoadAsync fetches the first page of up to 50 orders from the wallet
 * service, maps each into a WalletOrderRow and binds the rows to the list, reporting progress and
 * errors in the status text. A load runs when the window opens, on refresh, and again after an
 * order detail dialog closes. The _loading flag drops overlapping loads instead of queuing them.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Wallet;

namespace QuadaLio.Views;

public partial class WalletOrderHistoryWindow : Window
{
    private readonly bool _isRecharge;
    private readonly WalletService? _service;
    private readonly LoginSession? _session;
    /// <summary>
    /// True while LoadAsync runs, so a refresh click during a load returns at once instead of
    /// sending a second request.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// This constructor leaves the service and session null, so loading and opening details both do
    /// nothing.
    /// </summary>
    public WalletOrderHistoryWindow()
    {
        InitializeComponent();
    }

    public WalletOrderHistoryWindow(bool isRecharge, WalletService? service, LoginSession? session)
        : this()
    {
        _isRecharge = isRecharge;
        _service = service;
        _session = session;

        Title = isRecharge ? "充值记录" : "提现记录";
        TitleText.Text = Title;

        // The first load waits for the Opened event rather than running inside the constructor.
        Opened += async (_, _) =>
        {
            await LoadAsync();
        };
    }

    private async void OnRefresh(object? sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async void OnOpenOrderDetail(object? sender, RoutedEventArgs e)
    {
        // The clicked button's Tag must hold the row; buttons without a WalletOrderRow tag are
        // ignored.
        if (_service is null || _session is null ||
            sender is not Button button ||
            button.Tag is not WalletOrderRow row)
        {
            return;
        }

        // Awaiting the modal dialog delays the reload until the detail window closes.
        await new WalletOrderDetailWindow(_isRecharge, row.OrderId, _service, _session).ShowDialog(this);
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (_loading || _service is null || _session is null)
        {
            return;
        }

        _loading = true;
        StatusText.Text = "正在加载记录...";

        try
        {
            // The request always asks for page 1 with size 50, so orders past the fiftieth are not
            // listed.
            var rows = _isRecharge
                ? (await _service.GetRechargeOrdersAsync(_session, 1, 50, CancellationToken.None)).Items.Select(CreateRechargeRow).ToList()
                : (await _service.GetWithdrawOrdersAsync(_session, 1, 50, CancellationToken.None)).Items.Select(CreateWithdrawRow).ToList();

            OrdersList.ItemsSource = rows;
            EmptyText.IsVisible = rows.Count == 0;
            // An empty result clears the status text and shows EmptyText instead.
            StatusText.Text = rows.Count > 0 ? $"已加载 {rows.Count} 条记录" : string.Empty;
        }
        catch (Exception ex)
        {
            // On failure the previous rows stay bound.
            StatusText.Text = $"记录加载失败：{ex.Message}";
        }
        finally
        {
            // Reset in finally so a failed request does not block later loads.
            _loading = false;
        }
    }

    private static WalletOrderRow CreateRechargeRow(WalletRechargeOrder order)
    {
        var status = WalletOrderStatus.ResolveRecharge(order);
        // A blank channel name is replaced by the name that ResolveChannelName gives for the
        // channel code.
        return new WalletOrderRow(
            order.Id,
            order.Amount,
            status,
            order.OrderNo,
            string.IsNullOrWhiteSpace(order.ChannelName)
                ? WalletOrderStatus.ResolveChannelName(order.Channel)
                : order.ChannelName,
            order.CreatedAt);
    }

    private static WalletOrderRow CreateWithdrawRow(WalletWithdrawOrder order)
    {
        var status = WalletOrderStatus.ResolveWithdraw(order);
        // Uses the same channel name fallback as recharge rows.
        return new WalletOrderRow(
            order.Id,
            order.Amount,
            status,
            order.OrderNo,
            string.IsNullOrWhiteSpace(order.ChannelName)
                ? WalletOrderStatus.ResolveChannelName(order.Channel)
                : order.ChannelName,
            order.CreatedAt);
    }
}
