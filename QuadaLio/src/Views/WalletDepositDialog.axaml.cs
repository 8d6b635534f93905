/*
 * Wraps wallet payment channels and withdrawal accounts as option items for the deposit dialog.
 * Channel options copy the channel's text and choose a glyph and accent brush from its code.
 * Account options render as one line through ToString.
 */
using Avalonia.Controls;
using Avalonia.Media;

using QuadaLio.Infrastructure.Wallet;

namespace QuadaLio.Views;

/// <summary>
/// 钱包充值渠道选择项。
/// </summary>
public sealed class WalletChannelOption
{
    public WalletChannelOption(WalletPaymentChannel channel)
    {
        Channel = channel;
        DisplayName = channel.DisplayName;
        Description = channel.Description;

        // The code is lowercased with the invariant culture, so "Alipay" or "ALIPAY" still
        // matches. Any other code falls to the default glyph and amber brush.
        switch (channel.Code.ToLowerInvariant())
        {
            case "alipay":
                IconText = "支";
                AccentBrush = new SolidColorBrush(Color.Parse("#1677FF"));
                break;
            case "wechat":
                IconText = "微";
                AccentBrush = new SolidColorBrush(Color.Parse("#07C160"));
                break;
            default:
                IconText = "码";
                AccentBrush = new SolidColorBrush(Color.Parse("#F59E0B"));
                break;
        }
    }

    public WalletPaymentChannel Channel { get; }

    public string DisplayName { get; }

    public string Description { get; }

    public string IconText { get; }

    public IBrush AccentBrush { get; }
}

/// <summary>
/// 钱包提现账号选择项。
/// </summary>
public sealed class WalletWithdrawAccountOption
{
    public WalletWithdrawAccountOption(WalletWithdrawAccount account)
    {
        Account = account;
    }

    public WalletWithdrawAccount Account { get; }

    /// <summary>
    /// Joins display name, account name and masked account with spaced dots, and adds the suffix
    /// only when IsDefault is true.
    /// </summary>
    public override string ToString()
    {
        var defaultSuffix = Account.IsDefault ? "  默认" : string.Empty;
        return $"{Account.DisplayName}  ·  {Account.AccountName}  ·  {Account.DisplayAccount}{defaultSuffix}";
    }
}
