/*
 * Strips up to three nested layers of a JSON object wrapper of the form {"text": "..."} from a
 * message payload, trimming whitespace at each layer. Input that is not such a wrapper comes back
 * only trimmed.
 */
using System.Text.Json;

namespace QuadaLio.Shared;

public static class MessageContentNormalizer
{
    public static string UnwrapTextPayload(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            return string.Empty;
        }

        // Each pass replaces the value with its trimmed "text" string. The loop stops on
        // non-object input, invalid JSON, a missing or non-string "text", an empty result, or no
        // change. Example: {"text":"{\"text\":\"hi\"}"} becomes "hi" after two passes.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (!LooksLikeJsonObject(normalized))
            {
                break;
            }

            try
            {
                using var document = JsonDocument.Parse(normalized);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object ||
                    !root.TryGetProperty("text", out var textElement) ||
                    textElement.ValueKind != JsonValueKind.String)
                {
                    break;
                }

                var text = (textElement.GetString() ?? string.Empty).Trim();
                if (text.Length == 0 || string.Equals(text, normalized, StringComparison.Ordinal))
                {
                    break;
                }

                normalized = text;
            }
            catch (JsonException)
            {
                break;
            }
        }

        return normalized;
    }

    private static bool LooksLikeJsonObject(string value) =>
        value.Length >= 2 && value[0] == '{' && value[^1] == '}';
}
