/*
 * Turns a chat message's decoded payload into the text, media URLs, icons and brushes that one
 * chat bubble shows, with most of the work done by ApplyPresentation. ApplyPresentation first
 * handles revoked messages and system-notice cards, then switches on MessageType and hands complex
 * kinds (red packets, transfers, cards, quotes, calls, gomoku) to dedicated Apply methods. The
 * red-packet helpers derive a status from loosely typed payload fields and keep the
 * `_isRedPacketInactive` field in step with the visible status text. MarkRedPacketClaimed rewrites
 * RawContent and re-runs that derivation, so presentation always comes from the stored JSON. The
 * upload flags at the end raise change notifications for the properties computed from them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Shared;
using ImageSharp = SixLabors.ImageSharp;

namespace QuadaLio.ViewModels;

public sealed partial class ChatMessageItemViewModel : ViewModelBase
{
    private static bool IsTerminalRedPacketStatus(int status)
    {
        // Statuses 2, 3 and 4 end the packet's life; the rest of this file reads 2 as fully
        // claimed and 3 or 4 as expired.
        return status is 2 or 3 or 4;
    }

    private static string FormatRedPacketStateSnapshot(RedPacketStateSnapshot state)
    {
        // A snapshot without state prints a fixed marker so it cannot be confused with one whose
        // counts are all zero.
        if (!state.HasState)
        {
            return "empty";
        }

        return $"status={state.Status},total={state.TotalCount},remaining={state.RemainingCount},claimed={state.ClaimedCount}";
    }

    private static JsonObject? ParseJsonObject(string? rawContent)
    {
        // Blank input returns null before the parser runs, so whitespace never reaches
        // JsonNode.Parse.
        if (string.IsNullOrWhiteSpace(rawContent))
        {
            return null;
        }

        try
        {
            // Valid JSON that is not an object, such as an array or a bare number, also gives null
            // through the `as` cast.
            return JsonNode.Parse(rawContent) as JsonObject;
        }
        catch (JsonException)
        {
            // Only JsonException is caught; malformed text gives null instead of throwing.
            return null;
        }
    }

    private int FindReactionItemIndex(string reaction)
    {
        // Linear scan with exact ordinal matching; no trimming or case folding, so " x" and "x"
        // count as different reactions.
        for (var index = 0; index < ReactionItems.Count; index++)
        {
            if (string.Equals(ReactionItems[index].Reaction, reaction, StringComparison.Ordinal))
            {
                return index;
            }
        }

        // -1 means the reaction is not in ReactionItems.
        return -1;
    }

    private static bool ContainsReaction(IReadOnlyList<MessageReactionCountItem> items, string reaction)
    {
        for (var index = 0; index < items.Count; index++)
        {
            // Only the stored item is trimmed, so the caller must pass an already trimmed reaction
            // for a match.
            if (string.Equals(items[index].Reaction.Trim(), reaction, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private void SetDeliveryStatus(string status)
    {
        // The name given to SetProperty is HasDeliveryStatus, so that change event is raised when
        // the status string changes. The calls below raise events for the other properties that
        // depend on the same field.
        if (SetProperty(ref _deliveryStatus, status, nameof(HasDeliveryStatus)))
        {
            OnPropertyChanged(nameof(IsDeliveryTextLimitBlocked));
            OnPropertyChanged(nameof(IsDeliverySending));
            OnPropertyChanged(nameof(IsDeliveryUnread));
            OnPropertyChanged(nameof(IsDeliveryRead));
            OnPropertyChanged(nameof(DeliveryStatusBrush));
        }
    }

    private void ApplyPresentation(HistoryMessageItem message, MessagePayload payload)
    {
        // A revoke overrides every type-specific layout; the payload is not read at all, and only
        // the revoke tip is shown.
        if (message.IsRevoked)
        {
            IsRevoked = true;
            Content = BuildRevokeTip(message);
            return;
        }

        // System-notice text, image and video messages may render as a notice card. If
        // TryApplyNoticeCardPresentation returns false, the normal switch below still runs.
        if (IsSystemNoticeSender
            && MessageType is 1 or 3 or 5
            && TryApplyNoticeCardPresentation(payload, message.ApiBaseUrl, message.ContentText))
        {
            return;
        }

        switch (MessageType)
        {
            case 1:
                // The payload's text wins over ContentText, and the result is unwrapped in case it
                // still holds a serialized text payload.
                Content = MessageContentNormalizer.UnwrapTextPayload(FirstNonEmpty(payload.Text("text"), message.ContentText));
                // Mentions are highlighted for plain text only when ChatType is 3; type 7 below
                // highlights them for any chat type.
                if (message.ChatType == 3)
                {
                    HighlightedMentions = BuildHighlightedMentions(payload, _currentUserId);
                }
                break;
            case 2:
                // Tries the payload keys in order, then the raw content, then a localized fixed
                // label, so the bubble never comes out empty.
                Content = FirstNonEmpty(payload.Text("content"), payload.Text("text"), payload.Text("message"), payload.Text("title"), message.ContentText, L("提示消息"));
                break;
            case 3:
                BubbleTitle = L("图片");
                Content = string.Empty;
                MediaPreviewUrl = ResolveMedia(payload.Text("url"), message.ApiBaseUrl);
                // The preview uses the thumbnail when one exists and otherwise falls back to the
                // full image URL.
                PreviewImageUrl = ResolveMedia(FirstNonEmpty(payload.Text("thumb_url"), payload.Text("url")), message.ApiBaseUrl);
                TypeIcon = "图";
                TypeAccentBrush = BlueAccentBrush;
                break;
            case 4:
                BubbleTitle = L("语音");
                VoiceUrl = ResolveMedia(payload.Text("url"), message.ApiBaseUrl);
                // The first positive of the three duration keys is used, with a floor of 1. A
                // payload with none of them gives 1, shown as 1''.
                VoiceDurationSeconds = Math.Max(1, FirstPositive(payload.Int("duration"), payload.Int("duration_seconds"), payload.Int("seconds")));
                VoiceDurationText = $"{VoiceDurationSeconds}''";
                Content = VoiceDurationText;
                // Size 0 or missing gives an empty MetaText rather than a zero-size label.
                MetaText = FormatSize(payload.Long("size"));
                TypeIcon = "音";
                TypeAccentBrush = GreenAccentBrush;
                break;
            case 5:
                BubbleTitle = L("视频");
                MediaPreviewUrl = ResolveMedia(payload.Text("url"), message.ApiBaseUrl);
                PreviewImageUrl = ResolveMedia(FirstNonEmpty(payload.Text("thumb_url"), payload.Text("thumb"), payload.Text("url")), message.ApiBaseUrl);
                // The placeholder text shows only while no preview URL resolved, which covers a
                // video still being processed.
                Content = string.IsNullOrWhiteSpace(PreviewImageUrl) ? L("正在处理视频") : string.Empty;
                TypeIcon = "播";
                TypeAccentBrush = BlueAccentBrush;
                break;
            case 6:
                BubbleTitle = FirstNonEmpty(payload.Text("name"), L("文件"));
                FileName = FirstNonEmpty(payload.Text("name"), payload.Text("file_name"), L("未知文件"));
                MediaPreviewUrl = ResolveMedia(FirstNonEmpty(payload.Text("url"), payload.Text("file_url"), payload.Text("download_url"), payload.Text("path")), message.ApiBaseUrl);
                // The first positive of size and file_size is used; with neither, 0 is passed to
                // the catalog formatter.
                FileSizeText = FileFormatCatalog.FormatSize(FirstPositiveLong(payload.Long("size"), payload.Long("file_size")));
                // The format comes from the explicit extension when present, otherwise from the
                // file name, together with the MIME type.
                var format = FileFormatCatalog.Resolve(FirstNonEmpty(payload.Text("ext"), FileName), payload.Text("mime_type"));
                ApplyFileFormat(format);
                Content = FileName;
                MetaText = FileSizeText;
                TypeIcon = "文";
                TypeAccentBrush = SlateAccentBrush;
                break;
            case 7:
                Content = MessageContentNormalizer.UnwrapTextPayload(FirstNonEmpty(payload.Text("text"), message.ContentText));
                HighlightedMentions = BuildHighlightedMentions(payload, _currentUserId);
                break;
            case 8:
                ApplyRedPacketPresentation(payload);
                break;
            case 9:
                ApplyTransferPresentation(payload);
                break;
            case 10:
                ApplyCardPresentation(payload, message.ApiBaseUrl);
                TypeAccentBrush = BlueAccentBrush;
                break;
            case 11:
                BubbleTitle = L("表情贴纸");
                Content = string.Empty;
                var stickerId = payload.Text("sticker_id");
                var userStickerId = payload.Text("user_sticker_id");
                // The sticker id is preferred over the user sticker id as the key for a local
                // copy.
                var localId = FirstNonEmpty(stickerId, userStickerId);
                var packId = FirstNonEmpty(payload.Text("pack_id"), payload.Text("packId"));
                var fileName = FirstNonEmpty(payload.Text("file_name"), payload.Text("fileName"));
                var remoteAnimatedUrl = ResolveMedia(FirstNonEmpty(
                    payload.Text("download_url"),
                    payload.Text("downloadUrl"),
                    payload.Text("url"),
                    payload.Text("file_url"),
                    payload.Text("path")), message.ApiBaseUrl);
                var remotePreviewUrl = ResolveMedia(FirstNonEmpty(
                    payload.Text("thumb_url"),
                    payload.Text("thumbnail_url"),
                    payload.Text("thumb")), message.ApiBaseUrl);
                var remoteFallbackStaticUrl = BuildStickerStaticFallbackUrl(packId, fileName, message.ApiBaseUrl);
                // The first remote URL that resolved is handed to the local lookup as well,
                // alongside the pack and file name.
                var localStickerUri = ResolveLocalStoreSticker(localId, packId, fileName, FirstNonEmpty(remoteAnimatedUrl, remotePreviewUrl, remoteFallbackStaticUrl));
                // Both URLs prefer the local file. The main media then prefers the animated remote
                // file, while the preview prefers the thumbnail.
                MediaPreviewUrl = FirstNonEmpty(localStickerUri, remoteAnimatedUrl, remotePreviewUrl, remoteFallbackStaticUrl);
                PreviewImageUrl = FirstNonEmpty(localStickerUri, remotePreviewUrl, remoteAnimatedUrl, remoteFallbackStaticUrl);
                // The remote cache download is queued only when no local copy exists, so each
                // render of a cached sticker skips the network.
                if (string.IsNullOrWhiteSpace(localStickerUri))
                {
                    QueueRemoteStickerCache(stickerId, userStickerId, packId, fileName, new[]
                    {
                        remoteAnimatedUrl,
                        remotePreviewUrl,
                        remoteFallbackStaticUrl,
                    });
                }
                TypeIcon = "贴";
                TypeAccentBrush = OrangeAccentBrush;
                break;
            case 12:
                ApplyCallPresentation(payload);
                break;
            case 13:
                BubbleTitle = L("骰子");
                // Point 0 or missing shows a generic dice label instead of a roll; the same point
                // also picks the local dice image.
                Content = payload.Int("point") > 0 ? $"{L("掷出了")} {payload.Int("point")} {L("点")}" : L("骰子消息");
                // With no side count the secondary line stays empty.
                SecondaryText = payload.Int("sides") > 0 ? $"{payload.Int("sides")} {L("面骰")}" : string.Empty;
                MediaPreviewUrl = ResolveLocalDice(payload.Int("point"));
                PreviewImageUrl = MediaPreviewUrl;
                TypeIcon = "D6";
                TypeAccentBrush = OrangeAccentBrush;
                break;
            case 14:
                BubbleTitle = L("石头剪刀布");
                // An explicit label wins over the formatted gesture; the localized game name is
                // the last fallback.
                Content = FirstNonEmpty(payload.Text("label"), FormatGesture(payload.Text("gesture")), L("石头剪刀布"));
                MediaPreviewUrl = ResolveLocalRockPaperScissors(payload.Text("gesture"), payload.Text("label"));
                PreviewImageUrl = MediaPreviewUrl;
                TypeIcon = "猜";
                TypeAccentBrush = BlueAccentBrush;
                break;
            case 15:
                BubbleTitle = string.Empty;
                // Quote text falls back to a fixed label when both the payload text and
                // ContentText are blank after unwrapping.
                Content = FirstNonEmpty(
                    MessageContentNormalizer.UnwrapTextPayload(FirstNonEmpty(payload.Text("text"), message.ContentText)),
                    L("引用消息"));
                ApplyQuotePresentation(payload, message.ApiBaseUrl);
                break;
            case 16:
                ForwardCardTitle = FirstNonEmpty(payload.Text("title"), L("聊天记录"));
                ForwardSummaryLines = BuildForwardSummaryLines(payload);
                // The count comes from the length of the items array, not from the summary lines,
                // which are capped at four.
                ForwardCardCountText = FormatForwardCount(payload.ArrayLength("items"));
                Content = string.Join(Environment.NewLine, ForwardSummaryLines);
                MetaText = ForwardCardCountText;
                TypeIcon = "转";
                TypeAccentBrush = SlateAccentBrush;
                break;
            case 17:
                ApplyGomokuPresentation(payload);
                break;
            default:
                BubbleTitle = L("未知消息");
                // Unknown types still show ContentText when present, so newer message kinds stay
                // readable.
                Content = FirstNonEmpty(message.ContentText, L("暂不支持的消息类型"));
                TypeIcon = "?";
                TypeAccentBrush = SlateAccentBrush;
                break;
        }
    }

    private static IReadOnlyList<string> BuildForwardSummaryLines(MessagePayload payload)
    {
        var summary = payload.StringArray("summary");
        // An empty summary gives a single prompt line instead of an empty card.
        if (summary.Count == 0)
        {
            return new[] { L("查看转发的聊天记录") };
        }

        // Capacity and the loop below both cap the result at four lines; a summary of 7 lines
        // keeps the first 4.
        var lines = new List<string>(Math.Min(summary.Count, 4));
        foreach (var line in summary)
        {
            if (lines.Count >= 4)
            {
                break;
            }

            lines.Add(line);
        }

        return lines;
    }

    private string BuildRevokeTip(HistoryMessageItem message)
    {
        // The checks run in order: revoked by the current user, then by the sender, then by a
        // named operator, then the stored text or a fixed label.
        if (!string.IsNullOrWhiteSpace(message.OperatorUserId) &&
            message.OperatorUserId == _currentUserId)
        {
            return L("你撤回了一条消息");
        }

        if (!string.IsNullOrWhiteSpace(message.OperatorUserId) &&
            message.OperatorUserId == message.FromUserId)
        {
            // When the sender revoked it, IsMine decides between the first-person tip and a tip
            // naming the operator, the sender or a generic party.
            return IsMine
                ? L("你撤回了一条消息")
                : FirstNonEmpty(message.OperatorNickname, SenderName, L("对方")) + L("撤回了一条消息");
        }

        if (!string.IsNullOrWhiteSpace(message.OperatorNickname))
        {
            return message.OperatorNickname + L("撤回了一条消息");
        }

        return FirstNonEmpty(message.ContentText, L("该消息已撤回"));
    }

    private static string FormatAmount(string? amount)
    {
        // Parsing uses the invariant culture, so "12.50" becomes ¥12.5 and "100" becomes ¥100
        // under the 0.## format.
        if (decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture, out var decimalAmount))
        {
            return $"¥{decimalAmount:0.##}";
        }

        // Text that does not parse is shown raw after the currency sign; blank text shows a fixed
        // label with no sign.
        return string.IsNullOrWhiteSpace(amount) ? L("转账金额") : "¥" + amount;
    }

    private static string FormatDuration(int duration, string fallback)
    {
        // Zero or negative durations show the caller's fallback text instead of "0 seconds".
        if (duration <= 0)
        {
            return fallback;
        }

        return $"{duration} {L("秒")}";
    }

    private static string FormatSize(long size)
    {
        // Non-positive sizes give an empty string, so callers can hide the meta line.
        return size > 0
            ? FileFormatCatalog.FormatSize(size)
            : string.Empty;
    }

    private void ApplyFileFormat(FileFormatInfo format)
    {
        // The catalog's display name goes through L, so it is treated as a localization key.
        FileTypeText = L(format.DisplayName);
        FileCategory = format.Category;
        FilePreviewKind = format.PreviewKind;
        CanOpenFileExternally = format.CanOpenExternally;
        FileIconBitmap = GetFileIconBitmap(format.IconKey);
        FileIconBrush = ResolveFileIconBrush(format.Category);
        FileIconData = ResolveFileIconData(format.Category);
    }

    private static Bitmap GetFileIconBitmap(string? iconKey)
    {
        // A blank icon key maps to the generic "file" icon.
        var key = string.IsNullOrWhiteSpace(iconKey) ? "file" : iconKey;
        // The cache is static and shared across view models. The lock keeps concurrent first loads
        // from both writing the same key, and because C# locks are re-entrant the fallback call
        // below can take it again.
        lock (FileIconCacheLock)
        {
            if (FileIconCache.TryGetValue(key, out var cached))
            {
                return cached;
            }

            try
            {
                // The asset path is built from the key, so each key needs a matching filetype_ PNG
                // in the presentation assembly.
                using var stream = AssetLoader.Open(new Uri($"avares://QuadaLio.Presentation/Assets/FileTypes/filetype_{key}.png"));
                var bitmap = new Bitmap(stream);
                FileIconCache[key] = bitmap;
                return bitmap;
            }
            catch when (!key.Equals("file", StringComparison.OrdinalIgnoreCase))
            {
                return GetFileIconBitmap("file");
            }
        }
    }

    private static IBrush ResolveFileIconBrush(FileCategory category)
    {
        // Several categories share one brush, for example Text, DeveloperLog and Subtitle all use
        // the slate accent; any category not listed gets the default file brush.
        return category switch
        {
            FileCategory.Document => WordFileBrush,
            FileCategory.Ebook => PdfFileBrush,
            FileCategory.Text or FileCategory.DeveloperLog or FileCategory.Subtitle => SlateAccentBrush,
            FileCategory.Image => ImageFileBrush,
            FileCategory.Vector => RoseAccentBrush,
            FileCategory.RawImage or FileCategory.DiskImage => IndigoAccentBrush,
            FileCategory.Icon or FileCategory.Web or FileCategory.Database => TealAccentBrush,
            FileCategory.Video => VideoFileBrush,
            FileCategory.Audio or FileCategory.JavaMobileProgram or FileCategory.CadEngineering or FileCategory.Certificate => GreenAccentBrush,
            FileCategory.Archive or FileCategory.Model3D => PurpleAccentBrush,
            FileCategory.WindowsProgram => BlueAccentBrush,
            FileCategory.Automation or FileCategory.Library => SlateAccentBrush,
            FileCategory.Java => RoseAccentBrush,
            FileCategory.Development => IndigoAccentBrush,
            FileCategory.Configuration => SlateAccentBrush,
            FileCategory.Table => ExcelFileBrush,
            FileCategory.Font => OrangeAccentBrush,
            FileCategory.Firmware => YellowAccentBrush,
            _ => DefaultFileBrush
        };
    }

    private static Avalonia.Media.Geometry ResolveFileIconData(FileCategory category)
    {
        // Unlike the brush map, almost every category has its own geometry; Other has a named icon
        // and anything else gets the unknown icon.
        return category switch
        {
            FileCategory.Document => DocumentFileIcon,
            FileCategory.Ebook => EbookFileIcon,
            FileCategory.Text => TextFileIcon,
            FileCategory.Image => ImageFileIcon,
            FileCategory.Vector => VectorFileIcon,
            FileCategory.RawImage => RawFileIcon,
            FileCategory.Icon => IconFileIcon,
            FileCategory.Video => VideoFileIcon,
            FileCategory.Audio => AudioFileIcon,
            FileCategory.Subtitle => SubtitleFileIcon,
            FileCategory.Archive => ArchiveFileIcon,
            FileCategory.DiskImage => DiskImageFileIcon,
            FileCategory.WindowsProgram => WindowsFileIcon,
            FileCategory.Automation => TerminalFileIcon,
            FileCategory.JavaMobileProgram => MobileFileIcon,
            FileCategory.Java => JavaFileIcon,
            FileCategory.Development => CodeFileIcon,
            FileCategory.Web => WebFileIcon,
            FileCategory.Configuration => ConfigFileIcon,
            FileCategory.Table => TableFileIcon,
            FileCategory.DeveloperLog => LogFileIcon,
            FileCategory.Database => DatabaseFileIcon,
            FileCategory.Font => FontFileIcon,
            FileCategory.Model3D => Model3DFileIcon,
            FileCategory.CadEngineering => CadFileIcon,
            FileCategory.Library => LibraryFileIcon,
            FileCategory.Firmware => FirmwareFileIcon,
            FileCategory.Certificate => CertificateFileIcon,
            FileCategory.Other => OtherFileIcon,
            _ => UnknownFileIcon
        };
    }

    private static double MeasureFileNameWidth(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            // Blank names get a fixed 68 width.
            return 68;
        }

        double width = 0;
        foreach (var ch in fileName)
        {
            // Non-ASCII characters count as 13, uppercase ASCII as 8.2 and all others as 7.2. For
            // example "Ab中" gives 8.2 + 7.2 + 13 = 28.4, which the clamp raises to 58.
            width += ch > 127 ? 13 : char.IsUpper(ch) ? 8.2 : 7.2;
        }

        // The result always lies between 58 and 168.
        return Math.Clamp(width, 58, 168);
    }

    /// <summary>
    /// Returns the first argument above zero, or 0 when none is, so callers list their preferred
    /// keys first.
    /// </summary>
    private static int FirstPositive(params int[] values)
    {
        foreach (var value in values)
        {
            if (value > 0)
            {
                return value;
            }
        }

        return 0;
    }

    /// <summary>
    /// Same rule as FirstPositive for long values such as byte sizes.
    /// </summary>
    private static long FirstPositiveLong(params long[] values)
    {
        foreach (var value in values)
        {
            if (value > 0)
            {
                return value;
            }
        }

        return 0;
    }

    private static string FormatPacketType(int type)
    {
        return type switch
        {
            1 => L("普通红包"),
            2 => L("拼手气红包"),
            _ => string.Empty,
        };
    }

    private static string FormatPacketMeta(int status, int remaining, int total)
    {
        var statusText = status switch
        {
            1 => L("可领取"),
            2 => L("已领完"),
            3 => L("已过期"),
            4 => L("已过期"),
            _ => string.Empty,
        };
        // The remaining count is floored at 0 and shown only when total is positive, as "<label>
        // 3/5" for 3 left of 5.
        var remainingText = total > 0 ? $"{L("剩余")} {Math.Max(remaining, 0)}/{total}" : string.Empty;
        // Status and remaining parts are joined with " · " when both exist; otherwise the single
        // non-empty part is used.
        return FirstNonEmpty(string.Join(" · ", NonEmpty(statusText, remainingText)), statusText, remainingText);
    }

    private void ApplyRedPacketPresentation(MessagePayload payload)
    {
        // total_count wins over count; both missing gives total 0, which turns off the
        // claimed/total display.
        var total = FirstPositive(payload.Int("total_count"), payload.Int("count"));
        // The upper bound is never below the raw value, so this clamp only lifts negative
        // remaining counts to 0.
        var remaining = Math.Clamp(payload.Int("remaining_count"), 0, Math.Max(total, payload.Int("remaining_count")));
        // Claimed is derived rather than read; total 5 with 2 remaining gives 3, and the clamp
        // keeps it between 0 and total.
        var claimed = total > 0 ? Math.Clamp(total - remaining, 0, total) : 0;
        var status = payload.Int("status");
        // A packet reported as claimable with nothing left is treated as fully claimed (status 2)
        // for every later step.
        if (status == 1 && total > 0 && remaining == 0)
        {
            status = 2;
        }
        var isExpired = IsRedPacketExpired(payload, status);
        var alreadyClaimed = HasClaimedRedPacket(payload);
        var isGroupRedPacket = IsGroupRedPacket(payload);

        RedPacketId = FirstNonEmpty(payload.Text("packet_id"), payload.Text("red_packet_id"), payload.Text("related_id"), payload.Text("id"));
        RedPacketGreeting = FirstNonEmpty(payload.Text("greeting"), payload.Text("remark"), L("恭喜发财，大吉大利"));
        RedPacketStatusText = FormatRedPacketDisplayStatus(payload, status, isExpired, total, claimed, isGroupRedPacket);
        // Inactivity is computed before the claimed override so the claimed label replaces only
        // the status of a packet that is otherwise still active; an expired or emptied packet
        // keeps its own status text.
        _isRedPacketInactive = IsRedPacketInactive(status, isExpired, total, remaining);
        if (alreadyClaimed && !_isRedPacketInactive)
        {
            RedPacketStatusText = L("已领取");
        }
        // After the label is chosen, a packet the user already claimed is dimmed as inactive
        // regardless of its status.
        _isRedPacketInactive |= alreadyClaimed;
        RedPacketBrandText = L("红包");
        BubbleTitle = L("红包");
        Content = RedPacketGreeting;
        SecondaryText = RedPacketStatusText;
        MetaText = RedPacketBrandText;
        TypeIcon = "¥";
        TypeAccentBrush = RoseAccentBrush;
    }

    private static bool HasClaimedRedPacket(MessagePayload payload)
    {
        // Servers may send the flag as a bool or as 1 under several names; any one of them counts.
        // A positive my_claim_amount also counts, because && binds tighter than || in the last
        // term.
        return payload.Bool("has_claimed")
            || payload.Int("has_claimed") == 1
            || payload.Bool("is_claimed")
            || payload.Int("is_claimed") == 1
            || payload.Bool("claimed")
            || payload.Int("claimed") == 1
            || payload.Int("claim_status") == 1
            || decimal.TryParse(payload.Text("my_claim_amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out var claimedAmount)
            && claimedAmount > decimal.Zero;
    }

    public void MarkRedPacketClaimed()
    {
        // Nothing happens for non-red-packet messages or when the stored JSON already shows a
        // claim, so repeated calls do not keep rewriting RawContent.
        if (!IsRedPacketMessage || HasClaimedRedPacket(MessagePayload.Parse(RawContent)))
        {
            return;
        }

        // The claim flag is merged into the raw JSON instead of being held in a separate field, so
        // any later re-parse of RawContent still sees the claim.
        RawContent = MergeRedPacketContent(RawContent, "{\"has_claimed\":true}");
        ApplyRedPacketPresentation(MessagePayload.Parse(RawContent));
        // `_isRedPacketInactive` is a plain field and raises no event itself; this call raises
        // change events for the red-packet text and brush properties so bound views refresh.
        NotifyRedPacketPresentationChanged();
    }

    private static bool IsRedPacketExpired(MessagePayload payload, int status)
    {
        // Statuses 3 and 4 count as expired whatever the timestamps say.
        if (status is 3 or 4)
        {
            return true;
        }

        // The flags are read as text, so only the value "true" in any letter case counts, not 1.
        if (payload.Text("is_expired").Equals("true", StringComparison.OrdinalIgnoreCase)
            || payload.Text("expired").Equals("true", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A timestamp without an offset is read as UTC. A missing or unparsable value means not
        // expired; otherwise the packet expires once that moment is at or before now.
        return DateTimeOffset.TryParse(
                FirstNonEmpty(payload.Text("expire_at"), payload.Text("expires_at")),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var expireAt)
            && expireAt <= DateTimeOffset.Now;
    }

    private bool IsGroupRedPacket(MessagePayload payload)
    {
        // A packet is a group packet either from the chat type or from its own scene_type, so a
        // group-scene payload is treated as group even in another chat.
        return ChatType == 2 || payload.Int("scene_type") == 2;
    }

    private static string FormatRedPacketDisplayStatus(
        MessagePayload payload,
        int status,
        bool isExpired,
        int total,
        int claimed,
        bool isGroupRedPacket)
    {
        // Group packets never show claimed/total counts; they show only expired, claimable, fully
        // claimed or a filtered server status text.
        if (isGroupRedPacket)
        {
            if (isExpired || status is 3 or 4)
            {
                return L("已过期");
            }

            return status switch
            {
                1 => L("可领取"),
                2 => L("已领完"),
                _ => FirstNonEmpty(NormalizeGroupRedPacketStatus(payload.Text("status_text")), FormatRedPacketStatus(status))
            };
        }

        // In one-to-one chats the counts are shown. For example status 0, total 5, claimed 3, not
        // expired gives the claimed label with "3/5"; if expired, the expired label is appended
        // after " · ".
        return status switch
        {
            2 => L("已领完"),
            3 or 4 => total > 0 ? $"{L("已领取")} {claimed}/{total} {L("个")} · {L("已过期")}" : L("已过期"),
            _ when isExpired => total > 0 ? $"{L("已领取")} {claimed}/{total} {L("个")} · {L("已过期")}" : L("已过期"),
            _ when total > 0 => $"{L("已领取")} {claimed}/{total} {L("个")}",
            _ => FirstNonEmpty(payload.Text("status_text"), FormatRedPacketStatus(status)),
        };
    }

    private static string NormalizeGroupRedPacketStatus(string? statusText)
    {
        if (string.IsNullOrWhiteSpace(statusText))
        {
            return string.Empty;
        }

        var trimmed = statusText.Trim();
        // Server text that looks like a claimed-count string, holding the claimed word, a slash
        // and the unit word, is dropped so group bubbles do not show counts by that route either.
        return trimmed.Contains("已领取", StringComparison.Ordinal)
            && trimmed.Contains("/", StringComparison.Ordinal)
            && trimmed.Contains("个", StringComparison.Ordinal)
                ? string.Empty
                : trimmed;
    }

    private static bool IsRedPacketInactive(int status, bool isExpired, int total, int remaining)
    {
        // Expiry always wins; for example status 1 with an expired timestamp is inactive.
        if (isExpired)
        {
            return true;
        }

        // A positive status decides alone: only 1 (claimable) is active.
        if (status > 0)
        {
            return status != 1;
        }

        // With no status, the counts decide; a packet with no total stays active.
        return total > 0 && remaining <= 0;
    }

    private void NotifyRedPacketPresentationChanged()
    {
        OnPropertyChanged(nameof(RawContent));
        OnPropertyChanged(nameof(RedPacketId));
        OnPropertyChanged(nameof(RedPacketGreeting));
        OnPropertyChanged(nameof(RedPacketStatusText));
        OnPropertyChanged(nameof(RedPacketBrandText));
        OnPropertyChanged(nameof(IsRedPacketDimmed));
        OnPropertyChanged(nameof(RedPacketCardBrushValue));
        OnPropertyChanged(nameof(RedPacketIconBrushValue));
        OnPropertyChanged(nameof(RedPacketTextBrushValue));
        OnPropertyChanged(nameof(RedPacketStatusBrushValue));
        OnPropertyChanged(nameof(RedPacketBrandBrushValue));
        OnPropertyChanged(nameof(RedPacketIconBackgroundBrushValue));
        OnPropertyChanged(nameof(RedPacketDividerBrushValue));
        OnPropertyChanged(nameof(Content));
        OnPropertyChanged(nameof(SecondaryText));
        OnPropertyChanged(nameof(MetaText));
        OnPropertyChanged(nameof(BubbleTitle));
    }

    private void ApplyTransferPresentation(MessagePayload payload)
    {
        var status = payload.Int("status");
        // Direction comes only from IsMine, not from the payload.
        TransferDirectionText = IsMine ? L("转账给对方") : L("收到转账");
        TransferStatusText = FormatTransferPillStatus(status, IsMine);
        // The amount is taken from the first non-empty of three keys and formatted as currency;
        // all blank gives the fixed amount label.
        TransferAmountText = FormatAmount(FirstNonEmpty(payload.Text("amount"), payload.Text("total_amount"), payload.Text("money")));
        TransferBrandText = "IMPC " + L("转账");
        BubbleTitle = L("转账");
        Content = TransferAmountText;
        // The sender's remark wins; without one the direction text fills the secondary line.
        SecondaryText = FirstNonEmpty(payload.Text("remark"), TransferDirectionText);
        MetaText = TransferStatusText;
        TypeIcon = "¥";
        TypeAccentBrush = OrangeAccentBrush;
    }

    private static string FormatRedPacketStatus(int status)
    {
        // Fallback labels used when no server status text is available; any other status gives a
        // generic label.
        return status switch
        {
            1 => L("待领取"),
            2 => L("已领完"),
            3 => L("已过期"),
            4 => L("已过期"),
            _ => L("红包状态"),
        };
    }

    public bool IsUploadPending
    {
        get => _isUploadPending;
        private set
        {
            // CanCancelUpload and IsUploadOverlayVisible are computed from this flag, so their
            // change events are raised only when the flag actually changes.
            if (SetProperty(ref _isUploadPending, value))
            {
                OnPropertyChanged(nameof(CanCancelUpload));
                OnPropertyChanged(nameof(IsUploadOverlayVisible));
            }
        }
    }

    public bool IsUploadOverlayVisible => IsUploadPending;

    /// <summary>
    /// Cancel stays available only while an upload is pending and no cancel has been asked for, so
    /// a second request cannot be made.
    /// </summary>
    public bool CanCancelUpload => IsUploadPending && !IsUploadCancelRequested;

    public bool IsUploadCancelRequested
    {
        get => _isUploadCancelRequested;
        private set
        {
            // Requesting a cancel also changes the progress text, so both dependent properties are
            // refreshed.
            if (SetProperty(ref _isUploadCancelRequested, value))
            {
                OnPropertyChanged(nameof(CanCancelUpload));
                OnPropertyChanged(nameof(UploadProgressText));
            }
        }
    }
}
