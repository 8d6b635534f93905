using System;
using System.Text.Json;
using System.Threading;
using QuadaLio.Infrastructure.Messages;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel
{
    /// <summary>
    /// Group settings that a settings tip may carry, by the field names of the group detail. A
    /// tip with any of them other than the message rate (which is applied from the tip itself)
    /// makes the group detail reload.
    /// </summary>
    private static readonly string[] GroupSettingsTipFields =
    [
        "all_muted",
        "allow_member_revoke",
        "forbid_links",
        "screenshot_notice_enabled",
        "allow_member_invite",
        "forbid_member_add_friend",
        "show_member_count",
        "enable_group_qr_code",
        "new_member_history_enabled",
        "group_owner_admin_remove_tip_hidden_enabled",
        "group_owner_admin_send_mute_tip_hidden_enabled",
        "group_owner_admin_invite_tip_enabled",
        "join_requires_approval",
        "group_type",
    ];

    /// <summary>
    /// Lock that keeps red packet state memos, their queued store writes and the registration of
    /// message bodies atomic with each other; created on first use.
    /// </summary>
    private object MessageBodyRegistrationGate =>
        LazyInitializer.EnsureInitialized(ref _messageBodyRegistrationGate, static () => new object())!;

    /// <summary>
    /// A known message changed state (a red packet was claimed or ran out): the list row shows
    /// the new preview when that message is the row's latest one. Time, order and unread count
    /// stay as they are, since nothing new arrived.
    /// </summary>
    private void ApplyConversationBusinessMessageUpdate(HistoryMessageItem message)
    {
        var conversation = FindConversationForMessage(message);
        if (conversation is null || message.SuppressSessionPreview)
        {
            return;
        }

        var sequence = ParseConversationSeq(message.ConversationSeq);
        if (sequence <= 0 || sequence != conversation.LatestSeq)
        {
            return;
        }

        conversation.ApplyLatest(
            BuildConversationPreview(message),
            conversation.Time,
            conversation.LatestTimestamp,
            string.Empty,
            sequence);
        conversation.ApplyGameSummary(message.MessageType, message.RawContent);
    }

    /// <summary>
    /// A system tip in the open group that reports a settings change without the full group
    /// detail: a new message rate limit is applied from the tip (older tips are ignored by their
    /// sequence), any other changed setting reloads the group detail so permissions and the
    /// composer follow it. Returns whether the tip was a settings tip.
    /// </summary>
    private bool TryApplyGroupSettingsTipMessage(HistoryMessageItem message, ConversationItemViewModel conversation)
    {
        if (message.MessageType != 2
            || conversation.ChatType != 2
            || string.IsNullOrWhiteSpace(message.RawContent)
            || !IsMessageForConversation(message, conversation))
        {
            return false;
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(message.RawContent);
        }
        catch (JsonException)
        {
            return false;
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // Settings may sit at the top level or in a "settings" object.
            var settings = root.TryGetProperty("settings", out var nested) && nested.ValueKind == JsonValueKind.Object
                ? nested
                : root;
            var handled = false;
            if (settings.TryGetProperty("message_rate_limit", out var rate)
                && rate.ValueKind == JsonValueKind.Number
                && rate.TryGetInt32(out var limit))
            {
                handled = true;
                if (ApplyGroupMessageRateLiveValue(limit, ParseConversationSeq(message.ConversationSeq), message.SendTimestamp))
                {
                    RefreshGroupMessageRateState();
                }
            }

            var otherSettingChanged = false;
            foreach (var field in GroupSettingsTipFields)
            {
                if (settings.TryGetProperty(field, out _))
                {
                    otherSettingChanged = true;
                    break;
                }
            }

            if (otherSettingChanged)
            {
                handled = true;
                _ = LoadChatGroupDetailOnceAsync(conversation, ShellLifetimeToken);
            }

            return handled;
        }
    }
}
