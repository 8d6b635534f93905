/*
 * Holds the type-wide resources of the chat message view model and its upload progress state. The
 * static constructor runs once before the type is first used. It compiles the regular expressions
 * used on message text, parses the vector icon paths and builds the brushes and cursors. It also
 * creates one shared HTTP client and a file icon cache with its lock object. All message items
 * then share these. The upload members are meant to be called in the order begin, set progress any
 * number of times, then finish. A cancel request can arrive while an upload is pending, and it
 * stops later progress updates until the next begin.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using QuadaLio.Appearance;

namespace QuadaLio.ViewModels;

public sealed partial class ChatMessageItemViewModel : ViewModelBase
{
    private sealed partial class MessagePayload
    {
        /// <summary>
        /// Nullable, so a payload can exist with no JSON root at all.
        /// </summary>
        private readonly JsonElement? _root;

        /// <summary>
        /// Private, so only code inside MessagePayload, across all of its partial parts, can create
        /// an instance.
        /// </summary>
        private MessagePayload(JsonElement? root)
        {
            _root = root;
        }
    }

    /// <summary>
    /// Being a readonly record struct, it compares by value over all five fields: two snapshots
    /// with the same flag and counts are equal, with no reference identity involved.
    /// </summary>
    private readonly record struct RedPacketStateSnapshot(
        bool HasState,
        int Status,
        int TotalCount,
        int RemainingCount,
        int ClaimedCount);

    static ChatMessageItemViewModel()
    {
        // Matches a whole think element, whose opening tag may carry attributes and may be
        // preceded by a backslash. The `s` flag lets content span newlines and `i` ignores case.
        // The lazy `.*?` stops at the first closing tag, so "<think>a</think>x<think>b</think>"
        // gives two matches and leaves "x" between them.
        ThinkBlockPattern = new Regex(@"(?is)\\?<\s*think\b[^>]*>.*?\\?<\s*/\s*think\s*>", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        // Matches an opening think tag and everything after it to the end of the text. This covers
        // text whose closing tag has not appeared, which ThinkBlockPattern cannot match.
        OpenThinkPattern = new Regex(@"(?is)\\?<\s*think\b[^>]*>.*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        // Matches single opening or closing think or analysis tags on their own, without their
        // content, so tags left over after the block patterns can be found.
        ThinkTagPattern = new Regex(@"(?is)\\?<\s*/?\s*(?:think|analysis)\b[^>]*>", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        // The `[_-]?` accepts tool_call, tool-call and toolcall, each case-insensitive. The match
        // is lazy, so it ends at the first closing tag.
        ToolBlockPattern = new Regex(@"(?is)<\s*tool[_-]?call\b[^>]*>.*?<\s*/\s*tool[_-]?call\s*>", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        // Matches a function=name element, where the name may be quoted or bare but contains no
        // whitespace, quote or `>`. The match runs lazily to the first closing function tag.
        FunctionBlockPattern = new Regex(@"(?is)<\s*function\s*=\s*[""']?[^>""'\s]+[""']?\s*>.*?<\s*/\s*function\s*>", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        // Matches from an opening tool call, or a function tag whose name starts with web_search,
        // web-search or websearch, through to the end of the text, whether or not a closing tag
        // follows.
        IncompleteToolPattern = new Regex(@"(?is)<\s*(?:tool[_-]?call|function\s*=\s*[""']?web[_-]?search).*?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        // Captures 2 to 80 characters between quotes with no quote inside. The opening and closing
        // quote need not be the same kind. On `{"query":"x y"}` the first match captures `query`,
        // not `x y`, so a caller that wants a value has to look past the key.
        QueryValuePattern = new Regex(@"[""']([^""']{2,80})[""']", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        SystemNoticeIconGeometry = Geometry.Parse("M5.25 9 C5.25 5.27 8.27 2.25 12 2.25 C15.73 2.25 18.75 5.27 18.75 9 V9.75 C18.75 11.87 19.55 13.81 20.87 15.27 C21.03 15.45 21.10 15.71 21.04 15.95 C20.98 16.19 20.80 16.39 20.57 16.48 C19.03 17.05 17.41 17.47 15.74 17.72 C15.75 17.81 15.75 17.91 15.75 18 C15.75 20.07 14.07 21.75 12 21.75 C9.93 21.75 8.25 20.07 8.25 18 C8.25 17.91 8.25 17.81 8.26 17.72 C6.59 17.47 4.97 17.05 3.43 16.48 C3.20 16.39 3.02 16.19 2.96 15.95 C2.90 15.71 2.96 15.45 3.13 15.27 C4.45 13.81 5.25 11.87 5.25 9.75 Z");
        PaymentNoticeIconGeometry = Geometry.Parse("M3 6.5 C3 5.12 4.12 4 5.5 4 H18.5 C19.88 4 21 5.12 21 6.5 V17.5 C21 18.88 19.88 20 18.5 20 H5.5 C4.12 20 3 18.88 3 17.5 Z M3 9 H21 M7 15 H11");
        // A single client shared by every message item. A request that takes longer than 30
        // seconds is cancelled with an exception.
        StickerHttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        FileIconCacheLock = new object();
        // Keys compare ordinally and ignore case, so "A.PDF" and "a.pdf" share one entry. Values
        // are nullable bitmaps, so a stored null is a valid cached entry.
        FileIconCache = new Dictionary<string, Bitmap?>(StringComparer.OrdinalIgnoreCase);
        // Most of these brushes call ClientAppearanceManager.GetBrush with a resource key and a
        // hex color. The rest are fixed colors parsed here, so they do not go through that lookup.
        IncomingBubbleBrush = ClientAppearanceManager.GetBrush("IncomingBubbleBrush", "#EEF2F7");
        OutgoingBubbleBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
        IncomingTextBrush = ClientAppearanceManager.GetBrush("InkBrush", "#111827");
        OutgoingTextBrush = Brushes.White;
        IncomingBorderBrush = ClientAppearanceManager.GetBrush("IncomingBubbleBorderBrush", "#DDE5EF");
        OutgoingBorderBrush = ClientAppearanceManager.GetBrush("BrandBlueDarkBrush", "#0B63CE");
        IncomingTitleBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
        OutgoingTitleBrush = ClientAppearanceManager.GetBrush("BrandBlueSoftBrush", "#EAF4FF");
        IncomingMentionBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
        OutgoingMentionBrush = new SolidColorBrush(Color.Parse("#D7EAFF"));
        BlueAccentBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
        OrangeAccentBrush = new SolidColorBrush(Color.Parse("#F59E0B"));
        GreenAccentBrush = new SolidColorBrush(Color.Parse("#22C55E"));
        RoseAccentBrush = new SolidColorBrush(Color.Parse("#F43F5E"));
        SlateAccentBrush = ClientAppearanceManager.GetBrush("MutedInkBrush", "#64748B");
        IndigoAccentBrush = new SolidColorBrush(Color.Parse("#6366F1"));
        PurpleAccentBrush = new SolidColorBrush(Color.Parse("#9333EA"));
        // A diagonal gradient from the top-left to the bottom-right corner. It uses relative
        // units, so it scales to any avatar size.
        AIAssistantAvatarBrush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = new GradientStops
            {
                new GradientStop(Color.Parse("#2563EB"), 0),
                new GradientStop(Color.Parse("#7C3AED"), 1)
            }
        };
        TealAccentBrush = new SolidColorBrush(Color.Parse("#0D9488"));
        YellowAccentBrush = new SolidColorBrush(Color.Parse("#CA8A04"));
        DeliveryMutedBrush = ClientAppearanceManager.GetBrush("MutedInkBrush", "#8FA0B8");
        ForwardSelectedBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
        ForwardUnselectedBrush = Brushes.Transparent;
        ForwardSelectedBorderBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
        ForwardUnselectedBorderBrush = ClientAppearanceManager.GetBrush("LineBrush", "#B8C6D8");
        IncomingQuoteCardBrush = ClientAppearanceManager.GetBrush("IncomingQuoteBrush", "#E9EEF6");
        OutgoingQuoteCardBrush = new SolidColorBrush(Color.Parse("#22FFFFFF"));
        IncomingQuoteBorderBrush = ClientAppearanceManager.GetBrush("IncomingQuoteBorderBrush", "#D8E1EC");
        OutgoingQuoteBorderBrush = new SolidColorBrush(Color.Parse("#38FFFFFF"));
        IncomingQuoteTextBrush = ClientAppearanceManager.GetBrush("MutedInkBrush", "#475569");
        OutgoingQuoteTextBrush = new SolidColorBrush(Color.Parse("#E8F3FF"));
        RedPacketCardBrush = new SolidColorBrush(Color.Parse("#F05A3D"));
        RedPacketInactiveCardBrush = new SolidColorBrush(Color.Parse("#F7B8A8"));
        RedPacketIconBrush = new SolidColorBrush(Color.Parse("#FFE0B2"));
        RedPacketInactiveIconBrush = new SolidColorBrush(Color.Parse("#FFF7ED"));
        RedPacketTextBrush = Brushes.White;
        // Text, status, brand and divider reuse the same brush instance for both the active and
        // inactive states. Only the card, icon and icon background brushes differ between the two
        // states.
        RedPacketInactiveTextBrush = RedPacketTextBrush;
        RedPacketStatusBrush = new SolidColorBrush(Color.Parse("#FFF8F6"));
        RedPacketInactiveStatusBrush = RedPacketStatusBrush;
        RedPacketBrandBrush = new SolidColorBrush(Color.Parse("#FFF1EE"));
        RedPacketInactiveBrandBrush = RedPacketBrandBrush;
        RedPacketIconBackgroundBrush = new SolidColorBrush(Color.Parse("#22FFFFFF"));
        RedPacketInactiveIconBackgroundBrush = new SolidColorBrush(Color.Parse("#32FFFFFF"));
        RedPacketDividerBrush = new SolidColorBrush(Color.Parse("#33FFFFFF"));
        RedPacketInactiveDividerBrush = RedPacketDividerBrush;
        TransferCardBrush = ClientAppearanceManager.GetBrush("BrandBlueSoftBrush", "#EAF4FF");
        TransferBorderBrush = ClientAppearanceManager.GetBrush("BrandBlueBorderBrush", "#B9D8FF");
        TransferPillBrush = ClientAppearanceManager.GetBrush("PressedBrush", "#D8EBFF");
        TransferPillTextBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
        PdfFileBrush = new SolidColorBrush(Color.Parse("#EF4444"));
        WordFileBrush = new SolidColorBrush(Color.Parse("#2563EB"));
        ExcelFileBrush = new SolidColorBrush(Color.Parse("#16A34A"));
        PowerPointFileBrush = new SolidColorBrush(Color.Parse("#EA580C"));
        ArchiveFileBrush = new SolidColorBrush(Color.Parse("#A855F7"));
        ImageFileBrush = new SolidColorBrush(Color.Parse("#0EA5E9"));
        VideoFileBrush = new SolidColorBrush(Color.Parse("#F97316"));
        AudioFileBrush = new SolidColorBrush(Color.Parse("#10B981"));
        DefaultFileBrush = ClientAppearanceManager.GetBrush("MutedInkBrush", "#64748B");
        DocumentFileIcon = Geometry.Parse("M9 3 H17 L22 8 V25 H9 Z M17 3 V8 H22 M12 13 H19 M12 17 H19 M12 21 H17");
        SheetFileIcon = Geometry.Parse("M7 5 H23 V25 H7 Z M7 11 H23 M7 17 H23 M13 5 V25 M18 5 V25");
        PresentationFileIcon = Geometry.Parse("M6 6 H24 V19 H6 Z M15 19 V25 M10 25 H20 M11 10 H19 M11 14 H17");
        ImageFileIcon = Geometry.Parse("M6 6 H24 V24 H6 Z M9 20 L14 15 L18 19 L20 17 L23 20 M18 11.5 A2 2 0 1 1 14 11.5 A2 2 0 0 1 18 11.5");
        IconFileIcon = Geometry.Parse("M10 5 H20 V9 H24 V19 H20 V23 H10 V19 H6 V9 H10 Z M12 11 H18 V17 H12 Z");
        VideoFileIcon = Geometry.Parse("M5 8 H18 V22 H5 Z M18 13 L25 9 V21 L18 17 Z");
        AudioFileIcon = Geometry.Parse("M11 20 A3 3 0 1 1 8 17 A3 3 0 0 1 11 20 M11 17 V7 L22 5 V15 M22 18 A3 3 0 1 1 19 15 A3 3 0 0 1 22 18");
        ArchiveFileIcon = Geometry.Parse("M8 4 H22 V24 H8 Z M13 4 V24 M11 8 H15 M11 12 H15 M11 16 H15 M11 20 H15");
        DiskImageFileIcon = Geometry.Parse("M15 5 A10 10 0 1 1 15 25 A10 10 0 0 1 15 5 M15 10 A5 5 0 1 1 15 20 A5 5 0 0 1 15 10 M15 14 A1 1 0 1 1 15 16 A1 1 0 0 1 15 14");
        CodeFileIcon = Geometry.Parse("M12 7 L7 12 L12 17 M18 7 L23 12 L18 17 M16 5 L14 19");
        FontFileIcon = Geometry.Parse("M8 23 L14 6 H17 L23 23 M11 17 H20");
        DatabaseFileIcon = Geometry.Parse("M7 8 C7 5.8 10.8 4 15.5 4 C20.2 4 24 5.8 24 8 V22 C24 24.2 20.2 26 15.5 26 C10.8 26 7 24.2 7 22 Z M7 8 C7 10.2 10.8 12 15.5 12 C20.2 12 24 10.2 24 8 M7 15 C7 17.2 10.8 19 15.5 19 C20.2 19 24 17.2 24 15");
        ExecutableFileIcon = Geometry.Parse("M8 8 H22 V22 H8 Z M11 5 V8 M16 5 V8 M21 5 V8 M11 22 V25 M16 22 V25 M21 22 V25 M5 11 H8 M5 16 H8 M5 21 H8 M22 11 H25 M22 16 H25 M22 21 H25 M12 12 H18 V18 H12 Z");
        EbookFileIcon = Geometry.Parse("M5 6 C9 5 12 6 15 8 V25 C12 22.5 9 21.5 5 22 Z M25 6 C21 5 18 6 15 8 V25 C18 22.5 21 21.5 25 22 Z");
        TextFileIcon = Geometry.Parse("M8 4 H22 V26 H8 Z M11 10 H19 M11 14 H19 M11 18 H19 M11 22 H16");
        VectorFileIcon = Geometry.Parse("M7 20 L15 6 L23 20 Z M7 22 A2 2 0 1 1 7 18 A2 2 0 0 1 7 22 M15 8 A2 2 0 1 1 15 4 A2 2 0 0 1 15 8 M23 22 A2 2 0 1 1 23 18 A2 2 0 0 1 23 22");
        RawFileIcon = Geometry.Parse("M6 9 H10 L12 6 H18 L20 9 H24 V23 H6 Z M15 12 A4 4 0 1 1 15 20 A4 4 0 0 1 15 12 M15 14 V18 M13 16 H17");
        SubtitleFileIcon = Geometry.Parse("M5 7 H25 V22 H18 L15 25 L12 22 H5 Z M9 13 H14 M17 13 H21 M9 17 H12 M15 17 H21");
        WindowsFileIcon = Geometry.Parse("M6 6 H14 V14 H6 Z M16 6 H24 V14 H16 Z M6 16 H14 V24 H6 Z M16 16 H24 V24 H16 Z");
        TerminalFileIcon = Geometry.Parse("M5 7 H25 V23 H5 Z M9 12 L13 15 L9 18 M16 18 H21");
        MobileFileIcon = Geometry.Parse("M10 4 H20 V26 H10 Z M13 8 H17 M14 22 H16");
        JavaFileIcon = Geometry.Parse("M8 16 H21 V20 C21 23 18 25 14.5 25 C11 25 8 23 8 20 Z M21 17 H23 C26 17 26 21 22 22 M12 13 C9 10 17 10 14 7 C12 5 17 4 17 4 M8 27 H22");
        WebFileIcon = Geometry.Parse("M15 5 A10 10 0 1 1 15 25 A10 10 0 0 1 15 5 M5 15 H25 M15 5 C20 10 20 20 15 25 M15 5 C10 10 10 20 15 25");
        ConfigFileIcon = Geometry.Parse("M7 8 H23 M11 5 V11 M7 15 H23 M19 12 V18 M7 22 H23 M14 19 V25");
        TableFileIcon = Geometry.Parse("M6 6 H24 V24 H6 Z M6 12 H24 M6 18 H24 M12 6 V24 M18 6 V24");
        LogFileIcon = Geometry.Parse("M7 4 H18 L23 9 V25 H7 Z M18 4 V9 H23 M15 14 A5 5 0 1 1 15 24 A5 5 0 0 1 15 14 M15 16 V19 L18 21");
        Model3DFileIcon = Geometry.Parse("M15 4 L24 9 V20 L15 26 L6 20 V9 Z M6 9 L15 15 L24 9 M15 15 V26 M10 6.5 L19 12");
        CadFileIcon = Geometry.Parse("M7 23 L20 5 L24 8 L11 26 Z M17 9 L20 12 M14 13 L17 16 M11 17 L14 20");
        LibraryFileIcon = Geometry.Parse("M7 7 H23 V23 H7 Z M10 10 H20 V20 H10 Z M12 4 V7 M18 4 V7 M12 23 V26 M18 23 V26 M4 12 H7 M4 18 H7 M23 12 H26 M23 18 H26");
        FirmwareFileIcon = Geometry.Parse("M8 8 H22 V22 H8 Z M12 12 H18 V18 H12 Z M11 5 V8 M16 5 V8 M21 5 V8 M11 22 V25 M16 22 V25 M21 22 V25 M5 11 H8 M5 16 H8 M5 21 H8 M22 11 H25 M22 16 H25 M22 21 H25");
        CertificateFileIcon = Geometry.Parse("M15 4 L23 7 V14 C23 19 19.6 23 15 26 C10.4 23 7 19 7 14 V7 Z M11 15 L14 18 L20 11");
        OtherFileIcon = Geometry.Parse("M8 4 H18 L23 9 V25 H8 Z M18 4 V9 H23 M11 18 H12 M15 18 H16 M19 18 H20");
        UnknownFileIcon = Geometry.Parse("M9 3 H17 L22 8 V25 H9 Z M17 3 V8 H22 M15.5 19 V20 M13.5 13.5 C13.8 11.8 17.2 11.8 17.5 13.6 C17.7 15 16.6 15.7 15.8 16.3 C15.2 16.8 15 17.2 15 18");
        VoiceCallIcon = Geometry.Parse("M8 5 C7 5 6.2 5.8 6.2 6.8 C6.2 15.5 13.5 22.8 22.2 22.8 C23.2 22.8 24 22 24 21 V17.8 C24 17.1 23.6 16.5 22.9 16.2 L18.8 14.4 C18.1 14.1 17.4 14.3 17 14.9 L16 16.3 C14.1 15.3 12.7 13.9 11.7 12 L13.1 11 C13.7 10.6 13.9 9.9 13.6 9.2 L11.8 5.1 C11.5 4.4 10.9 4 10.2 4 Z");
        VideoCallIcon = Geometry.Parse("M6 8 H17 C18.1 8 19 8.9 19 10 V20 C19 21.1 18.1 22 17 22 H6 C4.9 22 4 21.1 4 20 V10 C4 8.9 4.9 8 6 8 Z M19 13 L25 10 V20 L19 17 Z");
        RedPacketIcon = Geometry.Parse("M7 8 H23 V24 H7 Z M7 8 L15 13 L23 8 M10 5 H20 L23 8 H7 Z M15 12 V24 M12 16 H18 M12 20 H18");
        TransferIcon = Geometry.Parse("M7 11 H22 M18 7 L22 11 L18 15 M23 20 H8 M12 16 L8 20 L12 24");
        // These two are separate Cursor objects, even though both use the standard hand shape.
        MediaPreviewCursor = new Cursor(StandardCursorType.Hand);
        CardPreviewCursor = new Cursor(StandardCursorType.Hand);
        GomokuPendingBrush = new SolidColorBrush(Color.Parse("#35BFE8"));
        GomokuPlayingBrush = new SolidColorBrush(Color.Parse("#42C990"));
        GomokuFinishedBrush = new SolidColorBrush(Color.Parse("#74848C"));
        GomokuUnknownBrush = new SolidColorBrush(Color.Parse("#DAA44D"));
        JumpHighlightBrushValue = new SolidColorBrush(Color.Parse("#FFF1B8"));
        JumpHighlightBorderBrushValue = new SolidColorBrush(Color.Parse("#F5C542"));
        OwnerRoleBadgeBrush = new SolidColorBrush(Color.Parse("#24FF9500"));
        OwnerRoleTextBrush = new SolidColorBrush(Color.Parse("#FF9500"));
        AdminRoleBadgeBrush = new SolidColorBrush(Color.Parse("#24007AFF"));
        AdminRoleTextBrush = new SolidColorBrush(Color.Parse("#007AFF"));
        MemberRoleBadgeBrush = new SolidColorBrush(Color.Parse("#2430B0C7"));
        MemberRoleTextBrush = new SolidColorBrush(Color.Parse("#30B0C7"));
    }

    /// <summary>
    /// Always holds a value between 0 and 1.
    /// </summary>
    public double UploadProgress
    {
        get => _uploadProgress;
        private set
        {
            // Out-of-range input is clamped rather than rejected: 1.3 is stored as 1 and -0.2 as
            // 0.
            var normalized = Math.Clamp(value, 0, 1);
            // SetProperty returns false when the clamped value equals the stored one. In that case
            // the text notification is skipped, because the percentage cannot have changed.
            if (SetProperty(ref _uploadProgress, normalized))
            {
                OnPropertyChanged(nameof(UploadProgressText));
            }
        }
    }

    /// <summary>
    /// Rounds with Math.Round's default banker's rounding. 0.456 becomes Round(45.6) = 46, shown as
    /// "46%". 0.125 becomes Round(12.5) = 12, not 13. While a cancel request is pending, the text
    /// passed through L is shown instead of a percentage.
    /// </summary>
    public string UploadProgressText =>
        IsUploadCancelRequested
            ? L("取消中")
            : $"{Math.Clamp((int)Math.Round(UploadProgress * 100), 0, 100)}%";

    /// <summary>
    /// The cancel flag is cleared first, because SetUploadProgress ignores every update while it is
    /// set, and a flag left over from an earlier upload would freeze this one. The default of 0.01
    /// shows "1%" straight away instead of "0%".
    /// </summary>
    public void BeginUploadProgress(double progress = 0.01)
    {
        IsUploadCancelRequested = false;
        UploadProgress = progress;
        IsUploadPending = true;
    }

    /// <summary>
    /// Progress is dropped unless an upload is pending and not being cancelled. This stops reports
    /// that arrive late, after a finish or a cancel request, from moving the progress again.
    /// </summary>
    public void SetUploadProgress(double progress)
    {
        if (!IsUploadPending || IsUploadCancelRequested)
        {
            return;
        }

        UploadProgress = progress;
    }

    /// <summary>
    /// Sets the progress to 1 (shown as "100%") and clears both flags. After this call,
    /// SetUploadProgress does nothing until BeginUploadProgress runs again.
    /// </summary>
    public void FinishUploadProgress()
    {
        UploadProgress = 1;
        IsUploadPending = false;
        IsUploadCancelRequested = false;
    }

    /// <summary>
    /// Does nothing when no upload is pending, so calling it on a finished or never-started upload
    /// does not switch the progress text to the cancel wording.
    /// </summary>
    public void MarkUploadCancelRequested()
    {
        if (IsUploadPending)
        {
            IsUploadCancelRequested = true;
        }
    }
}
