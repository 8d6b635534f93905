using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuadaLio.Media;

/// <summary>
/// Start and Length locate the trimmed link within the original text, Text is that exact substring,
/// and Url is its normalized absolute form.
/// </summary>
public readonly record struct MessageLinkMatch(
    int Start,
    int Length,
    string Text,
    string Url);

public static class MessageLinkDetector
{
    /// <summary>
    /// Sentence punctuation and quotes, both ASCII and full-width, are always stripped from the end
    /// of a candidate, because a link at the end of a sentence is often followed by one.
    /// </summary>
    private const string AlwaysTrimTrailing = ".,!?;:，。！？；：、\"'“”‘’";
    private static readonly Regex WebLinkPattern = new(
        "(?<![@A-Za-z0-9_-])((?:https?://|www\\.)[^\\s<>\\\"'“”‘’，。！？；：、（）【】《》]+" +
        "|(?:(?:(?:localhost|(?:\\d{1,3}\\.){3}\\d{1,3}|\\[[0-9A-Fa-f:.%]+\\])(?::\\d{1,5})?)" +
        "|(?:[A-Za-z0-9](?:[A-Za-z0-9-]{0,62}[A-Za-z0-9])?:\\d{1,5}))" +
        "(?:[/?#][^\\s<>\\\"'“”‘’，。！？；：、（）【】《》]*)?" +
        "|(?:[A-Za-z0-9](?:[A-Za-z0-9-]{0,62}[A-Za-z0-9])?\\.)+[A-Za-z]{2,24}(?::\\d{1,5})?" +
        "(?:[/?#][^\\s<>\\\"'“”‘’，。！？；：、（）【】《》]*)?" +
        "|(?:[\\p{L}\\p{N}](?:[\\p{L}\\p{N}-]{0,62}[\\p{L}\\p{N}])?\\.)+" +
        "(?:中国|公司|网络|政务|公益|信息|网址|在线|中文网|商城|商店|游戏|企业|娱乐|招聘|餐厅)" +
        "(?::\\d{1,5})?(?:[/?#][^\\s<>\\\"'“”‘’，。！？；：、（）【】《》]*)?)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// An ASCII host passes only when its last label is in this list, so "file.txt" matches the
    /// regex but is rejected in IsAllowedHost.
    /// </summary>
    private static readonly HashSet<string> CommonTopLevelDomains = new(StringComparer.OrdinalIgnoreCase)
    {
        "com", "net", "org", "edu", "gov", "mil", "int", "info", "biz", "name",
        "mobi", "pro", "aero", "coop", "museum", "travel", "jobs", "cat", "tel",
        "asia", "me", "tv", "cc", "fm", "ws", "gg", "app", "dev", "io", "ai",
        "cloud", "tech", "technology", "online", "site", "website", "store", "shop",
        "top", "vip", "xyz", "club", "live", "news", "media", "digital", "social",
        "network", "email", "link", "world", "work", "company", "solutions", "systems",
        "services", "support", "center", "agency", "group", "global", "finance", "money",
        "bank", "pay", "games", "game", "fun", "art", "design", "blog", "wiki", "zone",
        "today", "life", "space", "team", "one", "love", "studio", "academy",
        "school", "university",
        "cn", "hk", "mo", "tw", "us", "uk", "ca", "au", "nz", "jp", "kr", "sg", "my",
        "th", "vn", "ph", "id", "in", "ae", "sa", "qa", "kw", "il", "tr", "ru", "ua", "kz",
        "de", "fr", "es", "it", "pt", "nl", "be", "ch", "at", "ie", "dk", "no", "se", "fi",
        "pl", "cz", "ro", "gr", "za", "ng", "eg", "br", "ar", "cl", "pe", "co", "mx"
    };

    private static readonly HashSet<string> CommonInternationalizedTopLevelDomains = new(StringComparer.Ordinal)
    {
        "中国", "公司", "网络", "政务", "公益", "信息", "网址", "在线", "中文网",
        "商城", "商店", "游戏", "企业", "娱乐", "招聘", "餐厅"
    };

    public static bool Contains(string? text)
    {
        // Contains runs a full Find, including normalization, so it agrees exactly with the links
        // that Find would return.
        return Find(text).Count > 0;
    }

    public static IReadOnlyList<MessageLinkMatch> Find(string? text)
    {
        string source = text ?? string.Empty;
        if (source.Length == 0)
        {
            return [];
        }

        List<MessageLinkMatch> matches = [];
        try
        {
            foreach (Match match in WebLinkPattern.Matches(source))
            {
                if (!match.Success || match.Groups.Count < 2)
                {
                    continue;
                }

                Group candidate = match.Groups[1];
                int trimmedLength = TrimTrailingLength(candidate.Value);
                // The trimmed length becomes zero only when every character of the candidate is
                // trailing punctuation.
                if (trimmedLength <= 0)
                {
                    continue;
                }

                string displayText = candidate.Value[..trimmedLength];
                if (TryNormalizeHttpUrl(displayText, out string normalizedUrl))
                {
                    // candidate.Index is relative to the untrimmed source, so it can be used
                    // directly to slice the original message.
                    matches.Add(new MessageLinkMatch(candidate.Index, trimmedLength, displayText, normalizedUrl));
                }
            }
        }
        catch (RegexMatchTimeoutException)
        {
            // A timeout discards every match, including any collected before it, so the whole
            // message is treated as having no links.
            return [];
        }

        return matches;
    }

    public static bool TryNormalizeHttpUrl(string? url, out string normalized)
    {
        normalized = string.Empty;
        string trimmed = (url ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        if (!trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = "https://" + trimmed;
        }

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? uri) ||
            uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps ||
            string.IsNullOrWhiteSpace(uri.Host) ||
            !string.IsNullOrWhiteSpace(uri.UserInfo) ||
            !IsAllowedHost(uri.Host))
        {
            return false;
        }

        normalized = uri.AbsoluteUri;
        return true;
    }

    private static bool IsAllowedHost(string? value)
    {
        string host = (value ?? string.Empty).Trim().ToLowerInvariant();
        // A host with a trailing dot, such as "example.com.", is rejected.
        if (host.Length == 0 || host.EndsWith(".", StringComparison.Ordinal))
        {
            return false;
        }

        // Localhost and IP literals are accepted without any top-level-domain check.
        if (host == "localhost" || IsValidIpv4(host) || IsLikelyIpv6(host))
        {
            return true;
        }

        string[] labels = host.Split('.');
        // A single non-ASCII character sends the whole host through the internationalized rules
        // instead of the ASCII ones.
        if (host.Any(static character => character > 127))
        {
            return IsAllowedInternationalizedHost(labels);
        }

        if (labels.Length < 2 || !CommonTopLevelDomains.Contains(labels[^1]))
        {
            return false;
        }

        foreach (string label in labels)
        {
            // The ASCII path rejects punycode labels that begin with xn--, as well as empty
            // labels, labels longer than 63 characters, and labels with an edge hyphen or any
            // character other than a letter, digit or hyphen.
            if (label.Length is > 63 or 0 ||
                label.StartsWith("xn--", StringComparison.OrdinalIgnoreCase) ||
                label[0] == '-' || label[^1] == '-' ||
                label.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '-'))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsAllowedInternationalizedHost(string[] labels)
    {
        if (labels.Length < 2 || !CommonInternationalizedTopLevelDomains.Contains(labels[^1]))
        {
            return false;
        }

        foreach (string label in labels)
        {
            if (label.Length is > 63 or 0 || label[0] == '-' || label[^1] == '-' ||
                label.Any(character => !char.IsLetterOrDigit(character) && character != '-'))
            {
                return false;
            }
        }

        try
        {
            // IdnMapping converts the Unicode host to ASCII; the result must fit in 253 characters
            // with labels of 1 to 63, and invalid input throws ArgumentException, which is treated
            // as rejection.
            string ascii = new System.Globalization.IdnMapping().GetAscii(string.Join('.', labels));
            return ascii.Length <= 253 && ascii.Split('.').All(label => label.Length is > 0 and <= 63);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static bool IsValidIpv4(string host)
    {
        string[] octets = host.Split('.');
        if (octets.Length != 4)
        {
            return false;
        }

        foreach (string octet in octets)
        {
            // Each octet must be one to three ASCII digits not above 255, so "256" fails and "01"
            // passes.
            if (octet.Length is > 3 or 0 ||
                !octet.All(char.IsAsciiDigit) ||
                !int.TryParse(octet, out int value) ||
                value > 255)
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsLikelyIpv6(string host)
    {
        // Brackets are stripped first; the check accepts any string containing a colon made only
        // of hex digits, dots, colons and %, without parsing it further.
        string value = host.Trim('[', ']');
        return value.Contains(':') &&
               value.All(character => char.IsAsciiHexDigit(character) ||
                                      character is '.' or ':' or '%');
    }

    /// <summary>
    /// Each step looks at the last remaining character. A closing bracket is dropped only while it
    /// outnumbers its opener in the remaining prefix, so "a.com/x_(b))." loses ".", then one ")",
    /// and stops at "a.com/x_(b)".
    /// </summary>
    private static int TrimTrailingLength(string value)
    {
        int end = value.Length;
        while (end > 0)
        {
            char character = value[end - 1];
            if (AlwaysTrimTrailing.IndexOf(character) >= 0)
            {
                end--;
                continue;
            }

            char opening = MatchingOpening(character);
            if (opening != '\0' && Count(value, end, character) > Count(value, end, opening))
            {
                end--;
                continue;
            }

            break;
        }

        return end;
    }

    private static char MatchingOpening(char closing)
    {
        // '\0' marks a character that is not a closing bracket, so TrimTrailingLength leaves it in
        // place.
        return closing switch
        {
            ')' => '(',
            ']' => '[',
            '}' => '{',
            '）' => '（',
            '】' => '【',
            '》' => '《',
            _ => '\0'
        };
    }

    /// <summary>
    /// Counting stops at end, so characters that have already been trimmed no longer affect the
    /// bracket balance.
    /// </summary>
    private static int Count(string value, int end, char target)
    {
        int count = 0;
        for (int index = 0; index < end; index++)
        {
            if (value[index] == target)
            {
                count++;
            }
        }

        return count;
    }
}
