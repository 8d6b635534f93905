/*
 * Turns a parsed MessagePayload into display fields for one chat message item, and derives sizes,
 * brushes and alignment from MessageType, IsMine and the sender flags. It covers gomoku games,
 * contact and group cards, calls, and notice or payment cards. Each Apply method reads a value
 * from several alternative keys through FirstNonEmpty and fills its type-specific properties. It
 * then overwrites shared bubble fields such as BubbleTitle, Content, MetaText, TypeIcon and
 * TypeAccentBrush, so the last Apply that runs decides the generic bubble text.
 * ApplyGomokuContentUpdate rewrites an existing item when a later game update arrives.
 * PulseJumpHighlightAsync shows a timed highlight on the UI thread, using a version counter so
 * that overlapping pulses do not hide each other early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AnimatedImage;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Appearance;

namespace QuadaLio.ViewModels
{
    /// <summary>
    /// 聊天消息展示模型，把服务端 JSON 内容转换成 UI 分支需要的字段。
    /// </summary>
    public sealed partial class ChatMessageItemViewModel : ViewModelBase
    {
        /// <summary>
        /// Keeps at least 84 units for the file name: a FileBubbleWidth of 240 gives 163, while 150
        /// would give 73 and is raised to 84.
        /// </summary>
        public double FileNameMaxWidth => Math.Max(84, FileBubbleWidth - 77);
        /// <summary>
        /// Types 3 and 5, and any type not listed, get 220 by 156; types 11 and 13 follow
        /// StickerMediaSize in both directions; type 14 is a fixed 54 square. MediaHeight repeats
        /// the same cases, so a change to one switch must be matched in the other.
        /// </summary>
        public double MediaWidth => MessageType switch { 3 => 220, 5 => 220, 11 => StickerMediaSize, 13 => StickerMediaSize, 14 => 54, _ => 220 };
        public double MediaHeight => MessageType switch { 3 => 156, 5 => 156, 11 => StickerMediaSize, 13 => StickerMediaSize, 14 => 54, _ => 156 };
        public HorizontalAlignment BubbleAlignment => IsMine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        public IBrush BubbleBrush => IsMine ? QuadaLio.Appearance.ChatAppearanceManager.Outgoing : QuadaLio.Appearance.ChatAppearanceManager.Incoming;
        public IBrush TextBrush => IsMine ? QuadaLio.Appearance.ChatAppearanceManager.OutgoingText : QuadaLio.Appearance.ChatAppearanceManager.IncomingText;
        public IBrush BorderBrush => IsMine ? OutgoingBorderBrush : IncomingBorderBrush;
        public IBrush BubbleTitleBrush => IsMine ? QuadaLio.Appearance.ChatAppearanceManager.OutgoingTitle : QuadaLio.Appearance.ChatAppearanceManager.IncomingTitle;
        public IBrush MentionBrush => IsMine ? QuadaLio.Appearance.ChatAppearanceManager.OutgoingLink : QuadaLio.Appearance.ChatAppearanceManager.IncomingLink;
        /// <summary>
        /// The AI assistant check wins over the system notice check; every other sender uses a
        /// theme brush lookup with a hex fallback.
        /// </summary>
        public IBrush AvatarBackgroundBrush => IsAIAssistantSender ? AIAssistantAvatarBrush : (IsSystemNoticeSender ? OrangeAccentBrush : ClientAppearanceManager.GetBrush("BrandBlueSoftBrush", "#EAF4FF"));
        public IBrush AvatarForegroundBrush => IsAIAssistantSender || IsSystemNoticeSender ? Brushes.White : ClientAppearanceManager.GetBrush("BrandBlueDarkBrush", "#0B63CE");
        /// <summary>
        /// All seven red packet brushes read the same _isRedPacketInactive flag, so they switch
        /// between the active and inactive set together.
        /// </summary>
        public IBrush RedPacketCardBrushValue => _isRedPacketInactive ? RedPacketInactiveCardBrush : RedPacketCardBrush;
        public IBrush RedPacketIconBrushValue => _isRedPacketInactive ? RedPacketInactiveIconBrush : RedPacketIconBrush;
        public IBrush RedPacketTextBrushValue => _isRedPacketInactive ? RedPacketInactiveTextBrush : RedPacketTextBrush;
        public IBrush RedPacketStatusBrushValue => _isRedPacketInactive ? RedPacketInactiveStatusBrush : RedPacketStatusBrush;
        public IBrush RedPacketBrandBrushValue => _isRedPacketInactive ? RedPacketInactiveBrandBrush : RedPacketBrandBrush;
        public IBrush RedPacketIconBackgroundBrushValue => _isRedPacketInactive ? RedPacketInactiveIconBackgroundBrush : RedPacketIconBackgroundBrush;
        public IBrush RedPacketDividerBrushValue => _isRedPacketInactive ? RedPacketInactiveDividerBrush : RedPacketDividerBrush;
        public IBrush TransferCardBrushValue => TransferCardBrush;
        public IBrush TransferCardBorderBrush => TransferBorderBrush;
        public IBrush TransferPillBackgroundBrush => TransferPillBrush;
        public IBrush TransferPillForegroundBrush => TransferPillTextBrush;
        /// <summary>
        /// Indents the content only when a type icon or a card avatar sits beside it.
        /// </summary>
        public Thickness ContentPanelMargin => ShowTypeIcon || ShowCardAvatar ? new Thickness(9, 0, 0, 0) : new Thickness(0);
        /// <summary>
        /// Matches lowercase status strings, which ApplyGomokuPresentation trims and lowercases
        /// before storing. The six finished states share one brush; any other value, including an
        /// empty status, gets the unknown brush.
        /// </summary>
        public IBrush GomokuAccentBrush => GomokuStatus switch
        {
            "pending" => GomokuPendingBrush,
            "playing" => GomokuPlayingBrush,
            "expired" or "black_won" or "white_won" or "cancelled" or "draw" or "declined" => GomokuFinishedBrush,
            _ => GomokuUnknownBrush,
        };

        /// <summary>
        /// Rebuilds every gomoku field from one payload. The inviter is compared with
        /// _currentUserId ordinally, so an id that differs only in case counts as another user.
        /// </summary>
        private void ApplyGomokuPresentation(MessagePayload payload)
        {
            GomokuGameId = payload.Text("game_id");
            GomokuStatus = payload.Text("status").Trim().ToLowerInvariant();
            GomokuInviterUserId = payload.Text("inviter_uid");
            var currentTurnUserId = payload.Text("current_turn_uid");
            GomokuTitle = FirstNonEmpty(payload.Text("title"), L("五子棋"));
            var invitedByCurrentUser = string.Equals(GomokuInviterUserId, _currentUserId, StringComparison.Ordinal);
            GomokuSummary = ResolveGomokuSummary(GomokuStatus, invitedByCurrentUser, payload.Int("move_count"), payload.Text("summary"));
            GomokuActionText = ResolveGomokuAction(GomokuStatus, invitedByCurrentUser, payload.Text("action_text"));
            GomokuDetailText = ResolveGomokuDetail(GomokuStatus, GomokuTitle);
            // Passes "turn uid missing" separately, so a game in the playing state with no turn
            // data gets a neutral hint instead of "waiting for the opponent".
            GomokuHintText = ResolveGomokuHint(
                GomokuStatus,
                invitedByCurrentUser,
                string.IsNullOrWhiteSpace(currentTurnUserId),
                string.Equals(currentTurnUserId, _currentUserId, StringComparison.Ordinal));
            // Overwrites the shared Content and accent fields, so the generic bubble shows the
            // gomoku summary.
            Content = GomokuSummary;
            TypeIcon = "棋";
            TypeAccentBrush = GomokuAccentBrush;
        }

        /// <summary>
        /// Returns true only when the update belongs to this item, matched either by message id or
        /// by game id. The game_id in the payload takes precedence over the gameId argument. For
        /// example, if the message id differs, the payload has no game_id, and the argument equals
        /// GomokuGameId, the update still applies.
        /// </summary>
        public bool ApplyGomokuContentUpdate(string rawContent, string messageId, string gameId)
        {
            if (!IsGomokuMessage || string.IsNullOrWhiteSpace(rawContent))
            {
                return false;
            }

            var payload = MessagePayload.Parse(rawContent);
            var resolvedGameId = FirstNonEmpty(payload.Text("game_id"), gameId);
            // A blank id never counts as a match, so two items that both lack an id are not
            // confused with each other.
            var matchesMessage = !string.IsNullOrWhiteSpace(messageId)
                && string.Equals(MessageId, messageId, StringComparison.Ordinal);
            var matchesGame = !string.IsNullOrWhiteSpace(resolvedGameId)
                && string.Equals(GomokuGameId, resolvedGameId, StringComparison.Ordinal);
            if (!matchesMessage && !matchesGame)
            {
                return false;
            }

            RawContent = rawContent;
            ApplyGomokuPresentation(payload);
            // Raises change notifications for RawContent and for each gomoku field that was just
            // rebuilt. This includes the computed GomokuAccentBrush, which has no setter of its
            // own to raise one.
            OnPropertyChanged(nameof(RawContent));
            OnPropertyChanged(nameof(Content));
            OnPropertyChanged(nameof(GomokuGameId));
            OnPropertyChanged(nameof(GomokuStatus));
            OnPropertyChanged(nameof(GomokuInviterUserId));
            OnPropertyChanged(nameof(GomokuTitle));
            OnPropertyChanged(nameof(GomokuSummary));
            OnPropertyChanged(nameof(GomokuActionText));
            OnPropertyChanged(nameof(GomokuDetailText));
            OnPropertyChanged(nameof(GomokuHintText));
            OnPropertyChanged(nameof(GomokuAccentBrush));
            return true;
        }

        /// <summary>
        /// In the playing state the move count is appended only when it is positive: 12 moves gives
        /// the progress text, " · ", and the formatted count; 0 moves gives the progress text
        /// alone. An unknown status falls back to the server summary, then to the default title.
        /// </summary>
        private static string ResolveGomokuSummary(string status, bool invitedByCurrentUser, int moveCount, string fallback)
        {
            return status switch
            {
                "pending" => invitedByCurrentUser ? L("等待对方接受邀请") : L("邀请你一起下五子棋"),
                "playing" => moveCount > 0 ? $"{L("对局进行中")} · {string.Format(L("已落 {0} 手"), moveCount)}" : L("对局进行中"),
                "black_won" => L("黑方获胜"),
                "white_won" => L("白方获胜"),
                "draw" => L("本局已和棋"),
                "declined" => L("已拒绝邀请"),
                "cancelled" => L("邀请已取消"),
                "expired" => L("邀请已过期"),
                _ => FirstNonEmpty(fallback, L("五子棋")),
            };
        }

        /// <summary>
        /// For an unknown status, the server's action_text is used before the default view label.
        /// </summary>
        private static string ResolveGomokuAction(string status, bool invitedByCurrentUser, string fallback)
        {
            return status switch
            {
                "pending" => invitedByCurrentUser ? L("等待接受") : L("接受邀请"),
                "playing" => L("继续对局"),
                "expired" or "black_won" or "white_won" or "cancelled" or "draw" or "declined" => L("查看棋局"),
                _ => FirstNonEmpty(fallback, L("查看棋局")),
            };
        }

        /// <summary>
        /// For an unknown status, falls back to the caller's fallback argument, which is
        /// GomokuTitle.
        /// </summary>
        private static string ResolveGomokuDetail(string status, string fallback)
        {
            return status switch
            {
                "pending" => L("五子棋邀请"),
                "playing" => L("五子棋对局进行中"),
                "expired" or "black_won" or "white_won" or "cancelled" or "draw" or "declined" => L("五子棋对局已结束"),
                _ => FirstNonEmpty(fallback, L("五子棋")),
            };
        }

        /// <summary>
        /// The pending hint depends on who sent the invitation. The playing hint depends on whether
        /// the turn is known and whose turn it is. Every other status, including unknown ones, gets
        /// the view-full-record hint.
        /// </summary>
        private static string ResolveGomokuHint(string status, bool invitedByCurrentUser, bool missingCurrentTurn, bool isCurrentUserTurn)
        {
            return status switch
            {
                "pending" => invitedByCurrentUser ? L("邀请有效期内可随时取消") : L("接受后由邀请方执黑先行"),
                "playing" when missingCurrentTurn => L("继续对局"),
                "playing" => isCurrentUserTurn ? L("轮到你落子") : L("等待对方落子"),
                _ => L("可查看完整棋谱"),
            };
        }

        /// <summary>
        /// The setter is private, so only PulseJumpHighlightAsync changes this value.
        /// </summary>
        public bool IsJumpHighlightVisible
        {
            get => _isJumpHighlightVisible;
            private set => SetProperty(ref _isJumpHighlightVisible, value);
        }

        public IBrush JumpHighlightBrush => JumpHighlightBrushValue;
        public IBrush JumpHighlightBorderBrush => JumpHighlightBorderBrushValue;
        /// <summary>
        /// The radius follows the message type: 14 for types 3, 5 and 11; 16 for types 10 and 16;
        /// 13 for types 1, 7 and 15; 15 for everything else.
        /// </summary>
        public CornerRadius JumpHighlightCornerRadius
        {
            get
            {
                return MessageType switch
                {
                    3 or 5 or 11 => new CornerRadius(14),
                    10 or 16 => new CornerRadius(16),
                    1 or 7 or 15 => new CornerRadius(13),
                    _ => new CornerRadius(15),
                };
            }
        }

        /// <summary>
        /// Each call bumps the version atomically, and after the 1.4 s delay it hides the highlight
        /// only if no newer pulse has started. For example, pulse A takes version 1 and pulse B
        /// starts 0.5 s later with version 2. A wakes at 1.4 s, sees 2, and returns; B hides the
        /// highlight at 1.9 s.
        /// </summary>
        public async Task PulseJumpHighlightAsync()
        {
            var version = Interlocked.Increment(ref _jumpHighlightVersion);
            await Dispatcher.UIThread.InvokeAsync(() => IsJumpHighlightVisible = true);
            await Task.Delay(1400);
            if (version != _jumpHighlightVersion)
            {
                return;
            }

            await Dispatcher.UIThread.InvokeAsync(() => IsJumpHighlightVisible = false);
        }

        /// <summary>
        /// An unknown status yields empty text. The pill variant below instead defaults to the
        /// success or received label.
        /// </summary>
        private static string FormatTransferStatus(int status)
        {
            return status switch
            {
                1 => L("待收款"),
                2 => L("已收款"),
                3 => L("已退还"),
                4 => L("已过期"),
                _ => string.Empty,
            };
        }

        /// <summary>
        /// Status 3 is labelled as closed here. Unknown statuses read as success for the sender and
        /// as received for the receiver.
        /// </summary>
        private static string FormatTransferPillStatus(int status, bool isMine)
        {
            return status switch
            {
                1 => L("待收款"),
                2 => isMine ? L("转账成功") : L("已收款"),
                3 => L("已关闭"),
                4 => L("已过期"),
                _ => isMine ? L("转账成功") : L("已收款"),
            };
        }

        /// <summary>
        /// The card counts as a group card when card_type is 2 or when any group_id is present.
        /// Exactly one of CardUserId and CardGroupId is filled and the other is emptied. The title
        /// fallback chain ends with the card kind label.
        /// </summary>
        private void ApplyCardPresentation(MessagePayload payload, string apiBaseUrl)
        {
            var isGroupCard = payload.Int("card_type") == 2 || !string.IsNullOrWhiteSpace(payload.Text("group_id"));
            var title = FirstNonEmpty(payload.Text("title"), payload.Text("group_name"), payload.Text("nickname"), payload.Text("name"), isGroupCard ? L("群名片") : L("个人名片"));
            CardKindText = isGroupCard ? L("群名片") : L("个人名片");
            CardTitle = title;
            CardSubtitle = string.Empty;
            CardDescription = string.Empty;
            CardIdentityText = string.Empty;
            CardUserId = isGroupCard ? string.Empty : FirstNonEmpty(payload.Text("user_id"), payload.Text("uid"), payload.Text("target_id"), payload.Text("id"));
            CardGroupId = isGroupCard ? FirstNonEmpty(payload.Text("group_id"), payload.Text("target_id"), payload.Text("id")) : string.Empty;
            CardAvatarUrl = ResolveMedia(FirstNonEmpty(payload.Text("avatar"), payload.Text("avatar_url"), payload.Text("group_avatar")), apiBaseUrl);
            // The avatar text reuses the resolved title.
            CardAvatarText = CardTitle;

            BubbleTitle = CardKindText;
            Content = CardTitle;
            SecondaryText = string.Empty;
            MetaText = string.Empty;
        }

        private void ApplyCallPresentation(MessagePayload payload)
        {
            // Only call_type 2 counts as video; any other value, including a missing one, is
            // stored as 1.
            var callType = payload.Int("call_type");
            var isVideo = callType == 2;
            var scope = payload.Text("scope");
            var isGroupScope = string.Equals(scope, "group", StringComparison.OrdinalIgnoreCase);
            var status = payload.Int("status");
            // The duration is taken from three alternative keys through FirstPositive.
            var duration = FirstPositive(payload.Int("duration_seconds"), payload.Int("duration"), payload.Int("seconds"));

            CallType = callType == 2 ? 2 : 1;
            CallScope = scope;
            CallSessionId = FirstNonEmpty(payload.Text("call_session_id"), payload.Text("session_id"));
            CallTitle = isGroupScope ? (isVideo ? L("群视频通话") : L("群语音通话")) : (isVideo ? L("视频通话") : L("语音通话"));
            // Group calls use their own rule: the ended flag or status 2 means the call is over,
            // and anything else offers to join. For a one-to-one call, status 2 means connected
            // instead.
            CallStatusText = isGroupScope
                ? (payload.Bool("ended") || status == 2 ? L("群通话已结束") : L("点击加入群通话"))
                : BuildCallStatusText(payload, status, duration);
            // Shown only for a positive duration; for example, 3725 seconds gives 01:02:05.
            CallMetaText = duration > 0 ? FormatCallDuration(duration) : string.Empty;
            CallIconData = isVideo ? VideoCallIcon : VoiceCallIcon;
            // The icon turns rose when IsMissedCall reports a miss, which it also detects from the
            // status text just built.
            CallIconBrush = IsMissedCall(status, payload.Text("end_reason"), CallStatusText) ? RoseAccentBrush : GreenAccentBrush;

            BubbleTitle = CallTitle;
            Content = CallStatusText;
            MetaText = CallMetaText;
            TypeIcon = isVideo ? "视" : "话";
            TypeAccentBrush = CallIconBrush;
        }

        /// <summary>
        /// Returns false, leaving other rendering to the caller, when there is no card object and
        /// the sender is not a system notice with message type 1, 3 or 5. The payment assistant
        /// reads "payment_card" and other senders read "notice_card". Without a card object, the
        /// payload itself is used as the card, so card and payload lookups read the same data.
        /// </summary>
        private bool TryApplyNoticeCardPresentation(MessagePayload payload, string apiBaseUrl, string fallbackText)
        {
            var hasCard = payload.TryObject(IsPaymentAssistantSender ? "payment_card" : "notice_card", out var card);
            if (!hasCard
                && !(IsSystemNoticeSender && MessageType is 1 or 3 or 5))
            {
                return false;
            }

            if (!hasCard)
            {
                card = payload;
            }

            // Maps the message type to a notice type that is used when neither the card nor the
            // payload names one.
            var messageType = MessageType == 5 ? "video" : MessageType == 3 ? "image" : "text";
            var noticeType = FirstNonEmpty(card.Text("notice_type"), payload.Text("notice_type"), messageType);
            var coverUrl = ResolveMedia(FirstNonEmpty(card.Text("cover_url"), payload.Text("cover_url"), card.Text("thumb_url"), payload.Text("thumb_url")), apiBaseUrl);
            // The image URL is picked in priority order: card, then payload, for the image and
            // media keys. The raw url is used only for image messages, and the cover comes last.
            var imageUrl = ResolveMedia(FirstNonEmpty(
                card.Text("image_url"),
                payload.Text("image_url"),
                card.Text("media_url"),
                payload.Text("media_url"),
                MessageType == 3 ? payload.Text("url") : string.Empty,
                coverUrl), apiBaseUrl);
            // The raw url counts as a video source only for message type 5.
            var videoUrl = ResolveMedia(FirstNonEmpty(card.Text("video_url"), payload.Text("video_url"), MessageType == 5 ? payload.Text("url") : string.Empty), apiBaseUrl);

            var title = FirstNonEmpty(card.Text("title"), payload.Text("title"), L("支付通知"));
            var amount = card.Text("amount");
            // The bill id is emptied for senders other than the payment assistant.
            PaymentBillId = IsPaymentAssistantSender ? card.Text("bill_id") : string.Empty;
            if (IsPaymentAssistantSender)
            {
                PaymentExpenseType = FirstNonEmpty(card.Text("expense_type"), title, L("余额支出"));
                PaymentDirectionText = FirstNonEmpty(card.Text("direction_text"), L("转出"));
                PaymentAmountText = FirstNonEmpty(amount, "-¥0.00");
                PaymentCounterpartyName = card.Text("counterparty_name");
                PaymentCounterpartyAvatarUrl = ResolveMedia(card.Text("counterparty_avatar"), apiBaseUrl);
            }
            // A payment notice that carries an amount shows that amount as its title.
            NoticeTitle = IsPaymentAssistantSender && !string.IsNullOrWhiteSpace(amount)
                ? amount
                : FirstNonEmpty(title, L("系统通知"));
            var summary = FirstNonEmpty(card.Text("summary"), payload.Text("summary"), payload.Text("text"), fallbackText);
            // For payment notices the title is joined with the summary, or the title is shown
            // alone when the summary is blank. Other notices prefer the payload's text over the
            // card's text, then the summary chain, which ends at fallbackText.
            NoticeSummary = IsPaymentAssistantSender
                ? string.IsNullOrWhiteSpace(summary) ? title : $"{title} · {summary}"
                : FirstNonEmpty(payload.Text("text"), card.Text("text"), summary);
            NoticeCoverUrl = FirstNonEmpty(coverUrl, imageUrl);
            NoticeLinkUrl = ResolveNoticeLink(FirstNonEmpty(card.Text("link_url"), payload.Text("link_url"), card.Text("action_url"), payload.Text("action_url"), card.Text("web_url"), payload.Text("web_url")), apiBaseUrl);
            // The notice is treated as a video when notice_type is "video" in any case or when a
            // video URL exists. In that case the preview uses videoUrl, which stays empty if only
            // notice_type says video.
            IsNoticeVideoPreview = string.Equals(noticeType, "video", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(videoUrl);
            NoticeMediaPreviewUrl = IsNoticeVideoPreview ? videoUrl : FirstNonEmpty(imageUrl, coverUrl);
            NoticeFooterText = IsPaymentAssistantSender ? L("支付助手") : L("系统通知");

            BubbleTitle = string.Empty;
            // Prefers the payload text, then the notice summary, then the notice title.
            Content = FirstNonEmpty(payload.Text("text"), NoticeSummary, NoticeTitle);
            SecondaryText = string.Empty;
            MetaText = string.Empty;
            TypeIcon = "通";
            TypeAccentBrush = IsPaymentAssistantSender ? GreenAccentBrush : OrangeAccentBrush;
            return true;
        }

        /// <summary>
        /// The self and peer ids depend on direction: for an outgoing message the self id is the
        /// caller, otherwise it is the callee. A blank operator id matches neither side. For
        /// example, on an incoming message, status 5 with operator equal to the caller gives the
        /// peer-hung-up text.
        /// </summary>
        private string BuildCallStatusText(MessagePayload payload, int status, int duration)
        {
            var callerUid = FirstNonEmpty(payload.Text("caller_uid"), payload.Text("from_uid"));
            var calleeUid = FirstNonEmpty(payload.Text("callee_uid"), payload.Text("to_uid"));
            var operatorUid = FirstNonEmpty(payload.Text("operator_uid"), payload.Text("ended_by_uid"));
            var selfUid = IsMine ? callerUid : calleeUid;
            var peerUid = IsMine ? calleeUid : callerUid;
            var operatedBySelf = !string.IsNullOrWhiteSpace(operatorUid) && string.Equals(operatorUid, selfUid, StringComparison.Ordinal);
            var operatedByPeer = !string.IsNullOrWhiteSpace(operatorUid) && string.Equals(operatorUid, peerUid, StringComparison.Ordinal);

            return status switch
            {
                1 => IsMine ? L("等待对方接听") : L("邀请你通话"),
                2 => L("已接通"),
                3 => IsMine ? L("对方已拒绝") : L("已拒绝"),
                4 => IsMine ? L("我已取消") : L("对方已取消"),
                5 => operatedBySelf ? L("我已挂断") : operatedByPeer ? L("对方已挂断") : L("通话已结束"),
                6 => IsMine ? L("对方未接听") : L("未接听"),
                _ => StripCallTypePrefix(FirstNonEmpty(payload.Text("text"), payload.Text("status_text"), L("通话"))),
            };
        }

        /// <summary>
        /// A null value becomes an empty string. Only the first matching prefix is removed,
        /// compared without regard to case, and the remainder is trimmed: "视频通话 已结束" becomes "已结束".
        /// </summary>
        private string StripCallTypePrefix(string value)
        {
            var text = value?.Trim() ?? string.Empty;
            foreach (var prefix in new[] { L("语音通话"), L("视频通话"), "语音通话", "视频通话" })
            {
                if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return text[prefix.Length..].Trim();
                }
            }

            return text;
        }

        /// <summary>
        /// Negative values are clamped to zero and hours are not wrapped: 90000 seconds gives
        /// 25:00:00.
        /// </summary>
        private static string FormatCallDuration(int totalSeconds)
        {
            totalSeconds = Math.Max(0, totalSeconds);
            var hours = totalSeconds / 3600;
            var minutes = (totalSeconds % 3600) / 60;
            var seconds = totalSeconds % 60;
            return $"{hours:00}:{minutes:00}:{seconds:00}";
        }

        /// <summary>
        /// Statuses 3, 4 and 6 always count as missed. Any other status counts as missed when the
        /// reason is missed or timeout, or when the text contains one of the three listed
        /// substrings.
        /// </summary>
        private static bool IsMissedCall(int status, string reason, string text)
        {
            if (status is 3 or 4 or 6)
            {
                return true;
            }

            return string.Equals(reason, "missed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(reason, "timeout", StringComparison.OrdinalIgnoreCase)
                || text.Contains("未接", StringComparison.Ordinal)
                || text.Contains("拒绝", StringComparison.Ordinal)
                || text.Contains("取消", StringComparison.Ordinal);
        }

        /// <summary>
        /// A zero or negative count yields empty text; 5 gives the two labels with the number
        /// between them.
        /// </summary>
        private static string FormatForwardCount(int count)
        {
            return count <= 0 ? string.Empty : $"{L("共")} {count} {L("条消息")}";
        }

        /// <summary>
        /// Only the exact lowercase gesture names match; anything else yields empty text.
        /// </summary>
        private static string FormatGesture(string gesture)
        {
            return gesture switch
            {
                "rock" => L("石头"),
                "paper" => L("布"),
                "scissors" => L("剪刀"),
                _ => string.Empty,
            };
        }

        private static string BuildHighlightedMentions(MessagePayload payload, string currentUserId)
        {
            if (string.IsNullOrWhiteSpace(currentUserId))
            {
                return string.Empty;
            }

            var values = new List<string>();
            if (payload.TryProperty("at_all", out var atAll) && atAll.ValueKind == JsonValueKind.True)
            {
                values.Add("所有人");
                values.Add("@所有人");
            }

            // A missing or non-array mentions value still returns any at_all terms already
            // collected.
            if (!payload.TryProperty("mentions", out var mentions) || mentions.ValueKind != JsonValueKind.Array)
            {
                return string.Join('|', values);
            }

            foreach (var mention in mentions.EnumerateArray())
            {
                if (mention.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var userId = FirstNonEmpty(
                    MessagePayload.ReadString(mention, "user_id"),
                    MessagePayload.ReadString(mention, "uid"),
                    MessagePayload.ReadString(mention, "id"),
                    MessagePayload.ReadString(mention, "target_id"));
                if (!string.Equals(userId, currentUserId, StringComparison.Ordinal))
                {
                    continue;
                }

                var nickname = FirstNonEmpty(
                    MessagePayload.ReadString(mention, "nickname"),
                    MessagePayload.ReadString(mention, "name"),
                    MessagePayload.ReadString(mention, "display_name"));
                if (!string.IsNullOrWhiteSpace(nickname))
                {
                    values.Add(nickname);
                    values.Add("@" + nickname);
                }
            }

            return string.Join('|', values);
        }

        /// <summary>
        /// Returns empty without consulting the store when both the sticker id and the pack id are
        /// blank.
        /// </summary>
        private static string ResolveLocalStoreSticker(string stickerId, string packId = "", string fileName = "", string remoteUrl = "")
        {
            if (string.IsNullOrWhiteSpace(stickerId) && string.IsNullOrWhiteSpace(packId))
            {
                return string.Empty;
            }

            return StickerPackLocalStore.ResolveStickerPath(stickerId, packId, fileName, remoteUrl);
        }

        /// <summary>
        /// Backslashes are turned into slashes before Path.GetFileName, so "a\b\x.png" becomes
        /// "x.png" on any platform. Both path segments are URI-escaped, and the result is empty
        /// when either segment is blank.
        /// </summary>
        private static string BuildStickerStaticFallbackUrl(string packId, string fileName, string apiBaseUrl)
        {
            var normalizedPackId = (packId ?? string.Empty).Trim();
            var normalizedFile = Path.GetFileName((fileName ?? string.Empty).Trim().Replace('\\', '/'));
            if (string.IsNullOrWhiteSpace(normalizedPackId) || string.IsNullOrWhiteSpace(normalizedFile))
            {
                return string.Empty;
            }

            var path = $"stickers/{Uri.EscapeDataString(normalizedPackId)}/{Uri.EscapeDataString(normalizedFile)}";
            return ResolveMedia(path, apiBaseUrl);
        }
    }
}
