/*
 * Manages chat wallpaper and bubble colours for the active account. Settings are loaded or saved
 * through Store and corrected by Normalize against a JSON catalog stored as an app asset;
 * RefreshTheme then turns the current settings into colours. Those colours go into a fixed set of
 * shared SolidColorBrush instances and into Application resources, after which Changed fires.
 * Colour choices rest on a contrast-ratio check with a 4.5 threshold, used both to pick readable
 * text and to search blends and opacities. Wallpaper builds image brushes from a user photo or
 * from tiled catalog images, with small in-memory caches of decoded and blurred bitmaps.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using QuadaLio.Infrastructure.Settings;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Processing;
using System.IO;
using System.Text.Json;
using Color = Avalonia.Media.Color;

namespace QuadaLio.Appearance;

public static class ChatAppearanceManager
{
    /// <summary>
    /// Single-entry photo cache holding the path of the last full photo and a weak reference to its
    /// bitmap, so a repeat request for the same path reuses it until the garbage collector reclaims
    /// it.
    /// </summary>
    private static string? _cachedPhotoPath;
    private static WeakReference<Bitmap>? _cachedPhoto;
    public static readonly ChatAppearanceStore Store = new();
    public static string UserId { get; private set; } = "";
    /// <summary>
    /// Starts with default background and palette and empty photo and custom colours until
    /// UseAccount loads real settings.
    /// </summary>
    public static ChatAppearanceSettings Current { get; private set; } = new("default", "default", "", "", "");
    /// <summary>
    /// Decoded tile images keyed by asset file name, which is background id plus theme; entries are
    /// never removed.
    /// </summary>
    private static readonly Dictionary<string, Bitmap> Tiles = [];
    /// <summary>
    /// Blurred bitmaps keyed by photo path or tile file name; Frost empties it whenever it already
    /// holds four entries.
    /// </summary>
    private static readonly Dictionary<string, Bitmap> Frosted = [];
    private static JsonDocument? _catalog;
    private static JsonElement Catalog
    {
        get
        {
            // The catalog asset is parsed on first access, and the document is kept for the life
            // of the process, so later reads only walk the parsed tree.
            if (_catalog is null)
            {
                using Stream stream = AssetLoader.Open(new Uri("avares://QuadaLio.Presentation/Assets/ChatAppearance/chat-appearance.json"));
                _catalog = JsonDocument.Parse(stream);
            }
            return _catalog.RootElement;
        }
    }
    /// <summary>
    /// Builds a fresh option list from the named catalog array on each call; only the "palettes"
    /// section reads the light and dark colour arrays, and every other section gets null for both.
    /// </summary>
    public static IReadOnlyList<ChatAppearanceOption> Options(string section) =>
        Catalog.GetProperty(section).EnumerateArray()
            .Select(x => new ChatAppearanceOption(x.GetProperty("id").GetString()!, x.GetProperty("name").GetString()!, section == "palettes" ? x.GetProperty("light").EnumerateArray().Select(c => c.GetString()!).ToArray() : null,
                section == "palettes" ? x.GetProperty("dark").EnumerateArray().Select(c => c.GetString()!).ToArray() : null)).ToArray();

    /// <summary>
    /// These brushes are shared single instances whose Color is rewritten by RefreshTheme, so
    /// anything bound to them follows theme changes; the values here only show until the first
    /// refresh.
    /// </summary>
    public static readonly SolidColorBrush Incoming = new(Color.Parse("#F3F5F8"));
    public static readonly SolidColorBrush Outgoing = new(Color.Parse("#2384FF"));
    public static readonly SolidColorBrush IncomingText = new(Color.Parse("#111827"));
    public static readonly SolidColorBrush OutgoingText = new(Colors.White);
    public static readonly SolidColorBrush IncomingLink = new(Color.Parse("#2384FF"));
    public static readonly SolidColorBrush OutgoingLink = new(Color.Parse("#D7EAFF"));
    public static readonly SolidColorBrush IncomingTitle = new(Color.Parse("#64748B"));
    public static readonly SolidColorBrush OutgoingTitle = new(Color.Parse("#EAF4FF"));
    public static readonly SolidColorBrush OutgoingQuoteText = new(Color.Parse("#E8F3FF"));
    public static readonly SolidColorBrush OutgoingQuote = new(Color.Parse("#22FFFFFF"));
    public static readonly SolidColorBrush IncomingQuote = new(Color.Parse("#F1F5F9"));
    public static readonly SolidColorBrush IncomingQuoteText = new(Color.Parse("#475569"));
    public static readonly SolidColorBrush ApplicationSurface = new(Colors.White);
    public static readonly SolidColorBrush ApplicationInsetSurface = new(Colors.White);
    public static readonly SolidColorBrush ApplicationChromeTint = new(Colors.White);
    public static readonly SolidColorBrush ApplicationThemeTint = new(Colors.White);
    public static readonly SolidColorBrush ApplicationSeparator = new(Color.Parse("#E3EDF8"));
    public static readonly SolidColorBrush ChromeInk = new(Color.Parse("#111827"));
    public static readonly SolidColorBrush ChromeMuted = new(Color.Parse("#64748B"));
    public static readonly SolidColorBrush ChromePanel = new(Colors.White);
    public static readonly SolidColorBrush ChromeControl = new(Color.Parse("#F8FBFF"));
    public static readonly SolidColorBrush ChromeHover = new(Color.Parse("#F1F7FF"));
    public static readonly SolidColorBrush ChromeAccent = new(Color.Parse("#2384FF"));
    public static event EventHandler? Changed;

    /// <summary>
    /// Keeps the background only if it is a catalog id, or is "photo" with an existing file. Keeps
    /// the palette only if it is a catalog id, or is "custom" with two valid hex colours; anything
    /// else becomes "default". Other fields pass through unchanged. For example, palette "custom"
    /// with CustomMine "#12345" becomes "default" when no catalog palette has the id "custom".
    /// </summary>
    public static ChatAppearanceSettings Normalize(ChatAppearanceSettings settings, string userId)
    {
        string background = settings.Background;
        if (!Options("backgrounds").Any(x => x.Id == background) && (background != "photo" || !File.Exists(Store.PhotoPath(userId, settings.Photo))))
        {
            background = "default";
        }
        bool customOk = settings.Palette == "custom" && ValidHex(settings.CustomMine) && ValidHex(settings.CustomPeer);
        string palette = customOk || Options("palettes").Any(x => x.Id == settings.Palette) ? settings.Palette : "default";
        return settings with { Background = background, Palette = palette };
    }

    /// <summary>
    /// Switches the active account. Settings are normalized on load, so a deleted photo or a
    /// removed catalog entry falls back to defaults before any colours are derived.
    /// </summary>
    public static void UseAccount(string userId)
    {
        UserId = userId;
        Current = Normalize(Store.Load(userId), userId);
        RefreshTheme();
    }

    public static async Task ApplyAsync(string userId, ChatAppearanceSettings settings)
    {
        settings = Normalize(settings, userId);
        // The photo name is kept only while the photo background is in use, so the later
        // comparison with the previous settings can spot a photo that is no longer needed.
        if (settings.Background != "photo")
        {
            settings = settings with { Photo = "" };
        }
        // The old settings must be read before SaveAsync overwrites them, since they supply the
        // name of the photo to delete.
        ChatAppearanceSettings previous = Store.Load(userId);
        await Store.SaveAsync(userId, settings);
        // Saving for another account changes only the stored settings; the live theme is repainted
        // only for the active UserId.
        if (UserId == userId)
        {
            Current = settings;
            RefreshTheme();
        }
        // The previous photo is removed only after the new settings are saved, so an exception
        // from saving leaves the stored photo in place.
        if (previous.Photo != settings.Photo)
        {
            Store.DeletePhoto(userId, previous.Photo);
        }
    }

    /// <summary>
    /// Returns bubble backgrounds for the user's own messages and for the peer's, plus a text
    /// colour for each chosen by Foreground. A valid custom pair wins. Otherwise a catalog palette
    /// supplies colours from the current theme's tone array, element 0 for mine and element 1 for
    /// peer. Failing both, colours come from application resources with fixed fallbacks.
    /// </summary>
    public static (Color MineBackground, Color PeerBackground, Color MineForeground, Color PeerForeground) ColorsFor(ChatAppearanceSettings state)
    {
        if (state.Palette == "custom" && ValidHex(state.CustomMine) && ValidHex(state.CustomPeer))
        {
            Color mine = Color.Parse(state.CustomMine), peer = Color.Parse(state.CustomPeer);
            return (mine, peer, Foreground(mine), Foreground(peer));
        }
        ChatAppearanceOption? option = Options("palettes").FirstOrDefault(x => x.Id == state.Palette);
        if (option is null)
        {
            return (Resource("BrandBlueBrush", "#2384FF"), Resource("IncomingBubbleBrush", "#F3F5F8"), Colors.White, Resource("InkBrush", "#111827"));
        }
        string[] tones = ClientAppearanceManager.IsDarkTheme ? option.Dark! : option.Light!;
        Color imc = Color.Parse(tones[0]), talnonia = Color.Parse(tones[1]);
        return (imc, talnonia, Foreground(imc), Foreground(talnonia));
    }

    /// <summary>
    /// Accepts only "#" followed by exactly six hex digits, so short forms like "#FFF" and forms
    /// with alpha are rejected; Hex writes the same six-digit form and drops alpha.
    /// </summary>
    public static bool ValidHex(string? value) => value is { Length: 7 } && value[0] == '#' && value.Skip(1).All(Uri.IsHexDigit);
    public static string Hex(Color value) => $"#{value.R:X2}{value.G:X2}{value.B:X2}";
    /// <summary>
    /// Computes a contrast ratio from relative luminance. Each sRGB channel is linearized and
    /// weighted, and the result is (lighter + 0.05) / (darker + 0.05). It ranges from 1 for equal
    /// colours to 21 for black against white, since (1 + 0.05) / (0 + 0.05) = 21. Argument order
    /// does not matter.
    /// </summary>
    public static double Contrast(Color a, Color b)
    {
        static double Linear(byte c)
        {
            double v = c / 255.0;
            return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }
        static double L(Color c) => 0.2126 * Linear(c.R) + 0.7152 * Linear(c.G) + 0.0722 * Linear(c.B);
        double la = L(a), lb = L(b);
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>
    /// Returns the first candidate that reaches 4.5 contrast with the background, trying softer
    /// tones before pure white and black. Both lists contain black and white, and one of those
    /// always reaches at least about 4.58 against any colour, so First always finds a match.
    /// </summary>
    public static Color Foreground(Color background, bool link = false)
    {
        string[] candidates = link
            ? ["#164D9A", "#C7EBFF", "#17212B", "#FFFFFF", "#000000"]
            : ["#17212B", "#FFFFFF", "#000000"];
        return candidates.Select(Color.Parse).First(color => Contrast(color, background) >= 4.5);
    }

    /// <summary>
    /// Reads a brush colour from the client appearance resources, passing the given hex as the
    /// fallback.
    /// </summary>
    private static Color Resource(string name, string fallback) => ClientAppearanceManager.GetBrush(name, fallback).Color;

    public static void RefreshTheme()
    {
        // Without a running Avalonia application there are no resources to update, so nothing
        // changes and Changed is not raised.
        if (Application.Current is null)
        {
            return;
        }
        var (imc, talnonia, imcForeground, talnoniaForeground) = ColorsFor(Current);
        Incoming.Color = talnonia;
        Outgoing.Color = imc;
        IncomingText.Color = talnoniaForeground;
        OutgoingText.Color = imcForeground;
        // Any non-default palette, catalog or custom, takes its link, title and quote colours from
        // the bubble colours. The default palette keeps theme resource colours and fixed tints.
        bool directColors = Current.Palette != "default";
        IncomingLink.Color = directColors ? Foreground(talnonia, true) : Resource("BrandBlueBrush", "#2384FF");
        OutgoingLink.Color = directColors ? Foreground(imc, true) : Color.Parse("#D7EAFF");
        IncomingTitle.Color = directColors ? talnoniaForeground : Resource("BrandBlueBrush", "#2384FF");
        OutgoingTitle.Color = directColors ? imcForeground : Resource("BrandBlueSoftBrush", "#EAF4FF");
        OutgoingQuoteText.Color = directColors ? imcForeground : Color.Parse("#E8F3FF");
        OutgoingQuote.Color = directColors ? Colors.Transparent : Color.Parse("#22FFFFFF");
        IncomingQuote.Color = directColors ? Colors.Transparent : Resource("IncomingQuoteBrush", "#E9EEF6");
        IncomingQuoteText.Color = directColors ? talnoniaForeground : Resource("MutedInkBrush", "#475569");
        // The wallpaper brush is a new object on each refresh, unlike the shared brushes above, so
        // it is read through its resource key rather than held.
        Application.Current.Resources["ChatWallpaperBrush"] = Wallpaper(Current, UserId);
        // Any wallpaper other than "default" makes the panel surfaces transparent and switches the
        // chrome brushes to colours derived from the wallpaper tone.
        bool chrome = Current.Background != "default";
        ApplicationSurface.Color = chrome ? Colors.Transparent : Resource("PanelBrush", "#FFFFFF");
        ApplicationInsetSurface.Color = chrome ? Colors.Transparent : Resource("AppBackgroundBrush", "#FFFFFF");
        Application.Current.Resources["ApplicationWallpaperSurfaceBrush"] = ApplicationSurface;
        Application.Current.Resources["ApplicationWallpaperInsetBrush"] = ApplicationInsetSurface;
        ApplicationThemeTint.Color = ChromeTint(
            Current,
            ClientAppearanceManager.IsDarkTheme,
            Resource("InkBrush", "#111827"),
            Resource("MutedInkBrush", "#64748B"));
        WallpaperChromeColors chromePalette = ChromeColors(Current, ClientAppearanceManager.IsDarkTheme);
        ApplicationChromeTint.Color = chromePalette.Tint;
        ChromeInk.Color = chrome ? chromePalette.Primary : Resource("InkBrush", "#111827");
        ChromeMuted.Color = chrome ? chromePalette.Secondary : Resource("MutedInkBrush", "#64748B");
        ChromePanel.Color = chrome ? chromePalette.Surface : Resource("PanelBrush", "#FFFFFF");
        ChromeControl.Color = chrome ? chromePalette.Control : Resource("SoftPanelBrush", "#F8FBFF");
        ChromeHover.Color = chrome ? chromePalette.Hover : Resource("HoverBrush", "#F1F7FF");
        ApplicationSeparator.Color = chrome ? chromePalette.Separator : Resource("LineBrush", "#E3EDF8");
        Color brand = Resource("BrandBlueBrush", "#2384FF");
        // The brand accent is kept when it reads well against the chrome control colour. Otherwise
        // it is pulled toward the primary ink in 5% steps until it reaches 4.5 contrast.
        ChromeAccent.Color = chrome && Contrast(brand, chromePalette.Control) < 4.5 ? ReadableBlend(brand, chromePalette.Primary, chromePalette.Control) : brand;
        Application.Current.Resources["ApplicationWallpaperSeparatorBrush"] = ApplicationSeparator;
        var label = WallpaperLabel(Current);
        Application.Current.Resources["ChatWallpaperLabelBrush"] = new SolidColorBrush(label.Foreground);
        Application.Current.Resources["ChatWallpaperLabelBackingBrush"] = new SolidColorBrush(label.Backing);
        // Padding is added only when the label has a visible backing, giving 4 units on the left
        // and right.
        Application.Current.Resources["ChatWallpaperLabelPadding"] = label.Backing.A == 0 ? new Thickness(0) : new Thickness(4, 0);
        // Raised last, after every brush and resource has its new value; the sender is null
        // because the class is static.
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Derives the chrome palette from the catalog tone of the chosen background, or from a plain
    /// theme colour when the background is not in the catalog. A catalog tone counts as dark when
    /// Foreground picks white for it; otherwise the theme decides. Dark tones mix the surface 45%
    /// toward a dark base and light tones 86% toward white. Control and hover then add small steps
    /// toward white or dark ink.
    /// </summary>
    public static WallpaperChromeColors ChromeColors(ChatAppearanceSettings state, bool darkTheme)
    {
        Color adaptive = Color.Parse(darkTheme ? "#121A25" : "#FFFFFF");
        bool builtIn = false;
        foreach (JsonElement e in Catalog.GetProperty("backgrounds").EnumerateArray())
        {
            if (e.GetProperty("id").GetString() != state.Background)
            {
                continue;
            }
            adaptive = Color.Parse(e.GetProperty(darkTheme ? "dark" : "light").GetString()!);
            builtIn = true;
            break;
        }
        bool darkTone = builtIn ? Foreground(adaptive) == Colors.White : darkTheme;
        Color surface = darkTone ? Mix(adaptive, Color.Parse("#14181E"), .45) : Mix(adaptive, Colors.White, .86);
        Color primary = darkTone ? Color.Parse("#F4F7FB") : Color.Parse("#17212B");
        Color control = Mix(surface, darkTone ? Colors.White : Color.Parse("#17212B"), darkTone ? .06 : .025);
        Color hover = Mix(surface, darkTone ? Colors.White : Color.Parse("#17212B"), darkTone ? .11 : .055);
        Color secondaryBase = Color.Parse(darkTone ? "#B6C2CF" : "#566579");
        Color secondary = ReadableBlend(secondaryBase, primary, hover);
        Color tint = Color.Parse(darkTone ? "#16FFFFFF" : "#120F172A");
        // The first value is the surface at alpha 242 of 255, while Surface itself stays opaque.
        return new(Color.FromArgb(242, surface.R, surface.G, surface.B), primary, secondary, surface, control, hover, tint);
    }

    /// <summary>
    /// Blends each channel linearly, where weight 0 gives from and weight 1 gives to, then rounds
    /// to bytes. Alpha is not carried, so results are opaque. For example, black to white at 0.5
    /// gives 127.5 per channel, which Math.Round sends to 128.
    /// </summary>
    private static Color Mix(Color from, Color to, double weight) =>
        Color.FromRgb((byte)Math.Round(from.R * (1d - weight) + to.R * weight), (byte)Math.Round(from.G * (1d - weight) + to.G * weight), (byte)Math.Round(from.B * (1d - weight) + to.B * weight));

    /// <summary>
    /// Tries 21 blends from 0% to 100% of the way toward to, in 5% steps, and returns the first
    /// with 4.5 contrast. If none qualifies, to is returned even though it was the last blend
    /// tested.
    /// </summary>
    private static Color ReadableBlend(Color from, Color to, Color background)
    {
        for (int percent = 0; percent <= 20; percent++)
        {
            Color candidate = Mix(from, to, percent / 20d);
            if (Contrast(candidate, background) >= 4.5)
            {
                return candidate;
            }
        }
        return to;
    }

    /// <summary>
    /// Finds the lowest opacity, from 220 to 255, at which the theme surface laid over both the
    /// wallpaper tone and its ink colour keeps primary and secondary text at 4.5 contrast. Without
    /// a catalog background the two extremes are black and white. If no alpha passes, the opaque
    /// surface is returned.
    /// </summary>
    public static Color ChromeTint(ChatAppearanceSettings state, bool dark, Color primary, Color secondary)
    {
        Color surface = Color.Parse(dark ? "#121A25" : "#FFFFFF");
        Color low = Colors.Black;
        Color high = Colors.White;
        foreach (JsonElement e in Catalog.GetProperty("backgrounds").EnumerateArray())
        {
            if (e.GetProperty("id").GetString() != state.Background)
            {
                continue;
            }
            low = Color.Parse(e.GetProperty(dark ? "dark" : "light").GetString()!);
            high = Color.Parse(e.GetProperty(dark ? "inkDark" : "inkLight").GetString()!);
            break;
        }
        // Alpha-composites the surface over under: alpha 255 gives the surface exactly, while
        // alpha 220 keeps about 14% of under, since 35/255 is about 0.137.
        Color Composite(Color under, int alpha) => Color.FromRgb(
            (byte)Math.Round((surface.R * alpha + under.R * (255 - alpha)) / 255d),
            (byte)Math.Round((surface.G * alpha + under.G * (255 - alpha)) / 255d),
            (byte)Math.Round((surface.B * alpha + under.B * (255 - alpha)) / 255d));
        for (int alpha = 220; alpha <= 255; alpha++)
        {
            Color backgrounds = Composite(low, alpha), secondBackground = Composite(high, alpha);
            if (Contrast(primary, backgrounds) >= 4.5 && Contrast(primary, secondBackground) >= 4.5
                && Contrast(secondary, backgrounds) >= 4.5 && Contrast(secondary, secondBackground) >= 4.5)
            {
                return Color.FromArgb((byte)alpha, surface.R, surface.G, surface.B);
            }
        }
        return surface;
    }

    /// <summary>
    /// Chooses the colour of text drawn directly on the wallpaper and a backing behind it. Photos
    /// always get white on translucent black. Catalog backgrounds get Foreground of their tone,
    /// with no backing if that colour also contrasts with the background's ink, and a 230-alpha
    /// tone backing otherwise. Other backgrounds use the muted ink without a backing.
    /// </summary>
    public static (Color Foreground, Color Backing) WallpaperLabel(ChatAppearanceSettings state)
    {
        if (state.Background == "photo")
        {
            return (Colors.White, Color.Parse("#B3000000"));
        }
        foreach (JsonElement e in Catalog.GetProperty("backgrounds").EnumerateArray())
        {
            if (e.GetProperty("id").GetString() != state.Background)
            {
                continue;
            }
            bool dark = ClientAppearanceManager.IsDarkTheme;
            Color tone = Color.Parse(e.GetProperty(dark ? "dark" : "light").GetString()!);
            Color ink = Color.Parse(e.GetProperty(dark ? "inkDark" : "inkLight").GetString()!);
            Color foreground = Foreground(tone);
            return (foreground, Contrast(foreground, ink) >= 4.5 ? Colors.Transparent : Color.FromArgb(230, tone.R, tone.G, tone.B));
        }
        return (Resource("MutedInkBrush", "#64748B"), Colors.Transparent);
    }

    /// <summary>
    /// Returns a blurred, downscaled copy cached by key, opening the source stream only on a cache
    /// miss. The image is fitted within 160 by 160 keeping its aspect ratio, blurred with sigma 8,
    /// encoded to PNG in memory and decoded as an Avalonia bitmap.
    /// </summary>
    private static Bitmap Frost(string key, Func<Stream> openSource)
    {
        if (Frosted.TryGetValue(key, out Bitmap? cached))
        {
            return cached;
        }
        using Stream source = openSource();
        using Image image = Image.Load(source);
        image.Mutate(x => x.Resize(new ResizeOptions { Size = new SixLabors.ImageSharp.Size(160, 160), Mode = ResizeMode.Max }).GaussianBlur(8));
        using var buffer = new MemoryStream();
        image.Save(buffer, new PngEncoder());
        // Rewinds so the bitmap decoder reads the PNG from its start.
        buffer.Position = 0;
        Bitmap bitmap = new(buffer);
        // The cache is emptied rather than trimmed when it fills, so it holds at most four entries
        // after the add.
        if (Frosted.Count >= 4)
        {
            Frosted.Clear();
        }
        return Frosted[key] = bitmap;
    }

    /// <summary>
    /// Builds the wallpaper brush. An existing photo stretches to fill, and a catalog background
    /// tiles its theme-specific image. Anything else, including a missing photo file or one of the
    /// listed file or decode exceptions, yields the panel brush.
    /// </summary>
    public static IBrush Wallpaper(ChatAppearanceSettings state, string userId, bool thumbnail = false, bool frosted = false)
    {
        try
        {
            if (state.Background == "photo")
            {
                string? path = Store.PhotoPath(userId, state.Photo);
                if (path is not null && File.Exists(path))
                {
                    if (frosted)
                    {
                        return new ImageBrush(Frost(path, () => File.OpenRead(path))) { Stretch = Stretch.UniformToFill };
                    }
                    Bitmap? original = null;
                    // Reuses the last decoded photo only when the path matches and the weak
                    // reference still holds it; otherwise the photo is decoded again and becomes
                    // the new cache entry.
                    if (_cachedPhotoPath == path)
                    {
                        _cachedPhoto?.TryGetTarget(out original);
                    }
                    original ??= new Bitmap(path);
                    _cachedPhotoPath = path;
                    _cachedPhoto = new(original);
                    return new ImageBrush(original) { Stretch = Stretch.UniformToFill };
                }
            }
            if (Options("backgrounds").Any(x => x.Id == state.Background))
            {
                string name = $"wallpaper_{state.Background}_{(ClientAppearanceManager.IsDarkTheme ? "dark" : "light")}.png";
                if (!Tiles.TryGetValue(name, out Bitmap? tile))
                {
                    using Stream s = AssetLoader.Open(new Uri("avares://QuadaLio.Presentation/Assets/ChatAppearance/" + name));
                    Tiles[name] = tile = new(s);
                }
                // Each tile is drawn at half its pixel width in absolute units, so a 512-pixel
                // tile repeats every 256 units; thumbnails use a fixed 120.
                double m = thumbnail ? 120 : tile.PixelSize.Width / 2d;
                // A frosted tile keeps the same destination size, so its small blurred bitmap is
                // stretched to fill each tile cell.
                IImageBrushSource source = frosted ? Frost(name, () => AssetLoader.Open(new Uri("avares://QuadaLio.Presentation/Assets/ChatAppearance/" + name))) : tile;
                return new ImageBrush(source) { TileMode = TileMode.Tile, Stretch = Stretch.Fill, DestinationRect = new RelativeRect(0, 0, m, m, RelativeUnit.Absolute) };
            }
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException or UnknownImageFormatException or InvalidImageContentException) { }
        return ClientAppearanceManager.GetBrush("PanelBrush", "#FFFFFF");
    }
}
