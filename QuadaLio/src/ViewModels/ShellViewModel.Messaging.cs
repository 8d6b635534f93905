/*
 * Builds optimistic pending chat messages, swaps them for the server-confirmed copies, and marks
 * the user's own messages read in chats of type 1, using a per-message flag, a peer read sequence
 * cursor or read receipts. It also drives the composer's expression panel: emoji, the user's
 * uploaded stickers, and downloadable sticker packs. Panel content is built lazily once, and
 * images are preloaded once per section key. The `Messages` collection and `_loadedMessageKeys`
 * are kept in step whenever a pending row is removed or replaced. `_currentPeerLastReadSeq` only
 * ever moves upward through an interlocked loop. After `_selectedExpressionSection` or
 * `_selectedStickerPackId` changes, `RefreshExpressionSectionState` must run so the computed panel
 * properties raise change notifications.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel
{
    /// <summary>
    /// Builds a local placeholder row that is shown before the server confirms the send. The
    /// `pending_` prefix plus a 32-hex GUID gives an id that `RemovePendingMessage` and
    /// `TryReplacePendingMessage` find by ordinal comparison. `ConversationSeq` is empty, so
    /// `IsSameRenderedMessage` can match this row only by id. Only chat type 2 resolves a group
    /// role and label; other chats get role 0 and an empty label. `rawContent` defaults to the text
    /// itself.
    /// </summary>
    private Infrastructure.Messages.HistoryMessageItem CreatePendingTextMessage(ConversationItemViewModel conversation, string text, int messageType = 1, string? rawContent = null)
    {
        // A single Unix-seconds value feeds both the time label and `SendTimestamp`, so the two
        // always agree.
        var now = DateTimeOffset.Now.ToUnixTimeSeconds();
        var fromRole = conversation.ChatType == 2 ? ResolveCurrentUserMessageGroupRole(null) : 0;
        return new Infrastructure.Messages.HistoryMessageItem
        {
            MessageId = $"pending_{Guid.NewGuid():N}",
            ConversationId = conversation.ConversationId,
            ConversationSeq = string.Empty,
            ChatType = conversation.ChatType,
            ToId = conversation.TargetId,
            MessageType = messageType,
            FromUserId = _session.UserId,
            FromNickname = string.IsNullOrWhiteSpace(_session.DisplayName)
                ? string.IsNullOrWhiteSpace(_session.Username) ? "我" : _session.Username
                : _session.DisplayName,
            FromAvatarUrl = _session.AvatarUrl,
            FromRole = fromRole,
            FromRoleLabel = conversation.ChatType == 2 ? ResolveCurrentUserMessageGroupRoleLabel(fromRole) : string.Empty,
            ContentText = text,
            RawContent = rawContent ?? text,
            ApiBaseUrl = _session.ApiBaseUrl,
            SendTimeText = TimeLabelFormatter.FormatChatTime(now),
            SendTimestamp = now
        };
    }

    /// <summary>
    /// Returns true only for non-blank text that contains the literal token, compared ordinally, so
    /// matching is case- and culture-sensitive.
    /// </summary>
    private static bool ContainsMentionAllToken(string text)
    {
        return !string.IsNullOrWhiteSpace(text) && text.Contains("@所有人", StringComparison.Ordinal);
    }

    private static string BuildMentionAllPayload(string text)
    {
        // With default serializer options the property names stay as declared. For example, "hi"
        // yields {"text":"hi","mention_all":true,"mention_user_ids":[]}.
        return JsonSerializer.Serialize(new
        {
            text,
            mention_all = true,
            mention_user_ids = Array.Empty<object>()
        });
    }

    /// <summary>
    /// Removes only the first row whose id matches the placeholder, then drops the placeholder's
    /// key so the key set keeps no entry for a row that is no longer shown.
    /// </summary>
    private void RemovePendingMessage(Infrastructure.Messages.HistoryMessageItem pendingMessage)
    {
        for (var index = 0; index < Messages.Count; index++)
        {
            if (!string.Equals(Messages[index].MessageId, pendingMessage.MessageId, StringComparison.Ordinal))
            {
                continue;
            }

            Messages.RemoveAt(index);
            break;
        }

        var pendingKey = GetMessageKey(pendingMessage);
        if (!string.IsNullOrWhiteSpace(pendingKey))
        {
            _loadedMessageKeys.Remove(pendingKey);
        }
    }

    /// <summary>
    /// Returns false only when the placeholder row is already gone; every other outcome returns
    /// true. If `ConversationClearStore.Allows` rejects the sent message, the placeholder is
    /// dropped. If a different row already renders the sent message, the placeholder is dropped so
    /// it is not shown twice. Otherwise the placeholder is replaced in place.
    /// </summary>
    private bool TryReplacePendingMessage(
        Infrastructure.Messages.HistoryMessageItem pendingMessage,
        Infrastructure.Messages.HistoryMessageItem sentMessage,
        ChatMessageItemViewModel sentViewModel)
    {
        var pendingIndex = -1;
        var duplicateIndex = -1;

        // One pass finds both the placeholder row and the first row that already renders the sent
        // message, by id or by sequence.
        for (var index = 0; index < Messages.Count; index++)
        {
            var item = Messages[index];
            if (pendingIndex < 0 && string.Equals(item.MessageId, pendingMessage.MessageId, StringComparison.Ordinal))
            {
                pendingIndex = index;
            }

            if (duplicateIndex < 0 && IsSameRenderedMessage(item, sentMessage))
            {
                duplicateIndex = index;
            }
        }

        if (pendingIndex < 0)
        {
            return false;
        }

        // The placeholder key is removed on every path past this point, before any branch is
        // taken.
        var pendingKey = GetMessageKey(pendingMessage);
        if (!string.IsNullOrWhiteSpace(pendingKey))
        {
            _loadedMessageKeys.Remove(pendingKey);
        }

        // When `Allows` rejects the message, the row is removed and the sent key is not recorded.
        if (!Infrastructure.Messages.ConversationClearStore.Allows(_session, sentMessage))
        {
            Messages.RemoveAt(pendingIndex);
            return true;
        }

        // The sent key is recorded before the duplicate check, so it is registered even when an
        // existing row is kept instead.
        var sentKey = GetMessageKey(sentMessage);
        if (!string.IsNullOrWhiteSpace(sentKey))
        {
            _loadedMessageKeys.Add(sentKey);
        }

        // Example: the placeholder is at index 5 and the sent message already renders at index 2,
        // so index 5 is removed and index 2 stays.
        if (duplicateIndex >= 0 && duplicateIndex != pendingIndex)
        {
            Messages.RemoveAt(pendingIndex);
            return true;
        }

        // Status is applied, and `InheritOutgoingEntrance` reads the placeholder row, before the
        // slot is overwritten; after the assignment the old row is no longer reachable by index.
        ApplySingleChatDeliveryStatus(sentViewModel, sentMessage);
        sentViewModel.InheritOutgoingEntrance(Messages[pendingIndex]);
        Messages[pendingIndex] = sentViewModel;
        return true;
    }

    /// <summary>
    /// Stops at the first row matching by id or sequence. It calls `SetUnread` only when that row
    /// is the user's own message row; otherwise the first match ends the search unchanged.
    /// </summary>
    private void MarkExistingMessageAsSent(Infrastructure.Messages.HistoryMessageItem message)
    {
        foreach (var item in Messages)
        {
            if (!IsSameRenderedMessage(item, message))
            {
                continue;
            }

            if (item.IsMine && item.IsMessageRow)
            {
                item.SetUnread();
            }

            return;
        }
    }

    /// <summary>
    /// A blank sender id never counts as own, even if the session user id is also blank.
    /// </summary>
    private bool IsOwnMessage(Infrastructure.Messages.HistoryMessageItem message)
    {
        return !string.IsNullOrWhiteSpace(message.FromUserId) &&
               string.Equals(message.FromUserId, _session.UserId, StringComparison.Ordinal);
    }

    private void ApplySingleChatDeliveryStatus(ChatMessageItemViewModel viewModel, Infrastructure.Messages.HistoryMessageItem message)
    {
        ApplySingleChatDeliveryStatus(viewModel, message, _session.UserId);
    }

    /// <summary>
    /// Rows that fail any guard are left untouched: chat types other than 1, rows not mine,
    /// non-message rows, or a sender other than `currentUserId`. A row is marked read when the
    /// server flag is set or its sequence is covered by the cursor, and unread otherwise. With the
    /// default cursor of 0, only `IsRead` can mark it read.
    /// </summary>
    private static void ApplySingleChatDeliveryStatus(ChatMessageItemViewModel viewModel, Infrastructure.Messages.HistoryMessageItem message, string currentUserId, long peerLastReadSeq = 0)
    {
        if (message.ChatType != 1 ||
            !viewModel.IsMine ||
            !viewModel.IsMessageRow ||
            string.IsNullOrWhiteSpace(message.FromUserId) ||
            !string.Equals(message.FromUserId, currentUserId, StringComparison.Ordinal))
        {
            return;
        }

        if (message.IsRead || IsMessageReadThroughSeq(message.ConversationSeq, peerLastReadSeq))
        {
            viewModel.SetRead();
            return;
        }

        viewModel.SetUnread();
    }

    /// <summary>
    /// Keeps `_currentPeerLastReadSeq` as a running maximum and returns the effective cursor. A
    /// null conversation or a chat type other than 1 yields 0. For chat type 1, a non-positive
    /// input returns the stored value without changing it.
    /// </summary>
    private long RememberPeerLastReadSeq(ConversationItemViewModel? conversation, long peerLastReadSeq)
    {
        if (conversation?.ChatType != 1 || peerLastReadSeq <= 0)
        {
            return conversation?.ChatType == 1
                ? Interlocked.Read(ref _currentPeerLastReadSeq)
                : 0;
        }

        // Compare-and-swap loop. Example: the stored value is 40; an input of 35 returns 40, and
        // an input of 50 swaps 40 to 50 and returns 50. If another thread stored 45 between the
        // read and the swap, the swap fails and the loop re-reads.
        while (true)
        {
            var observed = Interlocked.Read(ref _currentPeerLastReadSeq);
            if (peerLastReadSeq <= observed)
            {
                return observed;
            }

            if (Interlocked.CompareExchange(ref _currentPeerLastReadSeq, peerLastReadSeq, observed) == observed)
            {
                return peerLastReadSeq;
            }
        }
    }

    /// <summary>
    /// Needs a positive cursor and a sequence that parses as a positive integer. Example: cursor 15
    /// gives "12" true, "16" false, and "" false, so pending rows never qualify.
    /// </summary>
    private static bool IsMessageReadThroughSeq(string? conversationSeq, long peerLastReadSeq)
    {
        return peerLastReadSeq > 0 &&
               long.TryParse(conversationSeq, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var messageSeq) &&
               messageSeq > 0 &&
               messageSeq <= peerLastReadSeq;
    }

    /// <summary>
    /// Only upgrades rows to read and never reverts them to unread. A non-positive cursor does
    /// nothing. Chat type is not checked here.
    /// </summary>
    private static void ApplyPeerReadCursor(IEnumerable<ChatMessageItemViewModel> messages, long peerLastReadSeq)
    {
        if (peerLastReadSeq <= 0)
        {
            return;
        }

        foreach (var message in messages)
        {
            if (message.IsMine &&
                message.IsMessageRow &&
                IsMessageReadThroughSeq(message.ConversationSeq, peerLastReadSeq))
            {
                message.SetRead();
            }
        }
    }

    /// <summary>
    /// Matches by id first, then by sequence. Blank values on either side never match, so two
    /// placeholders with empty sequences are not treated as equal.
    /// </summary>
    private static bool IsSameRenderedMessage(ChatMessageItemViewModel renderedMessage, Infrastructure.Messages.HistoryMessageItem message)
    {
        if (!string.IsNullOrWhiteSpace(renderedMessage.MessageId) &&
            !string.IsNullOrWhiteSpace(message.MessageId) &&
            string.Equals(renderedMessage.MessageId, message.MessageId, StringComparison.Ordinal))
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(renderedMessage.ConversationSeq) &&
               !string.IsNullOrWhiteSpace(message.ConversationSeq) &&
               string.Equals(renderedMessage.ConversationSeq, message.ConversationSeq, StringComparison.Ordinal);
    }

    /// <summary>
    /// Three tests run in order: the sequence cursor, the explicit id list, then a numeric
    /// comparison against the last read message id. Example: id "1005" against last read "1010" is
    /// read. An id that does not parse, such as a pending one, returns false at that step.
    /// </summary>
    private static bool IsMessageReadByReceipt(ChatMessageItemViewModel message, Infrastructure.Realtime.ReadReceiptNotification notification)
    {
        if (IsMessageReadThroughSeq(message.ConversationSeq, notification.LastReadSeq))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(message.MessageId) &&
            notification.MessageIds.Contains(message.MessageId, StringComparer.Ordinal))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(notification.LastReadMessageId) ||
            string.IsNullOrWhiteSpace(message.MessageId))
        {
            return false;
        }

        return long.TryParse(message.MessageId, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var messageId) &&
               long.TryParse(notification.LastReadMessageId, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var lastReadMessageId) &&
               messageId <= lastReadMessageId;
    }

    /// <summary>
    /// Emoji are inserted into the composer text after the send-permission check. Stickers, dice
    /// and the rock-paper-scissors item are sent at once with their numeric type codes and a JSON
    /// body, without refocusing the composer. User stickers send their payload under "id" and store
    /// stickers under "sticker_id". The add-local item does nothing here.
    /// </summary>
    private async void UseExpressionItem(object? parameter)
    {
        if (parameter is not ComposerExpressionItemViewModel item)
        {
            return;
        }

        switch (item.Kind)
        {
            case ComposerExpressionKind.Emoji:
                if (!EnsureCanSendInCurrentConversation(SelectedConversation))
                {
                    return;
                }

                // Example: composer text "hi" with title "smile" becomes "hi[smile]".
                ComposerText = $"{ComposerText}[{item.Title}]";
                break;
            case ComposerExpressionKind.UserSticker:
                await SendTypedMessageAsync(
                    11,
                    JsonSerializer.Serialize(new { id = item.Payload }),
                    rawContent: null,
                    focusComposerAfterSuccess: false);
                break;
            case ComposerExpressionKind.StoreSticker:
                await SendTypedMessageAsync(
                    11,
                    JsonSerializer.Serialize(new { sticker_id = item.Payload }),
                    rawContent: null,
                    focusComposerAfterSuccess: false);
                break;
            case ComposerExpressionKind.Dice:
                await SendTypedMessageAsync(
                    13,
                    "{}",
                    rawContent: null,
                    focusComposerAfterSuccess: false);
                break;
            case ComposerExpressionKind.RockPaperScissors:
                await SendTypedMessageAsync(
                    14,
                    "{}",
                    rawContent: null,
                    focusComposerAfterSuccess: false);
                break;
            case ComposerExpressionKind.AddLocal:
                break;
        }
    }

    private void ToggleExpressionPanel()
    {
        // Opening always resets to the emoji section, loads it, and raises state before the
        // catalog refresh starts unawaited; that refresh throttles itself.
        IsExpressionPanelOpen = !IsExpressionPanelOpen;
        if (IsExpressionPanelOpen)
        {
            ResetExpressionSectionToEmoji();
            EnsureExpressionSectionItemsLoaded();
            RefreshExpressionSectionState();
            _ = RefreshStickerPackCatalogAsync();
        }
    }

    private void ResetExpressionSectionToEmoji()
    {
        _selectedExpressionSection = "emoji";
        CloseUserExpressionPreview();
    }

    private void SelectExpressionSection(object? parameter)
    {
        // A null or blank parameter leaves the selection unchanged.
        var requested = (parameter?.ToString()?.Trim() ?? string.Empty);
        if (string.IsNullOrWhiteSpace(requested))
        {
            return;
        }

        // "emoji" and "mine" are compared case-sensitively; any other non-blank value is taken as
        // a sticker pack id.
        if (requested == "emoji" || requested == "mine")
        {
            _selectedExpressionSection = requested;
        }
        else
        {
            _selectedExpressionSection = "pack";
            _selectedStickerPackId = requested;
            // The pack name is looked up case-insensitively and falls back to the requested id
            // itself. Example: "abc" absent from `StickerPacks` gets the name "abc".
            _selectedStickerPackName =
                StickerPacks.FirstOrDefault(item => string.Equals(item.Id, requested, StringComparison.OrdinalIgnoreCase))?.Name
                ?? requested;
        }

        EnsureExpressionSectionItemsLoaded();
        RefreshExpressionSectionState();
    }

    private void EnsureExpressionSectionItemsLoaded()
    {
        if (_selectedExpressionSection == "emoji")
        {
            EnsureEmojiItemsInitialized();
            // The "emoji" key makes `PreloadExpressionImages` run its work only once for this
            // section.
            PreloadExpressionImages("emoji", CommonEmojiItems, BuiltInEmojiItems);
            return;
        }

        if (_selectedExpressionSection == "mine")
        {
            EnsureMyExpressionDefaultsInitialized();
            PreloadExpressionImages("mine-defaults", MyExpressionItems);
            // Each visit to the "mine" section starts a server refresh;
            // `_isMyExpressionsRefreshing` drops overlapping calls.
            _ = RefreshMyExpressionsAsync();
            return;
        }

        // Pack items are built and preloaded only when the selected pack is downloaded; otherwise
        // the list stays as it is.
        EnsureSelectedStickerPackItemsInitialized();
        if (IsSelectedStickerPackDownloaded)
        {
            PreloadStickerPackImages(_selectedStickerPackId);
        }
    }

    private void EnsureEmojiItemsInitialized()
    {
        // The flag prevents the built-in lists from being appended twice.
        if (_areEmojiItemsInitialized)
        {
            return;
        }

        foreach (var item in BuildCommonEmojiItems())
        {
            CommonEmojiItems.Add(item);
        }

        foreach (var item in BuildEmojiItems())
        {
            BuiltInEmojiItems.Add(item);
        }

        _areEmojiItemsInitialized = true;
    }

    private void EnsureMyExpressionDefaultsInitialized()
    {
        if (_areMyExpressionDefaultsInitialized)
        {
            return;
        }

        foreach (var item in BuildMyExpressionItems())
        {
            MyExpressionItems.Add(item);
        }

        _areMyExpressionDefaultsInitialized = true;
    }

    private void EnsureSelectedStickerPackItemsInitialized()
    {
        // Skips packs that are not downloaded or already built. The download path and catalog
        // apply clear `_initializedStickerPackIds` entries to force a rebuild.
        if (!IsSelectedStickerPackDownloaded || _initializedStickerPackIds.Contains(_selectedStickerPackId))
        {
            return;
        }

        RebuildStickerPackItems(_selectedStickerPackId);
    }

    /// <summary>
    /// The pack id and version are captured before the await, so switching packs during the
    /// download still finishes the pack that was started. The rebuild only happens if that pack is
    /// still selected when the download ends. Failures are shown as a toast, and the `finally`
    /// block always clears the downloading flag and refreshes state.
    /// </summary>
    private async void DownloadSelectedStickerPack()
    {
        if (IsStickerPackDownloading || IsSelectedStickerPackDownloaded)
        {
            return;
        }

        var packId = _selectedStickerPackId;
        var version = SelectedStickerPackVersion;
        try
        {
            // Progress starts at 0.02 rather than 0.
            StickerPackDownloadProgress = 0.02;
            IsStickerPackDownloading = true;
            RefreshExpressionSectionState();
            // `Progress<T>` reports through the synchronization context captured here; reported
            // values are clamped to the range 0 to 1.
            var progress = new Progress<double>(value => StickerPackDownloadProgress = Math.Clamp(value, 0, 1));
            await _stickerPackDownloadService.DownloadPackAsync(_session, packId, version, progress, _shellLifetimeCts.Token);
            // Removing the id forces a rebuild from the new manifest the next time this pack is
            // selected, even if the user switched away.
            _initializedStickerPackIds.Remove(packId);
            if (string.Equals(packId, _selectedStickerPackId, StringComparison.OrdinalIgnoreCase))
            {
                RebuildStickerPackItems(packId);
                PreloadStickerPackImages(packId, forceInvalidate: true);
            }
            RefreshExpressionSectionState();
        }
        catch (Exception exception)
        {
            _showToast(FormatExceptionMessage(exception));
        }
        finally
        {
            IsStickerPackDownloading = false;
            RefreshExpressionSectionState();
        }
    }

    /// <summary>
    /// Calls are ignored while another upload is active or when the path is blank. The payload
    /// prefers the server id and falls back to the display URL. The image URL prefers `DisplayUrl`
    /// over the thumbnail and is resolved against the API base. The success toast appears even when
    /// no item was inserted because the payload or URL was blank.
    /// </summary>
    public async Task UploadLocalExpressionAsync(string filePath)
    {
        if (IsExpressionUploadActive)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        try
        {
            ExpressionUploadProgress = 0;
            ExpressionUploadText = "正在压缩";
            IsExpressionUploadActive = true;
            var progress = new Progress<double>(value =>
            {
                ExpressionUploadProgress = Math.Clamp(value, 0, 1);
                // The text switches at 0.1: for example, 0.05 shows the compressing text and 0.3
                // shows the uploading text.
                ExpressionUploadText = value < 0.1 ? "正在压缩" : "正在上传";
            });
            var title = Path.GetFileNameWithoutExtension(filePath);
            var result = await _mediaUploadService.UploadMyStickerAsync(
                _session,
                filePath,
                title,
                progress,
                CancellationToken.None);
            var payload = string.IsNullOrWhiteSpace(result.Id) ? result.DisplayUrl : result.Id;
            var displayUrl = Infrastructure.Media.MediaUrlResolver.ResolveMediaUrl(
                FirstNonEmpty(result.DisplayUrl, result.DisplayThumbUrl),
                _session.ApiBaseUrl);

            if (!string.IsNullOrWhiteSpace(payload) && !string.IsNullOrWhiteSpace(displayUrl))
            {
                var item = new ComposerExpressionItemViewModel(
                    string.IsNullOrWhiteSpace(result.DisplayTitle) ? "我的表情" : result.DisplayTitle,
                    displayUrl,
                    ComposerExpressionKind.UserSticker,
                    payload);
                // `Math.Min(1, Count)` inserts at 0 into an empty list and at 1 otherwise, after
                // the leading item that `ApplyMyExpressionItems` keeps for add-local.
                MyExpressionItems.Insert(Math.Min(1, MyExpressionItems.Count), item);
                Controls.RemoteImageView.PreloadImages([displayUrl], highPriority: false, maxConcurrent: 8);
            }

            _showToast("表情已添加");
        }
        catch (Exception exception)
        {
            _showToast(FormatExceptionMessage(exception));
        }
        finally
        {
            IsExpressionUploadActive = false;
            ExpressionUploadProgress = 0;
            ExpressionUploadText = string.Empty;
        }
    }

    /// <summary>
    /// Requires a selected conversation of chat type 2 with a target id. The conversation is
    /// captured before the await. The returned detail is applied to the panel only if the same
    /// instance is still selected, while the contact list snapshot is updated either way.
    /// </summary>
    public async Task UploadGroupAvatarAsync(string filePath)
    {
        var conversation = SelectedConversation;
        if (IsGroupAvatarUploading ||
            conversation == null ||
            conversation.ChatType != 2 ||
            string.IsNullOrWhiteSpace(conversation.TargetId) ||
            string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        try
        {
            IsGroupAvatarUploading = true;
            var result = await _mediaUploadService.UploadGroupAvatarAsync(
                _session,
                conversation.TargetId,
                filePath,
                progress: null,
                cancellationToken: CancellationToken.None);
            if (ReferenceEquals(SelectedConversation, conversation))
            {
                ApplyChatGroupDetail(result, conversation, IsPeerDetailOverlayVisible);
            }

            UpdateContactGroupSnapshot(result);
        }
        catch (Exception exception)
        {
            _showToast(FormatExceptionMessage(exception));
        }
        finally
        {
            IsGroupAvatarUploading = false;
        }
    }

    /// <summary>
    /// Replaces the matching group with a new view model that carries over `IsActive`. Selection is
    /// re-pointed to the new instance so it is not left referencing the removed one. Then the
    /// search filter and contact state are refreshed. With no match, nothing changes.
    /// </summary>
    private void UpdateContactGroupSnapshot(Infrastructure.Groups.GroupListItem detail)
    {
        if (string.IsNullOrWhiteSpace(detail.Id))
        {
            return;
        }

        for (var index = 0; index < ContactGroups.Count; index++)
        {
            if (!string.Equals(ContactGroups[index].GroupId, detail.Id, StringComparison.Ordinal))
            {
                continue;
            }

            var oldItem = ContactGroups[index];
            var updatedItem = new ContactGroupItemViewModel(detail, _session.ApiBaseUrl)
            {
                IsActive = oldItem.IsActive
            };
            ContactGroups[index] = updatedItem;

            if (ReferenceEquals(SelectedContactGroup, oldItem))
            {
                SelectedContactGroup = updatedItem;
            }

            ApplyContactSearchFilter();
            RefreshContactState();
            return;
        }
    }

    private async Task RefreshMyExpressionsAsync()
    {
        if (_isMyExpressionsRefreshing)
        {
            return;
        }

        try
        {
            _isMyExpressionsRefreshing = true;
            var all = new List<Infrastructure.Media.UploadedMediaResult>();
            // At most 20 pages of 100 are fetched, so at most 2000 stickers; the loop stops early
            // when a page reports no more.
            for (var page = 1; page <= 20; page++)
            {
                var result = await _mediaUploadService.ListMyStickersAsync(_session, page, 100, ShellLifetimeToken);
                all.AddRange(result.Items);
                if (!result.HasMore)
                {
                    break;
                }
            }

            // The whole list is applied in one UI-thread call after all pages arrive.
            await RunOnUiThreadAsync(() => ApplyMyExpressionItems(all));
        }
        catch (Exception exception)
        {
            _showToast(FormatExceptionMessage(exception));
        }
        finally
        {
            _isMyExpressionsRefreshing = false;
        }
    }

    /// <summary>
    /// Closes the preview first, because the previewed item may be among those removed. The new
    /// stickers are inserted after a leading add-local item, keeping the server order, skipping
    /// duplicate payloads and entries without a display URL. Example: [AddLocal, A, B] with
    /// stickers [C, C, D] becomes [AddLocal, C, D].
    /// </summary>
    private void ApplyMyExpressionItems(IEnumerable<Infrastructure.Media.UploadedMediaResult> stickers)
    {
        CloseUserExpressionPreview();
        // Iterating backward keeps the indices not yet visited valid after each `RemoveAt`.
        for (var index = MyExpressionItems.Count - 1; index >= 0; index--)
        {
            if (MyExpressionItems[index].Kind == ComposerExpressionKind.UserSticker)
            {
                MyExpressionItems.RemoveAt(index);
            }
        }

        var insertIndex = MyExpressionItems.Count > 0 && MyExpressionItems[0].Kind == ComposerExpressionKind.AddLocal ? 1 : 0;
        var imageUrls = new List<string>();
        var seenPayloads = new HashSet<string>(StringComparer.Ordinal);
        foreach (var sticker in stickers)
        {
            var payload = FirstNonEmpty(sticker.Id, sticker.DisplayUrl);
            if (string.IsNullOrWhiteSpace(payload) || !seenPayloads.Add(payload))
            {
                continue;
            }

            var displayUrl = Infrastructure.Media.MediaUrlResolver.ResolveMediaUrl(
                FirstNonEmpty(sticker.DisplayUrl, sticker.DisplayThumbUrl),
                _session.ApiBaseUrl);
            if (string.IsNullOrWhiteSpace(displayUrl))
            {
                continue;
            }

            MyExpressionItems.Insert(insertIndex++, new ComposerExpressionItemViewModel(
                string.IsNullOrWhiteSpace(sticker.DisplayTitle) ? "我的表情" : sticker.DisplayTitle,
                displayUrl,
                ComposerExpressionKind.UserSticker,
                payload));
            imageUrls.Add(displayUrl);
        }

        if (imageUrls.Count > 0)
        {
            Controls.RemoteImageView.PreloadImages(imageUrls, highPriority: false, maxConcurrent: 8);
        }
    }

    public void ShowUserExpressionPreview(ComposerExpressionItemViewModel item)
    {
        // Only user stickers with an image can be previewed; any other item closes an open preview
        // instead.
        if (item.Kind != ComposerExpressionKind.UserSticker ||
            string.IsNullOrWhiteSpace(item.ImageUrl))
        {
            CloseUserExpressionPreview();
            return;
        }

        PreviewExpressionItem = item;
        IsUserExpressionPreviewOpen = true;
    }

    public void CloseUserExpressionPreview()
    {
        IsUserExpressionPreviewOpen = false;
        PreviewExpressionItem = null;
    }

    /// <summary>
    /// The user sticker whose delete is running; while it is set, the preview stays open when the
    /// pointer leaves it.
    /// </summary>
    public ComposerExpressionItemViewModel? PreviewUserExpression { get; private set; }

    /// <summary>
    /// Local removal and closing the preview happen only after the server delete succeeds; on
    /// failure the item stays and a toast is shown. `PreviewUserExpression` is set for the duration
    /// of the call and cleared in the `finally` block.
    /// </summary>
    public async Task DeletePreviewUserExpressionAsync()
    {
        var item = PreviewExpressionItem;
        if (item == null || item.Kind != ComposerExpressionKind.UserSticker)
        {
            return;
        }

        PreviewUserExpression = item;
        try
        {
            await _mediaUploadService.DeleteMyStickerAsync(_session, item.Payload, ShellLifetimeToken);
            MyExpressionItems.Remove(item);
            CloseUserExpressionPreview();
            _showToast("表情已删除");
        }
        catch (Exception exception)
        {
            _showToast(FormatExceptionMessage(exception));
        }
        finally
        {
            PreviewUserExpression = null;
        }
    }

    public void CloseExpressionPanel()
    {
        IsExpressionPanelOpen = false;
        CloseUserExpressionPreview();
    }

    private void RefreshExpressionSectionState()
    {
        // A pack tab counts as selected only while the pack section is visible.
        foreach (var item in StickerPacks)
        {
            item.IsSelected = IsStickerPackSectionVisible &&
                              string.Equals(item.Id, _selectedStickerPackId, StringComparison.OrdinalIgnoreCase);
        }

        // These computed properties derive from fields that raise no notifications of their own,
        // so every caller that changes those fields relies on this list.
        OnPropertyChanged(nameof(IsEmojiSectionVisible));
        OnPropertyChanged(nameof(IsMineSectionVisible));
        OnPropertyChanged(nameof(IsStickerPackSectionVisible));
        OnPropertyChanged(nameof(IsEmojiTabSelected));
        OnPropertyChanged(nameof(IsMineTabSelected));
        OnPropertyChanged(nameof(SelectedStickerPackName));
        OnPropertyChanged(nameof(ExpressionSectionContent));
        OnPropertyChanged(nameof(IsSelectedStickerPackDownloaded));
        OnPropertyChanged(nameof(IsStickerPackDownloadPromptVisible));
        OnPropertyChanged(nameof(IsSelectedStickerPackContentVisible));
    }

    /// <summary>
    /// Does nothing unless `packId` is the selected pack. A missing manifest leaves the list empty
    /// but still marks the pack initialized. Each item uses the sticker's local file path as its
    /// image.
    /// </summary>
    private void RebuildStickerPackItems(string packId)
    {
        if (!string.Equals(packId, _selectedStickerPackId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        SelectedStickerPackItems.Clear();
        var manifest = Infrastructure.Media.StickerPackLocalStore.ReadPackManifest(packId);
        if (manifest != null)
        {
            foreach (var item in manifest.Stickers)
            {
                SelectedStickerPackItems.Add(new ComposerExpressionItemViewModel(
                    item.Title,
                    item.LocalPath,
                    ComposerExpressionKind.StoreSticker,
                    item.Id));
            }
        }
        _initializedStickerPackIds.Add(packId);
    }

    /// <summary>
    /// Without `forceInvalidate`, each "pack:" key preloads only once. With it, the check is
    /// bypassed, the key is marked, and cached images for those URLs are invalidated before
    /// preloading, so re-downloaded files replace the cached ones. URLs always come from
    /// `SelectedStickerPackItems`, whatever `packId` is.
    /// </summary>
    private void PreloadStickerPackImages(string packId, bool forceInvalidate = false)
    {
        var sectionKey = "pack:" + packId;
        if (!forceInvalidate && !_preloadedExpressionSectionIds.Add(sectionKey))
        {
            return;
        }

        var imageUrls = new List<string>();
        AppendImageUrls(imageUrls, SelectedStickerPackItems);
        if (forceInvalidate)
        {
            _preloadedExpressionSectionIds.Add(sectionKey);
            Controls.RemoteImageView.InvalidateImages(imageUrls);
        }
        Controls.RemoteImageView.PreloadImages(imageUrls, highPriority: false, maxConcurrent: 8);
    }

    private async Task RefreshStickerPackCatalogAsync(bool force = false)
    {
        // Skips the call while a load is in progress, or within two minutes of the last success
        // unless `force` is set.
        if (_isStickerPackCatalogLoading ||
            (!force && DateTimeOffset.UtcNow - _stickerPackCatalogLoadedAt < TimeSpan.FromMinutes(2)))
        {
            return;
        }

        try
        {
            _isStickerPackCatalogLoading = true;
            var packs = await _stickerPackDownloadService.GetPacksAsync(_session, _shellLifetimeCts.Token);
            await RunOnUiThreadAsync(() => ApplyStickerPackCatalog(packs));
            // The timestamp is set only after success, so a failed load is retried on the next
            // call.
            _stickerPackCatalogLoadedAt = DateTimeOffset.UtcNow;
        }
        catch (OperationCanceledException) when (_shellLifetimeCts.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            AppDebugLog.Exception("sticker-pack.catalog", exception);
        }
        finally
        {
            _isStickerPackCatalogLoading = false;
        }
    }

    private void ApplyStickerPackCatalog(IReadOnlyList<Infrastructure.Stickers.StickerPackCatalogItem> packs)
    {
        // Blank ids are dropped and entries are grouped by trimmed id case-insensitively, keeping
        // the first of each group, then ordered by `Sort` and then by id. Example: [b Sort 1, a
        // Sort 1, A Sort 0] groups "a" with "A", keeps "a", and orders a before b.
        var items = packs
            .Where(item => !string.IsNullOrWhiteSpace(item.Id))
            .GroupBy(item => item.Id.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(item => item.Sort)
            .ThenBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        StickerPacks.Clear();
        foreach (var item in items)
        {
            StickerPacks.Add(new StickerPackTabItemViewModel(
                item.Id,
                item.Name,
                item.Version,
                Infrastructure.Media.MediaUrlResolver.ResolveMediaUrl(item.CoverUrl, _session.ApiBaseUrl),
                item.TotalCount));
        }

        // The current selection is kept if it is still in the catalog; otherwise the first pack is
        // chosen. With an empty catalog the id stays unchanged and the name falls back to a
        // literal.
        var selected = StickerPacks.FirstOrDefault(item =>
            string.Equals(item.Id, _selectedStickerPackId, StringComparison.OrdinalIgnoreCase));
        if (selected == null && StickerPacks.Count > 0)
        {
            selected = StickerPacks[0];
            _selectedStickerPackId = selected.Id;
        }

        _selectedStickerPackName = selected?.Name ?? "贴纸包";
        // Built items are discarded because manifests may have changed. They are rebuilt at once
        // only when the pack section is visible and the pack is downloaded.
        _initializedStickerPackIds.Clear();
        SelectedStickerPackItems.Clear();
        if (IsStickerPackSectionVisible && IsSelectedStickerPackDownloaded)
        {
            EnsureSelectedStickerPackItemsInitialized();
            PreloadStickerPackImages(_selectedStickerPackId, forceInvalidate: true);
        }
        RefreshExpressionSectionState();
    }

    /// <summary>
    /// Runs once per section key and flattens all the given groups into a single preload request.
    /// </summary>
    private void PreloadExpressionImages(string sectionKey, params IEnumerable<ComposerExpressionItemViewModel>[] itemGroups)
    {
        if (!_preloadedExpressionSectionIds.Add(sectionKey))
        {
            return;
        }

        var imageUrls = new List<string>();
        foreach (var itemGroup in itemGroups)
        {
            AppendImageUrls(imageUrls, itemGroup);
        }

        Controls.RemoteImageView.PreloadImages(imageUrls, highPriority: false, maxConcurrent: 8);
    }
}
