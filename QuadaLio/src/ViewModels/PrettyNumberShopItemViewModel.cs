/*
 * Turns pretty-number shop, price, duration, owned-number and bill records into display-ready view
 * models. Each constructor computes its texts once and stores them in get-only properties: trimmed
 * strings with fallback text, money strings and local dates. The only mutable state is the
 * selection flag on tag filters, shop items, price options and duration options. Changing that
 * flag re-raises change notifications for the brush properties that are computed from it.
 * PrettyNumberShopItemViewModel holds the internal helpers FirstNonEmpty, TryParseMoney,
 * FormatMoney and ResolveBrush, which the price, duration, owned and bill view models call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Avalonia.Media;
using QuadaLio.Appearance;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.PrettyNumbers;

namespace QuadaLio.ViewModels;

/// <summary>
/// Selectable filter chip. Id is trimmed and becomes empty when null or blank is passed. Name falls
/// back to fixed text when blank.
/// </summary>
public sealed class PrettyNumberTagFilterViewModel : ViewModelBase
{
    private bool _isSelected;

    public PrettyNumberTagFilterViewModel(string id, string name, string color, bool isSelected = false)
    {
        Id = (id ?? string.Empty).Trim();
        Name = FirstNonEmpty(name, "全部");
        // A blank color string, or one Color.Parse cannot read, gives the fixed fallback brush
        // instead of throwing.
        AccentBrush = ResolveBrush(color, new SolidColorBrush(Color.Parse("#EF6D1F")));
        IsSelected = isSelected;
    }

    public string Id { get; }

    public string Name { get; }

    public IBrush AccentBrush { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // SetProperty returns true only when the value actually changes, so the brush
            // notifications fire only on real toggles. The brushes are computed on read and would
            // not refresh in the view without these notifications.
            if (SetProperty(ref _isSelected, value))
            {
                OnPropertyChanged(nameof(BackgroundBrush));
                OnPropertyChanged(nameof(ForegroundBrush));
                OnPropertyChanged(nameof(BorderBrush));
            }
        }
    }

    /// <summary>
    /// While selected, a new brush is built on every read. The unselected brush comes from
    /// ClientAppearanceManager by resource key, with a hex fallback.
    /// </summary>
    public IBrush BackgroundBrush => IsSelected
        ? new SolidColorBrush(Color.Parse("#EF6D1F"))
        : ClientAppearanceManager.GetBrush("PanelBrush", "#FFFFFF");

    public IBrush ForegroundBrush => IsSelected
        ? Brushes.White
        : ClientAppearanceManager.GetBrush("InkBrush", "#111827");

    public IBrush BorderBrush => IsSelected
        ? new SolidColorBrush(Color.Parse("#EF6D1F"))
        : new SolidColorBrush(Color.Parse("#244F5F52"));

    /// <summary>
    /// Color.Parse throws on text it cannot read, and the catch turns any such failure into the
    /// fallback.
    /// </summary>
    private static IBrush ResolveBrush(string? color, IBrush fallback)
    {
        try
        {
            return string.IsNullOrWhiteSpace(color)
                ? fallback
                : new SolidColorBrush(Color.Parse(color.Trim()));
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Returns the first argument that is not null, empty or whitespace, trimmed, or an empty
    /// string when none qualify. For example, (null, "  ", " a ") gives "a".
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }
}

public sealed class PrettyNumberShopItemViewModel : ViewModelBase
{
    private bool _isSelected;

    public PrettyNumberShopItemViewModel(PrettyNumberShopItem item)
    {
        // A null price list becomes empty and null entries are dropped, so later steps can count
        // and enumerate prices without null checks.
        var prices = (item.Prices ?? Array.Empty<PrettyNumberPrice>())
            .Where(price => price is not null)
            .ToArray();
        Model = item;
        // Id falls back to the number when the item id is blank. When both are blank, Id is empty.
        Id = FirstNonEmpty(item.Id, item.Number);
        NumberText = FirstNonEmpty(item.Number, "-");
        TitleText = FirstNonEmpty(item.Title, "精选靓号");
        DescriptionText = FirstNonEmpty(item.Description, "这个号码正在等待一个合适的人。");
        TagName = FirstNonEmpty(item.Tag?.Name, "靓号");
        TagBrush = ResolveBrush(item.Tag?.Color, new SolidColorBrush(Color.Parse("#EF6D1F")));
        // Server status text wins. Otherwise the fallback text depends on whether Status equals 1.
        StatusText = FirstNonEmpty(item.StatusText, item.Status == 1 ? "可购买" : "暂不可购买");
        PriceText = BuildPriceText(prices);
        // True when at least one price has an original price that parses and is strictly greater
        // than its parsed current price.
        HasOriginalPrice = prices.Any(p => HasBetterOriginalPrice(p.Price, p.OriginalPrice));
        Prices = prices;
    }

    public PrettyNumberShopItem Model { get; }

    public string Id { get; }

    public string NumberText { get; }

    public string TitleText { get; }

    public string DescriptionText { get; }

    public string TagName { get; }

    public IBrush TagBrush { get; }

    public string StatusText { get; }

    public string PriceText { get; }

    public bool HasOriginalPrice { get; }

    public IReadOnlyList<PrettyNumberPrice> Prices { get; }

    /// <summary>
    /// Buying needs Status 1 and at least one non-null price entry.
    /// </summary>
    public bool CanBuy => Model.Status == 1 && Prices.Count > 0;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
            {
                OnPropertyChanged(nameof(RowBackgroundBrush));
                OnPropertyChanged(nameof(RowBorderBrush));
                OnPropertyChanged(nameof(NumberBrush));
            }
        }
    }

    public IBrush RowBackgroundBrush => IsSelected
        ? new SolidColorBrush(Color.Parse("#FFF4E6"))
        : ClientAppearanceManager.GetBrush("PanelBrush", "#FFFFFF");

    public IBrush RowBorderBrush => IsSelected
        ? new SolidColorBrush(Color.Parse("#F8A43A"))
        : new SolidColorBrush(Color.Parse("#244F5F52"));

    public IBrush NumberBrush => IsSelected
        ? new SolidColorBrush(Color.Parse("#C65315"))
        : ClientAppearanceManager.GetBrush("InkBrush", "#111827");

    /// <summary>
    /// An empty list gives the fixed no-price text. Otherwise the result is either a "from" label
    /// built on the lowest parsed price or a fallback text.
    /// </summary>
    private static string BuildPriceText(IReadOnlyList<PrettyNumberPrice> prices)
    {
        if (prices.Count == 0)
        {
            return "暂无价格";
        }

        // Each unparsable price maps to -1, which is below any non-negative price, so one bad
        // entry drives Min to -1. For example, prices "12" and "x" give -1 and the fallback text,
        // while "12" and "8.5" give "¥8.5 起".
        var lowest = prices
            .Select(p => TryParseMoney(p.Price, out var value) ? value : -1m)
            .DefaultIfEmpty(-1m)
            .Min();
        // The 0.## format drops trailing zeros, so 20.00 renders as ¥20.
        return lowest == -1m ? "查看价格" : $"¥{lowest:0.##} 起";
    }

    private static bool HasBetterOriginalPrice(string? price, string? originalPrice)
    {
        return TryParseMoney(price, out var current)
               && TryParseMoney(originalPrice, out var original)
               && original > current;
    }

    /// <summary>
    /// Null is treated as empty and fails to parse. NumberStyles.Number with the invariant culture
    /// accepts a sign, thousands separators and a dot decimal, so " 1,234.50 " gives 1234.50 in any
    /// user locale.
    /// </summary>
    internal static bool TryParseMoney(string? value, out decimal parsed)
    {
        return decimal.TryParse(
            (value ?? string.Empty).Trim(),
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out parsed);
    }

    /// <summary>
    /// Parsable values get exactly two decimals, so "12.5" becomes "¥12.50". Unparsable text is
    /// shown trimmed after the currency sign, and blank input becomes "¥0.00".
    /// </summary>
    internal static string FormatMoney(string? value)
    {
        if (!TryParseMoney(value, out var parsed))
        {
            return "¥" + FirstNonEmpty(value, "0.00");
        }

        return $"¥{parsed:0.00}";
    }

    /// <summary>
    /// Shared by the price, duration, owned and bill view models. It follows the same contract as
    /// the tag filter's private copy.
    /// </summary>
    internal static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Shared brush resolver: blank color text, or text Color.Parse cannot read, returns the
    /// supplied fallback.
    /// </summary>
    internal static IBrush ResolveBrush(string? color, IBrush fallback)
    {
        try
        {
            return string.IsNullOrWhiteSpace(color) ? fallback : new SolidColorBrush(Color.Parse(color.Trim()));
        }
        catch
        {
            return fallback;
        }
    }
}

/// <summary>
/// One selectable price choice for a number, with formatted price, original-price and discount
/// texts.
/// </summary>
public sealed class PrettyNumberPriceOptionViewModel : ViewModelBase
{
    private bool _isSelected;

    public PrettyNumberPriceOptionViewModel(PrettyNumberPrice price, bool isSelected)
    {
        // A null price is replaced by an empty record, so the reads below work on an object rather
        // than null.
        price ??= new PrettyNumberPrice();
        Price = price;
        // With a single argument, this yields the trimmed id or an empty string.
        DurationId = PrettyNumberShopItemViewModel.FirstNonEmpty(price.DurationId);
        DurationName = PrettyNumberShopItemViewModel.FirstNonEmpty(price.DurationName, "使用时长");
        PriceText = PrettyNumberShopItemViewModel.FormatMoney(price.Price);
        OriginalPriceText = PrettyNumberShopItemViewModel.FormatMoney(price.OriginalPrice);
        decimal currentValue = 0m;
        decimal originalValue = 0m;
        // This applies the same rule as HasBetterOriginalPrice, written inline so both parsed
        // values remain available for the discount amount.
        HasOriginalPrice = PrettyNumberShopItemViewModel.TryParseMoney(price.Price, out currentValue)
            && PrettyNumberShopItemViewModel.TryParseMoney(price.OriginalPrice, out originalValue)
            && originalValue > currentValue;
        // OriginalPriceText is formatted even when the original price is unparsable or not higher,
        // so this label is always built.
        OriginalPriceLabel = "原价 " + OriginalPriceText;
        HasDiscount = HasOriginalPrice;
        // The difference is converted back to invariant text and reformatted. For example,
        // original "99" and price "66" give "优惠 ¥33.00".
        DiscountText = HasOriginalPrice
            ? "优惠 " + PrettyNumberShopItemViewModel.FormatMoney((originalValue - currentValue).ToString(CultureInfo.InvariantCulture))
            : string.Empty;
        IsSelected = isSelected;
    }

    public PrettyNumberPrice Price { get; }

    public string DurationId { get; }

    public string DurationName { get; }

    public string PriceText { get; }

    public string OriginalPriceText { get; }

    public string OriginalPriceLabel { get; }

    public bool HasOriginalPrice { get; }

    public bool HasDiscount { get; }

    public string DiscountText { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
            {
                OnPropertyChanged(nameof(BackgroundBrush));
                OnPropertyChanged(nameof(BorderBrush));
                OnPropertyChanged(nameof(ForegroundBrush));
                OnPropertyChanged(nameof(SecondaryForegroundBrush));
                OnPropertyChanged(nameof(DiscountBrush));
            }
        }
    }

    public IBrush BackgroundBrush => IsSelected
        ? new SolidColorBrush(Color.Parse("#EF6D1F"))
        : ClientAppearanceManager.GetBrush("PanelBrush", "#FFFFFF");

    public IBrush BorderBrush => IsSelected
        ? new SolidColorBrush(Color.Parse("#EF6D1F"))
        : new SolidColorBrush(Color.Parse("#244F5F52"));

    public IBrush ForegroundBrush => IsSelected
        ? Brushes.White
        : ClientAppearanceManager.GetBrush("InkBrush", "#111827");

    public IBrush SecondaryForegroundBrush => IsSelected
        ? new SolidColorBrush(Color.Parse("#FFE8D1"))
        : ClientAppearanceManager.GetBrush("MutedInkBrush", "#94A3B8");

    public IBrush DiscountBrush => IsSelected
        ? Brushes.White
        : new SolidColorBrush(Color.Parse("#EF6D1F"));
}

public sealed class PrettyNumberDurationOptionViewModel : ViewModelBase
{
    private bool _isSelected;

    public PrettyNumberDurationOptionViewModel(PrettyNumberDuration duration, bool isSelected, string? price = null)
    {
        // A blank price leaves PriceText empty instead of showing ¥0.00.
        PriceText = string.IsNullOrWhiteSpace(price) ? string.Empty : PrettyNumberShopItemViewModel.FormatMoney(price);
        Duration = duration;
        DurationId = duration.Id;
        Name = PrettyNumberShopItemViewModel.FirstNonEmpty(duration.Name, "使用时长");
        // DurationType 3 selects the fixed permanent text. Otherwise a positive Months value shows
        // as, for example, "6个月", and zero or a negative value falls back to fixed text.
        SubText = duration.DurationType == 3
            ? "永久有效"
            : duration.Months > 0 ? $"{duration.Months}个月" : "按服务端配置";
        IsSelected = isSelected;
    }

    public PrettyNumberDuration Duration { get; }

    public string DurationId { get; }

    public string Name { get; }

    public string SubText { get; }

    public string PriceText { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
            {
                OnPropertyChanged(nameof(BackgroundBrush));
                OnPropertyChanged(nameof(BorderBrush));
                OnPropertyChanged(nameof(ForegroundBrush));
            }
        }
    }

    public IBrush BackgroundBrush => IsSelected
        ? new SolidColorBrush(Color.Parse("#EF6D1F"))
        : ClientAppearanceManager.GetBrush("PanelBrush", "#FFFFFF");

    public IBrush BorderBrush => IsSelected
        ? new SolidColorBrush(Color.Parse("#EF6D1F"))
        : new SolidColorBrush(Color.Parse("#244F5F52"));

    public IBrush ForegroundBrush => IsSelected
        ? Brushes.White
        : ClientAppearanceManager.GetBrush("InkBrush", "#111827");
}

/// <summary>
/// Read-only row for a number the account already holds. Id and NumberText are copied without
/// fallbacks.
/// </summary>
public sealed class PrettyNumberMineItemViewModel : ViewModelBase
{
    public PrettyNumberMineItemViewModel(PrettyNumberMineItem item)
    {
        Model = item;
        Id = item.Id;
        NumberText = item.Number;
        TitleText = PrettyNumberShopItemViewModel.FirstNonEmpty(item.Title, "我的靓号");
        DescriptionText = PrettyNumberShopItemViewModel.FirstNonEmpty(item.Description, "已绑定到当前账号");
        TagName = PrettyNumberShopItemViewModel.FirstNonEmpty(item.Tag?.Name, "靓号");
        TagBrush = PrettyNumberShopItemViewModel.ResolveBrush(item.Tag?.Color, new SolidColorBrush(Color.Parse("#EF6D1F")));
        // Permanent takes precedence over any ExpiresAt value. ValidityText puts a prefix before
        // the date, while ExpiryTimeText shows only the date.
        ValidityText = item.Permanent ? "永久有效" : item.ExpiresAt.HasValue ? "到期 " + FormatDate(item.ExpiresAt.Value) : "有效期以服务端为准";
        ExpiryTimeText = item.Permanent ? "永久有效" : item.ExpiresAt.HasValue ? FormatDate(item.ExpiresAt.Value) : "以服务端为准";
        StatusText = PrettyNumberShopItemViewModel.FirstNonEmpty(item.StatusText, "已拥有");
    }

    public PrettyNumberMineItem Model { get; }

    public string Id { get; }

    public string NumberText { get; }

    public string TitleText { get; }

    public string DescriptionText { get; }

    public string TagName { get; }

    public IBrush TagBrush { get; }

    public string ValidityText { get; }

    public string ExpiryTimeText { get; }

    public string StatusText { get; }

    /// <summary>
    /// Renewal is offered only for non-permanent items, whatever their expiry.
    /// </summary>
    public bool CanRenew => !Model.Permanent;

    /// <summary>
    /// Converts to local time and omits the year when it matches the current local year, giving
    /// MM-dd HH:mm instead of yyyy-MM-dd HH:mm.
    /// </summary>
    private static string FormatDate(DateTimeOffset time)
    {
        var local = time.ToLocalTime();
        return local.Year == DateTimeOffset.Now.Year
            ? local.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture)
            : local.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }
}

public sealed class PrettyNumberBillItemViewModel : ViewModelBase
{
    public PrettyNumberBillItemViewModel(PrettyNumberBillItem item)
    {
        Id = item.Id;
        NumberText = item.Number;
        TitleText = PrettyNumberShopItemViewModel.FirstNonEmpty(item.BillTypeText, "靓号账单");
        AmountText = PrettyNumberShopItemViewModel.FormatMoney(item.Amount);
        DescriptionText = BuildDescription(item);
        TimeText = item.CreatedAt.HasValue ? FormatDate(item.CreatedAt.Value) : string.Empty;
        // BillType 3 uses a muted theme brush, and every other bill type uses a fixed color brush.
        AmountBrush = item.BillType == 3
            ? ClientAppearanceManager.GetBrush("MutedInkBrush", "#64748B")
            : new SolidColorBrush(Color.Parse("#EF4444"));
    }

    public string Id { get; }

    public string NumberText { get; }

    public string TitleText { get; }

    public string DescriptionText { get; }

    public string AmountText { get; }

    public string TimeText { get; }

    public IBrush AmountBrush { get; }

    /// <summary>
    /// Joins only the non-blank parts with a middle dot. For example, a duration name and an end
    /// time, with no start or remark, give "name · 到期 …".
    /// </summary>
    private static string BuildDescription(PrettyNumberBillItem item)
    {
        var parts = new[]
        {
            PrettyNumberShopItemViewModel.FirstNonEmpty(item.DurationName),
            item.StartAt.HasValue ? "生效 " + FormatDate(item.StartAt.Value) : string.Empty,
            item.EndAt.HasValue ? "到期 " + FormatDate(item.EndAt.Value) : string.Empty,
            PrettyNumberShopItemViewModel.FirstNonEmpty(item.Remark)
        }.Where(value => !string.IsNullOrWhiteSpace(value));
        return string.Join(" · ", parts);
    }

    private static string FormatDate(DateTimeOffset time)
    {
        var local = time.ToLocalTime();
        return local.Year == DateTimeOffset.Now.Year
            ? local.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture)
            : local.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }
}
