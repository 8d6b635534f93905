/*
 * Turns the JSON value under the reader into text: a string's content, or the raw JSON of any
 * other value, such as 12.50.
 */
using System.Text.Json;

namespace QuadaLio.Infrastructure.Wallet;

internal static class Utf8JsonReaderExtensions
{
    public static string GetRawString(this ref Utf8JsonReader reader)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        return doc.RootElement.ValueKind == JsonValueKind.String
            ? doc.RootElement.GetString() ?? string.Empty
            : doc.RootElement.GetRawText();
    }
}
