/*
 * Shows the details of one wallet recharge or withdrawal order in a window. The full constructor
 * stores the order kind, id, service and session, and starts loading only when the window opens.
 * Loading fetches the order and fills a fixed header (status, amount, summary, icon). It then
 * rebuilds a list of label/value rows in DetailsPanel, skipping any row whose value is blank.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Wallet;

namespace QuadaLio.Views;

public partial class WalletOrderDetailWindow : Window
{
    private readonly bool _isRecharge;
    private readonly string _orderId = string.Empty;
    private readonly WalletService? _service;
    private readonly LoginSession? _session;

    public WalletOrderDetailWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so InitializeComponent runs before the title and the
    /// Opened handler are set.
    /// </summary>
    public WalletOrderDetailWindow(bool isRecharge, string orderId, WalletService service, LoginSession session) : this()
    {
        _isRecharge = isRecharge;
        _orderId = orderId;
        _service = service;
        _session = session;
        Title = isRecharge ? "充值详情" : "提现详情";
        Opened += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Windows built with the parameterless constructor have no service or session, so nothing
        // is fetched and the XAML layout stays as is.
        if (_service is null || _session is null)
        {
            return;
        }

        LoadStatusText.Text = "正在加载订单详情...";
        try
        {
            if (_isRecharge)
            {
                var order = await _service.GetRechargeOrderAsync(_session, _orderId);
                RenderRecharge(order);
            }
            else
            {
                var order = await _service.GetWithdrawOrderAsync(_session, _orderId);
                RenderWithdraw(order);
            }

            LoadStatusText.Text = string.Empty;
        }
        catch (Exception ex)
        {
            // Any failure from the fetch or from rendering replaces the loading text with the
            // exception message. Rows added before a render failure stay on screen.
            LoadStatusText.Text = ex.Message;
        }
    }

    private void RenderRecharge(WalletRechargeOrder order)
    {
        var status = WalletOrderStatus.ResolveRecharge(order);
        ApplyHeader(status.Code, status.Text, order.Amount, string.IsNullOrWhiteSpace(order.Remark) ? "充值金额到账后可用于红包、转账等钱包业务" : order.Remark);
        // Clearing first stops rows from any earlier render from stacking up with the new ones.
        DetailsPanel.Children.Clear();
        AddDetailRow("支付方式", FirstNonEmpty(order.ChannelName, WalletOrderStatus.ResolveChannelName(order.Channel)));
        AddDetailRow("订单状态", status.Text);
        AddDetailRow("充值订单号", order.OrderNo);
        AddDetailRow("支付流水号", order.ProviderTradeNo);
        AddDetailRow("付款凭证号", order.EvidenceTradeNo);
        AddDetailRow("创建时间", FormatTime(order.CreatedAt));
        AddDetailRow("完成时间", FormatTime(order.CompletedAt));
        // isLast only removes the divider under the remark row. If the remark is blank, that row
        // is skipped and the previous row keeps its divider.
        AddDetailRow("订单备注", order.Remark, isLast: true);
    }

    private void RenderWithdraw(WalletWithdrawOrder order)
    {
        var status = WalletOrderStatus.ResolveWithdraw(order);
        ApplyHeader(status.Code, status.Text, order.Amount, string.IsNullOrWhiteSpace(order.Remark) ? "实际到账时间以收款渠道处理进度为准" : order.Remark);
        DetailsPanel.Children.Clear();
        AddDetailRow("收款方式", FirstNonEmpty(order.ChannelName, WalletOrderStatus.ResolveChannelName(order.Channel)));
        AddDetailRow("收款人", order.AccountName);
        // Shows the account number when it has text and falls back to the mobile number otherwise.
        AddDetailRow("收款账号", FirstNonEmpty(order.AccountNo, order.Mobile));
        AddDetailRow("银行", order.BankName);
        AddDetailRow("开户行", order.BranchName);
        AddDetailRow("提现金额", $"¥{WalletOrderStatus.FormatAmount(order.Amount)}");
        AddDetailRow("手续费", $"¥{WalletOrderStatus.FormatAmount(order.FeeAmount)}");
        AddDetailRow("预计到账", $"¥{WalletOrderStatus.FormatAmount(order.NetAmount)}");
        AddDetailRow("订单状态", status.Text);
        AddDetailRow("提现订单号", order.OrderNo);
        AddDetailRow("出款流水号", order.PayoutTradeNo);
        AddDetailRow("创建时间", FormatTime(order.CreatedAt));
        AddDetailRow("完成时间", FormatTime(order.CompletedAt));
        AddDetailRow("订单备注", order.Remark, isLast: true);
    }

    private void ApplyHeader(string statusCode, string status, string amount, string summary)
    {
        StatusText.Text = status;
        AmountText.Text = $"¥{WalletOrderStatus.FormatAmount(amount)}";
        SummaryText.Text = summary;
        // The status code, not the display text, chooses the icon.
        StatusIcon.Source = Controls.WalletBillIcons.StatusImage(statusCode);
    }

    private void AddDetailRow(string label, string? value, bool isLast = false)
    {
        // Null, empty or whitespace values drop the whole row, label included.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // Each row stacks the two-column grid and then, unless it is last, a 1-pixel divider.
        var row = new StackPanel { Spacing = 0 };
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("120,*"),
            ColumnSpacing = 14,
            Margin = new Avalonia.Thickness(0, 11),
        };
        grid.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#7A8393")),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
        });
        var valueText = new SelectableTextBlock
        {
            Text = value,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            TextAlignment = Avalonia.Media.TextAlignment.Right,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
        };
        Grid.SetColumn(valueText, 1);
        grid.Children.Add(valueText);
        row.Children.Add(grid);
        if (!isLast)
        {
            row.Children.Add(new Avalonia.Controls.Border
            {
                Height = 1,
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#E8EBF0")),
            });
        }

        DetailsPanel.Children.Add(row);
    }

    /// <summary>
    /// Converts to the local time zone before formatting. A null time gives an empty string, so
    /// AddDetailRow hides that row.
    /// </summary>
    private static string FormatTime(DateTimeOffset? value) => value?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? string.Empty;

    /// <summary>
    /// Returns the first value that is not blank, trimmed. For example, (null, " 138 ") gives
    /// "138". If every value is blank, it returns an empty string.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
