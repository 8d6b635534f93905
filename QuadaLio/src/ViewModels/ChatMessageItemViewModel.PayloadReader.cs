/*
 * Wraps a raw message JSON string in a lenient reader whose lookups never throw on missing or
 * mistyped fields and fall back to an empty string, 0, false or an empty list. Parse builds the
 * root once. The instance getters check that the root is an object and then delegate to the static
 * ReadString and ReadInt, and TryObject hands out nested payloads built the same way. A payload
 * without a root, from blank or invalid JSON, answers every lookup with its default. EntranceState
 * separately stamps its creation tick and reports whether 1500 ms have not yet passed.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Avalonia.Media.Imaging;
using QuadaLio.Appearance;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Messages;

namespace QuadaLio.ViewModels;

public sealed partial class ChatMessageItemViewModel : ViewModelBase
{
    private sealed partial class MessagePayload
    {
        /// <summary>
        /// Blank input and malformed JSON both yield a payload with no root instead of throwing.
        /// The root is cloned because elements of a JsonDocument cannot be read once the using
        /// block disposes it.
        /// </summary>
        public static MessagePayload Parse(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return new MessagePayload(null);
            try { using var document = JsonDocument.Parse(raw); var root = document.RootElement; return new MessagePayload(root.Clone()); }
            catch (JsonException) { return new MessagePayload(null); }
        }
        public string Text(string propertyName) { if (_root is not { ValueKind: JsonValueKind.Object } root) return string.Empty; return ReadString(root, propertyName); }
        public int Int(string propertyName) { if (_root is not { ValueKind: JsonValueKind.Object } root) return 0; return ReadInt(root, propertyName); }
        /// <summary>
        /// Only a JSON true, or a string that bool.TryParse reads as true (such as "True"), counts;
        /// a number such as 1 gives false.
        /// </summary>
        public bool Bool(string propertyName) { if (_root is not { ValueKind: JsonValueKind.Object } root || !root.TryGetProperty(propertyName, out var value)) return false; return value.ValueKind == JsonValueKind.True || (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out var parsed) && parsed); }
        public long Long(string propertyName)
        {
            if (_root is not { ValueKind: JsonValueKind.Object } root || !root.TryGetProperty(propertyName, out var value)) return 0L;
            // Numbers with a fraction or beyond Int64, such as 4.5, fail TryGetInt64 and then fall
            // through to 0 because they are not strings.
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)) return number;
            return value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0L;
        }
        public bool TryProperty(string propertyName, out JsonElement value)
        {
            if (_root is { ValueKind: JsonValueKind.Object } root && root.TryGetProperty(propertyName, out value)) return true;
            value = default;
            return false;
        }
        /// <summary>
        /// On failure the out payload is an empty one rather than null, so chained reads on it just
        /// return defaults.
        /// </summary>
        public bool TryObject(string propertyName, out MessagePayload payload)
        {
            if (TryProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.Object) { payload = new MessagePayload(value.Clone()); return true; }
            payload = new MessagePayload(null);
            return false;
        }
        public List<string> StringArray(string propertyName)
        {
            var items = new List<string>();
            if (!TryProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.Array) return items;
            foreach (var item in value.EnumerateArray())
            {
                // Non-string items keep their raw JSON text, so 5 becomes "5"; blank results are
                // dropped.
                var text = item.ValueKind == JsonValueKind.String ? item.GetString() : item.ToString();
                if (!string.IsNullOrWhiteSpace(text)) items.Add(text);
            }
            return items;
        }
        public int ArrayLength(string propertyName) => TryProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.Array ? value.GetArrayLength() : 0;
        public static string ReadString(JsonElement root, string propertyName)
        {
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(propertyName, out var value)) return string.Empty;
            // Numbers keep their raw JSON text; null, objects and arrays all read as empty.
            return value.ValueKind switch { JsonValueKind.String => value.GetString() ?? string.Empty, JsonValueKind.Number => value.ToString(), JsonValueKind.True => "true", JsonValueKind.False => "false", _ => string.Empty };
        }
        public static int ReadInt(JsonElement root, string propertyName)
        {
            // Unlike ReadString this does not check the kind first, so callers must pass an object
            // element, as Int does.
            if (!root.TryGetProperty(propertyName, out var value)) return 0;
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)) return number;
            // NumberStyles.Integer allows surrounding spaces and a sign, so " -12 " gives -12;
            // numbers beyond Int32 give 0.
            return value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : 0;
        }
    }

    private sealed class EntranceState
    {
        internal int Consumed;
        internal long Tick = Environment.TickCount64;
        internal bool IsFresh
        {
            get
            {
                var elapsed = Environment.TickCount64 - Tick;
                // With Tick 10000, a reading of 11499 is fresh and 11500 is not; a negative
                // elapsed time also counts as not fresh.
                return elapsed >= 0L && elapsed < 1500L;
            }
        }
    }
}
