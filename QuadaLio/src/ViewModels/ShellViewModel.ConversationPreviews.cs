using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using QuadaLio.Controls;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Calls;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Infrastructure.Sessions;
using QuadaLio.Infrastructure.Settings;
using QuadaLio.Infrastructure.Stickers;
using QuadaLio.Infrastructure.Users;
using QuadaLio.Shared;
using FluentAvalonia.UI.Controls;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Looks only at the last row that is a message row, skipping trailing non-message rows.
    /// Returns false when no message row exists.
    /// </summary>
    private bool IsLatestRenderedMessage(HistoryMessageItem message)
    {
        for (var index = Messages.Count - 1; index >= 0; index--)
        {
            var current = Messages[index];
            if (!current.IsMessageRow)
            {
                continue;
            }

            return IsSameRenderedMessage(current, message);
        }

        return false;
    }

    /// <summary>
    /// Only red packet messages (type 8) that are not revoked can update a rendered row. The first
    /// row matching by message or by packet id is updated, and only that one.
    /// </summary>
    private bool TryApplyRenderedBusinessMessageUpdate(HistoryMessageItem message)
    {
        if (message.MessageType != 8 || message.IsRevoked)
        {
            return false;
        }

        // The packet id is read only for logging. A failed parse still lets the match go ahead
        // through IsSameRenderedMessage.
        TryExtractRedPacketPacketId(message.RawContent, out var incomingPacketId);
        AppDebugLog.RedPacket(
            "try apply rendered msg_id=" + message.MessageId +
            ", packet_id=" + incomingPacketId +
            ", raw=" + message.RawContent +
            ", rendered=" + Messages.Count +
            ", candidates=" + BuildRenderedRedPacketDebugText());
        foreach (var current in Messages)
        {
            if (!IsSameRenderedMessage(current, message) && !IsSameRenderedRedPacket(current, message))
            {
                continue;
            }

            var applied = current.ApplyRedPacketContentUpdate(message);
            AppDebugLog.RedPacket(
                "try apply rendered matched target_msg_id=" + current.MessageId +
                ", target_packet_id=" + current.RedPacketId +
                ", incoming_msg_id=" + message.MessageId +
                ", incoming_packet_id=" + incomingPacketId +
                ", applied=" + applied);
            return applied;
        }

        AppDebugLog.RedPacket(
            "try apply rendered no-match incoming_msg_id=" + message.MessageId +
            ", incoming_packet_id=" + incomingPacketId +
            ", candidates=" + BuildRenderedRedPacketDebugText());
        return false;
    }

    /// <summary>
    /// A red packet counts as a state update when status is 2, 3 or 4, or when some of it has been
    /// claimed. For example total 5 and remaining 3 is true, and total 5 and remaining 5 is false.
    /// Malformed or non-object JSON gives false.
    /// </summary>
    private static bool IsRedPacketStateUpdateMessage(HistoryMessageItem message)
    {
        if (message.MessageType != 8 || string.IsNullOrWhiteSpace(message.RawContent))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(message.RawContent);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            var status = ReadJsonInt(root, "status");
            if (status is 2 or 3 or 4)
            {
                return true;
            }

            var totalCount = ReadJsonInt(root, "total_count");
            var remainingCount = ReadJsonInt(root, "remaining_count");
            // Missing or non-numeric counts read as 0, so totalCount > 0 rejects payloads without
            // a total.
            return totalCount > 0 && remainingCount >= 0 && remainingCount < totalCount;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private Task RefreshConversationFirstPageAsync(bool suppressErrors = false)
    {
        return RefreshAccountListAsync("sessions", !suppressErrors);
    }

    /// <summary>
    /// Waits 550 ms before refreshing the first page, and errors are suppressed because nothing
    /// awaits this call.
    /// </summary>
    private async Task RefreshConversationFirstPageAfterDelayAsync()
    {
        await Task.Delay(550);
        await RefreshConversationFirstPageAsync(suppressErrors: true);
    }

    private void ApplyGroupInfoToConversationSnapshot(GroupListItem detail, ConversationItemViewModel conversation)
    {
        var title = FirstNonEmpty(detail.Name, conversation.Name, conversation.TargetId);
        var avatarUrl = MediaUrlResolver.ResolveAvatarUrl(detail.Avatar, _session.ApiBaseUrl);
        // An empty resolved avatar keeps the existing AvatarUrl rather than blanking it.
        conversation.ApplyProfileSnapshot(title, BuildAvatarText(title), string.IsNullOrWhiteSpace(avatarUrl) ? conversation.AvatarUrl : avatarUrl);
    }

    /// <summary>
    /// Returns null (despite the non-null type) when no conversation matches, and callers must
    /// check for it.
    /// </summary>
    private ConversationItemViewModel FindConversationForMessage(HistoryMessageItem message)
    {
        foreach (var conversation in Conversations)
        {
            if (IsMessageForConversation(message, conversation))
            {
                return conversation;
            }
        }

        return null!;
    }

    /// <summary>
    /// Returns the first match by ordinal cache key, or null when none matches.
    /// </summary>
    private ConversationItemViewModel FindConversationByIdentity(string key)
    {
        foreach (var conversation in Conversations)
        {
            if (string.Equals(GetConversationCacheKey(conversation), key, StringComparison.Ordinal))
            {
                return conversation;
            }
        }

        return null!;
    }

    private void MoveConversationToTop(ConversationItemViewModel conversation)
    {
        RepositionConversation(conversation);
    }

    private void RepositionConversation(ConversationItemViewModel conversation)
    {
        var oldIndex = Conversations.IndexOf(conversation);
        if (oldIndex < 0)
        {
            return;
        }

        var newIndex = FindConversationRepositionIndex(Conversations, conversation, oldIndex);
        if (oldIndex != newIndex)
        {
            ReorderConversation(oldIndex, newIndex);
        }
    }

    /// <summary>
    /// Counts every other row that should sort ahead of the conversation, so the result is the
    /// final index after a Move. The conversation's own row is skipped, so with 5 rows of which 2
    /// are pinned and 1 unpinned row is newer, a row with no ties lands at index 3.
    /// </summary>
    internal static int FindConversationRepositionIndex(
        IList<ConversationItemViewModel> rows,
        ConversationItemViewModel conversation,
        int oldIndex)
    {
        var insertIndex = 0;
        for (var candidateIndex = 0; candidateIndex < rows.Count; candidateIndex++)
        {
            var candidate = rows[candidateIndex];
            if (ReferenceEquals(candidate, conversation))
            {
                continue;
            }

            if (ShouldConversationComeBefore(candidate, conversation, candidateIndex, oldIndex))
            {
                insertIndex++;
            }
        }

        return insertIndex;
    }

    /// <summary>
    /// Order rule: pinned rows first, then higher LatestTimestamp, then current list order. The
    /// index tie-break keeps equal rows stable, so a repeated reposition of an unchanged row moves
    /// nothing.
    /// </summary>
    private static bool ShouldConversationComeBefore(
        ConversationItemViewModel left,
        ConversationItemViewModel right,
        int leftIndex,
        int rightIndex)
    {
        if (left.IsPinned != right.IsPinned)
        {
            return left.IsPinned;
        }

        if (left.LatestTimestamp != right.LatestTimestamp)
        {
            return left.LatestTimestamp > right.LatestTimestamp;
        }

        // A negative index on either side never wins a tie, so the candidate is then placed after
        // the conversation.
        return leftIndex >= 0 && rightIndex >= 0 && leftIndex < rightIndex;
    }

    private void ReorderConversation(int oldIndex, int newIndex)
    {
        // Out-of-range or equal indexes return without touching the collection, so callers may
        // pass a computed index unchecked.
        if (oldIndex == newIndex || oldIndex < 0 || newIndex < 0)
        {
            return;
        }

        if (oldIndex >= Conversations.Count || newIndex >= Conversations.Count)
        {
            return;
        }

        // Moving the selected row can clear the selection in bound list controls. The selection is
        // saved here and put back afterwards.
        var selected = SelectedConversation;
        // The previous flag value is restored, not forced to false, so nested reorders keep the
        // outer flag set until the outer call ends.
        var wasReordering = _isReorderingConversations;
        _isReorderingConversations = true;
        try
        {
            Conversations.Move(oldIndex, newIndex);
        }
        finally
        {
            _isReorderingConversations = wasReordering;
            // Runs in finally so the selection and IsActive are put back even if Move throws.
            if (selected is not null)
            {
                SelectedConversation = selected;
                selected.IsActive = true;
            }
        }
    }

    /// <summary>
    /// Step order matters: the base preview is built first, system notices may then replace it, the
    /// tip prefix is added next, and the group sender prefix goes outermost. For example, a group
    /// tip from Ann reads "Ann：[提示消息]…".
    /// </summary>
    private string BuildConversationPreview(HistoryMessageItem message)
    {
        if (message.IsRevoked)
        {
            return BuildConversationRevokePreview(message);
        }

        var preview = BuildRenderableConversationPreview(message.RawContent, message.ContentText, message.MessageType);
        if (IsSystemNoticeMessage(message))
        {
            preview = BuildSystemNoticeConversationPreview(message.RawContent, message.ContentText, preview);
        }

        preview = PrefixTipConversationPreview(preview, message.MessageType);
        return PrefixGroupSenderPreview(message.ChatType, message.FromUserId, message.FromNickname, preview);
    }

    private string BuildConversationRevokePreview(HistoryMessageItem message)
    {
        // The operator is compared to the signed-in user first, so your own revoke reads as "you"
        // even when a nickname is present.
        if (string.Equals(message.OperatorUserId, _session.UserId, StringComparison.Ordinal))
        {
            return "你撤回了一条消息";
        }

        if (!string.IsNullOrWhiteSpace(message.OperatorNickname))
        {
            return $"{message.OperatorNickname.Trim()}撤回了一条消息";
        }

        if (!string.IsNullOrWhiteSpace(message.FromNickname))
        {
            return $"{message.FromNickname.Trim()}撤回了一条消息";
        }

        return "消息被撤回";
    }

    private string BuildConversationPreview(SessionItem session)
    {
        var preview = BuildRenderableConversationPreview(
            session.LatestRawContent,
            session.LatestContent,
            session.LatestMessageType);
        if (session.IsSystemNotice)
        {
            preview = BuildSystemNoticeConversationPreview(session.LatestRawContent, session.LatestContent, preview);
        }

        preview = PrefixTipConversationPreview(preview, session.LatestMessageType);
        return PrefixGroupSenderPreview(session.ChatType, session.LatestSenderId, session.LatestSenderNickname, preview);
    }

    private string BuildConversationPreview(GroupMessageNotification notification)
    {
        // An empty preview falls back to a type label. When the type equals
        // BackgroundConversationLimit, the preview text is parsed as a call payload. Any other
        // preview is used as sent, trimmed.
        var preview = string.IsNullOrWhiteSpace(notification.Preview)
            ? BuildConversationPreview(notification.MessageType)
            : notification.MessageType == BackgroundConversationLimit
                ? BuildCallConversationPreview(notification.Preview, notification.Preview)
                : notification.Preview.Trim();
        return PrefixGroupSenderPreview(2, notification.FromUserId, notification.FromNickname, preview);
    }

    /// <summary>
    /// The sender prefix is added only in group chats (chatType 2), only for other users, and only
    /// when a nickname exists. Otherwise the preview is returned unchanged.
    /// </summary>
    private string PrefixGroupSenderPreview(int chatType, string senderId, string senderNickname, string preview)
    {
        if (chatType != 2
            || string.IsNullOrWhiteSpace(senderId)
            || string.Equals(senderId.Trim(), _session.UserId, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(senderNickname))
        {
            return preview;
        }

        return $"{senderNickname.Trim()}：{preview}";
    }

    private string BuildSessionHighlightedMentions(SessionItem session)
    {
        if (session.LatestMessageType != 7)
        {
            return string.Empty;
        }

        return BuildHighlightedMentions(session.LatestRawContent, _session.UserId);
    }

    private static string BuildMessageHighlightedMentions(HistoryMessageItem message, string currentUserId)
    {
        if (message.MessageType != 7)
        {
            return string.Empty;
        }

        return BuildHighlightedMentions(message.RawContent, currentUserId);
    }

    private static int BuildMessageMentionType(HistoryMessageItem message, string currentUserId)
    {
        if (message.MessageType != 7 || string.IsNullOrWhiteSpace(message.RawContent) || string.IsNullOrWhiteSpace(currentUserId))
        {
            return 0;
        }

        try
        {
            using var document = JsonDocument.Parse(message.RawContent);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return 0;
            }

            if (root.TryGetProperty("at_all", out var atAllElement) && atAllElement.ValueKind == JsonValueKind.True)
            {
                return 2;
            }

            if (!root.TryGetProperty("mentions", out var mentionsElement) || mentionsElement.ValueKind != JsonValueKind.Array)
            {
                return 0;
            }

            foreach (var item in mentionsElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // The first non-empty id key wins, in this order. A numeric id is read as its text
                // so it can be compared with the user id.
                var mentionUserId = FirstNonEmpty(
                    ReadJsonString(item, "user_id"),
                    ReadJsonString(item, "uid"),
                    ReadJsonString(item, "id"),
                    ReadJsonString(item, "target_id"));
                if (!string.Equals(mentionUserId, currentUserId, StringComparison.Ordinal))
                {
                    continue;
                }

                return 1;
            }
        }
        catch (JsonException)
        {
        }

        return 0;
    }

    private static string BuildHighlightedMentions(string rawContent, string currentUserId)
    {
        if (string.IsNullOrWhiteSpace(rawContent) || string.IsNullOrWhiteSpace(currentUserId))
        {
            return string.Empty;
        }

        try
        {
            using var document = JsonDocument.Parse(rawContent);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return string.Empty;
            }

            var tokens = new List<string>();
            if (root.TryGetProperty("at_all", out var atAllElement) && atAllElement.ValueKind == JsonValueKind.True)
            {
                tokens.Add("所有人");
                tokens.Add("@所有人");
            }

            if (!root.TryGetProperty("mentions", out var mentionsElement) || mentionsElement.ValueKind != JsonValueKind.Array)
            {
                // A missing mentions array still returns any @all tokens already collected.
                return string.Join('|', tokens);
            }

            foreach (var item in mentionsElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var mentionUserId = FirstNonEmpty(
                    ReadJsonString(item, "user_id"),
                    ReadJsonString(item, "uid"),
                    ReadJsonString(item, "id"),
                    ReadJsonString(item, "target_id"));
                if (!string.Equals(mentionUserId, currentUserId, StringComparison.Ordinal))
                {
                    continue;
                }

                var mentionNickname = FirstNonEmpty(
                    ReadJsonString(item, "nickname"),
                    ReadJsonString(item, "name"),
                    ReadJsonString(item, "display_name"));
                if (string.IsNullOrWhiteSpace(mentionNickname))
                {
                    continue;
                }

                tokens.Add(mentionNickname);
                tokens.Add("@" + mentionNickname);
            }

            return string.Join('|', tokens);
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    private static string ReadJsonString(JsonElement item, string propertyName)
    {
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(propertyName, out var valueElement))
        {
            return string.Empty;
        }

        return valueElement.ValueKind switch
        {
            JsonValueKind.String => valueElement.GetString() ?? string.Empty,
            JsonValueKind.Number => valueElement.ToString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Any non-integer value, including missing, boolean, decimal or out-of-range, reads as 0.
    /// </summary>
    private static int ReadJsonInt(JsonElement item, string propertyName)
    {
        return int.TryParse(
            ReadJsonString(item, propertyName),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var value)
            ? value
            : 0;
    }

    private static string BuildConversationPreview(int messageType)
    {
        var preview = messageType switch
        {
            2 => T("提示消息"),
            3 => T("[图片]"),
            4 => T("[语音]"),
            5 => T("[视频]"),
            6 => T("[文件]"),
            7 => T("[@消息]"),
            8 => T("[红包]"),
            9 => T("[转账]"),
            10 => T("[名片]"),
            11 => T("[贴纸]"),
            12 => T("[语音通话]"),
            13 => T("[骰子]"),
            14 => T("[石头剪刀布]"),
            16 => T("[转发]"),
            17 => T("[五子棋]"),
            _ => T("[群消息]")
        };
        return PrefixTipConversationPreview(preview, messageType);
    }

    /// <summary>
    /// Tip messages (type 2) prefer the JSON tip text, then the display text without the tip
    /// prefix. Text-like types 1, 7 and 15 search the JSON for text, then preview, title and
    /// summary, before falling back to the display text.
    /// </summary>
    private static string BuildRenderableConversationPreview(string rawContent, string displayContent, int messageType)
    {
        if (messageType == 2)
        {
            return FirstNonEmpty(
                ExtractTipPreviewContent(rawContent),
                StripTipPreviewPrefix(displayContent),
                displayContent);
        }

        return messageType switch
        {
            1 or 7 or 15 => NormalizeInlinePreviewText(FirstNonEmpty(
                ReadContentStringDeep(rawContent, "text"),
                ReadContentStringDeep(rawContent, "preview"),
                ReadContentStringDeep(rawContent, "title"),
                ReadContentStringDeep(rawContent, "summary"),
                displayContent)),
            8 => BuildRedPacketConversationPreview(rawContent, displayContent),
            11 => BuildStickerConversationPreview(rawContent, displayContent),
            12 => BuildCallConversationPreview(rawContent, displayContent),
            13 => T("[骰子]"),
            14 => T("[石头剪刀布]"),
            16 => BuildForwardConversationPreview(rawContent, displayContent),
            17 => T("[五子棋]"),
            _ => string.IsNullOrWhiteSpace(displayContent) ? BuildConversationPreview(messageType) : displayContent.Trim()
        };
    }

    private static string BuildCallConversationPreview(string rawContent, string displayContent)
    {
        var content = FirstNonEmpty(rawContent, displayContent);
        var callType = ReadContentIntDeep(content, "call_type");
        var isGroup = string.Equals(ReadContentStringDeep(content, "scope"), "group", StringComparison.OrdinalIgnoreCase);
        // Without a call_type, any mention of video in the payload text marks the call as video
        // (2). Anything else shows as voice.
        if (callType == 0 && (content.Contains("视频", StringComparison.OrdinalIgnoreCase) ||
                              content.Contains("video", StringComparison.OrdinalIgnoreCase)))
        {
            callType = 2;
        }

        if (isGroup)
        {
            return callType == 2 ? T("[群视频通话]") : T("[群语音通话]");
        }

        return callType == 2 ? T("[视频通话]") : T("[语音通话]");
    }

    private static string BuildRedPacketConversationPreview(string rawContent, string displayContent)
    {
        // Status 2 shows as claimed and 3 or 4 as expired, which takes priority over the display
        // text.
        var status = ReadContentIntDeep(rawContent, "status");
        var suffix = status switch
        {
            2 => T("已领完"),
            3 or 4 => T("已过期"),
            _ => string.Empty
        };
        if (!string.IsNullOrWhiteSpace(suffix))
        {
            return T("[红包]") + " " + suffix;
        }

        return FirstNonEmpty(NormalizeInlinePreviewText(displayContent), T("[红包]"));
    }

    private static string BuildForwardConversationPreview(string rawContent, string displayContent)
    {
        var title = FirstNonEmpty(
            ReadContentStringDeep(rawContent, "title"),
            ReadContentStringDeep(rawContent, "source_name"),
            displayContent);
        return string.IsNullOrWhiteSpace(title)
            ? T("[转发]")
            : T("[转发]") + " " + title;
    }

    private static string BuildStickerConversationPreview(string rawContent, string displayContent)
    {
        var content = FirstNonEmpty(rawContent, displayContent);
        // A sticker id that yields a store token wins. Otherwise the first readable name field is
        // used, with "[贴纸]" last.
        var stickerToken = EmojiTextView.CreateStoreStickerToken(FirstNonEmpty(
            ReadContentStringDeep(content, "sticker_id"),
            ReadContentStringDeep(content, "user_sticker_id"),
            displayContent));
        if (!string.IsNullOrWhiteSpace(stickerToken))
        {
            return stickerToken;
        }

        return FirstNonEmpty(
            NormalizeInlinePreviewText(ReadContentStringDeep(content, "title")),
            NormalizeInlinePreviewText(ReadContentStringDeep(content, "name")),
            NormalizeInlinePreviewText(ReadContentStringDeep(content, "label")),
            NormalizeInlinePreviewText(ReadContentStringDeep(content, "emoji")),
            NormalizeInlinePreviewText(ReadContentStringDeep(content, "text")),
            NormalizeInlinePreviewText(ReadContentStringDeep(content, "sticker_name")),
            NormalizeInlinePreviewText(displayContent),
            T("[贴纸]"));
    }

    private static string BuildSystemNoticeConversationPreview(string rawContent, string displayContent, string fallbackPreview)
    {
        var billId = ReadContentStringDeep(rawContent, "bill_id");
        var amount = ReadContentStringDeep(rawContent, "amount");
        var title = ReadContentStringDeep(rawContent, "title");
        // Bill notices need both bill_id and amount. They show "title  amount" with two spaces, or
        // only the amount when there is no title.
        if (!string.IsNullOrWhiteSpace(billId) && !string.IsNullOrWhiteSpace(amount))
        {
            return string.IsNullOrWhiteSpace(title)
                ? amount.Trim()
                : title.Trim() + "  " + amount.Trim();
        }

        var summary = NormalizeInlinePreviewText(FirstNonEmpty(
            NormalizeSystemNoticePreviewCandidate(ReadContentStringDeep(rawContent, "text")),
            ReadContentStringDeep(rawContent, "summary"),
            ReadContentStringDeep(rawContent, "title"),
            NormalizeSystemNoticePreviewCandidate(displayContent),
            fallbackPreview));
        // Empty or media-only summaries such as "[图片]" are replaced by a generic system notice
        // label.
        return IsGenericSystemNoticePreview(summary) ? T("系统通知") : summary;
    }

    private static string NormalizeSystemNoticePreviewCandidate(string value)
    {
        var normalized = MessageContentNormalizer.UnwrapTextPayload(value);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        normalized = normalized.Trim();
        // A JSON-looking value is unwrapped again by recursion, trying its text first, then
        // summary and title.
        if (normalized.StartsWith('{') && normalized.EndsWith('}'))
        {
            return FirstNonEmpty(
                NormalizeSystemNoticePreviewCandidate(ReadContentStringDeep(normalized, "text")),
                ReadContentStringDeep(normalized, "summary"),
                ReadContentStringDeep(normalized, "title"));
        }

        return normalized;
    }

    private static bool IsGenericSystemNoticePreview(string preview)
    {
        var normalized = (preview ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(normalized)
               || normalized is "[图片]" or "[视频]" or "图文通知" or "文字通知" or "图片通知" or "视频通知" or "图片" or "视频";
    }

    /// <summary>
    /// Known emoji names are wrapped in brackets, for example "smile" becomes "[smile]". Text that
    /// already has emoji tokens or brackets is left unchanged.
    /// </summary>
    private static string NormalizeInlinePreviewText(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        if (EmojiTextView.ContainsEmojiToken(normalized))
        {
            return normalized;
        }

        if (normalized.Length >= 2 && normalized[0] == '[' && normalized[^1] == ']')
        {
            return normalized;
        }

        if (!EmojiTextView.IsKnownEmojiName(normalized))
        {
            return normalized;
        }

        return "[" + normalized + "]";
    }

    private static string PrefixTipConversationPreview(string preview, int messageType)
    {
        // An empty preview becomes the tip label. The "[提示消息]" prefix is added only for type 2,
        // and never twice.
        var normalized = string.IsNullOrWhiteSpace(preview) ? T("提示消息") : preview.Trim();
        if (messageType != 2 || normalized.StartsWith(T("[提示消息]"), StringComparison.Ordinal))
        {
            return normalized;
        }

        return T("[提示消息]") + normalized;
    }

    private static string StripTipPreviewPrefix(string preview)
    {
        var normalized = preview.Trim();
        return normalized.StartsWith("[提示消息]", StringComparison.Ordinal)
            ? normalized["[提示消息]".Length..].Trim()
            : normalized;
    }

    private static string ExtractTipPreviewContent(string rawContent)
    {
        if (string.IsNullOrWhiteSpace(rawContent))
        {
            return string.Empty;
        }

        var trimmed = rawContent.Trim();
        if (!trimmed.StartsWith('{') && !trimmed.StartsWith('['))
        {
            return StripTipPreviewPrefix(trimmed);
        }

        try
        {
            using var document = JsonDocument.Parse(trimmed);
            return StripTipPreviewPrefix(ExtractTipPreviewContent(document.RootElement));
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Direct tip property names are tried before the nested objects. The first non-blank value
    /// wins.
    /// </summary>
    private static string ExtractTipPreviewContent(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return ReadJsonScalar(element);
        }

        foreach (var propertyName in TipPreviewPropertyNames)
        {
            if (!element.TryGetProperty(propertyName, out var value))
            {
                continue;
            }

            var normalized = value.ValueKind == JsonValueKind.Object
                ? ExtractTipPreviewContent(value)
                : ReadJsonScalar(value);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                return normalized;
            }
        }

        foreach (var propertyName in TipPreviewNestedPropertyNames)
        {
            if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var normalized = ExtractTipPreviewContent(value);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                return normalized;
            }
        }

        return string.Empty;
    }

    private static string ReadContentStringDeep(string content, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(content) || string.IsNullOrWhiteSpace(propertyName))
        {
            return string.Empty;
        }

        var trimmed = content.Trim();
        if (!trimmed.StartsWith('{') && !trimmed.StartsWith('['))
        {
            return string.Empty;
        }

        try
        {
            using var document = JsonDocument.Parse(trimmed);
            return ReadContentStringDeep(document.RootElement, propertyName, 0);
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    private static int ReadContentIntDeep(string content, string propertyName)
    {
        return int.TryParse(
            ReadContentStringDeep(content, propertyName),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var value)
            ? value
            : 0;
    }

    /// <summary>
    /// Searches the property on this object, then in child objects, in document order, down to
    /// depth 2 (three levels in all). Arrays are not searched into.
    /// </summary>
    private static string ReadContentStringDeep(JsonElement element, string propertyName, int depth)
    {
        if (depth > 2 || element.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }

        if (element.TryGetProperty(propertyName, out var value))
        {
            var normalized = ReadJsonScalar(value);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                return normalized;
            }
        }

        foreach (var property in element.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var normalized = ReadContentStringDeep(property.Value, propertyName, depth + 1);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                return normalized;
            }
        }

        return string.Empty;
    }

    private static string ReadJsonScalar(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.ToString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => string.Empty
        };
    }

    /// <summary>
    /// The loading flag is cleared in finally, so a failed refresh never leaves the spinner on.
    /// Group loading and the background sync start only after the list refresh.
    /// </summary>
    private async Task LoadConversationsAsync(bool isManualRefresh = false)
    {
        await RunOnUiThreadAsync(() =>
        {
            IsConversationLoading = true;
        });
        try
        {
            await RefreshAccountListAsync("sessions", isManualRefresh);
        }
        finally
        {
            await RunOnUiThreadAsync(() =>
            {
                IsConversationLoading = false;
                RefreshConversationState();
            });
        }

        _ = EnsureSessionGroupsLoadedAsync(true, true);
        ScheduleBackgroundConversationSync();
    }

    public Task LoadMoreConversationsAsync()
    {
        return Task.CompletedTask;
    }

    private void SelectContactTab(object? parameter)
    {
        if (parameter is not ContactTabViewModel tab)
        {
            return;
        }

        SelectedContactTab = tab;
        ApplyContactSearchFilter();
        // Opening the applications tab zeroes the badge locally first, then clears it on the
        // server without waiting.
        if (string.Equals(tab.Id, "applications", StringComparison.Ordinal))
        {
            SetFriendApplicationUnreadCount(0);
            _ = ClearFriendApplicationUnreadAsync();
        }

        if (string.Equals(tab.Id, "batch-send", StringComparison.Ordinal) && !_hasLoadedBatchSendTargets)
        {
            _ = LoadBatchSendTargetsAsync();
        }

        _ = RefreshContactsAsync(false);
    }

    private async Task LoadFriendApplicationUnreadCountAsync()
    {
        try
        {
            var count = await _friendService.GetApplicationUnreadCountAsync(_session, ShellLifetimeToken);
            await RunOnUiThreadAsync(() => SetFriendApplicationUnreadCount(count));
        }
        catch
        {
        }
    }

    private async Task HandleFriendApplicationChangedAsync(FriendApplicationNotification notification)
    {
        // While the applications tab is visible, new requests count as already seen, so the badge
        // stays 0 and no popup is shown.
        if (IsContactsPageVisible && IsContactApplicationsTabVisible)
        {
            await RunOnUiThreadAsync(() => SetFriendApplicationUnreadCount(0));
            _ = ClearFriendApplicationUnreadAsync();
            _ = RefreshContactsAsync(false);
            return;
        }

        if (string.Equals(notification.EventName, "friend.application.new", StringComparison.Ordinal) &&
            CanDispatchIncomingNotification(notification.Timestamp))
        {
            var nickname = FirstNonEmpty(notification.FromNickname, T("有用户"));
            DispatchIncomingNotification(T("好友申请"), nickname + " " + T("请求添加你为好友"));
        }

        // A count sent by the server overrides the local one. Otherwise the badge goes up by one
        // now and is then corrected by reloading the count from the server.
        if (notification.UnreadCount is { } unreadCount)
        {
            await RunOnUiThreadAsync(() => SetFriendApplicationUnreadCount(unreadCount));
            return;
        }

        await RunOnUiThreadAsync(() => SetFriendApplicationUnreadCount(_friendApplicationUnreadCount + 1));
        _ = LoadFriendApplicationUnreadCountAsync();
    }

    private async Task ClearFriendApplicationUnreadAsync()
    {
        try
        {
            await _friendService.ClearApplicationUnreadAsync(_session, CancellationToken.None);
            await RunOnUiThreadAsync(() => SetFriendApplicationUnreadCount(0));
        }
        catch
        {
        }
    }

    private void SetFriendApplicationUnreadCount(int count)
    {
        // Negative counts are clamped to 0, and both badges always show the same value.
        _friendApplicationUnreadCount = Math.Max(0, count);
        GetContactsMenuItem()?.SetBadge(_friendApplicationUnreadCount);
        GetContactTab("applications")?.SetBadge(_friendApplicationUnreadCount);
    }

    /// <summary>
    /// Returns null when no tab has the id, so callers use ?. on the result.
    /// </summary>
    private ContactTabViewModel GetContactTab(string id)
    {
        foreach (var tab in ContactTabs)
        {
            if (string.Equals(tab.Id, id, StringComparison.Ordinal))
            {
                return tab;
            }
        }

        return null!;
    }
}
