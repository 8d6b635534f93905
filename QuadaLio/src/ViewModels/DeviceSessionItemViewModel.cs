/*
 * Turns one device session record into display-ready row data that never changes: every text,
 * brush and icon is computed once in the constructor. The device name is the first non-blank of
 * several device fields. The subtitle joins whichever detail fields are present. Times are shown
 * in local time, and the icon is chosen by keyword matching over platform and device type. The
 * current session gets its own badge text and its own pair of badge colours.
 */
using System.Globalization;
using Avalonia.Media;
using QuadaLio.Appearance;
using QuadaLio.Infrastructure.Auth;

namespace QuadaLio.ViewModels;

public sealed class DeviceSessionItemViewModel : ViewModelBase
{
    public DeviceSessionItemViewModel(DeviceSessionItem item)
    {
        DeviceId = item.DeviceId;
        // The fallbacks are tried in order. For example, a blank DeviceName and DeviceModel with
        // Platform " Web " yields "Web". The L result at the end is used only when every device
        // field is blank.
        DeviceName = FirstNonEmpty(item.DeviceName, item.DeviceModel, item.Platform, item.DeviceType, L("未知设备"));
        DeviceSubtitle = BuildSubtitle(item);
        LastActiveText = FormatTime(item.LastActiveAt);
        // When LastOnlineAt is null, the session's creation time is used instead; if both are null
        // the text is "-".
        LastLoginText = FormatTime(item.LastOnlineAt ?? item.CreatedAt);
        IsCurrent = item.IsCurrent;
        CurrentText = item.IsCurrent ? L("当前设备") : L("已登录");
        BadgeBackground = item.IsCurrent ? CurrentBadgeBackground : OtherBadgeBackground;
        BadgeForeground = item.IsCurrent ? CurrentBadgeForeground : OtherBadgeForeground;
        IconData = ResolveIconData(item.Platform, item.DeviceType);
    }

    public string DeviceId { get; }

    public string DeviceName { get; }

    public string DeviceSubtitle { get; }

    public string LastActiveText { get; }

    public string LastLoginText { get; }

    public bool IsCurrent { get; }

    public string CurrentText { get; }

    public IBrush BadgeBackground { get; }

    public IBrush BadgeForeground { get; }

    public string IconData { get; }

    /// <summary>
    /// Collects up to five non-blank, trimmed parts in a fixed order and joins them with " · ". For
    /// example, Platform "Web" and LoginRegion "Beijing", with everything else blank, give "Web ·
    /// Beijing". When no part is present, the L result is returned instead.
    /// </summary>
    private static string BuildSubtitle(DeviceSessionItem item)
    {
        var parts = new List<string>();
        Add(parts, item.Platform);
        Add(parts, item.DeviceModel);
        Add(parts, item.OsVersion);
        // The "App " prefix is added only when AppVersion is non-empty, so a missing version adds
        // no part.
        Add(parts, string.IsNullOrEmpty(item.AppVersion) ? string.Empty : "App " + item.AppVersion);
        Add(parts, item.LoginRegion);
        return parts.Count > 0 ? string.Join(" · ", parts) : L("设备信息暂缺");
    }

    private static string FormatTime(DateTimeOffset? value)
    {
        // A null value gives "-". Otherwise the time is converted to the machine's local offset
        // and formatted with the invariant culture, so digits and separators do not change with
        // the UI culture.
        return value?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? "-";
    }

    /// <summary>
    /// Returns the first value that is neither null nor whitespace, trimmed, or an empty string
    /// when none qualifies.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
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
    /// Blank values are dropped, so the subtitle never contains empty segments between separators.
    /// </summary>
    private static void Add(ICollection<string> parts, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            parts.Add(value.Trim());
        }
    }

    private static string ResolveIconData(string platform, string deviceType)
    {
        // Null inputs concatenate as empty strings. The lowercased text is tested with ordinal
        // substring checks in branch order, so the first match wins: "iPadOS" hits the first
        // branch before any later test.
        var text = (platform + " " + deviceType).ToLowerInvariant();
        if (text.Contains("ios", StringComparison.Ordinal) || text.Contains("iphone", StringComparison.Ordinal) || text.Contains("ipad", StringComparison.Ordinal))
        {
            return "M8.5 3.5 H15.5 C16.6 3.5 17.5 4.4 17.5 5.5 V18.5 C17.5 19.6 16.6 20.5 15.5 20.5 H8.5 C7.4 20.5 6.5 19.6 6.5 18.5 V5.5 C6.5 4.4 7.4 3.5 8.5 3.5 Z M10.5 6 H13.5 M11 18 H13";
        }

        if (text.Contains("android", StringComparison.Ordinal))
        {
            return "M8 9 H16 V16.5 C16 17.9 14.9 19 13.5 19 H10.5 C9.1 19 8 17.9 8 16.5 V9 Z M7 12.5 H5 M19 12.5 H17 M9.5 7 L8 4.5 M14.5 7 L16 4.5 M10.3 12.2 H10.4 M13.6 12.2 H13.7 M10 19 V21 M14 19 V21";
        }

        // Because "mac" and "pc" are plain substring tests, any platform or type text containing
        // them anywhere selects these branches.
        if (text.Contains("mac", StringComparison.Ordinal))
        {
            return "M4 6.5 C4 5.4 4.9 4.5 6 4.5 H18 C19.1 4.5 20 5.4 20 6.5 V14.5 C20 15.6 19.1 16.5 18 16.5 H6 C4.9 16.5 4 15.6 4 14.5 V6.5 Z M9 20.5 H15 M10 16.5 L9.3 20.5 M14 16.5 L14.7 20.5";
        }

        if (text.Contains("windows", StringComparison.Ordinal) || text.Contains("pc", StringComparison.Ordinal))
        {
            return "M4 5.7 L10.5 4.6 V11.2 H4 V5.7 Z M12.2 4.3 L20 3 V11.2 H12.2 V4.3 Z M4 12.8 H10.5 V19.4 L4 18.3 V12.8 Z M12.2 12.8 H20 V21 L12.2 19.7 V12.8 Z";
        }

        // Text matching none of the keywords gets this default path.
        return "M7 4 H17 C18.1 4 19 4.9 19 6 V18 C19 19.1 18.1 20 17 20 H7 C5.9 20 5 19.1 5 18 V6 C5 4.9 5.9 4 7 4 Z M10 17 H14";
    }

    /// <summary>
    /// Read once at type initialization and shared by every row; the current session uses the first
    /// pair, every other session the second.
    /// </summary>
    private static readonly IBrush CurrentBadgeBackground = ClientAppearanceManager.GetBrush("BrandBlueSoftBrush", "#EAF4FF");
    private static readonly IBrush CurrentBadgeForeground = ClientAppearanceManager.GetBrush("BrandBlueDarkBrush", "#0B63CE");
    private static readonly IBrush OtherBadgeBackground = ClientAppearanceManager.GetBrush("DisabledSurfaceBrush", "#F8FAFC");
    private static readonly IBrush OtherBadgeForeground = ClientAppearanceManager.GetBrush("MutedInkBrush", "#64748B");
}
