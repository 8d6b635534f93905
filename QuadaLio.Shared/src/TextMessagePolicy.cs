/*
 * Enforces a 5000 code-point limit on text messages. IsWithinLimit does the counting, and
 * ValidateText throws TextMessageLimitException when the limit is exceeded. ValidateMessageContent
 * chooses which text to check based on the message type.
 */
using System.Text;
using System.Text.Json;

namespace QuadaLio.Shared;

public static class TextMessagePolicy
{
    public const int MaximumCodePoints = 5000;
    public const string OutboxHoldReason = "text_message_limit_5000";
    public const string LimitMessage = "文字消息最多5000字，请缩短后重试，输入内容已保留";

    public static bool IsWithinLimit(string? text)
    {
        var count = 0;
        // Counts Unicode scalar values, not UTF-16 chars, so an emoji stored as a surrogate pair
        // counts once. The loop returns as soon as the count passes 5000, and exactly 5000 is
        // allowed. Null counts as empty.
        foreach (var unused in (text ?? string.Empty).EnumerateRunes())
        {
            count++;
            if (count > MaximumCodePoints)
            {
                return false;
            }
        }

        return true;
    }

    public static void ValidateText(string? text)
    {
        if (!IsWithinLimit(text))
        {
            throw new TextMessageLimitException();
        }
    }

    public static void ValidateMessageContent(int messageType, string? content)
    {
        if (messageType == 1)
        {
            ValidateText(content);
            return;
        }

        // Types 7 and 15 carry JSON, and only their string "text" property is checked. Malformed
        // JSON and all other types pass without validation.
        if ((messageType == 7 || messageType == 15) && !string.IsNullOrEmpty(content))
        {
            try
            {
                using var document = JsonDocument.Parse(content);
                if (document.RootElement.ValueKind == JsonValueKind.Object &&
                    document.RootElement.TryGetProperty("text", out var textElement) &&
                    textElement.ValueKind == JsonValueKind.String)
                {
                    ValidateText(textElement.GetString());
                }
            }
            catch (JsonException)
            {
            }
        }
    }
}

public sealed class TextMessageLimitException : Exception
{
    public TextMessageLimitException()
        : base(TextMessagePolicy.LimitMessage)
    {
    }
}
