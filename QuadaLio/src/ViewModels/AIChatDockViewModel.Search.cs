/*
 * Turns the search sources attached to a chat answer into items for display. Parse accepts a JSON
 * array, or a string holding such JSON, and maps each element through ParseItem.
 * ParseLegacyMarkdown instead scans markdown reference lines with a regex. Both paths keep only
 * absolute http or https URLs through NormalizeHttpUrl, drop repeated URLs ignoring case, and fill
 * Icon with the host's /favicon.ico when no usable icon is given. The display properties then
 * derive title, host and meta text from these stored values.
 */
using System.Text.RegularExpressions;

namespace QuadaLio.ViewModels;

public sealed class AISearchSourceItemViewModel
{
    public int Index { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    public string Query { get; init; } = string.Empty;
    public string SiteName { get; init; } = string.Empty;
    public string Icon { get; init; } = string.Empty;
    public string IconUrl => Icon;
    public bool HasIcon => !string.IsNullOrWhiteSpace(IconUrl);
    /// <summary>
    /// Tries Title, SiteName, Host and then a fixed label, skipping whitespace-only values and
    /// trimming the one it picks.
    /// </summary>
    public string DisplayTitle => FirstNonEmpty(Title, SiteName, Host, "网页来源");
    /// <summary>
    /// Shows the host alone when the site name is blank or equals the host ignoring case. For
    /// example, SiteName "example.com" with a URL on example.com gives just "example.com".
    /// </summary>
    public string DisplayMeta => string.IsNullOrWhiteSpace(SiteName) || string.Equals(SiteName, Host, StringComparison.OrdinalIgnoreCase)
        ? Host
        : $"{SiteName} · {Host}";
    /// <summary>
    /// A non-positive Index shows a dot in place of a number.
    /// </summary>
    public string IndexText => Index > 0
        ? Index.ToString(System.Globalization.CultureInfo.InvariantCulture)
        : "·";

    public string Host
    {
        get
        {
            return Uri.TryCreate(Url, UriKind.Absolute, out var uri)
                ? uri.Host.Replace("www.", string.Empty, StringComparison.OrdinalIgnoreCase)
                : string.Empty;
        }
    }

    /// <summary>
    /// A string value is parsed once more as JSON and passed back into this method. Blank text,
    /// malformed JSON and any kind other than an array all give an empty list.
    /// </summary>
    public static IReadOnlyList<AISearchSourceItemViewModel> Parse(System.Text.Json.JsonElement value)
    {
        if (value.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            var text = value.GetString();
            if (string.IsNullOrWhiteSpace(text))
            {
                return Array.Empty<AISearchSourceItemViewModel>();
            }

            try
            {
                using var document = System.Text.Json.JsonDocument.Parse(text);
                return Parse(document.RootElement);
            }
            catch (System.Text.Json.JsonException)
            {
                return Array.Empty<AISearchSourceItemViewModel>();
            }
        }

        if (value.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return Array.Empty<AISearchSourceItemViewModel>();
        }

        var items = new List<AISearchSourceItemViewModel>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in value.EnumerateArray())
        {
            // The fallback index counts only kept items, so skipped elements leave no gaps. If
            // element 2 is a duplicate, element 3 gets fallback 2.
            var parsed = ParseItem(item, items.Count + 1);
            // Duplicates are compared by normalized URL, and the first occurrence wins.
            if (parsed is null || !seen.Add(parsed.Url))
            {
                continue;
            }

            items.Add(parsed);
            // Stops after 20 kept items. The markdown path has no such cap.
            if (items.Count >= 20)
            {
                break;
            }
        }

        return items;
    }

    public static IReadOnlyList<AISearchSourceItemViewModel> ParseLegacyMarkdown(string markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return Array.Empty<AISearchSourceItemViewModel>();
        }

        var items = new List<AISearchSourceItemViewModel>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in LegacySourcePattern.Matches(markdown))
        {
            var url = NormalizeHttpUrl(match.Groups["url"].Value);
            if (string.IsNullOrWhiteSpace(url) || !seen.Add(url))
            {
                continue;
            }

            // When the number fails to parse, index stays 0 and the item's list position is used
            // instead.
            int.TryParse(match.Groups["index"].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var index);
            items.Add(new AISearchSourceItemViewModel
            {
                Index = index > 0 ? index : items.Count + 1,
                Title = match.Groups["title"].Value.Trim(),
                Url = url,
                Icon = BuildFallbackFaviconUrl(url)
            });
        }

        return items;
    }

    /// <summary>
    /// The inline flags make the pattern multiline and case-insensitive. A title cannot contain
    /// ']', and the URL ends at whitespace or ')'.
    /// </summary>
    private static readonly Regex LegacySourcePattern = new(
        @"(?im)^\s*[-*+]?\s*\[(?:ref[_ -]?)?(?<index>\d+)\]\s*\[(?<title>[^\]]+)\]\((?<url>https?://[^\s)]+)\)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static AISearchSourceItemViewModel? ParseItem(System.Text.Json.JsonElement item, int fallbackIndex)
    {
        if (item.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            // A bare string element becomes an item that has only a URL, with no title or site
            // name.
            var shortUrl = NormalizeHttpUrl(item.GetString());
            return string.IsNullOrWhiteSpace(shortUrl)
                ? null
                : new AISearchSourceItemViewModel { Index = fallbackIndex, Url = shortUrl, Icon = BuildFallbackFaviconUrl(shortUrl) };
        }

        if (item.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return null;
        }

        var url = NormalizeHttpUrl(ReadString(item, "url"));
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        var index = ReadInt(item, "index");
        // Takes the first non-blank value of the four icon keys, trimmed.
        var icon = FirstNonEmpty(
            ReadString(item, "icon"),
            ReadString(item, "favicon"),
            ReadString(item, "icon_url"),
            ReadString(item, "favicon_url"));
        icon = NormalizeHttpUrl(icon);
        // Icons that are not http(s) or that end in .svg are replaced by the fallback. The
        // fallback can itself be empty, which leaves HasIcon false.
        if (string.IsNullOrWhiteSpace(icon) || IsSvgUrl(icon))
        {
            icon = BuildFallbackFaviconUrl(url);
        }

        return new AISearchSourceItemViewModel
        {
            Index = index > 0 ? index : fallbackIndex,
            Title = FirstNonEmpty(ReadString(item, "title"), ReadString(item, "name")),
            Url = url,
            Query = ReadString(item, "query").Trim(),
            SiteName = FirstNonEmpty(ReadString(item, "site_name"), ReadString(item, "site")),
            Icon = icon
        };
    }

    private static string BuildFallbackFaviconUrl(string pageUrl)
    {
        // Hosts written as an IP address get no favicon URL.
        if (!Uri.TryCreate(pageUrl, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
            string.IsNullOrWhiteSpace(uri.Host) ||
            System.Net.IPAddress.TryParse(uri.Host, out _))
        {
            return string.Empty;
        }

        var builder = new UriBuilder(uri.Scheme, uri.Host, uri.IsDefaultPort ? -1 : uri.Port, "/favicon.ico");
        return builder.Uri.AbsoluteUri;
    }

    private static bool IsSvgUrl(string value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
               uri.AbsolutePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeHttpUrl(string? value)
    {
        // Null is treated as empty and the input is trimmed. The result is the URI's escaped
        // AbsoluteUri form.
        if (!Uri.TryCreate(value?.Trim() ?? string.Empty, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return string.Empty;
        }

        return uri.AbsoluteUri;
    }

    private static string ReadString(System.Text.Json.JsonElement item, string name)
    {
        // Non-string values come back as their JSON text, so a numeric title 42 becomes "42". A
        // missing key gives an empty string.
        return item.TryGetProperty(name, out var value)
            ? value.ValueKind == System.Text.Json.JsonValueKind.String
                ? value.GetString() ?? string.Empty
                : value.ToString()
            : string.Empty;
    }

    private static int ReadInt(System.Text.Json.JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var value))
        {
            return 0;
        }

        // Accepts numbers that fit in an int, or text such as "3". Values like 3.5 or "3.0" fail
        // both parses and return 0.
        if (value.ValueKind == System.Text.Json.JsonValueKind.Number && value.TryGetInt32(out var number))
        {
            return number;
        }

        return int.TryParse(value.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out number)
            ? number
            : 0;
    }

    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
}
