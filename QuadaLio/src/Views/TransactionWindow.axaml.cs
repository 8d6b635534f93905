/*
 * Wraps a withdrawal bank as a selectable option whose shown text is the bank's display name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using QuadaLio.Infrastructure.Wallet;

namespace QuadaLio.Views;

public sealed class WalletBankOption
{
    public WalletBankOption(WalletWithdrawBank bank)
    {
        Bank = bank;
    }

    public WalletWithdrawBank Bank { get; }

    /// <summary>
    /// Item controls without a data template display this string for each option.
    /// </summary>
    public override string ToString() => Bank.DisplayName;
}
