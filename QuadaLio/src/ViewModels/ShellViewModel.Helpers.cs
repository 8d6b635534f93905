using System.Globalization;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia.Threading;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Messages;

namespace QuadaLio.ViewModels;

/// <summary>
/// Small shared helpers of the shell: text picking, UI-thread hops, error text and conversation
/// keys.
/// </summary>
public sealed partial class ShellViewModel
{
    private const string SystemNoticeUserId = "10002";
    private const string PaymentAssistantUserId = "10003";
    private const string AIAssistantUserId = "10004";

    /// <summary>
    /// Returns the first value that is not blank, trimmed; empty when all are blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Runs the action on the UI thread; runs it at once when already there.
    /// </summary>
    private Task RunOnUiThreadAsync(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        return Dispatcher.UIThread.InvokeAsync(action).GetTask();
    }

    /// <summary>
    /// Text shown to the user for a failed call: the server's own message for API errors, a
    /// network or timeout hint for transport errors, otherwise the exception's message.
    /// </summary>
    private static string FormatExceptionMessage(Exception exception)
    {
        if (exception is AggregateException { InnerException: { } inner })
        {
            exception = inner;
        }

        return exception switch
        {
            ApiRequestException api when !string.IsNullOrWhiteSpace(api.Message) => api.Message.Trim(),
            HttpRequestException or SocketException => T("网络连接失败，请稍后重试"),
            TimeoutException or TaskCanceledException => T("请求超时，请稍后重试"),
            _ => FirstNonEmpty(exception.Message, T("操作失败，请稍后重试"))
        };
    }

    /// <summary>
    /// Failures worth retrying from the outbox: transport errors, timeouts and server-side (5xx,
    /// 408, 429) answers. Rejections by the server are final.
    /// </summary>
    private static bool IsTransientSendException(Exception exception)
    {
        if (exception is AggregateException { InnerException: { } inner })
        {
            exception = inner;
        }

        return exception switch
        {
            ApiRequestException { BusinessCode: not null } => false,
            ApiRequestException { StatusCode: { } status } => (int)status >= 500 || (int)status is 408 or 429,
            ApiRequestException => false,
            HttpRequestException or SocketException or IOException or TimeoutException or TaskCanceledException => true,
            _ => false
        };
    }

    /// <summary>
    /// Key of a conversation in the list caches: "chatType:targetId", e.g. "1:10086".
    /// </summary>
    private static string GetConversationCacheKey(ConversationItemViewModel conversation)
    {
        return $"{conversation.ChatType}:{conversation.TargetId}";
    }

    /// <summary>
    /// Up to the first two characters of the name; "IM" for a blank name.
    /// </summary>
    private static string BuildAvatarText(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "IM";
        }

        var trimmed = name.Trim();
        return trimmed.Length <= 2 ? trimmed : trimmed[..2];
    }

    /// <summary>
    /// Conversation sequences travel as strings; anything unparsable counts as 0.
    /// </summary>
    private static long ParseConversationSeq(string? value)
    {
        return long.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sequence) && sequence > 0
            ? sequence
            : 0L;
    }

    private static bool ContainsKeyword(string? value, string keyword)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.Contains(keyword, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// ".PNG" becomes "png"; no extension gives an empty string.
    /// </summary>
    private static string NormalizeExtension(string? extension)
    {
        return (extension ?? string.Empty).Trim().TrimStart('.').ToLowerInvariant();
    }

    /// <summary>
    /// Collapses line breaks and runs of spaces, so multi-line text fits one line.
    /// </summary>
    private static string NormalizeSingleLineText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return string.Join(' ', value.Split([' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Key a message is known by in the loaded-message set: its id, or its sequence in the
    /// conversation when it has no id yet.
    /// </summary>
    private static string GetMessageKey(HistoryMessageItem message)
    {
        if (!string.IsNullOrWhiteSpace(message.MessageId))
        {
            return message.MessageId.Trim();
        }

        var sequence = ParseConversationSeq(message.ConversationSeq);
        return sequence > 0 ? $"seq:{message.ConversationId}:{sequence}" : string.Empty;
    }

    private static void TryDeleteTempFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// A group message belongs to the group it was sent to; a private message to the peer on
    /// either side of it.
    /// </summary>
    private static bool IsMessageForConversation(HistoryMessageItem message, ConversationItemViewModel conversation)
    {
        if (message.ChatType != conversation.ChatType)
        {
            return false;
        }

        if (conversation.ChatType == 2)
        {
            return string.Equals(message.ToId?.Trim(), conversation.TargetId, StringComparison.Ordinal);
        }

        return string.Equals(message.FromUserId?.Trim(), conversation.TargetId, StringComparison.Ordinal)
            || string.Equals(message.ToId?.Trim(), conversation.TargetId, StringComparison.Ordinal);
    }

    private static bool IsSystemNoticeConversation(ConversationItemViewModel? conversation)
    {
        return conversation?.IsSystemNotice == true;
    }

    private static bool IsSystemNoticeMessage(HistoryMessageItem message)
    {
        return message.ChatType == 1
            && (string.Equals(message.FromUserId?.Trim(), SystemNoticeUserId, StringComparison.Ordinal)
                || string.Equals(message.FromUserId?.Trim(), PaymentAssistantUserId, StringComparison.Ordinal)
                || string.Equals(message.FromSystemType?.Trim(), "notice", StringComparison.OrdinalIgnoreCase)
                || string.Equals(message.FromSystemType?.Trim(), "payment_assistant", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The system accounts (notices, payment and AI assistants) are friends the pickers hide.
    /// </summary>
    private static bool IsHiddenSystemFriend(FriendListItem friend)
    {
        var id = FirstNonEmpty(friend.FriendId, friend.UserId, friend.Id);
        return id is SystemNoticeUserId or PaymentAssistantUserId or AIAssistantUserId;
    }

    private bool IsMessagePinned(ChatMessageItemViewModel message)
    {
        return !string.IsNullOrWhiteSpace(message.MessageId)
            && _pinnedMessages.Any(item => string.Equals(item.MessageId, message.MessageId, StringComparison.Ordinal));
    }

    private MenuItemViewModel? GetMessageMenuItem()
    {
        return MenuItems.FirstOrDefault(item => item.Id == "messages");
    }

    private MenuItemViewModel? GetContactsMenuItem()
    {
        return MenuItems.FirstOrDefault(item => item.Id == "contacts");
    }

    private static string ReadAIAssistantString(JsonElement payload, string name)
    {
        if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty(name, out var value))
        {
            return string.Empty;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
            _ => string.Empty
        };
    }

    /// <summary>
    /// true, "true" and non-zero numbers count as true.
    /// </summary>
    private static bool ReadAIAssistantBool(JsonElement payload, string name)
    {
        if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty(name, out var value))
        {
            return false;
        }

        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.Number => value.TryGetInt64(out var number) && number != 0,
            JsonValueKind.String => bool.TryParse(value.GetString(), out var flag) ? flag : value.GetString() == "1",
            _ => false
        };
    }

    /// <summary>
    /// Numbers and numeric strings; 0 when missing or unreadable.
    /// </summary>
    private static long ReadAIAssistantInt64(JsonElement payload, string name)
    {
        if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty(name, out var value))
        {
            return 0L;
        }

        return value.ValueKind switch
        {
            JsonValueKind.Number => value.TryGetInt64(out var number) ? number : 0L,
            JsonValueKind.String => long.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0L,
            _ => 0L
        };
    }
}
