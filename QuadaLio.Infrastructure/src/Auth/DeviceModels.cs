/*
 * Defines the JSON shapes of device-session responses and two lenient converters used by their
 * fields. Property names are fixed in snake_case by attributes, which take precedence over any
 * naming policy in the serializer options. String fields go through
 * AuthFlexibleStringJsonConverter, which turns numbers, booleans, null and nested values into
 * text. Timestamp fields go through AuthNullableDateTimeOffsetJsonConverter, which accepts Unix
 * seconds, Unix milliseconds or date strings, and yields null for text it cannot parse.
 */
namespace QuadaLio.Infrastructure.Auth;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuadaLio.Infrastructure.Http;

public sealed class DeviceSessionPage : PagedResult<DeviceSessionItem>
{
    /// <summary>
    /// Returns the base class's Items itself under a device-specific name.
    /// </summary>
    public IReadOnlyList<DeviceSessionItem> Devices => Items;
}

public sealed class DeviceSessionItem
{
    [JsonPropertyName("is_current")]
    public bool IsCurrent { get; set; }

    [JsonPropertyName("last_online_at")]
    [JsonConverter(typeof(AuthNullableDateTimeOffsetJsonConverter))]
    public DateTimeOffset? LastOnlineAt { get; set; }

    [JsonPropertyName("last_active_at")]
    [JsonConverter(typeof(AuthNullableDateTimeOffsetJsonConverter))]
    public DateTimeOffset? LastActiveAt { get; set; }

    [JsonPropertyName("created_at")]
    [JsonConverter(typeof(AuthNullableDateTimeOffsetJsonConverter))]
    public DateTimeOffset? CreatedAt { get; set; }

    [JsonPropertyName("updated_at")]
    [JsonConverter(typeof(AuthNullableDateTimeOffsetJsonConverter))]
    public DateTimeOffset? UpdatedAt { get; set; }

    [JsonPropertyName("device_id")]
    [JsonConverter(typeof(AuthFlexibleStringJsonConverter))]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("device_type")]
    [JsonConverter(typeof(AuthFlexibleStringJsonConverter))]
    public string DeviceType { get; set; } = string.Empty;

    [JsonPropertyName("platform")]
    [JsonConverter(typeof(AuthFlexibleStringJsonConverter))]
    public string Platform { get; set; } = string.Empty;

    [JsonPropertyName("device_name")]
    [JsonConverter(typeof(AuthFlexibleStringJsonConverter))]
    public string DeviceName { get; set; } = string.Empty;

    [JsonPropertyName("device_model")]
    [JsonConverter(typeof(AuthFlexibleStringJsonConverter))]
    public string DeviceModel { get; set; } = string.Empty;

    [JsonPropertyName("login_region")]
    [JsonConverter(typeof(AuthFlexibleStringJsonConverter))]
    public string LoginRegion { get; set; } = string.Empty;

    [JsonPropertyName("app_version")]
    [JsonConverter(typeof(AuthFlexibleStringJsonConverter))]
    public string AppVersion { get; set; } = string.Empty;

    [JsonPropertyName("os_version")]
    [JsonConverter(typeof(AuthFlexibleStringJsonConverter))]
    public string OsVersion { get; set; } = string.Empty;

    [JsonPropertyName("token_version")]
    [JsonConverter(typeof(AuthFlexibleStringJsonConverter))]
    public string TokenVersion { get; set; } = string.Empty;
}

public sealed class DeviceTerminateResult
{
    [JsonPropertyName("terminated_count")]
    public int TerminatedCount { get; set; }
}

public sealed class DeviceCleanupResult
{
    [JsonPropertyName("keep_days")]
    public int KeepDays { get; set; }

    [JsonPropertyName("terminated_count")]
    public int TerminatedCount { get; set; }

    [JsonPropertyName("terminated_device_ids")]
    public IReadOnlyList<string> TerminatedDeviceIds { get; set; } = Array.Empty<string>();
}

public sealed class DeviceAutoTerminateSetting
{
    [JsonPropertyName("keep_days")]
    public int KeepDays { get; set; }
}

/// <summary>
/// Raw paged payload as received. HasMore is nullable so a missing "has_more" stays distinct from
/// false.
/// </summary>
internal sealed class DeviceSessionsPayload
{
    [JsonPropertyName("list")]
    public IReadOnlyList<DeviceSessionItem>? List { get; set; }

    [JsonPropertyName("total")]
    public int Total { get; set; }

    [JsonPropertyName("page")]
    public int Page { get; set; }

    [JsonPropertyName("page_size")]
    public int PageSize { get; set; }

    [JsonPropertyName("has_more")]
    public bool? HasMore { get; set; }
}

internal sealed class AuthFlexibleStringJsonConverter : JsonConverter<string>
{
    /// <summary>
    /// Because HandleNull is true, a JSON null reaches Read and becomes "" instead of setting the
    /// property to null.
    /// </summary>
    public override bool HandleNull => true;

    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The default arm covers objects and arrays, which come back as raw JSON text.
        return reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString() ?? string.Empty,
            JsonTokenType.Number => ReadNumberAsString(ref reader),
            JsonTokenType.True => "true",
            JsonTokenType.False => "false",
            JsonTokenType.Null => string.Empty,
            _ => ReadRawAsString(ref reader),
        };
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value);
    }

    /// <summary>
    /// Tries Int64 first, then decimal, then double, formatting with the invariant culture so "."
    /// stays the separator. For example, 42 becomes "42", and 1.50 becomes "1.50" because decimal
    /// keeps the written scale.
    /// </summary>
    private static string ReadNumberAsString(ref Utf8JsonReader reader)
    {
        if (reader.TryGetInt64(out var integer))
        {
            return integer.ToString(CultureInfo.InvariantCulture);
        }

        if (reader.TryGetDecimal(out var decimalValue))
        {
            return decimalValue.ToString(CultureInfo.InvariantCulture);
        }

        return reader.GetDouble().ToString(CultureInfo.InvariantCulture);
    }

    private static string ReadRawAsString(ref Utf8JsonReader reader)
    {
        // ParseValue consumes the whole nested value, which leaves the reader at its end token as
        // a converter must. For example, {"a":1} is returned as that exact text.
        using var json = JsonDocument.ParseValue(ref reader);
        return json.RootElement.GetRawText();
    }
}

internal sealed class AuthNullableDateTimeOffsetJsonConverter : JsonConverter<DateTimeOffset?>
{
    public override DateTimeOffset? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        // Integers above 100000000000 are read as milliseconds and the rest as seconds. So
        // 1700000000 is taken as seconds and 1700000000000 as milliseconds. Non-integer numbers
        // fall through to the raw-text path below.
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt64(out var epoch))
        {
            return epoch > 100000000000L
                ? DateTimeOffset.FromUnixTimeMilliseconds(epoch)
                : DateTimeOffset.FromUnixTimeSeconds(epoch);
        }

        if (reader.TokenType == JsonTokenType.String)
        {
            return TryParse(reader.GetString());
        }

        // Any other token is parsed from its raw text. For example, true becomes "true", which is
        // neither an integer nor a date, so the result is null.
        using var json = JsonDocument.ParseValue(ref reader);
        return TryParse(json.RootElement.GetRawText());
    }

    public override void Write(Utf8JsonWriter writer, DateTimeOffset? value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        // Writes a round-trip ISO 8601 string with its offset, so a written value reads back
        // through the string branch.
        writer.WriteStringValue(value.Value);
    }

    private static DateTimeOffset? TryParse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Whitespace is trimmed before surrounding quotes, so quoted digits taken from raw text
        // still count as an epoch and follow the same seconds-or-milliseconds rule.
        var text = value.Trim().Trim('"');
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var epoch))
        {
            return epoch > 100000000000L
                ? DateTimeOffset.FromUnixTimeMilliseconds(epoch)
                : DateTimeOffset.FromUnixTimeSeconds(epoch);
        }

        // Text without an offset is taken as local time. Text that cannot be parsed returns null
        // instead of throwing.
        if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
        {
            return null;
        }

        return parsed;
    }
}
