/*
 * Maps the user's appearance settings onto Avalonia application resources and keeps them current
 * when the settings change. Apply is the single entry point: it moves itself onto the UI thread,
 * picks the theme variant, then rewrites surface colors, skin (brand) colors, the font family and
 * scaled font and line-height sizes, and finally asks the chat appearance code to refresh. The
 * static fields _isDarkTheme and _currentFontScale hold the last applied state, which IsDarkTheme
 * and ScaleFont read. Views find colors through keys such as "InkBrush" or "BrandBlueBrush", so
 * changing a key here breaks every lookup of it.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using QuadaLio.Infrastructure.Settings;

namespace QuadaLio.Appearance;

/// <summary>应用启动配置并实时刷新 Avalonia 资源字典</summary>
public static class ClientAppearanceManager
{
    /// <summary>
    /// One skin's colors: the first three are used in light mode, the four Dark-prefixed ones in
    /// dark mode.
    /// </summary>
    private readonly record struct SkinPalette(
        string Primary,
        string Dark,
        string Soft,
        string DarkPrimary,
        string DarkStrong,
        string DarkSoft,
        string DarkBorder)
    {
        public string Primary { get; init; } = Primary;
        public string Dark { get; init; } = Dark;
        public string Soft { get; init; } = Soft;
        public string DarkPrimary { get; init; } = DarkPrimary;
        public string DarkStrong { get; init; } = DarkStrong;
        public string DarkSoft { get; init; } = DarkSoft;
        public string DarkBorder { get; init; } = DarkBorder;
    }

    /// <summary>
    /// A surface color entry; ColorKey and BrushKey derive both resource keys from one prefix, e.g.
    /// "Ink" gives "InkColor" and "InkBrush".
    /// </summary>
    private readonly record struct ThemeColorResource(string Prefix, string ColorValue)
    {
        public string Prefix { get; init; } = Prefix;
        public string ColorValue { get; init; } = ColorValue;
        public string ColorKey => Prefix + "Color";
        public string BrushKey => Prefix + "Brush";
    }

    /// <summary>
    /// Case-insensitive, so a setting of "Blue" finds the "blue" palette.
    /// </summary>
    private static readonly Dictionary<string, SkinPalette> Palettes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["red"] = new(
            Primary: "#F05A3D",
            Dark: "#C2410C",
            Soft: "#FFF1F2",
            DarkPrimary: "#FF7A63",
            DarkStrong: "#FFB4A3",
            DarkSoft: "#3A1B18",
            DarkBorder: "#6F3028"),
        ["blue"] = new(
            Primary: "#2384FF",
            Dark: "#0B63CE",
            Soft: "#EAF4FF",
            DarkPrimary: "#4FA3FF",
            DarkStrong: "#9CCBFF",
            DarkSoft: "#132D4D",
            DarkBorder: "#2F5F93"),
        ["orange"] = new(
            Primary: "#F97316",
            Dark: "#C2410C",
            Soft: "#FFF7ED",
            DarkPrimary: "#FB923C",
            DarkStrong: "#FDBA74",
            DarkSoft: "#3B2414",
            DarkBorder: "#7C3A11"),
        ["purple"] = new(
            Primary: "#8B5CF6",
            Dark: "#6D28D9",
            Soft: "#F3E8FF",
            DarkPrimary: "#A78BFA",
            DarkStrong: "#C4B5FD",
            DarkSoft: "#2B2146",
            DarkBorder: "#57408B"),
        ["yellow"] = new(
            Primary: "#EAB308",
            Dark: "#A16207",
            Soft: "#FEF9C3",
            DarkPrimary: "#FACC15",
            DarkStrong: "#FDE68A",
            DarkSoft: "#352B12",
            DarkBorder: "#6C5817"),
        ["green"] = new(
            Primary: "#22C55E",
            Dark: "#15803D",
            Soft: "#EAFBF1",
            DarkPrimary: "#4ADE80",
            DarkStrong: "#86EFAC",
            DarkSoft: "#173522",
            DarkBorder: "#286C42"),
        ["pink"] = new(
            Primary: "#EC4899",
            Dark: "#BE185D",
            Soft: "#FCE7F3",
            DarkPrimary: "#F472B6",
            DarkStrong: "#F9A8D4",
            DarkSoft: "#3A1830",
            DarkBorder: "#79305A"),
    };

    /// <summary>
    /// The light and dark tables list the same prefixes, so switching theme overwrites every
    /// surface key the other theme wrote.
    /// </summary>
    private static readonly ThemeColorResource[] LightThemeResources =
    [
        new("Ink", "#111827"),
        new("MutedInk", "#64748B"),
        new("AppBackground", "#FFFFFF"),
        new("Panel", "#FFFFFF"),
        new("SoftPanel", "#F8FBFF"),
        new("ElevatedPanel", "#FFFFFF"),
        new("Card", "#FFFFFF"),
        new("Input", "#FFFFFF"),
        new("InputHover", "#FCFDFF"),
        new("InputFocus", "#FFFFFF"),
        new("Line", "#E3EDF8"),
        new("SubtleLine", "#EEF4FC"),
        new("Hover", "#F1F7FF"),
        new("Pressed", "#DCEEFF"),
        new("Menu", "#FFFFFF"),
        new("DisabledSurface", "#F8FAFC"),
        new("Selection", "#B9D8FF"),
        new("SelectionForeground", "#111827"),
        new("ImagePlaceholder", "#EEF5FF"),
        new("IncomingBubble", "#F3F5F8"),
        new("IncomingBubbleBorder", "#E6EAF0"),
        new("IncomingQuote", "#E9EEF6"),
        new("IncomingQuoteBorder", "#D8E1EC"),
        new("IncomingQuoteText", "#475569"),
        new("TipBackground", "#E6D6DCE4"),
        new("TipForeground", "#374151"),
    ];

    private static readonly ThemeColorResource[] DarkThemeResources =
    [
        new("Ink", "#F4F7FB"),
        new("MutedInk", "#A7B3C6"),
        new("AppBackground", "#0D131C"),
        new("Panel", "#121A25"),
        new("SoftPanel", "#172231"),
        new("ElevatedPanel", "#182434"),
        new("Card", "#141E2B"),
        new("Input", "#111A25"),
        new("InputHover", "#172334"),
        new("InputFocus", "#1A2A3D"),
        new("Line", "#263348"),
        new("SubtleLine", "#1F2A3C"),
        new("Hover", "#1D2B3F"),
        new("Pressed", "#263A56"),
        new("Menu", "#182434"),
        new("DisabledSurface", "#1A2432"),
        new("Selection", "#285C94"),
        new("SelectionForeground", "#FFFFFF"),
        new("ImagePlaceholder", "#1A2738"),
        new("IncomingBubble", "#1D2735"),
        new("IncomingBubbleBorder", "#2C3849"),
        new("IncomingQuote", "#263344"),
        new("IncomingQuoteBorder", "#35445A"),
        new("IncomingQuoteText", "#C8D2E0"),
        new("TipBackground", "#E62B3441"),
        new("TipForeground", "#F7F9FC"),
    ];

    private const double BaseFontSize = 14;
    /// <summary>
    /// Shared by ApplyFontSize and ScaleFont; it stays 1.0 until Apply has run.
    /// </summary>
    private static double _currentFontScale = 1.0;
    private static readonly FontFamily AlibabaFontFamily =
        new("avares://QuadaLio.Presentation/Assets/Fonts#Alibaba PuHuiTi 3.0");
    /// <summary>
    /// Each value becomes one resource key, e.g. 10.5 becomes "AppFontSize10p5"; a view needs an
    /// entry here before its key exists.
    /// </summary>
    private static readonly double[] FontResourceBaseValues =
    [
        7.5, 8.5, 9, 9.5, 10, 10.5, 11, 11.5, 12, 12.5, 13, 14, 15, 16, 17, 18, 19, 20, 22, 24, 26, 28, 30, 34, 36, 38, 42,
    ];
    private static readonly double[] LineHeightResourceBaseValues =
    [
        10, 11, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 30, 42, 43, 44,
    ];
    private static bool _isDarkTheme;

    public static void Apply(ClientNotificationSettings settings)
    {
        // Resource and window changes must run on the UI thread, so a call from another thread
        // re-posts itself and returns at once.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => Apply(settings));
            return;
        }

        // Without a running application there are no resources to write, so the call does nothing.
        var app = Application.Current;
        if (app is null)
            return;

        // Any value other than "dark", in any letter case, requests Default, which lets Avalonia
        // follow the platform theme.
        var darkModeRequested = string.Equals(settings.ThemeMode, "dark", StringComparison.OrdinalIgnoreCase);
        app.RequestedThemeVariant = darkModeRequested ? ThemeVariant.Dark : ThemeVariant.Default;
        // Dark is also chosen when Default resolves to a dark actual variant, so the surface
        // colors match what Avalonia shows.
        _isDarkTheme = darkModeRequested || app.ActualThemeVariant == ThemeVariant.Dark;
        // Surface colors are written before the skin, and font family before font size.
        ApplySurfaceTheme(app, _isDarkTheme);
        ApplySkin(app, settings.SkinColor, _isDarkTheme);
        ApplyFontFamily(app, settings.FontFamilyMode);
        ApplyFontSize(app, settings.FontSizeMode);
        ChatAppearanceManager.RefreshTheme();
    }

    /// <summary>按缩放因子缩放尺寸值</summary>
    public static double ScaleFont(double value) => Math.Round(value * _currentFontScale, 1);

    /// <summary>读取资源字典中的画刷，找不到时使用备用颜色。</summary>
    public static SolidColorBrush GetBrush(string key, string fallbackColor)
    {
        // The brush returned here is the live resource instance, whose Color SetBrushResource
        // later changes in place.
        if (Application.Current is { } app && app.TryFindResource(key, out var value) && value is SolidColorBrush brush)
            return brush;

        // A new brush is parsed on each miss, and Color.Parse throws on an unparsable fallback
        // string.
        return new SolidColorBrush(Color.Parse(fallbackColor));
    }

    public static bool IsDarkTheme => _isDarkTheme;

    internal static FontFamily ResolveFontFamily(string fontFamilyMode)
    {
        // Only "alibaba", in any letter case, selects the bundled font; any other value, including
        // null, gives the platform default.
        return string.Equals(fontFamilyMode, "alibaba", StringComparison.OrdinalIgnoreCase)
            ? AlibabaFontFamily
            : FontFamily.Default;
    }

    private static void ApplyFontFamily(Application app, string fontFamilyMode)
    {
        var fontFamily = ResolveFontFamily(fontFamilyMode);
        // The entry is written only when missing or different, so reapplying the same setting
        // leaves the resource untouched.
        if (!app.Resources.TryGetValue("AppFontFamily", out var currentValue) || !fontFamily.Equals(currentValue))
            app.Resources["AppFontFamily"] = fontFamily;
    }

    private static void ApplySurfaceTheme(Application app, bool isDark)
    {
        foreach (var resource in isDark ? DarkThemeResources : LightThemeResources)
        {
            SetColorResource(app, resource.ColorKey, resource.ColorValue);
            SetBrushResource(app, resource.BrushKey, resource.ColorValue);
        }
    }

    private static void ApplySkin(Application app, string skinColor, bool isDark)
    {
        // An unknown skin name falls back to the blue palette.
        if (!Palettes.TryGetValue(skinColor, out var palette))
            palette = Palettes["blue"];

        var primary = isDark ? palette.DarkPrimary : palette.Primary;
        var dark = isDark ? palette.DarkStrong : palette.Dark;
        var soft = isDark ? palette.DarkSoft : palette.Soft;
        // In light mode the border color is the same for every skin.
        var border = isDark ? palette.DarkBorder : "#9BCBFF";

        // The keys keep the "BrandBlue" names whatever skin is chosen, so views bind to one fixed
        // set of keys.
        SetColorResource(app, "BrandBlueColor", primary);
        SetColorResource(app, "BrandBlueDarkColor", dark);
        SetColorResource(app, "BrandBlueSoftColor", soft);
        SetColorResource(app, "BrandBlueBorderColor", border);

        SetBrushResource(app, "BrandBlueBrush", primary);
        SetBrushResource(app, "BrandBlueDarkBrush", dark);
        SetBrushResource(app, "BrandBlueSoftBrush", soft);
        SetBrushResource(app, "BrandBlueBorderBrush", border);
    }

    private static void ApplyFontSize(Application app, string fontSizeMode)
    {
        // Matching is case-insensitive; null or an unknown mode gives 1.0, e.g. "small" turns 14
        // into 13.02, rounded to 13.
        _currentFontScale = fontSizeMode?.ToLowerInvariant() switch
        {
            "small" => 0.93,
            "large" => 1.08,
            "extra" => 1.18,
            _ => 1.0,
        };

        var scaledSize = ScaleFont(BaseFontSize);
        app.Resources["AppBaseFontSize"] = scaledSize;
        foreach (var baseValue in FontResourceBaseValues)
            app.Resources[BuildSizeResourceKey("AppFontSize", baseValue)] = ScaleFont(baseValue);
        foreach (var baseValue in LineHeightResourceBaseValues)
            app.Resources[BuildSizeResourceKey("AppLineHeight", baseValue)] = ScaleFont(baseValue);

        // Windows already open get the new base size directly; other lifetimes only receive the
        // resources.
        if (app.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            foreach (var window in lifetime.Windows)
                window.FontSize = scaledSize;
        }
    }

    private static void SetColorResource(Application app, string key, string colorValue)
    {
        var color = Color.Parse(colorValue);
        app.Resources[key] = color;
    }

    private static void SetBrushResource(Application app, string key, string colorValue)
    {
        var color = Color.Parse(colorValue);
        // TryFindResource also searches merged and theme dictionaries; an existing brush is
        // recolored in place so everything holding that instance updates, and only a missing one
        // is replaced by a new brush.
        if (app.TryFindResource(key, out var value) && value is SolidColorBrush brush)
        {
            brush.Color = color;
            return;
        }

        app.Resources[key] = new SolidColorBrush(color);
    }

    private static string BuildSizeResourceKey(string prefix, double value)
    {
        // Invariant culture keeps '.' as the separator before it becomes 'p'; "0.##" drops
        // trailing zeros, so 14 gives "AppFontSize14" and 9.5 gives "AppFontSize9p5".
        return prefix + value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture).Replace(".", "p", StringComparison.Ordinal);
    }
}
