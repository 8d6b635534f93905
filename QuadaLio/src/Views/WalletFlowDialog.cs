/*
 * Turns wallet recharge and withdrawal orders into display-ready rows. Each resolver first uses a
 * server-supplied label if one is present, and otherwise checks numeric status fields in a fixed
 * order. The result is a status code and a Chinese label. The row constructor maps that code to a
 * colour and an icon.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using QuadaLio.Infrastructure.Wallet;

namespace QuadaLio.Views;
public sealed class WalletOrderRow
{
    public WalletOrderRow(string orderId, string amount, WalletOrderDisplayStatus status, string orderNo, string channel, DateTimeOffset? createdAt)
    {
        OrderId = orderId;
        // Uses invariant culture, so "12.5" becomes "¥12.50" and text that cannot be parsed
        // becomes "¥0.00".
        AmountText = "¥" + WalletOrderStatus.FormatAmount(amount);
        StatusText = status.Text;
        StatusIcon = QuadaLio.Controls.WalletBillIcons.StatusImage(status.Code);
        OrderText = "订单号 " + orderNo;
        ChannelText = channel;
        // A null timestamp gives empty text; otherwise the time is shown in the machine's local
        // time zone.
        TimeText = createdAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? string.Empty;
        // Any unlisted code, such as pending, paying, reviewing, payout_pending or a
        // server-supplied one, is shown in orange.
        StatusBrush = status.Code switch
        {
            "success" => Brushes.SeaGreen,
            "failed" or "rejected" or "timeout" or "closed" => Brushes.IndianRed,
            _ => Brushes.DarkOrange
        };
    }
    public string OrderId { get; }
    public string AmountText { get; }
    public string StatusText { get; }
    public Avalonia.Media.Imaging.Bitmap StatusIcon { get; }
    public string OrderText { get; }
    public string ChannelText { get; }
    public string TimeText { get; }
    public IBrush StatusBrush { get; }
}
public readonly record struct WalletOrderDisplayStatus(string Code, string Text);
internal static class WalletOrderStatus
{
    public static WalletOrderDisplayStatus ResolveRecharge(WalletRechargeOrder order)
    {
        // A non-blank server label wins; its code is trimmed and lowercased, and becomes "pending"
        // when blank.
        if (!string.IsNullOrWhiteSpace(order.DisplayStatus))
        {
            return new WalletOrderDisplayStatus(string.IsNullOrWhiteSpace(order.DisplayStatusCode) ? "pending" : order.DisplayStatusCode.Trim().ToLowerInvariant(), order.DisplayStatus.Trim());
        }
        // Success is tested before failure, so Status 1 with PaymentStatus 3 still shows success.
        if (order.Status == 1 || order.PaymentStatus == 2)
        {
            return new("success", "充值成功");
        }
        if (order.PaymentStatus == 3 || order.Status == 2)
        {
            return new("failed", "支付失败");
        }
        if (order.PaymentStatus == 4)
        {
            return new("closed", "支付已关闭");
        }
        if (order.Channel == "manual_qr" && order.PaymentStatus == 1)
        {
            return new("reviewing", "审核中");
        }
        // Any other non-manual_qr order shows as paying.
        return order.Channel == "manual_qr" ? new("pending", "待支付") : new("paying", "支付中");
    }

    public static WalletOrderDisplayStatus ResolveWithdraw(WalletWithdrawOrder order)
    {
        if (!string.IsNullOrWhiteSpace(order.DisplayStatus))
        {
            return new WalletOrderDisplayStatus(string.IsNullOrWhiteSpace(order.DisplayStatusCode) ? "reviewing" : order.DisplayStatusCode.Trim().ToLowerInvariant(), order.DisplayStatus.Trim());
        }
        // Success is tested before rejection, so Status 2 with PayoutStatus 3 shows success.
        if (order.Status == 1 || order.PayoutStatus == 3)
        {
            return new("success", "提现成功");
        }
        if (order.Status == 2)
        {
            return new("rejected", "审核未通过");
        }
        // PayoutStatus 0 or any value outside 1, 2 and 4 falls back to reviewing.
        return order.PayoutStatus switch
        {
            1 => new WalletOrderDisplayStatus("payout_pending", "待出款"),
            2 => new WalletOrderDisplayStatus("paying", "出款中"),
            4 => new WalletOrderDisplayStatus("failed", "提现失败"),
            _ => new WalletOrderDisplayStatus("reviewing", "审核中")
        };
    }

    /// <summary>
    /// Unknown channel codes are returned unchanged.
    /// </summary>
    public static string ResolveChannelName(string channel) => channel switch
    {
        "alipay" => "支付宝",
        "wechat" => "微信支付",
        "manual_qr" => "支付码支付",
        "bank_card" => "银行卡",
        _ => channel
    };
    /// <summary>
    /// NumberStyles.Number accepts group separators, so "1,234.5" gives "1234.50"; null gives
    /// "0.00".
    /// </summary>
    public static string FormatAmount(string value) => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount.ToString("0.00", CultureInfo.InvariantCulture) : "0.00";
}
