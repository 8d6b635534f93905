/*
 * Holds the display state of one chat message row and derives from it the flags a view uses to
 * choose a layout. The public constructor sorts the sender into system notice, payment assistant
 * or AI assistant from the id or system type. It copies identity fields, parses RawContent once
 * and passes the payload through the presentation, AI assistant and reaction steps in that order.
 * Most visibility flags are computed getters built from MessageType, IsRevoked and filled string
 * fields, so they raise no change events themselves. The private setters of the values they depend
 * on raise those events for them. The single-argument constructor builds a tip row that shows only
 * its text.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using QuadaLio.Appearance;
using QuadaLio.Controls;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Media;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

public sealed partial class ChatMessageItemViewModel : ViewModelBase
{
    /// <summary>
    /// AI assistant text fields start empty, and the search sources start as an empty array rather
    /// than null, so a binding can read or enumerate them before the AI assistant step has run.
    /// </summary>
    private string _aiAssistantReasoning = string.Empty;
    private string _aiAssistantReasoningSchema = string.Empty;
    private string _aiAssistantAnswer = string.Empty;
    private string _aiAssistantStreamStatus = string.Empty;
    private IReadOnlyList<AISearchSourceItemViewModel> _aiAssistantSearchSources = Array.Empty<AISearchSourceItemViewModel>();

    public string ChannelCommentsTitle { get; private set; } = "留言";
    private string _previewImageUrl = string.Empty;
    private string _mediaPreviewUrl = string.Empty;
    private string _deliveryStatus = string.Empty;

    public string Content { get; private set; } = string.Empty;
    public ObservableCollection<ChatMessageReactionItemViewModel> ReactionItems { get; } = new();
    public string BubbleTitle { get; private set; } = string.Empty;
    public string SecondaryText { get; private set; } = string.Empty;
    public string MetaText { get; private set; } = string.Empty;
    public string TypeIcon { get; private set; } = string.Empty;
    public string CardAvatarUrl { get; private set; } = string.Empty;
    public string CardAvatarText { get; private set; } = string.Empty;
    public string CardKindText { get; private set; } = string.Empty;
    public string CardTitle { get; private set; } = string.Empty;
    public string CardSubtitle { get; private set; } = string.Empty;
    public string CardDescription { get; private set; } = string.Empty;
    public string CardIdentityText { get; private set; } = string.Empty;
    public string CardUserId { get; private set; } = string.Empty;
    public string CardGroupId { get; private set; } = string.Empty;
    public string RedPacketGreeting { get; private set; } = string.Empty;
    public string RedPacketStatusText { get; private set; } = string.Empty;
    public string RedPacketId { get; private set; } = string.Empty;
    public string RedPacketBrandText { get; private set; } = L("红包");
    public string TransferDirectionText { get; private set; } = string.Empty;
    public string TransferStatusText { get; private set; } = string.Empty;
    public string TransferAmountText { get; private set; } = string.Empty;
    public string TransferBrandText { get; private set; } = "IMPC " + L("转账");
    public string ForwardCardTitle { get; private set; } = string.Empty;
    public IReadOnlyList<string> ForwardSummaryLines { get; private set; } = Array.Empty<string>();
    public string ForwardCardFooterText { get; private set; } = L("聊天记录");
    public string ForwardCardCountText { get; private set; } = string.Empty;
    public string NoticeTitle { get; private set; } = string.Empty;
    public string NoticeSummary { get; private set; } = string.Empty;
    public string NoticeCoverUrl { get; private set; } = string.Empty;
    public string NoticeMediaPreviewUrl { get; private set; } = string.Empty;
    public string NoticeLinkUrl { get; private set; } = string.Empty;
    public string NoticeFooterText { get; private set; } = L("系统通知");
    public string PaymentBillId { get; private set; } = string.Empty;
    public string PaymentExpenseType { get; private set; } = L("余额支出");
    public string PaymentDirectionText { get; private set; } = L("转出");
    public string PaymentAmountText { get; private set; } = "-¥0.00";
    public string PaymentCounterpartyName { get; private set; } = string.Empty;
    public string PaymentCounterpartyAvatarUrl { get; private set; } = string.Empty;
    public string CallTitle { get; private set; } = string.Empty;
    public string CallStatusText { get; private set; } = string.Empty;
    public string CallMetaText { get; private set; } = string.Empty;
    /// <summary>
    /// CallType starts at 1 and the call icon at the voice geometry with the green brush, so a call
    /// message whose payload never sets them still has a full icon.
    /// </summary>
    public int CallType { get; private set; } = 1;
    public string CallScope { get; private set; } = string.Empty;
    public string CallSessionId { get; private set; } = string.Empty;
    public Geometry CallIconData { get; private set; } = VoiceCallIcon;
    public IBrush CallIconBrush { get; private set; } = GreenAccentBrush;
    public string HighlightedMentions { get; private set; } = string.Empty;
    public string QuotePreview { get; private set; } = string.Empty;
    public string QuoteSenderName { get; private set; } = string.Empty;
    public string QuoteTypeText { get; private set; } = string.Empty;
    public string QuoteMessageId { get; private set; } = string.Empty;
    public string QuotePreviewImageUrl { get; private set; } = string.Empty;
    public string VoiceUrl { get; private set; } = string.Empty;
    public string VoiceDurationText { get; private set; } = "0''";
    public string FileName { get; private set; } = string.Empty;
    public string FileSizeText { get; private set; } = string.Empty;
    public string FileTypeText { get; private set; } = L("文件");
    public bool CanOpenFileExternally { get; private set; } = true;
    public IBrush FileIconBrush { get; private set; } = DefaultFileBrush;
    public Geometry FileIconData { get; private set; } = UnknownFileIcon;
    /// <summary>
    /// Each instance asks GetFileIconBitmap for the "file" entry as its starting icon; FileIconData
    /// and FileIconBrush above start at their own default values in the same way.
    /// </summary>
    public Bitmap FileIconBitmap { get; private set; } = GetFileIconBitmap("file");
    public IBrush TypeAccentBrush { get; private set; } = BlueAccentBrush;

    public string GomokuGameId { get; private set; } = string.Empty;
    public string GomokuStatus { get; private set; } = string.Empty;
    public string GomokuInviterUserId { get; private set; } = string.Empty;
    public string GomokuTitle { get; private set; } = string.Empty;
    public string GomokuSummary { get; private set; } = string.Empty;
    public string GomokuActionText { get; private set; } = string.Empty;
    public string GomokuDetailText { get; private set; } = string.Empty;
    public string GomokuHintText { get; private set; } = string.Empty;

    /// <summary>
    /// Builds a row that carries only tip text and no sender, seq or API base, with an empty
    /// current user id; _stickerResolver is left at its default.
    /// </summary>
    private ChatMessageItemViewModel(string tipContent)
    {
        _currentUserId = string.Empty;
        // The fixed id "history-end-tip" starts with neither "pending_" nor anything that passes
        // IsForwardSelectable, since the type check there already rules out this row.
        MessageId = "history-end-tip";
        ConversationSeq = string.Empty;
        ChatType = 0;
        // Type 2 makes IsTipMessage true, which turns off IsMessageRow, every bubble and media
        // flag, the avatars and the sender name, so only Content is shown.
        MessageType = 2;
        SenderUserId = string.Empty;
        SenderName = string.Empty;
        SenderRole = 0;
        SenderRoleLabel = string.Empty;
        AvatarUrl = string.Empty;
        AvatarText = string.Empty;
        IsSystemNoticeSender = false;
        IsPaymentAssistantSender = false;
        IsAIAssistantSender = false;
        SendTime = string.Empty;
        IsMine = false;
        Content = tipContent;
        RawContent = string.Empty;
        ApiBaseUrl = string.Empty;
    }

    /// <summary>
    /// The order inside matters: the sender flags are set before SenderName, AvatarUrl and
    /// AvatarText read them, and RawContent is parsed only once, into one payload shared by
    /// ApplyPresentation and InitializeAIAssistantPresentation.
    /// </summary>
    public ChatMessageItemViewModel(
        HistoryMessageItem message,
        string currentUserId,
        Func<string, Task<QuadaLio.Infrastructure.Stickers.StickerCatalogItem?>>? stickerResolver = null,
        string aiAssistantAvatarUrl = "")
    {
        _currentUserId = currentUserId;
        _stickerResolver = stickerResolver;
        MessageId = message.MessageId;
        ConversationSeq = message.ConversationSeq;
        ChatType = message.ChatType;
        MessageType = message.MessageType;
        // A sender counts as the payment assistant only in chat type 1, when the trimmed
        // FromUserId equals "10003" exactly or FromSystemType equals "payment_assistant" in any
        // case; null fields fall through to false through the ?. operator.
        IsPaymentAssistantSender = message.ChatType == 1
            && (string.Equals(message.FromUserId?.Trim(), "10003", StringComparison.Ordinal)
                || string.Equals(message.FromSystemType?.Trim(), "payment_assistant", StringComparison.OrdinalIgnoreCase));
        IsAIAssistantSender = message.ChatType == 1
            && (string.Equals(message.FromUserId?.Trim(), "10004", StringComparison.Ordinal)
                || string.Equals(message.FromSystemType?.Trim(), "ai_assistant", StringComparison.OrdinalIgnoreCase));
        // IsSystemNoticeSender includes IsPaymentAssistantSender, so the payment flag must be
        // assigned first; the AI assistant flag is kept apart and is not a system notice.
        IsSystemNoticeSender = message.ChatType == 1
            && (string.Equals(message.FromUserId?.Trim(), "10002", StringComparison.Ordinal)
                || string.Equals(message.FromSystemType?.Trim(), "notice", StringComparison.OrdinalIgnoreCase)
                || IsPaymentAssistantSender);
        SenderUserId = message.FromUserId ?? string.Empty;
        // The AI assistant is checked first, then system notices, and among those the payment
        // assistant gets its own name; every other sender keeps FromNickname as sent.
        SenderName = IsAIAssistantSender
            ? "AI智能助手"
            : IsSystemNoticeSender
                ? IsPaymentAssistantSender ? "支付助手" : "系统通知"
                : message.FromNickname;
        SenderRole = message.FromRole;
        SenderRoleLabel = message.FromRoleLabel;
        // For the AI assistant the first non-empty of the sender's avatar, the passed-in
        // aiAssistantAvatarUrl and AIAssistantDefaultAvatarUrl is used; other senders use
        // FromAvatarUrl unchanged, even when it is empty.
        AvatarUrl = IsAIAssistantSender
            ? FirstNonEmpty(message.FromAvatarUrl, aiAssistantAvatarUrl, AIAssistantDefaultAvatarUrl)
            : message.FromAvatarUrl;
        // Avatar text follows the same order as SenderName, but a blank nickname from an ordinary
        // sender falls back to "IM".
        AvatarText = IsAIAssistantSender
            ? "AI"
            : IsSystemNoticeSender
                ? IsPaymentAssistantSender ? "支付助手" : "系统通知"
                : string.IsNullOrWhiteSpace(message.FromNickname) ? "IM" : message.FromNickname;
        SendTime = message.SendTimeText;
        RawContent = message.RawContent;
        ApiBaseUrl = message.ApiBaseUrl;
        // IsMine is an exact ordinal compare; a null FromUserId became empty above, so it matches
        // only when currentUserId is also empty.
        IsMine = SenderUserId == currentUserId;

        // The payload is parsed once here and shared by both presentation steps; AttachmentCaption
        // parses RawContent again each time it is read.
        MessagePayload payload = MessagePayload.Parse(message.RawContent);
        ApplyPresentation(message, payload);
        InitializeAIAssistantPresentation(payload);
        ApplyReactions(message.Reactions);
        // The red packet log runs after the presentation steps, so it records whatever RedPacketId
        // and RedPacketStatusText they left, together with the state snapshot read from
        // RawContent.
        if (MessageType == 8)
        {
            AppDebugLog.RedPacket($"vm created msg_id={MessageId}, packet_id={RedPacketId}, sender={SenderUserId}, state={FormatRedPacketStateSnapshot(ReadRedPacketStateSnapshot(RawContent))}, display_status={RedPacketStatusText}, raw={RawContent}");
        }
    }

    public string MessageId { get; }
    public string ConversationSeq { get; }
    public int ChatType { get; }
    public int MessageType { get; }
    public string SenderUserId { get; }
    public string SenderName { get; private set; }

    /// <summary>
    /// Replaces the sender name only with a non-blank value that differs from the current one, so
    /// repeated or empty nicknames raise no events.
    /// </summary>
    public void ApplySenderNickname(string? nickname)
    {
        if (string.IsNullOrWhiteSpace(nickname) || SenderName == nickname)
        {
            return;
        }

        SenderName = nickname;
        OnPropertyChanged(nameof(SenderName));
        // QuoteSourceSenderName is computed from SenderName, so it must be announced too or quote
        // cards built from this row keep the old name.
        OnPropertyChanged(nameof(QuoteSourceSenderName));
    }

    public int SenderRole { get; }
    public string SenderRoleLabel { get; }
    public string AvatarUrl { get; }
    public string AvatarText { get; }
    public string RawContent { get; private set; }
    /// <summary>
    /// The caption is read only for types 3, 5 and 6 that are not revoked; the payload is re-parsed
    /// on each read and the text is trimmed, so a caption of spaces counts as none.
    /// </summary>
    public string AttachmentCaption => !IsRevoked && MessageType is 3 or 5 or 6
        ? MessagePayload.Parse(RawContent).Text("caption").Trim()
        : string.Empty;
    public bool HasAttachmentCaption => !string.IsNullOrEmpty(AttachmentCaption);
    /// <summary>
    /// With a caption the attachment sits on the bubble brush with corners of radius 12; without
    /// one the surface is transparent with radius 0.
    /// </summary>
    public IBrush AttachmentSurfaceBrush => HasAttachmentCaption ? BubbleBrush : Brushes.Transparent;
    public CornerRadius AttachmentCornerRadius => new(HasAttachmentCaption ? 12 : 0);
    public string ApiBaseUrl { get; }
    public string SendTime { get; }
    public bool IsMine { get; }
    public bool IsRevoked { get; private set; }
    public bool IsSystemNoticeSender { get; }
    public bool IsPaymentAssistantSender { get; }
    public bool IsAIAssistantSender { get; }
    /// <summary>
    /// Revoking a message turns it into a tip row whatever its type, and every Is*Message flag
    /// below adds !IsTipMessage so a revoked message never shows its old layout.
    /// </summary>
    public bool IsTipMessage => MessageType == 2 || IsRevoked;
    public bool IsVoiceMessage => MessageType == 4 && !IsTipMessage;
    public bool IsFileMessage => MessageType == 6 && !IsTipMessage;
    public bool IsCardMessage => MessageType == 10 && !IsTipMessage;
    public bool IsCallMessage => MessageType == 12 && !IsTipMessage;
    /// <summary>
    /// Scope is compared ignoring case, so "Group" and "GROUP" both count as a group call.
    /// </summary>
    public bool IsGroupCallMessage => IsCallMessage && string.Equals(CallScope, "group", StringComparison.OrdinalIgnoreCase);
    public bool IsRedPacketMessage => MessageType == 8 && !IsTipMessage;
    public bool IsTransferMessage => MessageType == 9 && !IsTipMessage;
    public bool IsForwardBundleMessage => MessageType == 16 && !IsTipMessage;
    public bool IsGomokuMessage => MessageType == 17 && !IsTipMessage;
    /// <summary>
    /// A notice card is detected by a non-blank NoticeTitle and not by message type, so any non-tip
    /// message whose presentation fills the title shows as a notice card.
    /// </summary>
    public bool IsNoticeCardMessage => !IsTipMessage && !string.IsNullOrWhiteSpace(NoticeTitle);
    /// <summary>
    /// A payment card needs both the payment assistant sender and a bill id; a payment assistant
    /// message without a bill id stays a regular notice card.
    /// </summary>
    public bool IsPaymentCardMessage => IsPaymentAssistantSender && !string.IsNullOrWhiteSpace(PaymentBillId);
    public bool IsRegularNoticeCardMessage => IsNoticeCardMessage && !IsPaymentCardMessage;

    /// <summary>
    /// Type 11 is always media, even before its image URL is known (see
    /// IsStickerPlaceholderVisible); types 3, 5, 13 and 14 are media only once PreviewImageUrl is
    /// non-blank and otherwise fall back to a bubble.
    /// </summary>
    public bool IsMediaMessage => !IsTipMessage
        && (MessageType == 11
            || ((MessageType is 3 or 5 or 13 or 14) && !string.IsNullOrWhiteSpace(PreviewImageUrl)));
    /// <summary>
    /// IsBubbleMessage and IsMediaMessage split every non-tip row between them, so each row takes
    /// exactly one of the two layouts.
    /// </summary>
    public bool IsBubbleMessage => !IsTipMessage && !IsMediaMessage;
    /// <summary>
    /// A standard bubble is any bubble row that none of the special layouts claims, notice cards
    /// included, so a new special type has to be added to this list or its row also renders as a
    /// plain bubble.
    /// </summary>
    public bool IsStandardBubbleMessage => IsBubbleMessage
        && !IsVoiceMessage
        && !IsFileMessage
        && !IsCardMessage
        && !IsCallMessage
        && !IsRedPacketMessage
        && !IsTransferMessage
        && !IsForwardBundleMessage
        && !IsGomokuMessage
        && !IsNoticeCardMessage;
    public bool IsMessageRow => !IsTipMessage;
    /// <summary>
    /// Only settled, non-revoked rows of types 1, 3, 5, 6 and 11 with a real id can be picked for
    /// forwarding; ids starting with "pending_" are excluded.
    /// </summary>
    public bool IsForwardSelectable => IsMessageRow
        && !IsRevoked
        && MessageType is 1 or 3 or 5 or 6 or 11
        && !string.IsNullOrWhiteSpace(MessageId)
        && !MessageId.StartsWith("pending_", StringComparison.Ordinal);
    public bool IsForwardSelected
    {
        get => _isForwardSelected;
        set
        {
            // The stored value is value && IsForwardSelectable, so setting true on a row that
            // cannot be forwarded stores false; the brushes and the check mark are announced only
            // when the stored value really changes.
            if (SetProperty(ref _isForwardSelected, value && IsForwardSelectable))
            {
                OnPropertyChanged(nameof(ForwardCheckBackgroundBrush));
                OnPropertyChanged(nameof(ForwardCheckBorderBrush));
                OnPropertyChanged(nameof(IsForwardCheckVisible));
            }
        }
    }
    public IBrush ForwardCheckBackgroundBrush => IsForwardSelected ? ForwardSelectedBrush : ForwardUnselectedBrush;
    public IBrush ForwardCheckBorderBrush => IsForwardSelected ? ForwardSelectedBorderBrush : ForwardUnselectedBorderBrush;
    public bool IsForwardCheckVisible => IsForwardSelected;
    public bool HasReactions => ReactionItems.Count > 0;
    public HorizontalAlignment ReactionRowAlignment => BubbleAlignment;
    /// <summary>
    /// Notice cards center their meta line with a top margin of 6 and show the time above the card;
    /// every other row aligns the meta with its bubble and shows it below.
    /// </summary>
    public HorizontalAlignment MessageMetaAlignment => IsNoticeCardMessage ? HorizontalAlignment.Center : BubbleAlignment;
    public Thickness MessageMetaMargin => IsNoticeCardMessage ? new Thickness(0, 6, 0, 0) : new Thickness();
    public bool ShowNoticeTimeAbove => IsNoticeCardMessage && !string.IsNullOrWhiteSpace(SendTime);
    public bool ShowMessageMetaBelow => !IsNoticeCardMessage;
    public bool ShowSenderName => !IsMine && IsMessageRow && !IsNoticeCardMessage;
    public bool ShowIncomingAvatar => !IsMine && IsMessageRow && !IsNoticeCardMessage;
    public bool ShowOutgoingAvatar => IsMine && IsMessageRow && !IsNoticeCardMessage;
    public bool ShowBubbleTitle => IsBubbleMessage && !string.IsNullOrWhiteSpace(BubbleTitle);
    /// <summary>
    /// Link detection runs only for types 1, 7 and 15; other types never set HasWebLinks even if
    /// their Content holds a link.
    /// </summary>
    public bool HasWebLinks => (MessageType == 1 || MessageType == 7 || MessageType == 15)
        && MessageLinkDetector.Contains(Content);
    public IBrush WebLinkBrush => IsMine
        ? QuadaLio.Appearance.ChatAppearanceManager.OutgoingLink
        : QuadaLio.Appearance.ChatAppearanceManager.IncomingLink;
    /// <summary>
    /// ShowSelectableContent and ShowEmojiContent share the same preconditions and split on one
    /// test: plain selectable text when Content has no emoji token, no highlighted mention and no
    /// link, the emoji view when it has any of them. At most one of the two is true.
    /// </summary>
    public bool ShowSelectableContent => IsStandardBubbleMessage
        && !ShowAIAssistantContent
        && !string.IsNullOrWhiteSpace(Content)
        && !EmojiTextView.ContainsEmojiToken(Content)
        && !EmojiTextView.ContainsHighlightedMentionToken(Content, HighlightedMentions)
        && !HasWebLinks;
    public bool ShowEmojiContent => IsStandardBubbleMessage
        && !ShowAIAssistantContent
        && !string.IsNullOrWhiteSpace(Content)
        && (EmojiTextView.ContainsEmojiToken(Content) || EmojiTextView.ContainsHighlightedMentionToken(Content, HighlightedMentions) || HasWebLinks);
    public bool ShowSecondaryText => (IsStandardBubbleMessage || IsCardMessage) && !string.IsNullOrWhiteSpace(SecondaryText);
    public bool ShowMetaText => (IsStandardBubbleMessage || IsCallMessage) && !string.IsNullOrWhiteSpace(MetaText);
    /// <summary>
    /// The type icon gives way to a preview image or a card avatar, so a bubble never shows two
    /// leading images.
    /// </summary>
    public bool ShowTypeIcon => IsBubbleMessage && !ShowPreviewImage && !ShowCardAvatar && !string.IsNullOrWhiteSpace(TypeIcon);
    public bool ShowPreviewImage => IsBubbleMessage && !string.IsNullOrWhiteSpace(PreviewImageUrl);
    public bool ShowCardAvatar => IsBubbleMessage && !string.IsNullOrWhiteSpace(CardAvatarText);
    public bool ShowQuotePreview => IsBubbleMessage && !string.IsNullOrWhiteSpace(QuotePreview);
    public bool ShowQuoteSenderName => ShowQuotePreview && !string.IsNullOrWhiteSpace(QuoteSenderName);
    /// <summary>
    /// The quote link check ignores ShowQuotePreview; the two flags below add that gate and split
    /// the same way as the main content, plain text or emoji view.
    /// </summary>
    public bool QuoteHasWebLinks => MessageLinkDetector.Contains(QuotePreview);
    public bool ShowQuotePlainPreview => ShowQuotePreview && !EmojiTextView.ContainsEmojiToken(QuotePreview) && !QuoteHasWebLinks;
    public bool ShowQuoteEmojiPreview => ShowQuotePreview && (EmojiTextView.ContainsEmojiToken(QuotePreview) || QuoteHasWebLinks);
    public bool ShowMediaPlayButton => MessageType == 5;
    /// <summary>
    /// A type 11 row is media before its image arrives, and this flag shows a placeholder in that
    /// gap; the PreviewImageUrl setter announces it when the URL is filled.
    /// </summary>
    public bool IsStickerPlaceholderVisible => MessageType == 11 && string.IsNullOrWhiteSpace(PreviewImageUrl);
    public bool ShowVoicePlayIcon => !IsVoicePlaying;
    public bool ShowVoicePauseIcon => IsVoicePlaying;
    /// <summary>
    /// Types 3 and 5 fill and crop their frame, while stickers and types 13 and 14 keep their full
    /// image inside it.
    /// </summary>
    public Stretch MediaImageStretch => MessageType is 3 or 5 ? Stretch.UniformToFill : Stretch.Uniform;
    /// <summary>
    /// Types 13 and 14 never open the preview even with a preview URL; MediaCursor follows this
    /// flag, so those rows show no preview cursor either.
    /// </summary>
    public bool CanPreviewMedia => IsMediaMessage
        && MessageType is not 13 and not 14
        && !string.IsNullOrWhiteSpace(MediaPreviewUrl);
    public Cursor? MediaCursor => CanPreviewMedia ? MediaPreviewCursor : null;
    /// <summary>
    /// Delivery status is shown only on own messages, and the brush turns blue only for the read
    /// state; every other status, the literal "text-limit" included, uses the muted brush.
    /// </summary>
    public bool HasDeliveryStatus => IsMine && !string.IsNullOrWhiteSpace(_deliveryStatus);
    public bool IsDeliveryTextLimitBlocked => _deliveryStatus == "text-limit";
    public bool IsDeliverySending => _deliveryStatus == DeliverySending;
    public bool IsDeliveryUnread => _deliveryStatus == DeliveryUnread;
    public bool IsDeliveryRead => _deliveryStatus == DeliveryRead;
    public IBrush DeliveryStatusBrush => _deliveryStatus == DeliveryRead ? BlueAccentBrush : DeliveryMutedBrush;
    public IBrush VoicePlayedBrush => TextBrush;
    public IBrush VoiceRemainingBrush => IsMine
        ? ClientAppearanceManager.GetBrush("BrandBlueBorderBrush", "#92C5FF")
        : ClientAppearanceManager.GetBrush("LineBrush", "#B8C4D6");
    public bool IsVoicePlaying
    {
        get => _isVoicePlaying;
        private set
        {
            if (SetProperty(ref _isVoicePlaying, value))
            {
                OnPropertyChanged(nameof(ShowVoicePlayIcon));
                OnPropertyChanged(nameof(ShowVoicePauseIcon));
            }
        }
    }
    public double VoiceProgress
    {
        get => _voiceProgress;
        // Progress is clamped before storing, so 1.3 is kept as 1 and -0.2 as 0.
        private set => SetProperty(ref _voiceProgress, Math.Clamp(value, 0, 1));
    }
    public string PreviewImageUrl
    {
        get => _previewImageUrl;
        private set
        {
            // The flags announced here are computed from PreviewImageUrl and raise no events of
            // their own; filling the URL can move a type 3, 5, 13 or 14 row from bubble to media,
            // so the layout flags must be announced together.
            if (SetProperty(ref _previewImageUrl, value))
            {
                OnPropertyChanged(nameof(IsMediaMessage));
                OnPropertyChanged(nameof(IsBubbleMessage));
                OnPropertyChanged(nameof(ShowPreviewImage));
                OnPropertyChanged(nameof(ShowTypeIcon));
                OnPropertyChanged(nameof(IsStickerPlaceholderVisible));
                OnPropertyChanged(nameof(CanPreviewMedia));
                OnPropertyChanged(nameof(MediaCursor));
            }
        }
    }
    public string MediaPreviewUrl
    {
        get => _mediaPreviewUrl;
        private set
        {
            // Only the preview ability and cursor depend on this URL, so only they are announced.
            if (SetProperty(ref _mediaPreviewUrl, value))
            {
                OnPropertyChanged(nameof(CanPreviewMedia));
                OnPropertyChanged(nameof(MediaCursor));
            }
        }
    }
    public bool CanOpenPersonalCardProfile => IsCardMessage && !string.IsNullOrWhiteSpace(CardUserId);
    public bool CanOpenGroupCardProfile => IsCardMessage && !string.IsNullOrWhiteSpace(CardGroupId);
    /// <summary>
    /// A card gets the pointer cursor when it links to either a user or a group profile.
    /// </summary>
    public Cursor? CardCursor => (CanOpenPersonalCardProfile || CanOpenGroupCardProfile) ? CardPreviewCursor : null;
    public bool IsRedPacketDimmed => _isRedPacketInactive;
    public Geometry RedPacketIconData => RedPacketIcon;
    public Geometry TransferIconData => TransferIcon;
    public bool HasForwardCardCount => !string.IsNullOrWhiteSpace(ForwardCardCountText);
    public bool IsNoticeVideoPreview { get; private set; }
    /// <summary>
    /// Payment cards and regular notice cards use different action text, icons and accent brushes,
    /// all chosen by IsPaymentCardMessage.
    /// </summary>
    public string NoticeActionText => IsPaymentCardMessage ? L("查看账单") : L("查看详情");
    public string PaymentCounterpartyAvatarText => !string.IsNullOrWhiteSpace(PaymentCounterpartyName) ? PaymentCounterpartyName : L("支付");
    public IBrush NoticeAccentBrush => IsPaymentCardMessage ? GreenAccentBrush : OrangeAccentBrush;
    public Geometry NoticeIconData => IsPaymentCardMessage ? PaymentNoticeIconGeometry : SystemNoticeIconGeometry;
    public bool IsNoticeCoverVisible => !string.IsNullOrWhiteSpace(NoticeCoverUrl);
    public bool IsNoticeMediaVisible => CanPreviewNoticeMedia;
    public bool CanPreviewNoticeMedia => IsNoticeCardMessage && !string.IsNullOrWhiteSpace(NoticeMediaPreviewUrl);
    /// <summary>
    /// A payment card can always be opened, even with no NoticeLinkUrl; a regular notice card needs
    /// the link.
    /// </summary>
    public bool CanOpenNoticeLink => IsNoticeCardMessage && (!string.IsNullOrWhiteSpace(NoticeLinkUrl) || IsPaymentCardMessage);
    public bool ShowNoticeVideoPlayButton => CanPreviewNoticeMedia && IsNoticeVideoPreview;
    public Cursor? NoticeCardCursor => (CanOpenNoticeLink || CanPreviewNoticeMedia) ? CardPreviewCursor : null;
    public Cursor? NoticeCoverCursor => CanPreviewNoticeMedia ? MediaPreviewCursor : null;
    public int QuoteMessageType { get; private set; }
    public bool ShowQuoteMediaPreview => ShowQuotePreview && !string.IsNullOrWhiteSpace(QuotePreviewImageUrl);
    public bool ShowQuoteVideoPlayBadge => ShowQuoteMediaPreview && QuoteMessageType == 5;
    /// <summary>
    /// Own messages quote under the localized "me" label; otherwise SenderName is used, or the
    /// localized fallback when it is empty.
    /// </summary>
    public string QuoteSourceSenderName => IsMine ? L("我") : FirstNonEmpty(SenderName, L("对方"));
    public string QuoteSourceTypeText => BuildQuoteTypeText(MessageType);
    public string QuoteSourcePreview => BuildQuoteSourcePreview();
    public IBrush QuoteCardBrush => IsMine
        ? QuadaLio.Appearance.ChatAppearanceManager.OutgoingQuote
        : QuadaLio.Appearance.ChatAppearanceManager.IncomingQuote;
    public IBrush QuoteCardBorderBrush => IsMine ? OutgoingQuoteBorderBrush : IncomingQuoteBorderBrush;
    public IBrush QuoteAccentBrush => IsMine
        ? QuadaLio.Appearance.ChatAppearanceManager.OutgoingTitle
        : QuadaLio.Appearance.ChatAppearanceManager.IncomingLink;
    public IBrush QuoteLabelBrush => IsMine
        ? QuadaLio.Appearance.ChatAppearanceManager.OutgoingQuoteText
        : QuadaLio.Appearance.ChatAppearanceManager.IncomingQuoteText;
    public int VoiceDurationSeconds { get; private set; }
    /// <summary>
    /// Width is 132 plus 4.2 per second, held between 146 and 286; 0 s gives 146, 10 s gives 174,
    /// 36 s gives 283.2, and 40 s would give 300, so it is held at 286.
    /// </summary>
    public double VoiceBubbleWidth => Math.Clamp(132 + Math.Max(0, VoiceDurationSeconds) * 4.2, 146, 286);
    public FileCategory FileCategory { get; private set; }
    public FilePreviewKind FilePreviewKind { get; private set; }
    public bool CanPreviewFile => FilePreviewKind != FilePreviewKind.External;
    /// <summary>
    /// Width is 118 plus the measured file name width, held between 176 and 286, so names narrower
    /// than 58 share the minimum and names wider than 168 share the maximum.
    /// </summary>
    public double FileBubbleWidth => Math.Clamp(118 + MeasureFileNameWidth(FileName), 176, 286);
}
