namespace QuadaLio.Media;

public enum QrCodePayloadKind
{
    Plain,
    ExternalLink,
    Friend,
    Group
}

/// <summary>
/// What a scanned QR code holds: a friend or group code of this app (with its token), a web
/// link, or plain text.
/// </summary>
public sealed class QrCodePayload
{
    public QrCodePayloadKind Kind { get; init; }

    public string RawContent { get; init; } = string.Empty;

    public string Token { get; init; } = string.Empty;

    public Uri? ExternalUri { get; init; }

    public string ExternalHost => ExternalUri?.Host ?? string.Empty;
}

/// <summary>
/// Friend and group codes are "impc://friend?token=…" and "impc://group?token=…", in the same
/// scheme as the login code "impc://qr-login?ticket=…". http and https links are external links;
/// anything else is plain text.
/// </summary>
public static class QrCodePayloadParser
{
    public const string Scheme = "impc";

    public static QrCodePayload Parse(string? rawContent)
    {
        var content = (rawContent ?? string.Empty).Trim();
        if (!Uri.TryCreate(content, UriKind.Absolute, out var uri))
        {
            return new QrCodePayload { Kind = QrCodePayloadKind.Plain, RawContent = content };
        }

        if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
        {
            return new QrCodePayload { Kind = QrCodePayloadKind.ExternalLink, RawContent = content, ExternalUri = uri };
        }

        if (string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase))
        {
            var token = ReadQuery(uri, "token");
            var target = uri.Host.ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(token) && target is "friend" or "group")
            {
                return new QrCodePayload
                {
                    Kind = target == "friend" ? QrCodePayloadKind.Friend : QrCodePayloadKind.Group,
                    RawContent = content,
                    Token = token
                };
            }
        }

        return new QrCodePayload { Kind = QrCodePayloadKind.Plain, RawContent = content };
    }

    private static string ReadQuery(Uri uri, string name)
    {
        foreach (var part in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = part.IndexOf('=');
            var key = separator < 0 ? part : part[..separator];
            if (string.Equals(Uri.UnescapeDataString(key), name, StringComparison.Ordinal))
            {
                return separator < 0 ? string.Empty : Uri.UnescapeDataString(part[(separator + 1)..].Replace('+', ' '));
            }
        }

        return string.Empty;
    }
}
