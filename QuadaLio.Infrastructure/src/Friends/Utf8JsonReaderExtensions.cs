/*
 * Advances the reader past one whole JSON value; strings come back unescaped, anything else, such
 * as 42 or {"a":1}, as raw text.
 */
using System.Text.Json;

namespace QuadaLio.Infrastructure.Friends;

internal static class Utf8JsonReaderExtensions
{
    public static string GetRawString(this ref Utf8JsonReader reader)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        return document.RootElement.ValueKind == JsonValueKind.String
            ? document.RootElement.GetString() ?? string.Empty
            : document.RootElement.GetRawText();
    }
}
