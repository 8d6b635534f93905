/*
 * Reads any JSON token into a string, so loosely typed server fields bind to string properties.
 * Writing always emits a plain JSON string.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuadaLio.Infrastructure.Users;

internal sealed class FlexibleStringJsonConverter : JsonConverter<string>
{
    /// <summary>
    /// HandleNull routes null tokens through Read, so they become empty strings instead of the
    /// serializer assigning null.
    /// </summary>
    public override bool HandleNull => true;

    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString() ?? string.Empty,
            JsonTokenType.Number => ReadNumberAsString(ref reader),
            JsonTokenType.True => bool.TrueString.ToLowerInvariant(),
            JsonTokenType.False => bool.FalseString.ToLowerInvariant(),
            JsonTokenType.Null => string.Empty,
            _ => ReadRawAsString(ref reader),
        };
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value);
    }

    /// <summary>
    /// Integers keep their exact digits through Int64. Larger or fractional values go through
    /// decimal, for example 2.5 gives "2.5", and only values outside decimal range fall back to
    /// double.
    /// </summary>
    private static string ReadNumberAsString(ref Utf8JsonReader reader)
    {
        if (reader.TryGetInt64(out var integral))
        {
            return integral.ToString(CultureInfo.InvariantCulture);
        }

        if (reader.TryGetDecimal(out var exact))
        {
            return exact.ToString(CultureInfo.InvariantCulture);
        }

        return reader.GetDouble().ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Objects and arrays are kept as raw JSON text; parsing the whole value also leaves the reader
    /// past its end.
    /// </summary>
    private static string ReadRawAsString(ref Utf8JsonReader reader)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        return document.RootElement.GetRawText();
    }
}
