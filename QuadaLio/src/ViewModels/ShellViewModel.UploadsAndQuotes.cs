/*
 * Sends chat messages that are not plain text, and decides which actions each message row allows.
 * Image, video and file uploads each report progress into a pending message row, then build the
 * JSON content that ConfirmPendingMediaMessageAsync writes to the outbox and sends over the TCP
 * client. Composer mentions are kept as drafts keyed by user id; before sending, they are matched
 * against the text by "@nickname" tokens and become a type 7 payload. Quote and edit share the
 * composer and cancel each other: starting one clears the other. The uploads share the
 * cancellation map and its lock with CancelMediaUpload, which can stop an upload from the UI.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Avalonia.Media;
using QuadaLio.Controls;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Moments;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    private async Task<string> UploadImageAndBuildContentAsync(string filePath, ChatMessageItemViewModel pendingMessage, CancellationToken cancellationToken)
    {
        // Progress for an image runs as follows: 0.04 while metadata is read, then the upload maps
        // its 0..1 onto 0.08..0.90. ConfirmPendingMediaMessageAsync later moves it to 0.98.
        pendingMessage.SetUploadProgress(0.04);
        var metadata = await _mediaUploadService.ReadImageMetadataAsync(filePath, cancellationToken);
        var uploaded = await _mediaUploadService.UploadImageAsync(
            _session,
            filePath,
            CreatePendingMediaProgress(pendingMessage, 0.08, 0.82),
            cancellationToken);
        // The size check runs after the upload, so a zero-length image still costs an upload
        // before it fails here.
        var size = ResolveUploadedSize(uploaded, filePath);
        if (size <= 0)
        {
            throw new InvalidOperationException(T("图片文件为空，无法发送"));
        }

        // The content carries the uploaded display and thumbnail URLs plus the width and height
        // read locally before upload.
        return JsonSerializer.Serialize(new
        {
            url = uploaded.DisplayUrl,
            thumb = uploaded.DisplayThumbUrl,
            w = metadata.Width,
            h = metadata.Height,
            size,
        });
    }

    private async Task<string> UploadVideoAndBuildContentAsync(string filePath, ChatMessageItemViewModel pendingMessage, CancellationToken cancellationToken)
    {
        // Declared outside the try so the finally block can delete the generated thumbnail once
        // the thumbnail task has produced it.
        string? thumbnailPath = null;
        try
        {
            pendingMessage.SetUploadProgress(0.04);
            var duration = await _mediaUploadService.TryReadVideoDurationAsync(filePath, cancellationToken);
            // A duration of zero or less stops the send before any upload starts.
            if (duration <= 0)
            {
                throw new InvalidOperationException(T("视频时长无效，无法发送"));
            }

            // The thumbnail is generated while the video uploads and is awaited only after the
            // upload ends, so the two run in parallel.
            var thumbnailTask = _mediaUploadService.TryCreateVideoThumbnailAsync(filePath, cancellationToken);
            // The video upload takes 0.10..0.78 of the bar, then jumps to 0.80. If a thumbnail
            // exists, its upload takes 0.82..0.92.
            var uploaded = await _mediaUploadService.UploadVideoAsync(
                _session,
                filePath,
                CreatePendingMediaProgress(pendingMessage, 0.10, 0.68),
                cancellationToken);
            pendingMessage.SetUploadProgress(0.80);
            thumbnailPath = await thumbnailTask;

            // With no thumbnail, this stays null and the "thumb" field below becomes an empty
            // string.
            UploadedMediaResult? uploadedThumb = null;
            if (!string.IsNullOrWhiteSpace(thumbnailPath))
            {
                uploadedThumb = await _mediaUploadService.UploadImageAsync(
                    _session,
                    thumbnailPath,
                    CreatePendingMediaProgress(pendingMessage, 0.82, 0.10),
                    cancellationToken);
            }

            var size = ResolveUploadedSize(uploaded, filePath);
            if (size <= 0)
            {
                throw new InvalidOperationException(T("视频文件为空，无法发送"));
            }

            return JsonSerializer.Serialize(new
            {
                url = uploaded.DisplayUrl,
                thumb = uploadedThumb?.DisplayUrl ?? uploadedThumb?.DisplayThumbUrl ?? string.Empty,
                duration,
                size,
            });
        }
        finally
        {
            // Runs whether the send succeeds, fails or is cancelled, so the local thumbnail file
            // is removed after it has been uploaded.
            TryDeleteTempFile(thumbnailPath);
        }
    }

    private async Task<string> UploadFileAndBuildContentAsync(string filePath, ChatMessageItemViewModel pendingMessage, CancellationToken cancellationToken)
    {
        pendingMessage.SetUploadProgress(0.04);
        // A generic file upload maps its progress onto 0.08..0.92.
        var uploaded = await _mediaUploadService.UploadCommonFileAsync(
            _session,
            filePath,
            CreatePendingMediaProgress(pendingMessage, 0.08, 0.84),
            cancellationToken);
        // The display name comes from the server's Name, then its FileName, then the local file
        // name.
        var fileName = FirstNonEmpty([uploaded.Name, uploaded.FileName, Path.GetFileName(filePath)]);
        var size = ResolveUploadedSize(uploaded, filePath);
        if (size <= 0)
        {
            throw new InvalidOperationException(T("文件大小为 0，无法发送"));
        }

        // The URL falls back to the server Path when there is no display URL. The MIME type falls
        // back to the catalog lookup by file name, and the extension is taken from that resolved
        // name.
        return JsonSerializer.Serialize(new
        {
            url = FirstNonEmpty([uploaded.DisplayUrl, uploaded.Path]),
            name = fileName,
            size,
            mime = FirstNonEmpty([uploaded.MimeType, FileFormatCatalog.Resolve(fileName).MimeType]),
            ext = NormalizeExtension(Path.GetExtension(fileName)),
        });
    }

    /// <summary>
    /// Turns an uploaded media message into a sent one. It returns true once the server has
    /// accepted it. It returns false when a transient failure leaves the message queued for outbox
    /// replay. Any other failure propagates.
    /// </summary>
    private async Task<bool> ConfirmPendingMediaMessageAsync(
        ConversationItemViewModel conversation,
        HistoryMessageItem pendingMessage,
        ChatMessageItemViewModel pendingViewModel,
        int messageType,
        string content,
        CancellationToken cancellationToken)
    {
        // The bar is set to 0.98 and finished before sending, so the row no longer shows upload
        // progress while the message itself is sent.
        pendingViewModel.SetUploadProgress(0.98);
        pendingViewModel.FinishUploadProgress();
        HistoryMessageItem message;
        try
        {
            // The message is written to the outbox before it is sent. If the process stops
            // mid-send, the outbox entry under the pending id remains for replay.
            await EnqueueOutboxAsync(
                conversation,
                pendingMessage,
                messageType,
                content,
                pendingMessage.ContentText,
                cancellationToken);
            message = await _tcpMessageClient.SendMessageAsync(
                _session,
                conversation.ChatType,
                conversation.TargetId,
                messageType,
                content,
                pendingMessage.MessageId,
                cancellationToken);
            // Uses CancellationToken.None so that the outbox cleanup still runs after a successful
            // send even if the caller's token has fired.
            await DeleteOutboxAndListOverlayAsync(pendingMessage.MessageId, CancellationToken.None);
        }
        catch (Exception ex) when (IsTransientSendException(ex) && !cancellationToken.IsCancellationRequested)
        {
            await _localMessageStore.MarkOutboxAttemptAsync(
                _session,
                pendingMessage.MessageId,
                FormatExceptionMessage(ex),
                CancellationToken.None);
            // The pending row stays on screen; the replay started here retries the queued entry
            // later.
            StartOutboxReplay();
            return false;
        }
        catch
        {
            // A non-transient failure removes the queued copy so replay does not resend it, then
            // rethrows to the caller.
            await DeleteOutboxAndListOverlayAsync(pendingMessage.MessageId, CancellationToken.None);
            throw;
        }

        message = EnsureGroupMessageRoleBadgeData(message, conversation);
        var viewModel = await BuildMessageViewModelAsync(message, _session.UserId);
        await RunOnUiThreadAsync(() =>
        {
            // Decided on the UI thread, because the user may have switched conversation or page
            // while the send was running.
            var isActiveConversation = IsChatWorkspacePageVisible && SelectedConversation == conversation;
            UpdateConversationPreview(message, isActiveConversation);

            if (isActiveConversation)
            {
                // The preferred path replaces the pending row in place. If that fails, the server
                // message is added only when RememberMessage accepts it as new.
                var replacedPending = TryReplacePendingMessage(pendingMessage, message, viewModel);
                if (!replacedPending && RememberMessage(message))
                {
                    Messages.Add(viewModel);
                }
                else if (!replacedPending && conversation.ChatType == 1)
                {
                    MarkExistingMessageAsSent(message);
                }

                MessageStatusText = string.Empty;
                RefreshMessageState();
                ScrollMessagesToBottomRequested?.Invoke(this, EventArgs.Empty);
                return;
            }

            // For a conversation that is not shown, the pending row is simply dropped; the
            // conversation preview above already reflects the message.
            RemovePendingMessage(pendingMessage);
        });
        // The cached first page of this conversation is invalidated so that the next load includes
        // the new message.
        _firstPageMessageCache.Remove(GetConversationCacheKey(conversation));
        _ = PersistMessageCursorAsync(message, CancellationToken.None);
        return true;
    }

    /// <summary>
    /// Builds the local placeholder message shown while an upload runs. Its content points at the
    /// local file so the row can render before any server URL exists.
    /// </summary>
    private HistoryMessageItem CreatePendingMediaMessage(
        ConversationItemViewModel conversation,
        string filePath,
        int messageType,
        string caption)
    {
        var now = DateTimeOffset.Now.ToUnixTimeSeconds();
        // Only chat type 2 resolves a group role for the sender; otherwise the role is 0 and the
        // role label is empty.
        var fromRole = conversation.ChatType == 2
            ? ResolveCurrentUserMessageGroupRole(null)
            : 0;
        var localFile = new FileInfo(filePath);
        var fileName = Path.GetFileName(filePath);
        // FileInfo.Length throws if the file does not exist. Math.Max only keeps the value
        // non-negative.
        var fileSize = Math.Max(0L, localFile.Length);
        var rawContent = AttachmentCaptionContent.WithCaption(
            CreatePendingMediaRawContent(filePath, messageType, fileName, fileSize),
            messageType,
            caption);
        return new HistoryMessageItem
        {
            MessageId = $"pending_{Guid.NewGuid():N}",
            ConversationId = conversation.ConversationId,
            ConversationSeq = string.Empty,
            ChatType = conversation.ChatType,
            ToId = conversation.TargetId,
            MessageType = messageType,
            FromUserId = _session.UserId,
            FromNickname = string.IsNullOrWhiteSpace(_session.DisplayName) ? string.IsNullOrWhiteSpace(_session.Username) ? T("我") : _session.Username : _session.DisplayName,
            FromAvatarUrl = _session.AvatarUrl,
            FromRole = fromRole,
            FromRoleLabel = conversation.ChatType == 2 ? ResolveCurrentUserMessageGroupRoleLabel(fromRole) : string.Empty,
            ContentText = fileName,
            RawContent = rawContent,
            ApiBaseUrl = string.Empty,
            SendTimeText = TimeLabelFormatter.FormatChatTime(now),
            SendTimestamp = now,
        };
    }

    /// <summary>
    /// Message type 3 gets image fields and type 5 gets video fields with duration 0. Every other
    /// type gets file fields. Each form carries pending = true.
    /// </summary>
    private static string CreatePendingMediaRawContent(string filePath, int messageType, string fileName, long size)
    {
        return messageType switch
        {
            3 => JsonSerializer.Serialize(new
            {
                url = filePath,
                thumb = filePath,
                size,
                pending = true,
            }),
            5 => JsonSerializer.Serialize(new
            {
                url = filePath,
                thumb = string.Empty,
                duration = 0,
                size,
                pending = true,
            }),
            _ => JsonSerializer.Serialize(new
            {
                url = filePath,
                name = fileName,
                size,
                mime = FileFormatCatalog.Resolve(fileName).MimeType,
                ext = NormalizeExtension(Path.GetExtension(fileName)),
                pending = true,
            }),
        };
    }

    /// <summary>
    /// Image and SVG formats are sent as images and video as video. Every other or unknown format
    /// is sent as a generic file.
    /// </summary>
    private static MediaSendKind ResolveMediaSendKind(string filePath)
    {
        var kind = FileFormatCatalog.Resolve(filePath).Kind;
        return kind switch
        {
            FileFormatKind.Image or FileFormatKind.SvgImage => MediaSendKind.Image,
            FileFormatKind.Video => MediaSendKind.Video,
            _ => MediaSendKind.File,
        };
    }

    /// <summary>
    /// Maps an upload's 0..1 progress into a slice of the row's bar. For example, start 0.10 and
    /// span 0.68 turn a reported 0.5 into 0.10 + 0.5 × 0.68 = 0.44. Any value above 1 is clamped,
    /// so the result never passes 0.78.
    /// </summary>
    private static IProgress<double> CreatePendingMediaProgress(ChatMessageItemViewModel pendingMessage, double start, double span)
    {
        return new Progress<double>(value =>
        {
            var progress = start + (Math.Clamp(value, 0, 1) * span);
            // Progress<T> invokes its callback on the synchronization context captured when it is
            // created. This check still marshals onto the UI thread if that context was not the UI
            // one.
            if (Dispatcher.UIThread.CheckAccess())
            {
                pendingMessage.SetUploadProgress(progress);
                return;
            }

            // Background priority keeps frequent progress updates from crowding out input and
            // layout work.
            Dispatcher.UIThread.Post(() => pendingMessage.SetUploadProgress(progress), DispatcherPriority.Background);
        });
    }

    /// <summary>
    /// Handles a cancel request from the pending row. The row is removed even when no upload is
    /// registered under its id.
    /// </summary>
    private void CancelMediaUpload(object? parameter)
    {
        if (parameter is not ChatMessageItemViewModel message || string.IsNullOrWhiteSpace(message.MessageId))
        {
            return;
        }

        // The row is flagged before cancellation so that code observing the cancelled upload can
        // tell it was the user's choice.
        message.MarkUploadCancelRequested();
        CancellationTokenSource? cancellationTokenSource;
        lock (_pendingMediaUploadGate)
        {
            // Only the lookup happens under the lock. Cancel runs outside it, so callbacks fired
            // by the cancellation cannot contend for the lock.
            _pendingMediaUploadCancellations.TryGetValue(message.MessageId, out cancellationTokenSource);
        }

        cancellationTokenSource?.Cancel();
        RemovePendingMessageById(message.MessageId);
    }

    private void RegisterPendingMediaUpload(string messageId, CancellationTokenSource cts)
    {
        lock (_pendingMediaUploadGate)
        {
            // A second registration for the same message id replaces the first in the map.
            _pendingMediaUploadCancellations[messageId] = cts;
        }
    }

    private void UnregisterPendingMediaUpload(string messageId, CancellationTokenSource cts)
    {
        lock (_pendingMediaUploadGate)
        {
            // The entry is removed only if it still holds this exact source, so a newer
            // registration under the same id is not dropped.
            if (_pendingMediaUploadCancellations.TryGetValue(messageId, out var current) && ReferenceEquals(current, cts))
            {
                _pendingMediaUploadCancellations.Remove(messageId);
            }
        }

        // The source is disposed even when it was no longer in the map. The caller must not use it
        // after this call.
        cts.Dispose();
    }

    private void RemovePendingMessageById(string messageId)
    {
        // Removes only the first row whose id matches by ordinal comparison.
        for (var index = 0; index < Messages.Count; index++)
        {
            if (!string.Equals(Messages[index].MessageId, messageId, StringComparison.Ordinal))
            {
                continue;
            }

            Messages.RemoveAt(index);
            break;
        }

        // Forgets the "msg:{id}" key so that RememberMessage will accept a message with this id
        // again.
        _loadedMessageKeys.Remove($"msg:{messageId}");
        RefreshMessageState();
    }

    /// <summary>
    /// Records one mention draft per user id. Re-tracking a user replaces the earlier draft, so a
    /// changed nickname updates the token.
    /// </summary>
    private void TrackComposerMention(string userId, string nickname)
    {
        // A blank id or a blank name ignores the call. The nickname falls back to the user id and
        // loses any leading '@'.
        var safeUserId = (userId ?? string.Empty).Trim();
        var safeNickname = NormalizeMentionNickname(nickname, safeUserId);
        if (string.IsNullOrWhiteSpace(safeUserId) || string.IsNullOrWhiteSpace(safeNickname))
        {
            return;
        }

        var token = BuildMentionToken(safeNickname);
        _composerMentionDrafts.RemoveAll(item => string.Equals(item.UserId, safeUserId, StringComparison.Ordinal));
        _composerMentionDrafts.Add(new ComposerMentionDraft(safeUserId, safeNickname, token));
    }

    private void PruneComposerMentionDrafts(string? text)
    {
        if (_composerMentionDrafts.Count == 0)
        {
            return;
        }

        var safeText = text ?? string.Empty;
        _composerMentionDrafts.RemoveAll(item => !ContainsMentionToken(safeText, item.Token));
    }

    private void ClearComposerMentionDrafts()
    {
        _composerMentionDrafts.Clear();
    }

    /// <summary>
    /// Rebuilds mention drafts from a sent payload's "mentions" array. Non-object roots, a missing
    /// array, non-object entries and malformed JSON are all ignored without error.
    /// </summary>
    private void RestoreComposerMentionsFromPayload(string? rawContent)
    {
        if (string.IsNullOrWhiteSpace(rawContent))
        {
            return;
        }

        try
        {
            using var document = JsonDocument.Parse(rawContent);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("mentions", out var mentions) ||
                mentions.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            foreach (var node in mentions.EnumerateArray())
            {
                if (node.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // The user id is read from "user_id", then "uid", "id" and "target_id". The
                // nickname falls back to the id itself, and entries with no id are discarded by
                // TrackComposerMention.
                var userId = FirstNonEmpty([
                    ReadJsonString(node, "user_id"),
                    ReadJsonString(node, "uid"),
                    ReadJsonString(node, "id"),
                    ReadJsonString(node, "target_id"),
                ]);
                var nickname = FirstNonEmpty([
                    ReadJsonString(node, "nickname"),
                    ReadJsonString(node, "name"),
                    ReadJsonString(node, "display_name"),
                    userId,
                ]);
                TrackComposerMention(userId, nickname);
            }
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>
    /// On false, the out values stay as plain text with type 1, and the caller sends the message as
    /// ordinary text.
    /// </summary>
    private bool TryBuildMentionMessagePayload(
        ConversationItemViewModel conversation,
        string text,
        out int messageType,
        out string rawContent)
    {
        messageType = 1;
        rawContent = text;
        if (conversation.ChatType != 2 || string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // "@all" counts only for a group manager. When it applies, individual mentions are not
        // resolved and the list is sent empty.
        var mentionAll = IsCurrentGroupManager && ContainsMentionAllToken(text);
        var mentions = mentionAll
            ? new List<MentionSendEntry>()
            : ResolveComposerMentionEntries(text);
        if (!mentionAll && mentions.Count == 0)
        {
            return false;
        }

        // Type 7 content holds the original text, the at_all flag and the resolved mention
        // entries.
        messageType = 7;
        rawContent = JsonSerializer.Serialize(new
        {
            text,
            at_all = mentionAll,
            mentions,
        });
        return true;
    }

    private List<MentionSendEntry> ResolveComposerMentionEntries(string text)
    {
        var entries = new Dictionary<string, MentionSendEntry>(StringComparer.Ordinal);
        foreach (var draft in _composerMentionDrafts)
        {
            if (!ContainsMentionToken(text, draft.Token))
            {
                continue;
            }

            entries[draft.UserId] = new MentionSendEntry(draft.UserId, draft.Nickname);
        }

        foreach (var member in UniqueMentionableGroupMembers())
        {
            var nickname = NormalizeMentionNickname(member.DisplayName, member.UserId);
            if (string.IsNullOrWhiteSpace(member.UserId) ||
                string.IsNullOrWhiteSpace(nickname) ||
                entries.ContainsKey(member.UserId) ||
                !ContainsMentionToken(text, BuildMentionToken(nickname)))
            {
                continue;
            }

            // A member is added only if no draft already claimed their id and their own token
            // appears in the text, so members typed by hand are found too.
            entries[member.UserId] = new MentionSendEntry(member.UserId, nickname);
        }

        return entries.Values.ToList();
    }

    private IEnumerable<GroupMemberItemViewModel> UniqueMentionableGroupMembers()
    {
        return ChatGroupMembers
            .Where(member =>
                !string.IsNullOrWhiteSpace(member.UserId) &&
                !string.Equals(member.UserId, _session.UserId, StringComparison.Ordinal) &&
                !string.IsNullOrWhiteSpace(member.DisplayName))
            .GroupBy(member => member.DisplayName.Trim(), StringComparer.Ordinal)
            .Where(group => group.Count() == 1)
            .Select(group => group.First());
    }

    private static string NormalizeMentionNickname(string? nickname, string? fallbackUserId)
    {
        // For example, "  @@Ann " becomes "Ann". A blank nickname falls back to the user id.
        return FirstNonEmpty([nickname, fallbackUserId]).Trim().TrimStart('@');
    }

    private static string BuildMentionToken(string nickname)
    {
        // Trims the nickname and strips leading '@' before adding a single one, so "@Ann" and
        // "Ann" both give "@Ann".
        return $"@{nickname.Trim().TrimStart('@')}";
    }

    private static bool ContainsMentionToken(string text, string token)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        var offset = 0;
        while (offset < text.Length)
        {
            var index = text.IndexOf(token, offset, StringComparison.Ordinal);
            if (index < 0)
            {
                return false;
            }

            var nextIndex = index + token.Length;
            if (nextIndex >= text.Length || IsMentionTokenBoundary(text[nextIndex]))
            {
                return true;
            }

            // Resumes one character after the failed match, so overlapping occurrences are still
            // tried.
            offset = index + 1;
        }

        return false;
    }

    private static bool IsMentionTokenBoundary(char value)
    {
        // Whitespace, common ASCII and full-width punctuation, and closing brackets all end a
        // mention token.
        return char.IsWhiteSpace(value) ||
               value is '、' or '，' or ',' or '。' or '.' or '：' or ':' or '；' or ';' or '！' or '!' or '？' or '?' or '】' or '）' or ')' or ']' or '}';
    }

    /// <summary>
    /// This is the base check for every message action below. Calls, gomoku and revoked rows are
    /// excluded, as are rows that are not persisted messages.
    /// </summary>
    public bool CanShowMessageContextMenu(ChatMessageItemViewModel message)
    {
        return SelectedConversation is not null
            && message.IsMessageRow
            && !message.IsCallMessage
            && !message.IsGomokuMessage
            && !message.IsRevoked
            && IsPersistedMessage(message);
    }

    public bool CanQuoteMessage(ChatMessageItemViewModel message)
    {
        // Quoting also requires the type to be listed in QuoteSupportedMessageTypes, and excludes
        // the user's own prompts in an AI assistant conversation.
        return CanShowMessageContextMenu(message)
               && !IsOwnAIAssistantPrompt(message)
               && Array.IndexOf(QuoteSupportedMessageTypes, message.MessageType) >= 0;
    }

    public bool CanEditMessage(ChatMessageItemViewModel message)
    {
        // Only the user's own messages of type 1 can be edited.
        return CanShowMessageContextMenu(message)
               && message.IsMine
               && message.MessageType == 1;
    }

    public bool CanPinMessage(ChatMessageItemViewModel message)
    {
        if (!CanShowMessageContextMenu(message) || IsOwnAIAssistantPrompt(message))
        {
            return false;
        }

        // In chat type 1 anyone may pin. In chat type 2 only a group manager may pin, and any
        // other chat type is refused.
        return SelectedConversation?.ChatType switch
        {
            1 => true,
            2 => IsCurrentGroupManager,
            _ => false,
        };
    }

    public bool CanRevokeMessage(ChatMessageItemViewModel message)
    {
        if (!CanShowMessageContextMenu(message) || IsOwnAIAssistantPrompt(message))
        {
            return false;
        }

        // Types 9 and 12 can never be revoked, whoever sent them.
        if (message.MessageType is 9 or 12)
        {
            return false;
        }

        // In chat type 1 only the sender may revoke. In chat type 2 a group manager may also
        // revoke other members' messages.
        return SelectedConversation?.ChatType switch
        {
            1 => message.IsMine,
            2 => message.IsMine || IsCurrentGroupManager,
            _ => false,
        };
    }

    public bool CanReportMessage(ChatMessageItemViewModel message)
    {
        // A message can be reported only if it was sent by someone else and carries a sender id.
        return CanShowMessageContextMenu(message)
               && !message.IsMine
               && !string.IsNullOrWhiteSpace(message.SenderUserId);
    }

    public bool CanForwardMessage(ChatMessageItemViewModel message)
    {
        if (!CanShowMessageContextMenu(message))
        {
            return false;
        }

        // Types 4, 13 and 14 are refused here even if ForwardSupportedMessageTypes lists them.
        return message.MessageType is not 4
            and not 13
            and not 14
            && Array.IndexOf(ForwardSupportedMessageTypes, message.MessageType) >= 0;
    }

    private bool IsOwnAIAssistantPrompt(ChatMessageItemViewModel message)
    {
        return IsAIAssistantConversation && message.IsMine;
    }

    /// <summary>
    /// While a channel composer is active, its quote state takes precedence over this view model's
    /// _quoteMessage.
    /// </summary>
    public bool IsComposerQuoteVisible => ActiveChannelComposer?.IsQuoteVisible ?? _quoteMessage is not null;
    public string ComposerQuoteSenderName => ActiveChannelComposer?.QuoteSender ?? _quoteMessage?.QuoteSourceSenderName ?? string.Empty;
    /// <summary>
    /// Under a channel composer the type text is always empty.
    /// </summary>
    public string ComposerQuoteTypeText => ActiveChannelComposer is not null ? string.Empty : _quoteMessage?.QuoteSourceTypeText ?? string.Empty;
    public string ComposerQuotePreview => ActiveChannelComposer?.QuotePreview ?? _quoteMessage?.QuoteSourcePreview ?? string.Empty;
    /// <summary>
    /// Exactly one of these two previews is true while a quote is visible, depending on whether the
    /// preview contains emoji tokens.
    /// </summary>
    public bool ShowComposerQuotePlainPreview => IsComposerQuoteVisible && !EmojiTextView.ContainsEmojiToken(ComposerQuotePreview);
    public bool ShowComposerQuoteEmojiPreview => IsComposerQuoteVisible && EmojiTextView.ContainsEmojiToken(ComposerQuotePreview);
    /// <summary>
    /// Falls back to the caret brush when there is no local quote, including while a channel
    /// composer is in use.
    /// </summary>
    public IBrush ComposerQuoteAccentBrush => _quoteMessage?.QuoteAccentBrush ?? ComposerCaretBrush;

    public void StartQuoteMessage(ChatMessageItemViewModel message)
    {
        if (!CanQuoteMessage(message))
        {
            _showToast(T("该消息类型暂不支持引用"));
            return;
        }

        // Quote and edit are exclusive, so starting a quote ends any edit in progress.
        _quoteMessage = message;
        ClearComposerEditing();
        IsExpressionPanelOpen = false;
        NotifyComposerQuoteStateChanged();
        // Whitespace-only composer text is reset to empty; existing non-blank text is kept for the
        // reply.
        if (string.IsNullOrWhiteSpace(ComposerText))
        {
            ComposerText = string.Empty;
        }
    }

    public void CancelQuoteMessage()
    {
        var channelComposer = ActiveChannelComposer;
        // A channel composer owns its own quote, so cancellation is routed to its command rather
        // than the local field.
        if (channelComposer is not null)
        {
            channelComposer.CancelQuoteCommand.Execute(null);
            return;
        }

        ClearComposerQuote();
    }

    private void ClearComposerQuote()
    {
        // When there is no quote, nothing changes and no property notifications are raised.
        if (_quoteMessage is null)
        {
            return;
        }

        _quoteMessage = null;
        NotifyComposerQuoteStateChanged();
    }

    public void StartEditMessage(ChatMessageItemViewModel message)
    {
        // The same check as CanEditMessage; refused requests only show a toast.
        if (!CanEditMessage(message))
        {
            _showToast(T("只能编辑自己发送的文本消息"));
            return;
        }

        _editingMessage = message;
        OnPropertyChanged(nameof(IsComposerEditing));
        ClearComposerQuote();
        IsExpressionPanelOpen = false;
        // The composer is overwritten with the message text, and any unsent draft is lost.
        ComposerText = message.Content;
    }

    public void SetMessageReaction(ChatMessageItemViewModel message, string reaction)
    {
        // The action methods in this group start their async work without awaiting it, so the
        // caller gets no result or exception.
        _ = SetMessageReactionAsync(message, reaction);
    }

    public void PinMessage(ChatMessageItemViewModel message)
    {
        _ = TogglePinMessageAsync(message);
    }

    public void RequestRevokeMessage(ChatMessageItemViewModel message)
    {
        // Revoke is permission-checked before starting. Pin and report start without a check at
        // this point.
        if (!CanRevokeMessage(message))
        {
            _showToast(T("当前没有权限撤回这条消息"));
            return;
        }

        _ = RevokeMessageAsync(message);
    }

    public void ReportMessage(ChatMessageItemViewModel message)
    {
        _ = ReportMessageAsync(message);
    }

    /// <summary>
    /// Forwards a single message, while SelectForwardMessages starts multi-select with this
    /// message. Both do nothing if the message cannot be forwarded.
    /// </summary>
    public void ForwardMessage(ChatMessageItemViewModel message)
    {
        if (!CanForwardMessage(message))
        {
            return;
        }

        OpenSingleForwardTargetDialog(message);
    }

    public void SelectForwardMessages(ChatMessageItemViewModel message)
    {
        if (!CanForwardMessage(message))
        {
            return;
        }

        EnterForwardSelectionMode(message);
    }

    private bool TryGetEditingMessage(out ChatMessageItemViewModel message)
    {
        message = _editingMessage;
        return message is not null;
    }

    private void ClearComposerEditing()
    {
        _editingMessage = null;
        OnPropertyChanged(nameof(IsComposerEditing));
    }

    /// <summary>The composer holds a sent message being edited; cancelling empties it again.</summary>
    public bool IsComposerEditing => _editingMessage is not null;

    /// <summary>
    /// The command is created on first access and cached, so bindings reuse one instance.
    /// </summary>
    public RelayCommand CancelComposerEditCommand => _cancelComposerEditCommand ??= new RelayCommand(() =>
    {
        ClearComposerEditing();
        // Cancelling an edit also clears the composer text that StartEditMessage loaded.
        ComposerText = string.Empty;
    });

    private RelayCommand? _cancelComposerEditCommand;

    private bool TryGetQuoteMessage(out ChatMessageItemViewModel message)
    {
        message = _quoteMessage;
        return message is not null;
    }

    /// <summary>
    /// Saves an edit through the message service. On success it swaps the rendered row for a
    /// locally built edited copy instead of waiting for a server echo.
    /// </summary>
    private async Task<bool> SendEditedMessageAsync(ChatMessageItemViewModel message, string text)
    {
        if (!TryValidateTextMessage(text))
        {
            return false;
        }

        var conversation = SelectedConversation;
        // The conversation and permission are checked again because they may have changed since
        // editing began; if either fails, the edit state is dropped.
        if (conversation is null || !CanEditMessage(message))
        {
            ClearComposerEditing();
            return false;
        }

        try
        {
            await _messageService.EditMessageAsync(
                _session,
                message.MessageId,
                conversation.ChatType,
                conversation.TargetId,
                text,
                ShellLifetimeToken);
            await RunOnUiThreadAsync(() =>
            {
                // If the user moved to another conversation during the request, the row and
                // composer are left as they are, and edit mode stays on.
                if (SelectedConversation != conversation)
                {
                    return;
                }

                ReplaceRenderedMessage(
                    message,
                    CreateLocalEditedMessage(conversation, message, text));
                ClearComposerEditing();
                ComposerText = string.Empty;
                RefreshMessageState();
            });
            return true;
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation through ShellLifetimeToken, becomes a toast and
            // a false result.
            _showToast(FormatExceptionMessage(ex));
            return false;
        }
    }

    /// <summary>
    /// Sends a type 15 reply optimistically. The pending row appears first, and the server
    /// confirmation runs unawaited, so true means queued, not delivered.
    /// </summary>
    private async Task<bool> SendQuoteMessageAsync(ConversationItemViewModel conversation, ChatMessageItemViewModel quoteMessage, string text)
    {
        if (!CanQuoteMessage(quoteMessage))
        {
            ClearComposerQuote();
            _showToast(T("该消息类型暂不支持引用"));
            return false;
        }

        // The payload holds the reply text, the quoted message id and a snapshot of the quoted
        // message. The receiver can render the quote from the snapshot without loading the
        // original message.
        var rawContent = JsonSerializer.Serialize(new
        {
            text,
            quote_message_id = quoteMessage.MessageId,
            quote_snapshot = BuildLocalQuoteSnapshot(quoteMessage),
        });
        var pendingMessage = CreatePendingOutgoingMessage(conversation, 15, text, rawContent);
        var pendingViewModel = await BuildMessageViewModelAsync(
            pendingMessage,
            _session.UserId,
            mutateViewModel: viewModel => viewModel.SetSending());

        await RunOnUiThreadAsync(() =>
        {
            var isActiveConversation = IsChatWorkspacePageVisible && SelectedConversation == conversation;
            UpdateConversationPreview(pendingMessage, isActiveConversation);
            // The quote and composer are cleared only when the conversation is on screen;
            // otherwise they are kept as they were.
            if (!isActiveConversation)
            {
                return;
            }

            RemoveHistoryEndTip();
            // The pending row is added only if RememberMessage accepts its id, which keeps it from
            // appearing twice.
            if (RememberMessage(pendingMessage))
            {
                pendingViewModel.MarkOutgoingEntrance();
                Messages.Add(pendingViewModel);
            }

            ClearComposerQuote();
            ComposerText = string.Empty;
            IsExpressionPanelOpen = false;
            MessageStatusText = string.Empty;
            RefreshMessageState();
            ScrollMessagesToBottomRequested?.Invoke(this, EventArgs.Empty);
        });
        _firstPageMessageCache.Remove(GetConversationCacheKey(conversation));
        _ = ConfirmCustomMessageSendAsync(conversation, pendingMessage, 15, rawContent, text);
        return true;
    }

    /// <summary>
    /// The snapshot records sender, type, content, preview and conversation sequence as they are
    /// shown locally at send time.
    /// </summary>
    private static object BuildLocalQuoteSnapshot(ChatMessageItemViewModel message)
    {
        return new
        {
            message_id = message.MessageId,
            from_user_id = message.SenderUserId,
            from_nickname = message.QuoteSourceSenderName,
            message_type = message.MessageType,
            content = message.BuildQuoteContentSnapshot(),
            content_preview = message.QuoteSourcePreview,
            conversation_seq = message.ConversationSeq,
        };
    }

    /// <summary>
    /// All seven quote properties derive from the same quote state, so each one is raised whenever
    /// that state changes.
    /// </summary>
    private void NotifyComposerQuoteStateChanged()
    {
        OnPropertyChanged(nameof(IsComposerQuoteVisible));
        OnPropertyChanged(nameof(ComposerQuoteSenderName));
        OnPropertyChanged(nameof(ComposerQuoteTypeText));
        OnPropertyChanged(nameof(ComposerQuotePreview));
        OnPropertyChanged(nameof(ShowComposerQuotePlainPreview));
        OnPropertyChanged(nameof(ShowComposerQuoteEmojiPreview));
        OnPropertyChanged(nameof(ComposerQuoteAccentBrush));
    }

}
