/*
 * Extends the chat message row view model with sticker caching, quote previews, sender role
 * badges, outgoing entrance tracking, reaction syncing and red packet updates. Sticker messages
 * are cached in the background: candidate URLs are tried in order against the local sticker store,
 * sometimes after a resolver lookup, and the resulting local path is written back to the preview
 * properties on the UI thread. A quote is read either from flat payload fields or from a nested
 * quote object, whose content snapshot is parsed and mapped by message type to a preview text and
 * image. A red packet update replaces RawContent only when the merged state does not move
 * backwards in status or counts.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using QuadaLio.Controls;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Infrastructure.Stickers;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

public sealed partial class ChatMessageItemViewModel : ViewModelBase
{
    /// <summary>
    /// Runs in the background and is never awaited. It tries the given URLs first. If nothing was
    /// cached and a user sticker id exists, it retries once after 500 ms. If there is still nothing
    /// and only a store sticker id is known, it asks the resolver for details and tries the URLs
    /// derived from them.
    /// </summary>
    private void QueueRemoteStickerCache(string stickerId, string userStickerId, string packId, string fileName, params string[] remoteStickerUrls)
    {
        // The task is discarded, so every failure has to be caught inside the lambda rather than
        // reaching the caller.
        _ = Task.Run(async () =>
        {
            try
            {
                // Client-local stickers use identity (sticker_id/user_sticker_id + pack + file)
                // for the local store; volatile signed/proxy URLs are not part of the cache key.
                var cacheStickerId = FirstNonEmpty(stickerId, userStickerId);
                // With neither id there is no cache key, so nothing is cached and the preview
                // properties are left as they were.
                if (string.IsNullOrWhiteSpace(cacheStickerId))
                {
                    return;
                }

                var resolvedPackId = packId;
                var resolvedFileName = fileName;
                var candidates = remoteStickerUrls
                    .Where(url => !string.IsNullOrWhiteSpace(url))
                    .Select(url => url.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var localPath = await CacheStickerCandidatesAsync(cacheStickerId, resolvedPackId, resolvedFileName, candidates);
                // The single delayed retry applies only to user stickers, and only when there was
                // at least one URL to try.
                if (string.IsNullOrWhiteSpace(localPath) && !string.IsNullOrWhiteSpace(userStickerId) && candidates.Count > 0)
                {
                    await Task.Delay(500);
                    localPath = await CacheStickerCandidatesAsync(cacheStickerId, resolvedPackId, resolvedFileName, candidates);
                }

                // The resolver fallback is reserved for store stickers: a sticker_id with no
                // user_sticker_id, and a resolver that was supplied.
                if (string.IsNullOrWhiteSpace(localPath) &&
                    !string.IsNullOrWhiteSpace(stickerId) &&
                    string.IsNullOrWhiteSpace(userStickerId) &&
                    _stickerResolver is not null)
                {
                    var detail = await _stickerResolver(stickerId);
                    if (detail is not null)
                    {
                        resolvedPackId = FirstNonEmpty(detail.PackId, resolvedPackId);
                        resolvedFileName = FirstNonEmpty(detail.FileName, resolvedFileName);
                        // The detail's DownloadUrl is preferred over its Url. The static fallback
                        // is built from the pack id and file name after the detail has overridden
                        // them.
                        var detailRemote = ResolveMedia(FirstNonEmpty(detail.DownloadUrl, detail.Url), ApiBaseUrl);
                        var detailStatic = BuildStickerStaticFallbackUrl(resolvedPackId, resolvedFileName, ApiBaseUrl);
                        var detailCandidates = new List<string>();
                        AddStickerCandidate(detailCandidates, detailRemote);
                        AddStickerCandidate(detailCandidates, detailStatic);
                        // The first detail URL is shown immediately, so the row has an image even
                        // if caching from it fails later.
                        var directUrl = detailCandidates.FirstOrDefault() ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(directUrl))
                        {
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                MediaPreviewUrl = directUrl;
                                PreviewImageUrl = directUrl;
                            });
                        }

                        // The same cache key is reused, so a later success is stored under the
                        // original sticker identity.
                        localPath = await CacheStickerCandidatesAsync(cacheStickerId, resolvedPackId, resolvedFileName, detailCandidates);
                    }
                }

                if (string.IsNullOrWhiteSpace(localPath))
                {
                    return;
                }

                // The preview properties are bound to the UI, so they are set on the dispatcher.
                // Images for the local path are invalidated before they are preloaded.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    RemoteImageView.InvalidateImages(new[] { localPath });
                    RemoteImageView.PreloadImages(new[] { localPath }, forceReload: false, animationCacheLimit: 8);
                    MediaPreviewUrl = localPath;
                    PreviewImageUrl = localPath;
                });
            }
            catch (Exception ex)
            {
                // Resolver, HTTP and store failures all end here and are only logged. The preview
                // keeps whatever value it last had.
                AppDebugLog.Exception("sticker-message.restore", ex);
            }
        });
    }

    /// <summary>
    /// Tries the candidates one after another and returns the first non-blank local path. An empty
    /// list, or a list where every attempt fails, gives an empty string.
    /// </summary>
    private static async Task<string> CacheStickerCandidatesAsync(
        string stickerId,
        string packId,
        string fileName,
        IReadOnlyList<string> candidates)
    {
        foreach (var candidate in candidates)
        {
            var localPath = await StickerPackLocalStore.CacheRemoteStickerAsync(
                stickerId,
                packId,
                fileName,
                candidate,
                StickerHttpClient);
            if (!string.IsNullOrWhiteSpace(localPath))
            {
                return localPath;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Ignores blank values and any value already present when compared case-insensitively.
    /// Otherwise it stores the trimmed value.
    /// </summary>
    private static void AddStickerCandidate(ICollection<string> candidates, string candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate) ||
            candidates.Any(existing => string.Equals(existing, candidate, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        candidates.Add(candidate.Trim());
    }

    /// <summary>
    /// Maps a die face to its bundled GIF; for example, 4 gives the asset path "Game/Dice/4.gif".
    /// Zero, negative values and anything above 6 give an empty string.
    /// </summary>
    private static string ResolveLocalDice(int point)
    {
        return point is < 1 or > 6 ? string.Empty : AssetUrl($"Game/Dice/{point}.gif");
    }

    /// <summary>
    /// A non-blank gesture decides the result on its own: an unrecognized gesture returns empty
    /// without looking at the label. Only when the gesture is blank is the label matched, against
    /// either the Chinese or the English name, case-sensitively.
    /// </summary>
    private static string ResolveLocalRockPaperScissors(string gesture, string label)
    {
        var key = (gesture ?? string.Empty).Trim().ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(key))
        {
            return key switch
            {
                "rock" => AssetUrl("Game/RockPaperScissors/石头.gif"),
                "paper" => AssetUrl("Game/RockPaperScissors/布.gif"),
                "scissors" => AssetUrl("Game/RockPaperScissors/剪刀.gif"),
                _ => string.Empty
            };
        }

        var chinese = (label ?? string.Empty).Trim();
        return chinese switch
        {
            "石头" or "Rock" => AssetUrl("Game/RockPaperScissors/石头.gif"),
            "剪刀" or "Scissors" => AssetUrl("Game/RockPaperScissors/剪刀.gif"),
            "布" or "Paper" => AssetUrl("Game/RockPaperScissors/布.gif"),
            _ => string.Empty
        };
    }

    /// <summary>
    /// The avares scheme addresses resources embedded in the QuadaLio.Presentation assembly.
    /// </summary>
    private static string AssetUrl(string relativePath)
    {
        return "avares://QuadaLio.Presentation/Assets/" + relativePath;
    }

    private static string ResolveMedia(string? value, string apiBaseUrl)
    {
        return MediaUrlResolver.ResolveMediaUrl(value, apiBaseUrl);
    }

    private static string ResolveNoticeLink(string? value, string apiBaseUrl)
    {
        var link = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(link))
        {
            return string.Empty;
        }

        // Rooted paths are excluded first because on Unix .NET can parse "/x" as an absolute file
        // URI.
        if (!link.StartsWith("/", StringComparison.Ordinal) &&
            Uri.TryCreate(link, UriKind.Absolute, out var absolute))
        {
            return absolute.ToString();
        }

        if (link.StartsWith("/", StringComparison.Ordinal) &&
            Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var apiBase))
        {
            return new Uri(apiBase, link).ToString();
        }

        return link;
    }

    /// <summary>
    /// Returns the first argument that is not null or whitespace, trimmed. If there is none, it
    /// returns an empty string.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var item in values)
        {
            if (!string.IsNullOrWhiteSpace(item))
            {
                return item.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// A lazy sequence: null and whitespace entries are skipped and the rest are yielded trimmed,
    /// in their original order.
    /// </summary>
    private static IEnumerable<string> NonEmpty(params string?[] values)
    {
        foreach (var item in values)
        {
            if (!string.IsNullOrWhiteSpace(item))
            {
                yield return item.Trim();
            }
        }
    }

    /// <summary>
    /// Handles two payload shapes. Without an object-valued "quote" property, the flat fields are
    /// used: QuoteMessageType and QuotePreviewImageUrl are left untouched, and the type text is
    /// filled only when a preview exists. The message id falls back through five keys, the last
    /// being the payload's own msg_id.
    /// </summary>
    private void ApplyQuotePresentation(MessagePayload payload, string apiBaseUrl)
    {
        if (!payload.TryProperty("quote", out var quote) || quote.ValueKind != JsonValueKind.Object)
        {
            QuotePreview = NormalizeQuotePreview(FirstNonEmpty(payload.Text("quote_preview"), payload.Text("preview")));
            QuoteSenderName = FirstNonEmpty(payload.Text("quote_from_nickname"), payload.Text("from_nickname"));
            QuoteTypeText = string.IsNullOrWhiteSpace(QuotePreview) ? string.Empty : L("引用");
            QuoteMessageId = FirstNonEmpty(payload.Text("quote_msg_id"), payload.Text("quoted_msg_id"), payload.Text("source_msg_id"), payload.Text("target_msg_id"), payload.Text("msg_id"));
            return;
        }

        QuoteMessageId = FirstNonEmpty(
            MessagePayload.ReadString(quote, "msg_id"),
            MessagePayload.ReadString(quote, "message_id"),
            MessagePayload.ReadString(quote, "quote_msg_id"));
        QuoteMessageType = MessagePayload.ReadInt(quote, "msg_type");
        QuoteSenderName = FirstNonEmpty(
            MessagePayload.ReadString(quote, "from_nickname"),
            MessagePayload.ReadString(quote, "nickname"),
            MessagePayload.ReadString(quote, "sender_name"));

        // The snapshot may be stored as an object, an array or a string. The same text feeds both
        // the media preview and the derived text preview.
        var snapshotContent = ReadQuoteSnapshot(quote);
        var snapshot = MessagePayload.Parse(snapshotContent);
        ApplyQuoteMediaPreview(snapshot, QuoteMessageType, apiBaseUrl);
        QuoteTypeText = BuildQuoteTypeText(QuoteMessageType);

        // An explicit preview on the quote wins. The snapshot is only interpreted when that
        // preview is blank.
        var preview = MessagePayload.ReadString(quote, "preview");
        if (string.IsNullOrWhiteSpace(preview))
        {
            preview = NormalizeSnapshotPreview(snapshotContent, QuoteMessageType);
        }

        // For a type 11 quote that resolved an image, a blank preview, or one already containing
        // 贴纸, is replaced with the same label BuildQuoteTypeText uses for type 11.
        if (QuoteMessageType == 11 && !string.IsNullOrWhiteSpace(QuotePreviewImageUrl) &&
            (string.IsNullOrWhiteSpace(preview) || preview.Contains("贴纸")))
        {
            preview = L("贴纸");
        }

        QuotePreview = NormalizeQuotePreview(preview);
    }

    /// <summary>
    /// Only types 3, 5, 11, 13 and 14 get an image; all other types clear it. For types 3 and 5 the
    /// first non-blank key wins, checked in order from thumb_url to url.
    /// </summary>
    private void ApplyQuoteMediaPreview(MessagePayload snapshot, int messageType, string apiBaseUrl)
    {
        QuotePreviewImageUrl = messageType switch
        {
            3 or 5 => ResolveMedia(
                FirstNonEmpty(
                    snapshot.Text("thumb_url"),
                    snapshot.Text("thumbnail_url"),
                    snapshot.Text("cover_url"),
                    snapshot.Text("cover"),
                    snapshot.Text("poster"),
                    snapshot.Text("url")),
                apiBaseUrl),
            11 => ResolveQuoteStickerPreview(snapshot, apiBaseUrl),
            13 => ResolveLocalDice(snapshot.Int("point")),
            14 => ResolveLocalRockPaperScissors(snapshot.Text("gesture"), snapshot.Text("label")),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Prefers a copy in the local sticker store, then the remote URL, then a static URL built from
    /// the pack id and file name. Ids and names accept either snake_case or camelCase keys.
    /// </summary>
    private static string ResolveQuoteStickerPreview(MessagePayload payload, string apiBaseUrl)
    {
        var stickerId = FirstNonEmpty(payload.Text("sticker_id"), payload.Text("user_sticker_id"), payload.Text("id"));
        var packId = FirstNonEmpty(payload.Text("pack_id"), payload.Text("packId"));
        var fileName = FirstNonEmpty(payload.Text("file_name"), payload.Text("fileName"));
        var remote = ResolveMedia(
            FirstNonEmpty(
                payload.Text("thumb_url"),
                payload.Text("thumbnail_url"),
                payload.Text("download_url"),
                payload.Text("url"),
                payload.Text("file_url"),
                payload.Text("path")),
            apiBaseUrl);
        var local = ResolveLocalStoreSticker(stickerId, packId, fileName, remote);
        return FirstNonEmpty(local, remote, BuildStickerStaticFallbackUrl(packId, fileName, apiBaseUrl));
    }

    /// <summary>
    /// A missing property gives an empty string. Objects and arrays keep their raw JSON, strings
    /// are unwrapped, and numbers, booleans and null use the element's ToString.
    /// </summary>
    private static string ReadQuoteSnapshot(JsonElement quote)
    {
        if (!quote.TryGetProperty("content_snapshot", out var snapshot))
        {
            return string.Empty;
        }

        return snapshot.ValueKind switch
        {
            JsonValueKind.Object or JsonValueKind.Array => snapshot.GetRawText(),
            JsonValueKind.String => snapshot.GetString() ?? string.Empty,
            _ => snapshot.ToString()
        };
    }

    /// <summary>
    /// Builds a text preview from the snapshot by message type. For example, type 4 with a duration
    /// of 12 gives "[语音] 12 秒", while a zero duration falls back to the voice placeholder. Unknown
    /// types return the raw content, or a generic placeholder when the content is blank.
    /// </summary>
    private static string NormalizeSnapshotPreview(string? content, int messageType)
    {
        var snapshot = MessagePayload.Parse(content);
        return messageType switch
        {
            1 or 7 => NormalizeQuotePreview(FirstNonEmpty(snapshot.Text("text"), content)),
            3 => L("[图片]"),
            4 => FormatQuoteDuration(snapshot.Int("duration"), L("[语音]")),
            5 => L("[视频]"),
            6 => FirstNonEmpty(snapshot.Text("name"), L("[文件]")),
            10 => FirstNonEmpty(snapshot.Text("title"), snapshot.Text("group_name"), snapshot.Text("nickname"), L("[名片]")),
            11 => BuildStickerQuotePreview(snapshot),
            12 => NormalizeCallSnapshotPreview(content, snapshot),
            _ => FirstNonEmpty(content, L("[消息]"))
        };
    }

    /// <summary>
    /// A call_type of 2 means video; any other value means voice. When call_type is missing or 0,
    /// content mentioning video in Chinese or English is treated as 2.
    /// </summary>
    private static string NormalizeCallSnapshotPreview(string content, MessagePayload payload)
    {
        var callType = payload.Int("call_type");
        if (callType == 0 &&
            (content.Contains("视频", StringComparison.OrdinalIgnoreCase) ||
             content.Contains("video", StringComparison.OrdinalIgnoreCase)))
        {
            callType = 2;
        }

        return callType == 2 ? L("[视频通话]") : L("[语音通话]");
    }

    /// <summary>
    /// Previews this message when it is itself the source of a quote. Unlike the snapshot path,
    /// type 15 is shown as text and type 16 uses the forward card title.
    /// </summary>
    private string BuildQuoteSourcePreview()
    {
        return MessageType switch
        {
            1 or 7 or 15 => NormalizeQuotePreview(Content),
            3 => L("[图片]"),
            4 => FormatQuoteDuration(VoiceDurationSeconds, L("[语音]")),
            5 => L("[视频]"),
            6 => FirstNonEmpty(FileName, L("[文件]")),
            10 => FirstNonEmpty(CardTitle, L("[名片]")),
            11 => L("[贴纸]"),
            12 => NormalizeCallSnapshotPreview(Content, MessagePayload.Parse(Content)),
            16 => FirstNonEmpty(ForwardCardTitle, L("[聊天记录]")),
            _ => FirstNonEmpty(Content, L("[消息]"))
        };
    }

    /// <summary>
    /// The keys written here match the ones NormalizeSnapshotPreview and ApplyQuoteMediaPreview
    /// read back, such as text, url, thumb_url, duration, name and title. Renaming one breaks quote
    /// previews built from this snapshot. Types without a case, including 12 and 16, store only a
    /// text entry.
    /// </summary>
    public string BuildQuoteContentSnapshot()
    {
        var snapshot = MessageType switch
        {
            1 or 7 => new Dictionary<string, object?>
            {
                ["text"] = Content
            },
            3 => new Dictionary<string, object?>
            {
                ["url"] = MediaPreviewUrl,
                ["thumb_url"] = PreviewImageUrl
            },
            4 => new Dictionary<string, object?>
            {
                ["url"] = VoiceUrl,
                ["duration"] = VoiceDurationSeconds
            },
            5 => new Dictionary<string, object?>
            {
                ["url"] = MediaPreviewUrl,
                ["thumb_url"] = PreviewImageUrl
            },
            6 => new Dictionary<string, object?>
            {
                ["name"] = FileName,
                ["url"] = MediaPreviewUrl,
                ["size_text"] = FileSizeText,
                ["ext"] = FileTypeText
            },
            10 => new Dictionary<string, object?>
            {
                ["title"] = CardTitle,
                ["subtitle"] = CardSubtitle,
                ["avatar"] = CardAvatarUrl
            },
            11 => new Dictionary<string, object?>
            {
                ["title"] = L("表情贴纸"),
                ["url"] = MediaPreviewUrl,
                ["thumb_url"] = PreviewImageUrl
            },
            _ => new Dictionary<string, object?>
            {
                ["text"] = FirstNonEmpty(Content, QuoteSourcePreview)
            }
        };
        return JsonSerializer.Serialize(snapshot);
    }

    /// <summary>
    /// Unknown types, including 0, return the generic message label.
    /// </summary>
    private static string BuildQuoteTypeText(int messageType)
    {
        return messageType switch
        {
            1 => L("文本"),
            3 => L("图片"),
            4 => L("语音"),
            5 => L("视频"),
            6 => L("文件"),
            7 => L("@消息"),
            10 => L("名片"),
            11 => L("贴纸"),
            12 => L("通话"),
            15 => L("引用"),
            16 => L("聊天记录"),
            _ => L("消息")
        };
    }

    /// <summary>
    /// Prefers an emoji token built from the sticker id, then the normalized title or name, then
    /// the literal placeholder.
    /// </summary>
    private static string BuildStickerQuotePreview(MessagePayload payload)
    {
        var stickerToken = EmojiTextView.CreateStoreStickerToken(FirstNonEmpty(payload.Text("sticker_id"), payload.Text("user_sticker_id")));
        return FirstNonEmpty(stickerToken, NormalizeQuotePreview(payload.Text("title")), NormalizeQuotePreview(payload.Text("name")), "[贴纸]");
    }

    /// <summary>
    /// Blank text and text already containing an emoji token pass through trimmed. A bare known
    /// emoji name is wrapped in brackets, so text that IsKnownEmojiName accepts as "x" becomes
    /// "[x]".
    /// </summary>
    private static string NormalizeQuotePreview(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text) || EmojiTextView.ContainsEmojiToken(text))
        {
            return text;
        }

        if (!EmojiTextView.IsKnownEmojiName(text))
        {
            return text;
        }

        return $"[{text}]";
    }

    /// <summary>
    /// Only a positive duration is formatted; 0 or a negative value returns the fallback as given.
    /// </summary>
    private static string FormatQuoteDuration(int duration, string fallback)
    {
        return duration > 0 ? $"[语音] {duration} 秒" : fallback;
    }

    public bool ShowSenderHeader => IsMessageRow && (ShowSenderName || ShowSenderRoleBadge);

    /// <summary>
    /// Group chats (type 2) always show the badge. In chat type 3 it appears only for role 2 or
    /// higher. Notice card messages never show it.
    /// </summary>
    public bool ShowSenderRoleBadge =>
        IsMessageRow &&
        (ChatType == 2 || (ChatType == 3 && SenderRole >= 2)) &&
        !IsNoticeCardMessage;

    public string SenderRoleText => ResolveSenderRoleText(ChatType, SenderRole, SenderRoleLabel);

    public IBrush SenderRoleBadgeBrush => ResolveSenderRole(ChatType, SenderRole, SenderRoleLabel) switch
    {
        3 => OwnerRoleBadgeBrush,
        2 => AdminRoleBadgeBrush,
        _ => MemberRoleBadgeBrush
    };

    public IBrush SenderRoleTextBrush => ResolveSenderRole(ChatType, SenderRole, SenderRoleLabel) switch
    {
        3 => OwnerRoleTextBrush,
        2 => AdminRoleTextBrush,
        _ => MemberRoleTextBrush
    };

    /// <summary>
    /// In chat type 3, role 3 uses the channel-owner label and plain members get no text. In chat
    /// type 2 every resolved role has a label.
    /// </summary>
    private static string ResolveSenderRoleText(int chatType, int role, string roleLabel)
    {
        return ResolveSenderRole(chatType, role, roleLabel) switch
        {
            3 => chatType == 3 ? L("频道主") : L("群主"),
            2 => L("管理员"),
            1 => chatType == 3 ? string.Empty : L("群成员"),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Chats other than types 2 and 3 give 0. A positive numeric role wins over the label. A blank
    /// label means member (1), and otherwise the label is searched for owner and admin words with
    /// ordinal comparison.
    /// </summary>
    private static int ResolveSenderRole(int chatType, int role, string roleLabel)
    {
        if (chatType is not (2 or 3))
        {
            return 0;
        }

        if (role > 0)
        {
            return role;
        }

        if (string.IsNullOrWhiteSpace(roleLabel))
        {
            return 1;
        }

        var label = roleLabel.Trim();
        if (label.Contains("群主", StringComparison.Ordinal) || label.Contains("频道主", StringComparison.Ordinal))
        {
            return 3;
        }

        if (label.Contains("管理员", StringComparison.Ordinal) || label.Contains("群管理", StringComparison.Ordinal))
        {
            return 2;
        }

        return 1;
    }

    /// <summary>
    /// True only while the shared entrance state exists, has not been consumed, and still reports
    /// itself fresh.
    /// </summary>
    public bool HasOutgoingEntrance => _outgoingEntrance is { Consumed: 0 } e && e.IsFresh;

    /// <summary>
    /// Only the user's own non-tip messages get an entrance. ??= keeps an existing state, so
    /// repeated calls never reset consumption.
    /// </summary>
    public void MarkOutgoingEntrance()
    {
        if (!IsMine || IsTipMessage)
        {
            return;
        }

        _outgoingEntrance ??= new EntranceState();
    }

    /// <summary>
    /// The pending row's state object itself is adopted, not copied, so consuming it through either
    /// row consumes it for both.
    /// </summary>
    public void InheritOutgoingEntrance(ChatMessageItemViewModel pending)
    {
        if (pending._outgoingEntrance is { } inherited)
        {
            _outgoingEntrance = inherited;
        }
    }

    /// <summary>
    /// Reference equality is what links a pending row to its confirmed replacement. Two rows with
    /// no state are never considered to share one.
    /// </summary>
    public bool SharesOutgoingEntranceWith(ChatMessageItemViewModel other) =>
        _outgoingEntrance is not null &&
        ReferenceEquals(_outgoingEntrance, other?._outgoingEntrance);

    /// <summary>
    /// Interlocked.Exchange ensures that only the first caller, on any thread, can get true. The
    /// state is marked consumed even when it is no longer fresh, so a stale entrance is used up
    /// without animating.
    /// </summary>
    public bool ConsumeOutgoingEntrance()
    {
        var entrance = _outgoingEntrance;
        return entrance is not null &&
               Interlocked.Exchange(ref entrance.Consumed, 1) == 0 &&
               entrance.IsFresh;
    }

    /// <summary>
    /// Reading these static members runs whatever initialization their getters perform, before rows
    /// first need them.
    /// </summary>
    public static void EnsureUiResourcesInitialized()
    {
        _ = IncomingBubbleBrush;
        _ = DocumentFileIcon;
        _ = MediaPreviewCursor;
    }

    public static ChatMessageItemViewModel CreateHistoryEndTip()
    {
        return new ChatMessageItemViewModel(L("已加载完所有历史消息"));
    }

    public void SetVoicePlaybackState(bool isPlaying, double progress)
    {
        IsVoicePlaying = isPlaying;
        VoiceProgress = progress;
    }

    public void SetTextLimitBlocked()
    {
        SetDeliveryStatus("text-limit");
    }

    public void SetSending()
    {
        SetDeliveryStatus(DeliverySending);
    }

    public void SetUnread()
    {
        SetDeliveryStatus(DeliveryUnread);
    }

    public void SetRead()
    {
        SetDeliveryStatus(DeliveryRead);
    }

    /// <summary>
    /// Filters the summary first, dropping blank reactions, counts that are not integers, counts of
    /// zero or less, and repeats. It then reshapes ReactionItems in place with insert, move and
    /// remove rather than rebuilding it. wasHidden holds the earlier HasReactions value, so the
    /// change notification fires only when it flips.
    /// </summary>
    public void ApplyReactions(MessageReactionSummaryItem? summary)
    {
        var wasHidden = HasReactions;
        var counts = new List<MessageReactionCountItem>();
        if (summary is not null)
        {
            foreach (var item in summary.Counts)
            {
                if (string.IsNullOrWhiteSpace(item.Reaction) ||
                    !long.TryParse(item.Count, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) ||
                    count <= 0 ||
                    ContainsReaction(counts, item.Reaction))
                {
                    continue;
                }

                counts.Add(item);
            }
        }

        // Moves each wanted reaction into its target index. For example, existing [A, B] and
        // counts [B, C]: B moves from 1 to 0, C is inserted at 1 giving [B, C, A], and the trim
        // loop then removes A.
        for (var index = 0; index < counts.Count; index++)
        {
            var count = counts[index];
            var key = count.Reaction.Trim();
            var existingIndex = FindReactionItemIndex(key);
            if (existingIndex < 0)
            {
                ReactionItems.Insert(index, new ChatMessageReactionItemViewModel(
                    this,
                    count,
                    summary?.MyReaction ?? string.Empty));
                continue;
            }

            if (existingIndex != index)
            {
                ReactionItems.Move(existingIndex, index);
            }

            ReactionItems[index].Apply(count, summary?.MyReaction ?? string.Empty);
        }

        // Drops items left past the end of the wanted list.
        for (var index = ReactionItems.Count - 1; index >= counts.Count; index--)
        {
            ReactionItems.RemoveAt(index);
        }

        // A second pass removes any remaining item whose reaction is not among the filtered
        // counts.
        for (var index = ReactionItems.Count - 1; index >= 0; index--)
        {
            if (!ContainsReaction(counts, ReactionItems[index].Reaction))
            {
                ReactionItems.RemoveAt(index);
            }
        }

        if (wasHidden != HasReactions)
        {
            OnPropertyChanged(nameof(HasReactions));
        }
    }

    /// <summary>
    /// Returns true only when the update was applied. Both rows must be red packets (type 8) and
    /// the incoming one must not be revoked. The policy merge must succeed, and the merged state
    /// must not be a downgrade of the current one.
    /// </summary>
    public bool ApplyRedPacketContentUpdate(HistoryMessageItem message)
    {
        if (MessageType != 8 || message.MessageType != 8 || message.IsRevoked)
        {
            return false;
        }

        var currentRawContent = RawContent;
        var currentState = ReadRedPacketStateSnapshot(currentRawContent);
        if (!RedPacketStateUpdatePolicy.TryMerge(currentRawContent, message.RawContent, out var updatedRawContent))
        {
            return false;
        }

        // Once the local content records a claim, has_claimed stays true even if the incoming
        // payload omits it.
        if (HasClaimedRedPacket(MessagePayload.Parse(currentRawContent)))
        {
            updatedRawContent = MergeRedPacketContent(updatedRawContent, """
{"has_claimed":true}
""");
        }

        var mergedState = ReadRedPacketStateSnapshot(updatedRawContent);
        AppDebugLog.RedPacket($"vm update request target_msg_id={MessageId}, target_packet_id={RedPacketId}, incoming_msg_id={message.MessageId}, before={FormatRedPacketStateSnapshot(currentState)}, incoming_merged={FormatRedPacketStateSnapshot(mergedState)}, incoming_raw={message.RawContent}");
        // The downgrade test merges again against the current RawContent, so the checks compare
        // what would actually be stored.
        if (IsRedPacketStateDowngrade(RawContent, updatedRawContent))
        {
            AppDebugLog.RedPacket($"stale update ignored: message_id={message.MessageId}, current={RawContent}, incoming={message.RawContent}");
            return false;
        }

        RawContent = updatedRawContent;
        ApplyRedPacketPresentation(MessagePayload.Parse(RawContent));
        NotifyRedPacketPresentationChanged();
        AppDebugLog.RedPacket($"vm update applied target_msg_id={MessageId}, packet_id={RedPacketId}, after={FormatRedPacketStateSnapshot(ReadRedPacketStateSnapshot(RawContent))}, display_status={RedPacketStatusText}, raw={RawContent}");
        return true;
    }

    /// <summary>
    /// Overwrites top-level keys only. A blank update keeps the current content, and an update that
    /// does not parse as an object replaces it entirely. Current content that does not parse starts
    /// from an empty object. DeepClone is needed because a JsonNode can belong to only one parent.
    /// </summary>
    private static string MergeRedPacketContent(string currentRawContent, string updateRawContent)
    {
        if (string.IsNullOrWhiteSpace(updateRawContent))
        {
            return currentRawContent;
        }

        var current = ParseJsonObject(currentRawContent) ?? new JsonObject();
        var update = ParseJsonObject(updateRawContent);
        if (update is null)
        {
            return updateRawContent;
        }

        foreach (var property in update)
        {
            current[property.Key] = property.Value?.DeepClone();
        }

        return current.ToJsonString();
    }

    /// <summary>
    /// It is a downgrade when the status leaves a terminal value, the claimed count drops, or the
    /// remaining count rises. A count of -1 means unknown and skips its check; for example,
    /// remaining going from 2 to 3 is rejected.
    /// </summary>
    private static bool IsRedPacketStateDowngrade(string currentRawContent, string updateRawContent)
    {
        var currentState = ReadRedPacketStateSnapshot(currentRawContent);
        var mergedState = ReadRedPacketStateSnapshot(MergeRedPacketContent(currentRawContent, updateRawContent));
        if (!currentState.HasState || !mergedState.HasState)
        {
            return false;
        }

        if (IsTerminalRedPacketStatus(currentState.Status) && !IsTerminalRedPacketStatus(mergedState.Status))
        {
            return true;
        }

        if (currentState.ClaimedCount >= 0 &&
            mergedState.ClaimedCount >= 0 &&
            mergedState.ClaimedCount < currentState.ClaimedCount)
        {
            return true;
        }

        if (currentState.RemainingCount >= 0 &&
            mergedState.RemainingCount >= 0 &&
            mergedState.RemainingCount > currentState.RemainingCount)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Derives a comparable state. A status of 1 with a positive total and remaining_count present
    /// at 0 is promoted to 2. Claimed is the total minus the remaining count clamped to the total:
    /// total 5 and remaining 2 give 3, while remaining 7 clamps to 5 and gives 0. Without
    /// remaining_count, or without a positive total, claimed is -1.
    /// </summary>
    private static RedPacketStateSnapshot ReadRedPacketStateSnapshot(string? rawContent)
    {
        var json = ParseJsonObject(rawContent);
        if (json is null)
        {
            return default;
        }

        var status = ReadJsonInt(json, "status");
        var totalCount = FirstPositive(ReadJsonInt(json, "total_count"), ReadJsonInt(json, "count"));
        var hasRemaining = json.ContainsKey("remaining_count");
        var remainingCount = ReadJsonInt(json, "remaining_count");
        if (status == 1 && totalCount > 0 && hasRemaining && remainingCount == 0)
        {
            status = 2;
        }

        var claimedCount = hasRemaining && totalCount > 0
            ? Math.Clamp(totalCount - Math.Clamp(remainingCount, 0, totalCount), 0, totalCount)
            : -1;
        return new RedPacketStateSnapshot(
            status > 0 || hasRemaining || totalCount > 0,
            status,
            totalCount,
            hasRemaining ? Math.Max(0, remainingCount) : -1,
            claimedCount);
    }

    /// <summary>
    /// Accepts JSON strings and numbers that parse as invariant integers. Missing or null values,
    /// decimals such as 3.0, out-of-range values and other kinds all read as 0.
    /// </summary>
    private static int ReadJsonInt(JsonObject json, string propertyName)
    {
        if (!json.TryGetPropertyValue(propertyName, out var node) || node is null)
        {
            return 0;
        }

        var text = node.GetValueKind() switch
        {
            JsonValueKind.String => node.GetValue<string>(),
            JsonValueKind.Number => node.ToJsonString(),
            _ => string.Empty
        };
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
    }
}
