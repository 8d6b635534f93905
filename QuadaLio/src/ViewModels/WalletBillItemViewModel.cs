/*
 * Turns one wallet bill record into display text, a brush and an icon, all computed once in the
 * constructor. Change types 1 and 3 count as expenses, with a minus sign and red brush. Types 2
 * and 4 count as income, with a plus sign and green brush. Any other type gets no sign and the
 * neutral brush from the appearance manager.
 */
using System;
using System.Globalization;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using QuadaLio.Appearance;
using QuadaLio.Controls;
using QuadaLio.Infrastructure.Wallet;

namespace QuadaLio.ViewModels;

public sealed class WalletBillItemViewModel : ViewModelBase
{
    private static readonly IBrush IncomeAmountBrush = new SolidColorBrush(Color.Parse("#16A34A"));
    private static readonly IBrush ExpenseAmountBrush = new SolidColorBrush(Color.Parse("#EF4444"));
    private static readonly IBrush NeutralAmountBrush = ClientAppearanceManager.GetBrush("InkBrush", "#334155");

    public WalletBillItemViewModel(WalletBillItem item)
    {
        Id = item.Id;
        // The title falls back from display text to business-type text, then change-type text,
        // then a localized default.
        Title = FirstNonEmpty(item.DisplayText, item.BizTypeText, item.ChangeTypeText, L("钱包账单"));
        Description = BuildDescription(item);
        AmountText = BuildAmountText(item.ChangeType, item.Amount);
        AmountBrush = ResolveAmountBrush(item.ChangeType);
        TimeText = FormatTime(item.CreatedAt);
        BalanceText = $"{L("余额")} {FormatCurrency(item.BalanceAfter)}";
        IconSource = WalletBillIcons.TypeImage(item.BizType);
    }

    public string Id { get; }
    public string Title { get; }
    public string Description { get; }
    public string AmountText { get; }
    public IBrush AmountBrush { get; }
    public string TimeText { get; }
    public string BalanceText { get; }
    public Bitmap? IconSource { get; }

    private static string BuildDescription(WalletBillItem item)
    {
        string remark = FirstNonEmpty(item.Remark);
        // The remark is used only when it differs from DisplayText, so it does not repeat a title
        // built from that text.
        if (!string.IsNullOrWhiteSpace(remark) && !string.Equals(remark, item.DisplayText, StringComparison.Ordinal))
        {
            return remark;
        }

        string changeTypeText = FirstNonEmpty(item.ChangeTypeText);
        string bizTypeText = FirstNonEmpty(item.BizTypeText);
        // When both type texts exist they are joined, for example "A · B". Otherwise whichever
        // exists is used, or a localized default.
        if (!string.IsNullOrWhiteSpace(changeTypeText) && !string.IsNullOrWhiteSpace(bizTypeText))
        {
            return $"{changeTypeText} · {bizTypeText}";
        }

        return FirstNonEmpty(changeTypeText, bizTypeText, L("钱包资金变动"));
    }

    private static string BuildAmountText(int changeType, string amount)
    {
        string prefix = changeType switch
        {
            1 or 3 => "-",
            2 or 4 => "+",
            _ => string.Empty,
        };

        // For example, change type 1 with "12.5" gives "-¥12.50", and type 7 with "12.5" gives
        // "¥12.50".
        return prefix + FormatCurrency(amount);
    }

    private static string FormatCurrency(string amount)
    {
        // A blank amount shows as ¥0.00.
        string normalized = string.IsNullOrWhiteSpace(amount) ? "0.00" : amount.Trim();
        // Text that does not parse as an invariant-culture number is kept as the trimmed input,
        // for example "abc" becomes "¥abc".
        if (decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amountValue))
        {
            normalized = amountValue.ToString("0.00", CultureInfo.InvariantCulture);
        }

        return $"¥{normalized}";
    }

    private static string FormatTime(DateTimeOffset? time)
    {
        if (!time.HasValue)
        {
            return string.Empty;
        }

        DateTimeOffset localTime = time.Value.ToLocalTime();
        // The year is shown only for times outside the current local year.
        if (localTime.Year != DateTimeOffset.Now.Year)
        {
            return localTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        return localTime.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture);
    }

    private static IBrush ResolveAmountBrush(int changeType)
    {
        return changeType switch
        {
            1 or 3 => ExpenseAmountBrush,
            2 or 4 => IncomeAmountBrush,
            _ => NeutralAmountBrush,
        };
    }

    /// <summary>
    /// Same rule as the endpoint helper: the first non-blank value trimmed, or an empty string.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (string value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }
}
