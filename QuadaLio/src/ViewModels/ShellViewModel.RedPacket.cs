/*
 * Validates the red packet send dialog's input and keeps red packet message state consistent
 * across realtime updates, cached first pages, rendered messages and a per-session state memo.
 * Typed text is cleaned by the Normalize*Input helpers, then checked by
 * TryGetValidatedRedPacketAmount, which also runs the count check and the packet type rule. A
 * realtime message.updated notification becomes a synthetic type-8 HistoryMessageItem whose
 * RawContent is a small JSON state patch. That item is remembered in _redPacketStateMemo, merged
 * into _firstPageMessageCache and applied to rendered messages. Messages loaded later pass through
 * ApplyRedPacketStatusOverride, which overlays the remembered state and any local claim.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Infrastructure.Wallet;
using System.Text.Json.Nodes;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel
{
    /// <summary>
    /// Returns true with the amount formatted to two decimals only when every check passes,
    /// including the count check; on any failure normalizedAmount stays empty. When silent is set,
    /// failures show no toast and only the return value reports them.
    /// </summary>
    private bool TryGetValidatedRedPacketAmount(out string normalizedAmount, bool silent)
    {
        normalizedAmount = string.Empty;
        var rawAmount = RedPacketAmountText.Trim();
        if (string.IsNullOrWhiteSpace(rawAmount))
        {
            if (!silent)
            {
                _showToast(T("请输入红包金额"));
            }

            return false;
        }

        // NumberStyles.Number with the invariant culture accepts a sign, thousands commas and '.'
        // as the decimal point; zero and negative values are rejected after parsing.
        if (!decimal.TryParse(
                rawAmount,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var amount) || amount <= 0m)
        {
            if (!silent)
            {
                _showToast(T("红包金额必须大于 0"));
            }

            return false;
        }

        // Rejects more than two decimals: 1.005 rounds to 1.01 and differs, while 1.5 and 1.50
        // equal their rounded value and pass.
        if (decimal.Round(amount, 2, MidpointRounding.AwayFromZero) != amount)
        {
            if (!silent)
            {
                _showToast(T("红包金额最多保留两位小数"));
            }

            return false;
        }

        // For a non-group packet this check always succeeds with a count of 1.
        if (!TryGetValidatedRedPacketCount(out var packetCount, silent))
        {
            return false;
        }

        // The cast is exact because the amount has at most two decimals, so 0.05 becomes 5 cents.
        // Each packet needs at least one cent: 0.05 split 10 ways fails because 5 < 10.
        var totalCents = (long)(amount * 100m);
        if (totalCents < packetCount)
        {
            if (!silent)
            {
                _showToast(T("红包总金额不能小于红包份数"));
            }

            return false;
        }

        // A type-1 group packet must split into equal whole cents: 1.00 over 3 gives 100 % 3 = 1
        // and fails, while 0.99 over 3 passes at 33 cents each.
        if (IsGroupRedPacket && ResolveRedPacketPacketType() == 1 && totalCents % packetCount != 0)
        {
            if (!silent)
            {
                _showToast(T("普通红包金额需要能被份数均分"));
            }

            return false;
        }

        // Always two decimals with the invariant culture, so 1.5 becomes "1.50".
        normalizedAmount = amount.ToString("0.00", CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// Non-group packets skip the text entirely and report a count of 1. For group packets the
    /// upper bound is RedPacketClaimPageSize, so that constant sets the accepted range.
    /// </summary>
    private bool TryGetValidatedRedPacketCount(out int count, bool silent)
    {
        count = 1;
        if (!IsGroupRedPacket)
        {
            return true;
        }

        var rawCount = RedPacketCountText.Trim();
        if (string.IsNullOrWhiteSpace(rawCount))
        {
            if (!silent)
            {
                _showToast(T("请输入红包份数"));
            }

            return false;
        }

        // TryParse overwrites the out value, so after a failed parse count is 0 rather than the
        // preset 1.
        if (!int.TryParse(rawCount, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            || count <= 0 || count > RedPacketClaimPageSize)
        {
            if (!silent)
            {
                _showToast(T("群红包份数必须在 1 到 200 之间"));
            }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Every non-group packet maps to 1; for a group packet any stored value other than 1 is
    /// treated as 2.
    /// </summary>
    private int ResolveRedPacketPacketType()
    {
        if (!IsGroupRedPacket)
        {
            return 1;
        }

        return _redPacketPacketType is 1 ? 1 : 2;
    }

    /// <summary>
    /// Lenient reader with no toast and no upper bound: unparsable text, zero or a negative value
    /// falls back to 1.
    /// </summary>
    private int GetRedPacketCountOrDefault()
    {
        return int.TryParse(RedPacketCountText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count)
               && count > 0
            ? count
            : 1;
    }

    private static bool HasValidRedPacketIdentifier(string value)
    {
        return !string.IsNullOrWhiteSpace(NormalizeRedPacketIdentifier(value));
    }

    /// <summary>
    /// Maps null to empty, trims, and treats a lone "0" as no identifier, so "  0 " and "" both
    /// become empty and fail HasValidRedPacketIdentifier; "00" is kept as it is.
    /// </summary>
    private static string NormalizeRedPacketIdentifier(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        return normalized.Length == 0 || string.Equals(normalized, "0", StringComparison.Ordinal)
            ? string.Empty
            : normalized;
    }

    /// <summary>
    /// Several fields are written directly rather than through notifying properties, so the
    /// RefreshRedPacketState call at the end is what lets bindings see the reset. The count
    /// restarts at "1", the packet type at 1, and a pay password is assumed present.
    /// </summary>
    private void ResetRedPacketDialogState()
    {
        _redPacketTargetId = string.Empty;
        _redPacketChatType = 1;
        _redPacketPacketType = 1;
        RedPacketTargetName = string.Empty;
        RedPacketTargetAvatarUrl = string.Empty;
        RedPacketTargetAvatarText = string.Empty;
        RedPacketAmountText = string.Empty;
        RedPacketCountText = "1";
        RedPacketGreetingText = DefaultRedPacketGreeting;
        _redPacketPayPasswordInput = string.Empty;
        _isRedPacketPayStep = false;
        IsRedPacketErrorDialogOpen = false;
        _redPacketHasPayPassword = true;
        RedPacketBalanceText = T("余额以服务端校验为准");
        RedPacketStatusText = string.Empty;
        RedPacketErrorMessage = string.Empty;
        IsRedPacketSubmitting = false;
        RefreshRedPacketState();
    }

    /// <summary>
    /// Raises change notifications for every derived dialog property, since they are computed from
    /// fields and do not notify on their own, then refreshes the commands' can-execute state.
    /// </summary>
    private void RefreshRedPacketState()
    {
        OnPropertyChanged(nameof(IsRedPacketFormStepVisible));
        OnPropertyChanged(nameof(IsRedPacketPayStepVisible));
        OnPropertyChanged(nameof(IsRedPacketErrorDialogOpen));
        OnPropertyChanged(nameof(CanProceedRedPacket));
        OnPropertyChanged(nameof(IsRedPacketKeyboardEnabled));
        OnPropertyChanged(nameof(RedPacketSubmitText));
        OnPropertyChanged(nameof(IsGroupRedPacket));
        OnPropertyChanged(nameof(IsLuckyRedPacketSelected));
        OnPropertyChanged(nameof(IsNormalRedPacketSelected));
        OnPropertyChanged(nameof(RedPacketAmountLabel));
        OnPropertyChanged(nameof(RedPacketAmountUnitText));
        OnPropertyChanged(nameof(RedPacketCountSummaryText));
        OnPropertyChanged(nameof(RedPacketTypeDescription));
        OnPropertyChanged(nameof(RedPacketPayTargetText));
        OnPropertyChanged(nameof(RedPacketPrimaryButtonText));
        OnPropertyChanged(nameof(RedPacketPreviewAmountText));
        OnPropertyChanged(nameof(RedPacketTitleText));
        OnPropertyChanged(nameof(RedPacketGreetingPreviewText));
        OnPropertyChanged(nameof(RedPacketPayMask1));
        OnPropertyChanged(nameof(RedPacketPayMask2));
        OnPropertyChanged(nameof(RedPacketPayMask3));
        OnPropertyChanged(nameof(RedPacketPayMask4));
        OnPropertyChanged(nameof(RedPacketPayMask5));
        OnPropertyChanged(nameof(RedPacketPayMask6));
        RefreshRedPacketCommandState();
    }

    private void RefreshRedPacketCommandState()
    {
        // The null-conditional calls make this a no-op for any command that has not been assigned.
        RedPacketNextStepCommand?.NotifyCanExecuteChanged();
        RedPacketBackToFormCommand?.NotifyCanExecuteChanged();
        RedPacketPayDigitCommand?.NotifyCanExecuteChanged();
        RedPacketPayDeleteCommand?.NotifyCanExecuteChanged();
        SelectRedPacketTypeCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Full-width full stop and comma become '.', other non-digits are dropped, only the first dot
    /// is kept, a leading dot gets a 0, and digits after the second decimal are discarded. Example:
    /// "12a.3.45" gives "12.34" and ".567" gives "0.56". The result is cut to
    /// BackgroundConversationLimit characters.
    /// </summary>
    private static string NormalizeRedPacketAmountInput(string value)
    {
        value = (value ?? string.Empty).Trim()
            .Replace('。', '.')
            .Replace('，', '.');
        if (value.Length == 0)
        {
            return string.Empty;
        }

        var result = new StringBuilder(value.Length);
        var hasDot = false;
        var decimalDigits = 0;
        foreach (var ch in value)
        {
            if (char.IsDigit(ch))
            {
                if (hasDot)
                {
                    if (decimalDigits >= 2)
                    {
                        continue;
                    }

                    decimalDigits++;
                }

                result.Append(ch);
                continue;
            }

            if (ch == '.' && !hasDot)
            {
                hasDot = true;
                if (result.Length == 0)
                {
                    result.Append('0');
                }

                result.Append('.');
            }
        }

        var normalized = result.ToString();
        return normalized.Length <= BackgroundConversationLimit
            ? normalized
            : normalized[..BackgroundConversationLimit];
    }

    /// <summary>
    /// Removes line breaks and leading whitespace but keeps trailing spaces, so a space just typed
    /// at the end survives; the result is cut to 10 characters.
    /// </summary>
    private static string NormalizeRedPacketGreetingInput(string value)
    {
        value = (value ?? string.Empty)
            .Replace("\r", string.Empty)
            .Replace("\n", string.Empty)
            .TrimStart();
        return value.Length <= 10 ? value : value[..10];
    }

    /// <summary>
    /// Keeps only digits, drops leading zeros but leaves a single "0" when every digit was zero,
    /// and cuts the result to 3 characters: "0a12" gives "12", "000" gives "0", "12345" gives
    /// "123", and text without digits gives empty.
    /// </summary>
    private static string NormalizeRedPacketCountInput(string value)
    {
        value = (value ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            return string.Empty;
        }

        var digits = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (char.IsDigit(ch))
            {
                digits.Append(ch);
            }
        }

        var normalized = digits.ToString().TrimStart('0');
        if (normalized.Length == 0 && digits.Length > 0)
        {
            normalized = "0";
        }

        return normalized.Length <= 3 ? normalized : normalized[..3];
    }

    /// <summary>
    /// Applies an updated message to every cached first page that holds it, copying a page's
    /// message array only when something in it changes. A match needs equal MessageId and ChatType,
    /// plus an equal ConversationId only when the incoming one is set. Returns true when any
    /// message matched, even if a red packet merge was rejected and nothing was written.
    /// </summary>
    private bool PatchCachedMessageEdit(HistoryMessageItem incoming)
    {
        var patched = false;
        // Iterating over a snapshot lets entries be replaced inside the loop.
        foreach (var entry in _firstPageMessageCache.ToArray())
        {
            var page = entry.Value;
            HistoryMessageItem[]? replacement = null;
            for (var index = 0; index < page.Messages.Count; index++)
            {
                var message = page.Messages[index];
                if (message.MessageId != incoming.MessageId
                    || message.ChatType != incoming.ChatType
                    || (!string.IsNullOrEmpty(incoming.ConversationId)
                        && message.ConversationId != incoming.ConversationId))
                {
                    continue;
                }

                patched = true;
                // A non-revoked red packet update is a partial state patch, so it is merged into
                // the cached content through the policy instead of replacing the message; a
                // rejected merge leaves the cached message untouched.
                if (incoming.MessageType == 8 && !incoming.IsRevoked)
                {
                    if (RedPacketStateUpdatePolicy.TryMerge(
                            message.RawContent,
                            incoming.RawContent,
                            out var mergedRawContent))
                    {
                        replacement ??= page.Messages.ToArray();
                        replacement[index] = CloneMessageWithRedPacketContent(message, mergedRawContent);
                    }

                    continue;
                }

                // Every other match, including a revoked red packet, replaces the cached message
                // outright.
                replacement ??= page.Messages.ToArray();
                replacement[index] = incoming;
            }

            if (replacement is null)
            {
                continue;
            }

            // A new page object is stored instead of mutating the old one; every other page field
            // carries over.
            _firstPageMessageCache[entry.Key] = new HistoryMessagesPage
            {
                Items = replacement,
                PageInfo = page.PageInfo,
                GroupInfo = page.GroupInfo,
                PeerLastReadSeq = page.PeerLastReadSeq,
                NextSequence = page.NextSequence
            };
        }

        return patched;
    }

    /// <summary>
    /// Owner key for the state memo, combining user id and device id so entries are kept apart per
    /// session.
    /// </summary>
    private string RedPacketMemoOwner => $"{_session.UserId}:{_session.DeviceId}";

    /// <summary>
    /// Handles non-group updates and sends scene 2 to the group path. The state is remembered
    /// before the UI-thread work, so it is recorded even when the chat page is hidden and the
    /// rendered update is skipped.
    /// </summary>
    private async Task ApplyRedPacketMessageUpdatedAsync(WalletRedPacketNotification notification)
    {
        AppDebugLog.RedPacket(
            $"message.updated enter event={notification.EventName}, "
            + $"msg_id={notification.MessageId}, packet_id={notification.PacketId}, "
            + $"conversation_id={notification.ConversationId}, scene={notification.SceneType}, "
            + $"target={notification.TargetId}, status={notification.Status}, "
            + $"remaining={notification.RemainingCount}, amount={notification.RemainingAmount}");
        if (!IsValidRedPacketMessageUpdatedEvent(notification))
        {
            AppDebugLog.RedPacket("message.updated ignored: missing message_id and packet_id");
            return;
        }

        if (notification.SceneType == 2)
        {
            await ApplyGroupRedPacketStateAsync(notification);
            return;
        }

        var incoming = BuildRedPacketMessageUpdatedMessage(notification);
        RememberRedPacketStatusOverride(incoming);
        await RunOnUiThreadAsync(() =>
        {
            // When the claimer is the signed-in user, the packet is recorded as claimed, which
            // ApplyRedPacketStatusOverride later turns into has_claimed on loaded copies.
            if (!string.IsNullOrWhiteSpace(_session.UserId)
                && string.Equals(
                    NormalizeRedPacketIdentifier(notification.ClaimerUserId),
                    _session.UserId,
                    StringComparison.Ordinal))
            {
                RememberRedPacketClaimed(notification.PacketId);
            }

            if (!IsChatWorkspacePageVisible)
            {
                AppDebugLog.RedPacket("message.updated received outside messages page");
                return;
            }

            if (!TryApplyRenderedBusinessMessageUpdate(incoming))
            {
                AppDebugLog.RedPacket(
                    $"message.updated not matched: message_id={notification.MessageId}, packet_id={notification.PacketId}, "
                    + $"rendered={Messages.Count}, loaded_red_packets={BuildRenderedRedPacketDebugText()}");
                return;
            }

            AppDebugLog.RedPacket(
                $"message.updated applied: message_id={notification.MessageId}, packet_id={notification.PacketId}, "
                + $"status={notification.Status}, remaining={notification.RemainingCount}, "
                + $"rendered_after={BuildRenderedRedPacketDebugText()}");
            // The cache is patched only after a rendered message matched; when none matched, the
            // cache stays as it was.
            PatchCachedMessageEdit(incoming);
        });
    }

    /// <summary>
    /// Group updates also go to the local message store. Owner and device are captured first, so
    /// the UI work after the await can be dropped if the session changed in the meantime.
    /// </summary>
    private async Task ApplyGroupRedPacketStateAsync(WalletRedPacketNotification notification)
    {
        if (!RedPacketStateUpdatePolicy.IsValidGroupUpdate(notification))
        {
            return;
        }

        var update = BuildRedPacketMessageUpdatedMessage(notification);
        var owner = _session.UserId;
        var device = _session.DeviceId;
        var localPatched = false;
        try
        {
            Task<bool> localPatchTask;
            // Remembering, overlaying and starting the store write happen together under
            // MessageBodyRegistrationGate, so the store receives the memo-merged content; only the
            // await runs outside, because a lock statement cannot contain an await.
            lock (MessageBodyRegistrationGate)
            {
                RememberRedPacketStatusOverride(update);
                update = ApplyRedPacketStateMemoOnly(update);
                localPatchTask = _localMessageStore.ApplyRedPacketStateAsync(
                    _session,
                    notification,
                    update.RawContent,
                    ShellLifetimeToken);
            }

            localPatched = await localPatchTask;
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the update with no UI work, while any other failure leaves
            // localPatched false and falls through.
            return;
        }
        catch (Exception)
        {
        }

        await RunOnUiThreadAsync(() =>
        {
            // The UI work is dropped if the shell lifetime was cancelled or a different user or
            // device is now signed in.
            if (ShellLifetimeToken.IsCancellationRequested
                || owner != _session.UserId
                || device != _session.DeviceId)
            {
                return;
            }

            var patchedCached = PatchCachedMessageEdit(update);
            var selectedConversation = SelectedConversation;
            // The rendered list is touched only when the chat page is visible and the open
            // conversation owns the update.
            var patchedRendered = IsChatWorkspacePageVisible
                && selectedConversation is not null
                && IsMessageForConversation(update, selectedConversation)
                && TryApplyRenderedBusinessMessageUpdate(update);
            var patchedLocalState = patchedCached || patchedRendered || localPatched;
            var viewerDetail = _redPacketViewerDetail;
            // The viewer counts as patched when it shows this same group packet, matched on packet
            // id, target and conversation.
            var patchedViewer = viewerDetail is not null
                && viewerDetail.SceneType == 2
                && viewerDetail.Id == notification.PacketId
                && viewerDetail.TargetId == notification.TargetId
                && viewerDetail.ConversationId == notification.ConversationId;
            if (patchedLocalState || patchedViewer)
            {
                RememberRedPacketStatusOverride(update);
            }

            if (patchedViewer
                && _redPacketViewerDetail is { } currentDetail)
            {
                ApplyKnownGroupRedPacketDetailState(currentDetail);
                RefreshRedPacketViewerState();
            }
        });
    }

    /// <summary>
    /// Looks up the memo's raw snapshot for the detail's normalized id at the current tick and
    /// applies it to the detail in place; nothing happens when no snapshot exists or it is empty.
    /// </summary>
    private void ApplyKnownGroupRedPacketDetailState(RedPacketItem detail)
    {
        if (_redPacketStateMemo.TryGetRaw(
                RedPacketMemoOwner,
                NormalizeRedPacketIdentifier(detail.Id),
                Environment.TickCount64,
                out var rawContent)
            && !string.IsNullOrEmpty(rawContent))
        {
            RedPacketStateUpdatePolicy.ApplyGroupDetailSnapshot(detail, rawContent);
        }
    }

    /// <summary>
    /// Accepts only this exact event name, and the event must carry a message id or a packet id.
    /// </summary>
    private static bool IsValidRedPacketMessageUpdatedEvent(WalletRedPacketNotification notification)
    {
        return string.Equals(notification.EventName, "wallet.red_packet.message.updated", StringComparison.Ordinal)
            && (!string.IsNullOrWhiteSpace(notification.MessageId)
                || !string.IsNullOrWhiteSpace(notification.PacketId));
    }

    /// <summary>
    /// Builds a synthetic type-8 message whose RawContent is a JSON patch of the packet's state,
    /// with identifiers normalized so "0" becomes empty.
    /// </summary>
    private HistoryMessageItem BuildRedPacketMessageUpdatedMessage(WalletRedPacketNotification notification)
    {
        var rawStatus = notification.Status;
        // Status 1 with nothing remaining is rewritten as status 2, so status 1 with remaining 0
        // is stored and previewed as 2; a negative remaining count is stored as 0.
        if (rawStatus == 1 && notification.RemainingCount <= 0)
        {
            rawStatus = 2;
        }

        var payload = new JsonObject
        {
            ["packet_id"] = NormalizeRedPacketIdentifier(notification.PacketId),
            ["scene_type"] = notification.SceneType,
            ["target_id"] = NormalizeRedPacketIdentifier(notification.TargetId),
            ["conversation_id"] = NormalizeRedPacketIdentifier(notification.ConversationId),
            ["status"] = rawStatus,
            ["remaining_count"] = Math.Max(0, notification.RemainingCount)
        };
        // Optional fields are written only when present, so a later key-by-key merge does not
        // overwrite stored values with empty ones.
        if (notification.TotalCount > 0)
        {
            payload["total_count"] = notification.TotalCount;
        }

        if (!string.IsNullOrEmpty(notification.StateVersion))
        {
            payload["state_version"] = notification.StateVersion;
        }

        if (!string.IsNullOrEmpty(notification.RemainingAmount))
        {
            payload["remaining_amount"] = notification.RemainingAmount;
        }

        if (!string.IsNullOrEmpty(notification.SenderUserId))
        {
            payload["sender_user_id"] = NormalizeRedPacketIdentifier(notification.SenderUserId);
        }

        if (!string.IsNullOrEmpty(notification.ClaimerUserId))
        {
            payload["claimer_user_id"] = NormalizeRedPacketIdentifier(notification.ClaimerUserId);
        }

        var rawContent = payload.ToJsonString();
        AppDebugLog.RedPacket(
            $"message.updated build update msg_id={notification.MessageId}, packet_id={notification.PacketId}, normalized_status={rawStatus}, raw={rawContent}");
        // A notification without a timestamp uses the current time in Unix seconds.
        var sendTimestamp = notification.Timestamp > 0
            ? notification.Timestamp
            : DateTimeOffset.Now.ToUnixTimeSeconds();

        return new HistoryMessageItem
        {
            MessageId = NormalizeRedPacketIdentifier(notification.MessageId),
            ConversationId = NormalizeRedPacketIdentifier(notification.ConversationId),
            ChatType = notification.SceneType,
            ToId = NormalizeRedPacketIdentifier(notification.TargetId),
            MessageType = 8,
            FromUserId = NormalizeRedPacketIdentifier(notification.SenderUserId),
            ContentText = BuildRedPacketStatusPreview(rawStatus),
            RawContent = rawContent,
            ApiBaseUrl = _session.ApiBaseUrl,
            SendTimeText = TimeLabelFormatter.FormatChatTime(sendTimestamp),
            SendTimestamp = sendTimestamp
        };
    }

    /// <summary>
    /// Matches on the packet id read from RawContent, not on message id; both sides must be red
    /// packets and the rendered id must be non-blank.
    /// </summary>
    private static bool IsSameRenderedRedPacket(
        ChatMessageItemViewModel renderedMessage,
        HistoryMessageItem message)
    {
        if (!renderedMessage.IsRedPacketMessage || message.MessageType != 8)
        {
            return false;
        }

        return TryExtractRedPacketPacketId(message.RawContent, out var packetId)
            && !string.IsNullOrWhiteSpace(renderedMessage.RedPacketId)
            && string.Equals(renderedMessage.RedPacketId, packetId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Checks packet_id, red_packet_id, related_id and id in that order and takes the first
    /// non-empty value, with "0" counting as missing. Blank or malformed JSON returns false.
    /// </summary>
    private static bool TryExtractRedPacketPacketId(string? rawContent, out string packetId)
    {
        packetId = string.Empty;
        if (string.IsNullOrWhiteSpace(rawContent))
        {
            return false;
        }

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(rawContent);
            var root = document.RootElement;
            packetId = NormalizeRedPacketIdentifier(FirstNonEmpty(
                ReadJsonString(root, "packet_id"),
                ReadJsonString(root, "red_packet_id"),
                ReadJsonString(root, "related_id"),
                ReadJsonString(root, "id")));
            return !string.IsNullOrWhiteSpace(packetId);
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lists at most five rendered red packets as message id/packet id, or "-" when there are none.
    /// </summary>
    private string BuildRenderedRedPacketDebugText()
    {
        var packetIds = new List<string>();
        foreach (var message in Messages)
        {
            if (message.IsRedPacketMessage)
            {
                packetIds.Add($"{message.MessageId}/{message.RedPacketId}");
                if (packetIds.Count >= 5)
                {
                    break;
                }
            }
        }

        return packetIds.Count == 0 ? "-" : string.Join(",", packetIds);
    }

    /// <summary>
    /// Uses the same cap of five but also includes the raw content; the packet id is empty when
    /// extraction fails, since the result is ignored.
    /// </summary>
    private static string BuildHistoryRedPacketDebugText(IReadOnlyList<HistoryMessageItem> messages)
    {
        var values = new List<string>();
        foreach (var message in messages)
        {
            if (message.MessageType == 8)
            {
                TryExtractRedPacketPacketId(message.RawContent, out var packetId);
                values.Add($"{message.MessageId}/{packetId}/{message.RawContent}");
                if (values.Count >= 5)
                {
                    break;
                }
            }
        }

        return values.Count == 0 ? "-" : string.Join(" || ", values);
    }

    /// <summary>
    /// Status 2 and statuses 3 or 4 each append their own suffix to the red packet tag; any other
    /// status, including the 0 returned for unreadable content, gives the bare tag.
    /// </summary>
    private static string BuildRedPacketStatusPreview(int status)
    {
        var text = status switch
        {
            2 => T("[红包]") + " " + T("已领完"),
            3 or 4 => T("[红包]") + " " + T("已过期"),
            _ => T("[红包]")
        };
        return text;
    }

    /// <summary>
    /// Stores the raw content in the memo under the message id. The keys list only skips messages
    /// with neither a message id nor a packet id, and feeds the log line.
    /// </summary>
    private void RememberRedPacketStatusOverride(HistoryMessageItem message)
    {
        if (message.MessageType != 8
            || string.IsNullOrWhiteSpace(message.RawContent))
        {
            return;
        }

        var keys = BuildRedPacketOverrideKeys(message);
        if (keys.Count == 0)
        {
            return;
        }

        _redPacketStateMemo.Remember(
            RedPacketMemoOwner,
            message.MessageId,
            message.RawContent,
            Environment.TickCount64);
        AppDebugLog.RedPacket(
            "override remembered keys=" + string.Join("|", keys) + ", raw=" + message.RawContent);
    }

    /// <summary>
    /// Overlays the memo state, then marks the packet claimed if the signed-in user claimed it
    /// locally. The original instance is returned when the content string is unchanged; otherwise a
    /// clone is returned.
    /// </summary>
    private HistoryMessageItem ApplyRedPacketStatusOverride(HistoryMessageItem message)
    {
        if (message.MessageType != 8)
        {
            return message;
        }

        var rawContent = ApplyRedPacketStateMemoOnly(message).RawContent;

        if (TryExtractRedPacketPacketId(rawContent, out var packetId) && IsRedPacketLocallyClaimed(packetId))
        {
            // Example: {"status":1} becomes {"status":1,"has_claimed":true}.
            rawContent = MergeRedPacketJson(rawContent, "{\"has_claimed\":true}");
        }

        if (string.Equals(rawContent, message.RawContent, StringComparison.Ordinal))
        {
            return message;
        }

        AppDebugLog.RedPacket($"override hit msg_id={message.MessageId}, before={message.RawContent}, after={rawContent}");
        return CloneMessageWithRedPacketContent(message, rawContent);
    }

    /// <summary>
    /// Revoked and non-red-packet messages pass through unchanged. Otherwise the memo may overlay
    /// state matched by message id, chat type, target and conversation, and a clone is returned
    /// only when it does.
    /// </summary>
    private HistoryMessageItem ApplyRedPacketStateMemoOnly(HistoryMessageItem message)
    {
        if (message.MessageType != 8 || message.IsRevoked)
        {
            return message;
        }

        return _redPacketStateMemo.TryOverlay(
            RedPacketMemoOwner,
            message.MessageId,
            message.ChatType,
            message.ToId,
            message.ConversationId,
            message.RawContent,
            Environment.TickCount64,
            out var mergedRawContent)
            ? CloneMessageWithRedPacketContent(message, mergedRawContent)
            : message;
    }

    /// <summary>
    /// Produces at most two keys: "msg:" plus the normalized message id and "packet:" plus the
    /// packet id, each only when present.
    /// </summary>
    private static List<string> BuildRedPacketOverrideKeys(HistoryMessageItem message)
    {
        var keys = new List<string>(2);
        var messageId = NormalizeRedPacketIdentifier(message.MessageId);
        if (!string.IsNullOrWhiteSpace(messageId))
        {
            keys.Add("msg:" + messageId);
        }

        if (TryExtractRedPacketPacketId(message.RawContent, out var packetId))
        {
            keys.Add("packet:" + packetId);
        }

        return keys;
    }

    /// <summary>
    /// ContentText is recomputed from the new status so the preview follows the merged state. Any
    /// HistoryMessageItem property not copied here takes its default value in the clone.
    /// </summary>
    private static HistoryMessageItem CloneMessageWithRedPacketContent(
        HistoryMessageItem message,
        string rawContent)
    {
        return new HistoryMessageItem
        {
            MessageId = message.MessageId,
            ConversationId = message.ConversationId,
            ConversationSeq = message.ConversationSeq,
            ChatType = message.ChatType,
            ToId = message.ToId,
            MessageType = message.MessageType,
            FromUserId = message.FromUserId,
            FromNickname = message.FromNickname,
            FromAvatarUrl = message.FromAvatarUrl,
            FromSystemType = message.FromSystemType,
            FromRole = message.FromRole,
            FromRoleLabel = message.FromRoleLabel,
            OperatorUserId = message.OperatorUserId,
            OperatorNickname = message.OperatorNickname,
            ContentText = BuildRedPacketStatusPreview(ReadRedPacketStatus(rawContent)),
            RawContent = rawContent,
            ApiBaseUrl = message.ApiBaseUrl,
            SendTimeText = message.SendTimeText,
            SendTimestamp = message.SendTimestamp,
            IsRead = message.IsRead,
            IsRevoked = message.IsRevoked,
            SuppressSessionPreview = message.SuppressSessionPreview,
            GroupInfo = message.GroupInfo,
            Reactions = message.Reactions
        };
    }

    /// <summary>
    /// Shallow merge in which each top-level key of the update replaces the current one:
    /// {"status":1,"remaining_count":3} with {"status":2} gives {"status":2,"remaining_count":3}.
    /// Unparsable current content is replaced by an empty object. An unparsable update is returned
    /// as it is, unless it is blank, in which case the current content is kept.
    /// </summary>
    private static string MergeRedPacketJson(string currentRawContent, string updateRawContent)
    {
        var current = ParseJsonObject(currentRawContent) ?? new JsonObject();
        var update = ParseJsonObject(updateRawContent);
        if (update is null)
        {
            return string.IsNullOrWhiteSpace(updateRawContent)
                ? currentRawContent
                : updateRawContent;
        }

        foreach (var pair in update)
        {
            // DeepClone is needed because a JsonNode can belong to only one parent.
            current[pair.Key] = pair.Value?.DeepClone();
        }

        return current.ToJsonString();
    }

    /// <summary>
    /// Returns null for blank text, invalid JSON, or a root that is not an object, such as an
    /// array.
    /// </summary>
    private static JsonObject? ParseJsonObject(string? rawContent)
    {
        if (string.IsNullOrWhiteSpace(rawContent))
        {
            return null;
        }

        try
        {
            return System.Text.Json.Nodes.JsonNode.Parse(rawContent) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static int ReadRedPacketStatus(string? rawContent)
    {
        var json = ParseJsonObject(rawContent);
        // Content that is missing or unreadable reads as status 0.
        return json is null ? 0 : ReadJsonInt(json, "status");
    }

    /// <summary>
    /// Accepts a number or a numeric string, so 3 and "3" both give 3; a missing key, null,
    /// boolean, or non-integer such as 3.5 gives 0.
    /// </summary>
    private static int ReadJsonInt(JsonObject json, string propertyName)
    {
        if (!json.TryGetPropertyValue(propertyName, out var node) || node is null)
        {
            return 0;
        }

        var text = node.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.String => node.GetValue<string>(),
            System.Text.Json.JsonValueKind.Number => node.ToJsonString(),
            _ => string.Empty
        };
        return int.TryParse(text, out var value) ? value : 0;
    }
}
