/*
 * Holds the presentation state of one chat message bubble and, in this part, turns AI assistant
 * replies into bindable text while they stream and after they finish. Live stream snapshots
 * (ApplyAIAssistantStream) and stored payloads (InitializeAIAssistantPresentation) pass through
 * the same normalizers. NormalizeAIText cleans line endings, invisible characters and
 * think/analysis tags. SanitizeAIAnswer also strips reasoning blocks and trailing source lists,
 * and NormalizeAIReasoning rewrites tool-call blocks into one-line activity text. Each entry point
 * rebuilds Content and then calls RaiseAIAssistantPresentationChanged, so all computed AI
 * properties are re-read together. Finished answers that are too long are cut to a preview using a
 * rough width model of 38 units per visual line, and channel-comment and context-focus flags sit
 * alongside as simple bindable state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using QuadaLio.Infrastructure.Stickers;

namespace QuadaLio.ViewModels;

public sealed partial class ChatMessageItemViewModel : ViewModelBase
{
    private readonly string _currentUserId;
    private readonly Func<string, Task<StickerCatalogItem?>>? _stickerResolver;
    private bool _isVoicePlaying;
    private double _voiceProgress;
    private bool _isForwardSelected;
    private bool _isRedPacketInactive;
    private static readonly IBrush GomokuPendingBrush;
    private static readonly IBrush GomokuPlayingBrush;
    private static readonly IBrush GomokuFinishedBrush;
    private static readonly IBrush GomokuUnknownBrush;
    private static readonly IBrush JumpHighlightBrushValue;
    private static readonly IBrush JumpHighlightBorderBrushValue;
    private int _jumpHighlightVersion;
    private bool _isJumpHighlightVisible;
    private static readonly IBrush OwnerRoleBadgeBrush;
    private static readonly IBrush OwnerRoleTextBrush;
    private static readonly IBrush AdminRoleBadgeBrush;
    private static readonly IBrush AdminRoleTextBrush;
    private static readonly IBrush MemberRoleBadgeBrush;
    private static readonly IBrush MemberRoleTextBrush;
    private const double StickerMediaSize = 150;
    private const string AIAssistantDefaultAvatarUrl = "avares://QuadaLio.Presentation/Assets/AIAssistant/ai-assistant.png";
    private static readonly Geometry SystemNoticeIconGeometry;
    private static readonly Geometry PaymentNoticeIconGeometry;
    private const string DeliverySending = "sending";
    private const string DeliveryUnread = "unread";
    private const string DeliveryRead = "read";
    private EntranceState _outgoingEntrance;
    private bool _isUploadPending;
    private bool _isUploadCancelRequested;
    private double _uploadProgress;
    private bool _isAIAssistantStreamingMessage;
    private bool _isAIAssistantDeepThinking;
    private bool _isAIAssistantWebSearch;
    /// <summary>
    /// Preview limits: a finished answer longer than 4000 characters or estimated at more than 34
    /// visual lines is previewed, and the preview is cut to fit both limits; 38 is the number of
    /// width units that EstimateLineVisualCount treats as one visual line.
    /// </summary>
    private const int AIAssistantPreviewCharacterLimit = 4000;
    private const int AIAssistantPreviewVisualLineLimit = 34;
    private const double AIAssistantPreviewLineWidthUnits = 38;
    /// <summary>
    /// The think patterns are applied by SanitizeAIAnswer, the tool, function and incomplete-tool
    /// patterns by NormalizeAIReasoning, and the query pattern by BuildToolActivity, whose first
    /// capture group is read as the query text.
    /// </summary>
    private static readonly Regex ThinkBlockPattern;
    private static readonly Regex OpenThinkPattern;
    private static readonly Regex ThinkTagPattern;
    private static readonly Regex ToolBlockPattern;
    private static readonly Regex FunctionBlockPattern;
    private static readonly Regex IncompleteToolPattern;
    private static readonly Regex QueryValuePattern;
    /// <summary>
    /// Both flags feed ContextFocusOpacity and are changed only through SetContextFocusState.
    /// </summary>
    private bool _isContextFocusActive;
    private bool _isContextFocused;
    private static readonly HttpClient StickerHttpClient;
    private static readonly object FileIconCacheLock;
    private static readonly Dictionary<string, Bitmap> FileIconCache;
    private static readonly IBrush IncomingBubbleBrush;
    private static readonly IBrush OutgoingBubbleBrush;
    private static readonly IBrush IncomingTextBrush;
    private static readonly IBrush OutgoingTextBrush;
    private static readonly IBrush IncomingBorderBrush;
    private static readonly IBrush OutgoingBorderBrush;
    private static readonly IBrush IncomingTitleBrush;
    private static readonly IBrush OutgoingTitleBrush;
    private static readonly IBrush IncomingMentionBrush;
    private static readonly IBrush OutgoingMentionBrush;
    private static readonly IBrush BlueAccentBrush;
    private static readonly IBrush OrangeAccentBrush;
    private static readonly IBrush GreenAccentBrush;
    private static readonly IBrush RoseAccentBrush;
    private static readonly IBrush SlateAccentBrush;
    private static readonly IBrush IndigoAccentBrush;
    private static readonly IBrush PurpleAccentBrush;
    private static readonly IBrush AIAssistantAvatarBrush;
    private static readonly IBrush TealAccentBrush;
    private static readonly IBrush YellowAccentBrush;
    private static readonly IBrush DeliveryMutedBrush;
    private static readonly IBrush ForwardSelectedBrush;
    private static readonly IBrush ForwardUnselectedBrush;
    private static readonly IBrush ForwardSelectedBorderBrush;
    private static readonly IBrush ForwardUnselectedBorderBrush;
    private static readonly IBrush IncomingQuoteCardBrush;
    private static readonly IBrush OutgoingQuoteCardBrush;
    private static readonly IBrush IncomingQuoteBorderBrush;
    private static readonly IBrush OutgoingQuoteBorderBrush;
    private static readonly IBrush IncomingQuoteTextBrush;
    private static readonly IBrush OutgoingQuoteTextBrush;
    private static readonly IBrush RedPacketCardBrush;
    private static readonly IBrush RedPacketInactiveCardBrush;
    private static readonly IBrush RedPacketIconBrush;
    private static readonly IBrush RedPacketInactiveIconBrush;
    private static readonly IBrush RedPacketTextBrush;
    private static readonly IBrush RedPacketInactiveTextBrush;
    private static readonly IBrush RedPacketStatusBrush;
    private static readonly IBrush RedPacketInactiveStatusBrush;
    private static readonly IBrush RedPacketBrandBrush;
    private static readonly IBrush RedPacketInactiveBrandBrush;
    private static readonly IBrush RedPacketIconBackgroundBrush;
    private static readonly IBrush RedPacketInactiveIconBackgroundBrush;
    private static readonly IBrush RedPacketDividerBrush;
    private static readonly IBrush RedPacketInactiveDividerBrush;
    private static readonly IBrush TransferCardBrush;
    private static readonly IBrush TransferBorderBrush;
    private static readonly IBrush TransferPillBrush;
    private static readonly IBrush TransferPillTextBrush;
    private static readonly IBrush PdfFileBrush;
    private static readonly IBrush WordFileBrush;
    private static readonly IBrush ExcelFileBrush;
    private static readonly IBrush PowerPointFileBrush;
    private static readonly IBrush ArchiveFileBrush;
    private static readonly IBrush ImageFileBrush;
    private static readonly IBrush VideoFileBrush;
    private static readonly IBrush AudioFileBrush;
    private static readonly IBrush DefaultFileBrush;
    private static readonly Geometry DocumentFileIcon;
    private static readonly Geometry SheetFileIcon;
    private static readonly Geometry PresentationFileIcon;
    private static readonly Geometry ImageFileIcon;
    private static readonly Geometry IconFileIcon;
    private static readonly Geometry VideoFileIcon;
    private static readonly Geometry AudioFileIcon;
    private static readonly Geometry ArchiveFileIcon;
    private static readonly Geometry DiskImageFileIcon;
    private static readonly Geometry CodeFileIcon;
    private static readonly Geometry FontFileIcon;
    private static readonly Geometry DatabaseFileIcon;
    private static readonly Geometry ExecutableFileIcon;
    private static readonly Geometry EbookFileIcon;
    private static readonly Geometry TextFileIcon;
    private static readonly Geometry VectorFileIcon;
    private static readonly Geometry RawFileIcon;
    private static readonly Geometry SubtitleFileIcon;
    private static readonly Geometry WindowsFileIcon;
    private static readonly Geometry TerminalFileIcon;
    private static readonly Geometry MobileFileIcon;
    private static readonly Geometry JavaFileIcon;
    private static readonly Geometry WebFileIcon;
    private static readonly Geometry ConfigFileIcon;
    private static readonly Geometry TableFileIcon;
    private static readonly Geometry LogFileIcon;
    private static readonly Geometry Model3DFileIcon;
    private static readonly Geometry CadFileIcon;
    private static readonly Geometry LibraryFileIcon;
    private static readonly Geometry FirmwareFileIcon;
    private static readonly Geometry CertificateFileIcon;
    private static readonly Geometry OtherFileIcon;
    private static readonly Geometry UnknownFileIcon;
    private static readonly Geometry VoiceCallIcon;
    private static readonly Geometry VideoCallIcon;
    private static readonly Geometry RedPacketIcon;
    private static readonly Geometry TransferIcon;
    private static readonly Cursor MediaPreviewCursor;
    private static readonly Cursor CardPreviewCursor;

    /// <summary>
    /// True while stream chunks are arriving. It is set by ApplyAIAssistantStream, cleared by
    /// FinishAIAssistantStream, and taken from the payload's ai_transient flag on load; while it is
    /// true, the answer preview and the full-content action stay off.
    /// </summary>
    public bool IsAIAssistantStreamingMessage
    {
        get => _isAIAssistantStreamingMessage;
        private set => SetProperty(ref _isAIAssistantStreamingMessage, value);
    }

    /// <summary>
    /// Gate for every AI-specific view: each AI Show* property below includes it, so a message that
    /// fails either check shows none of the AI parts.
    /// </summary>
    public bool ShowAIAssistantContent => IsAIAssistantSender && IsStandardBubbleMessage;

    /// <summary>
    /// The reasoning section appears as soon as deep-thinking or web-search mode is on, even before
    /// any reasoning text exists, which is what lets ShowAIAssistantReasoningPlaceholder show
    /// early.
    /// </summary>
    public bool ShowAIAssistantReasoning =>
        ShowAIAssistantContent &&
        (_isAIAssistantDeepThinking || _isAIAssistantWebSearch || !string.IsNullOrWhiteSpace(_aiAssistantReasoning));

    public bool ShowAIAssistantAnswer =>
        ShowAIAssistantContent && !string.IsNullOrWhiteSpace(_aiAssistantAnswer);

    /// <summary>
    /// The bare status placeholder is used only when neither reasoning nor answer is visible, for
    /// example a turn with no modes, no text yet and a non-blank status.
    /// </summary>
    public bool ShowAIAssistantPlaceholder =>
        ShowAIAssistantContent &&
        !ShowAIAssistantReasoning &&
        !ShowAIAssistantAnswer &&
        !string.IsNullOrWhiteSpace(_aiAssistantStreamStatus);

    /// <summary>
    /// Reasoning counts as active only while streaming and before the answer has non-blank text, so
    /// the first answer chunk flips the section to complete even though the stream continues.
    /// </summary>
    public bool IsAIAssistantReasoningActive =>
        ShowAIAssistantReasoning &&
        IsAIAssistantStreamingMessage &&
        string.IsNullOrWhiteSpace(_aiAssistantAnswer);

    public bool IsAIAssistantReasoningComplete => ShowAIAssistantReasoning && !IsAIAssistantReasoningActive;

    public bool CanOpenAIAssistantReasoning => !string.IsNullOrWhiteSpace(_aiAssistantReasoning);

    public bool ShowAIAssistantReasoningPlaceholder => ShowAIAssistantReasoning && !CanOpenAIAssistantReasoning;

    public string AIAssistantReasoning => _aiAssistantReasoning;

    public string AIAssistantAnswer => _aiAssistantAnswer;

    /// <summary>
    /// Falls back to the full answer while streaming, or when the answer is within both preview
    /// limits.
    /// </summary>
    public string AIAssistantDisplayAnswer => ShouldPreviewAIAssistantAnswer
        ? BuildAIAssistantPreview(_aiAssistantAnswer)
        : _aiAssistantAnswer;

    /// <summary>
    /// No full-content link while streaming, because ShouldPreviewAIAssistantAnswer is false then
    /// and the answer is shown whole.
    /// </summary>
    public bool CanOpenAIAssistantFullContent => !IsAIAssistantStreamingMessage && ShouldPreviewAIAssistantAnswer;

    public bool ShowAIAssistantFullContentAction =>
        ShowAIAssistantAnswer && CanOpenAIAssistantFullContent;

    public string AIAssistantFullContentActionText => L("查看完整内容");

    public IReadOnlyList<AISearchSourceItemViewModel> AIAssistantSearchSources => _aiAssistantSearchSources;

    public int AIAssistantSearchSourceCount => _aiAssistantSearchSources.Count;

    public bool ShowAIAssistantSearchSources =>
        ShowAIAssistantContent && AIAssistantSearchSourceCount > 0;

    public string AIAssistantSearchSourcesActionText =>
        $"{L("查看全部")} {AIAssistantSearchSourceCount} {L("个来源")}";

    /// <summary>
    /// AI bubbles get a fixed minimum width of 430; 0 leaves every other bubble to size itself.
    /// </summary>
    public double AIAssistantBubbleMinWidth => ShowAIAssistantContent ? 430 : 0;

    public string AIAssistantPlaceholderText => _aiAssistantStreamStatus;

    public string AIAssistantReasoningTitle
    {
        get
        {
            // Deep thinking wins over web search when both flags are set. When neither is set, the
            // section can only be visible through reasoning text, and the title then falls to the
            // web-search wording.
            if (IsAIAssistantReasoningActive)
            {
                return _isAIAssistantDeepThinking ? L("正在深度思考…") : L("正在联网搜索…");
            }

            return _isAIAssistantDeepThinking ? L("已完成深度思考") : L("已完成联网搜索");
        }
    }

    public string AIAssistantReasoningHint =>
        CanOpenAIAssistantReasoning ? L("点击查看思考过程") : L("正在整理思考过程…");

    /// <summary>
    /// Takes a full snapshot of the stream so far, not a delta: every argument overwrites its
    /// field. The schema is normalized first because NormalizeAIReasoning branches on it, and a
    /// null source list becomes empty so that Count can be read.
    /// </summary>
    public void ApplyAIAssistantStream(
        string reasoning,
        string reasoningSchema,
        string content,
        string statusText,
        bool deepThinking,
        bool webSearch,
        IReadOnlyList<AISearchSourceItemViewModel>? searchSources)
    {
        _aiAssistantReasoningSchema = NormalizeAIText(reasoningSchema).Trim();
        _aiAssistantReasoning = NormalizeAIReasoning(reasoning, _aiAssistantReasoningSchema);
        _aiAssistantAnswer = SanitizeAIAnswer(content);
        _aiAssistantStreamStatus = NormalizeAIText(statusText).Trim();
        _isAIAssistantDeepThinking = deepThinking;
        _isAIAssistantWebSearch = webSearch;
        _aiAssistantSearchSources = searchSources ?? Array.Empty<AISearchSourceItemViewModel>();
        IsAIAssistantStreamingMessage = true;
        // Until the answer has non-blank text, the bubble body shows the status line instead.
        Content = string.IsNullOrWhiteSpace(_aiAssistantAnswer)
            ? _aiAssistantStreamStatus
            : _aiAssistantAnswer;
        // RawContent is re-serialized with ai_transient = true under the same keys
        // InitializeAIAssistantPresentation reads, so the snapshot can be reloaded in the
        // streaming state. ai_reasoning_active is evaluated after the streaming flag is set above,
        // so it reflects the streaming state.
        RawContent = JsonSerializer.Serialize(new
        {
            content = Content,
            mime_type = "markdown",
            ai_transient = true,
            ai_status = _aiAssistantStreamStatus,
            ai_reasoning = _aiAssistantReasoning,
            ai_reasoning_schema = _aiAssistantReasoningSchema,
            ai_answer = _aiAssistantAnswer,
            ai_deep_thinking = _isAIAssistantDeepThinking,
            ai_web_search = _isAIAssistantWebSearch,
            ai_search_sources = _aiAssistantSearchSources,
            ai_source_count = _aiAssistantSearchSources.Count,
            ai_reasoning_active = IsAIAssistantReasoningActive,
        });
        RaiseAIAssistantPresentationChanged();
    }

    /// <summary>
    /// Only clears the streaming flag; the answer, reasoning and RawContent stay as the last
    /// snapshot. Clearing the flag is what enables the preview and full-content action for long
    /// answers and marks the reasoning complete.
    /// </summary>
    public void FinishAIAssistantStream()
    {
        IsAIAssistantStreamingMessage = false;
        RaiseAIAssistantPresentationChanged();
    }

    /// <summary>
    /// Rebuilds the AI state from a stored payload. It returns at once for messages that show no AI
    /// content, leaving every AI field untouched.
    /// </summary>
    private void InitializeAIAssistantPresentation(MessagePayload payload)
    {
        if (!ShowAIAssistantContent) return;

        var transient = payload.Bool("ai_transient");
        _aiAssistantReasoningSchema = NormalizeAIText(payload.Text("ai_reasoning_schema")).Trim();
        _aiAssistantReasoning = NormalizeAIReasoning(payload.Text("ai_reasoning"), _aiAssistantReasoningSchema);
        _aiAssistantAnswer = SanitizeAIAnswer(payload.Text("ai_answer"));
        _aiAssistantStreamStatus = NormalizeAIText(payload.Text("ai_status")).Trim();
        // Any non-blank reasoning marks the turn as deep thinking, so the reasoning title uses the
        // deep-thinking wording even when the flag is absent from the payload.
        _isAIAssistantDeepThinking = payload.Bool("ai_deep_thinking") ||
                                     !string.IsNullOrWhiteSpace(_aiAssistantReasoning);
        _isAIAssistantWebSearch = payload.Bool("ai_web_search");
        // When the key is absent the sources keep their current value, and the Markdown fallback
        // below may then fill them.
        if (payload.TryProperty("ai_search_sources", out var sources))
        {
            _aiAssistantSearchSources = AISearchSourceItemViewModel.Parse(sources);
        }

        IsAIAssistantStreamingMessage = transient;
        // A finished message without ai_answer uses its body as the answer. A transient one leaves
        // the answer empty so that the status shows instead.
        if (string.IsNullOrWhiteSpace(_aiAssistantAnswer) && !transient)
        {
            _aiAssistantAnswer = SanitizeAIAnswer(Content);
        }

        // Sources still empty at this point are parsed from the body text, so messages that keep
        // their sources only in the Markdown still get a source list.
        if (_aiAssistantSearchSources.Count == 0)
        {
            _aiAssistantSearchSources = AISearchSourceItemViewModel.ParseLegacyMarkdown(Content);
        }

        // For a transient message that has no status, the cleaned body text becomes the status
        // line.
        if (string.IsNullOrWhiteSpace(_aiAssistantStreamStatus) && transient)
        {
            _aiAssistantStreamStatus = NormalizeAIText(Content).Trim();
        }

        Content = string.IsNullOrWhiteSpace(_aiAssistantAnswer)
            ? _aiAssistantStreamStatus
            : _aiAssistantAnswer;
        RaiseAIAssistantPresentationChanged();
    }

    /// <summary>
    /// The AI-derived properties are computed getters with no notifications of their own, so each
    /// one must be raised here; a new AI-derived property left out of this list would show a stale
    /// value.
    /// </summary>
    private void RaiseAIAssistantPresentationChanged()
    {
        OnPropertyChanged(nameof(Content));
        OnPropertyChanged(nameof(RawContent));
        OnPropertyChanged(nameof(ShowAIAssistantContent));
        OnPropertyChanged(nameof(ShowSelectableContent));
        OnPropertyChanged(nameof(ShowEmojiContent));
        OnPropertyChanged(nameof(ShowAIAssistantReasoning));
        OnPropertyChanged(nameof(ShowAIAssistantAnswer));
        OnPropertyChanged(nameof(ShowAIAssistantPlaceholder));
        OnPropertyChanged(nameof(IsAIAssistantReasoningActive));
        OnPropertyChanged(nameof(IsAIAssistantReasoningComplete));
        OnPropertyChanged(nameof(CanOpenAIAssistantReasoning));
        OnPropertyChanged(nameof(ShowAIAssistantReasoningPlaceholder));
        OnPropertyChanged(nameof(AIAssistantReasoning));
        OnPropertyChanged(nameof(AIAssistantAnswer));
        OnPropertyChanged(nameof(AIAssistantDisplayAnswer));
        OnPropertyChanged(nameof(CanOpenAIAssistantFullContent));
        OnPropertyChanged(nameof(ShowAIAssistantFullContentAction));
        OnPropertyChanged(nameof(AIAssistantFullContentActionText));
        OnPropertyChanged(nameof(AIAssistantSearchSources));
        OnPropertyChanged(nameof(AIAssistantSearchSourceCount));
        OnPropertyChanged(nameof(ShowAIAssistantSearchSources));
        OnPropertyChanged(nameof(AIAssistantSearchSourcesActionText));
        OnPropertyChanged(nameof(AIAssistantBubbleMinWidth));
        OnPropertyChanged(nameof(AIAssistantPlaceholderText));
        OnPropertyChanged(nameof(AIAssistantReasoningTitle));
        OnPropertyChanged(nameof(AIAssistantReasoningHint));
    }

    /// <summary>
    /// CRLF is replaced before lone CR; the other order would turn each CRLF into two newlines.
    /// Zero-width space, non-joiner, joiner and BOM are dropped, and bare think/analysis tags are
    /// removed case-insensitively while the text between them is kept. Null or empty input gives an
    /// empty string.
    /// </summary>
    private static string NormalizeAIText(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        return value
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\r", "\n", StringComparison.Ordinal)
            .Replace("\u200B", string.Empty, StringComparison.Ordinal)
            .Replace("\u200C", string.Empty, StringComparison.Ordinal)
            .Replace("\u200D", string.Empty, StringComparison.Ordinal)
            .Replace("\uFEFF", string.Empty, StringComparison.Ordinal)
            .Replace("<think>", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("</think>", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("<analysis>", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("</analysis>", string.Empty, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Either limit alone triggers the preview. For example, 50 short lines, each estimated at 1
    /// visual line, exceed 34, so even a 600-character answer is previewed.
    /// </summary>
    private bool ShouldPreviewAIAssistantAnswer => !IsAIAssistantStreamingMessage &&
        !string.IsNullOrWhiteSpace(_aiAssistantAnswer) &&
        (_aiAssistantAnswer.Length > AIAssistantPreviewCharacterLimit ||
         EstimateVisualLineCount(_aiAssistantAnswer) > AIAssistantPreviewVisualLineLimit);

    private static string SanitizeAIAnswer(string? value)
    {
        var normalized = NormalizeAIText(value);
        // Decoding runs after NormalizeAIText, so tags written as HTML entities are missed by its
        // literal replacements but are present as real tags for the regex passes that follow.
        normalized = WebUtility.HtmlDecode(normalized);
        normalized = ThinkBlockPattern.Replace(normalized, string.Empty);
        normalized = OpenThinkPattern.Replace(normalized, string.Empty);
        normalized = ThinkTagPattern.Replace(normalized, string.Empty);

        // Single pass over the lines. A web-search-sources heading ends the answer outright. A
        // metadata heading, such as a keyword or reference list, starts a skipped run that
        // continues through blank lines and link-like lines and ends at the first other line,
        // which is kept.
        var lines = normalized.Split('\n');
        var kept = new List<string>(lines.Length);
        var inSourceMetadata = false;
        foreach (var rawLine in lines)
        {
            var trimmed = rawLine.Trim();
            var heading = trimmed.TrimStart('#').Trim();
            if (string.Equals(heading, "联网搜索来源", StringComparison.OrdinalIgnoreCase))
            {
                while (kept.Count > 0 && string.IsNullOrWhiteSpace(kept[^1])) kept.RemoveAt(kept.Count - 1);
                if (kept.Count > 0 && kept[^1].Trim() == "---") kept.RemoveAt(kept.Count - 1);
                break;
            }

            if (IsSourceMetadataLine(trimmed))
            {
                inSourceMetadata = true;
                continue;
            }
            if (inSourceMetadata && (string.IsNullOrWhiteSpace(trimmed) || IsSourceReferenceLine(trimmed))) continue;
            inSourceMetadata = false;
            kept.Add(rawLine);
        }

        return CompactBlankLines(string.Join('\n', kept));
    }

    /// <summary>
    /// For the display_v2 schema the text is used as it is and only blank lines are compacted. Any
    /// other schema, including empty or null, gets tool and function blocks rewritten to activity
    /// lines, and the incomplete-tool pattern runs last, after the complete blocks have already
    /// been replaced.
    /// </summary>
    private static string NormalizeAIReasoning(string? value, string? schema = null)
    {
        var normalized = WebUtility.HtmlDecode(NormalizeAIText(value));

        if (string.Equals(schema?.Trim(), "display_v2", StringComparison.OrdinalIgnoreCase))
        {
            return CompactBlankLines(normalized);
        }

        normalized = ToolBlockPattern.Replace(normalized, match => BuildToolActivity(match.Value));
        normalized = FunctionBlockPattern.Replace(normalized, match => BuildToolActivity(match.Value));
        normalized = IncompleteToolPattern.Replace(normalized, match => BuildToolActivity(match.Value));
        return CompactBlankLines(normalized);
    }

    /// <summary>
    /// The block is lower-cased once and checked by ordinal substring for search tool names; any
    /// block without one becomes a generic tool-call line. For search, up to 3 non-blank query
    /// values are kept after case-insensitive de-duplication and joined with '、', and values
    /// containing web_search or queries are dropped. For example, the queries 'a', 'A', 'b' give
    /// 'a、b'.
    /// </summary>
    private static string BuildToolActivity(string block)
    {
        var lowered = block.ToLowerInvariant();
        var isSearch = lowered.Contains("web_search", StringComparison.Ordinal) ||
                       lowered.Contains("web-search", StringComparison.Ordinal) ||
                       lowered.Contains("web.search", StringComparison.Ordinal) ||
                       lowered.Contains("browser.search", StringComparison.Ordinal) ||
                       lowered.Contains("browser_search", StringComparison.Ordinal) ||
                       lowered.Contains("search_web", StringComparison.Ordinal) ||
                       lowered.Contains("builtin_search", StringComparison.Ordinal) ||
                       lowered.Contains("function=search", StringComparison.Ordinal);
        if (!isSearch) return "正在调用工具核对信息";

        var queries = QueryValuePattern.Matches(block)
            .Select(match => match.Groups[1].Value.Trim())
            .Where(query => !string.IsNullOrWhiteSpace(query) &&
                            !query.Contains("web_search", StringComparison.OrdinalIgnoreCase) &&
                            !query.Contains("queries", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(3)
            .ToArray();
        return queries.Length == 0 ? "正在浏览相关网页" : "正在浏览：" + string.Join("、", queries);
    }

    /// <summary>
    /// Prefix match after stripping leading '#', so a line counts both when it is written as a
    /// Markdown heading and when it is written as a label followed by text.
    /// </summary>
    private static bool IsSourceMetadataLine(string value)
    {
        var heading = value.TrimStart('#').Trim();
        return heading.StartsWith("检索关键词", StringComparison.OrdinalIgnoreCase) ||
               heading.StartsWith("搜索关键词", StringComparison.OrdinalIgnoreCase) ||
               heading.StartsWith("主要参考文献", StringComparison.OrdinalIgnoreCase) ||
               heading.StartsWith("参考文献", StringComparison.OrdinalIgnoreCase) ||
               heading.StartsWith("参考来源", StringComparison.OrdinalIgnoreCase) ||
               heading.StartsWith("主要来源", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSourceReferenceLine(string value)
    {
        var line = value.TrimStart('-', '*', '+', ' ');
        return line.StartsWith("[ref_", StringComparison.OrdinalIgnoreCase) ||
               line.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
               line.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
               line.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ||
               line.StartsWith("已检索", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The text is trimmed first and previousBlank starts true, so no leading blank survives; each
    /// run of blank or whitespace-only lines becomes one empty line. Example: 'a\n\n  \nb' becomes
    /// 'a\n\nb'.
    /// </summary>
    private static string CompactBlankLines(string value)
    {
        var output = new List<string>();
        var previousBlank = true;
        foreach (var line in value.Trim().Split('\n'))
        {
            var blank = string.IsNullOrWhiteSpace(line);
            if (blank && previousBlank) continue;
            output.Add(blank ? string.Empty : line);
            previousBlank = blank;
        }
        return string.Join('\n', output).Trim();
    }

    /// <summary>
    /// Copies whole lines while both budgets last. The first line that would overrun the visual
    /// budget is cut by width units, and one that would overrun the character budget is cut by
    /// length; copying stops after either cut.
    /// </summary>
    private static string BuildAIAssistantPreview(string answer)
    {
        var preview = new StringBuilder(Math.Min(answer.Length, AIAssistantPreviewCharacterLimit));
        var estimatedLines = 0;
        var lines = answer.Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            var lineEstimate = EstimateLineVisualCount(line);
            var remainingLines = AIAssistantPreviewVisualLineLimit - estimatedLines;
            var remainingCharacters = AIAssistantPreviewCharacterLimit - preview.Length;
            if (remainingLines <= 0 || remainingCharacters <= 0) break;

            // Example: with 30 visual lines used, 4 remain, so the line gets 4 × 38 = 152 units,
            // which is 271 ASCII letters at 0.56 each.
            if (lineEstimate > remainingLines)
            {
                var unitBudget = remainingLines * AIAssistantPreviewLineWidthUnits;
                var partial = TakeVisualPrefix(line, unitBudget, remainingCharacters);
                preview.Append(partial);
                break;
            }

            if (line.Length > remainingCharacters)
            {
                preview.Append(line[..SafePrefixLength(line, remainingCharacters)]);
                break;
            }

            preview.Append(line);
            estimatedLines += lineEstimate;
            // The newline separator counts toward the character budget through preview.Length but
            // not toward the visual-line budget.
            if (index < lines.Length - 1 && preview.Length < AIAssistantPreviewCharacterLimit)
            {
                preview.Append('\n');
            }
        }

        var output = preview.ToString().TrimEnd();
        // An odd count of a fence marker means the cut left a code block open, so a closing marker
        // is appended; otherwise the ellipsis would render inside the code block.
        foreach (var fenceMarker in new[] { "```", "~~~" })
        {
            if (Regex.Matches(output, Regex.Escape(fenceMarker), RegexOptions.CultureInvariant).Count % 2 > 0)
            {
                output += "\n" + fenceMarker;
            }
        }

        return output.TrimEnd() + "\n\n…";
    }

    private static int EstimateVisualLineCount(string value) =>
        value.Split('\n').Sum(EstimateLineVisualCount);

    /// <summary>
    /// An empty line still counts as one line; otherwise the width units are divided by 38 and
    /// rounded up, with a minimum of 1. Example: 100 CJK characters are 100 units, and ceil(2.63)
    /// gives 3 lines.
    /// </summary>
    private static int EstimateLineVisualCount(string line)
    {
        if (line.Length == 0) return 1;
        var units = line.Sum(CharacterWidthUnits);
        return Math.Max(1, (int)Math.Ceiling(units / AIAssistantPreviewLineWidthUnits));
    }

    /// <summary>
    /// Stops before the character that would exceed the unit budget, or at the character budget.
    /// The length &gt; 0 check always admits the first character, so even a tiny unit budget yields
    /// one.
    /// </summary>
    private static string TakeVisualPrefix(string line, double unitBudget, int characterBudget)
    {
        var units = 0d;
        var length = 0;
        while (length < line.Length && length < characterBudget)
        {
            var next = CharacterWidthUnits(line[length]);
            if (length > 0 && units + next > unitBudget) break;
            units += next;
            length++;
        }
        return line[..SafePrefixLength(line, Math.Max(0, length))];
    }

    /// <summary>
    /// Clamps the length to the string, then steps back by one if the cut would fall between a high
    /// and a low surrogate, so a pair is never split.
    /// </summary>
    private static int SafePrefixLength(string value, int requestedLength)
    {
        var length = Math.Clamp(requestedLength, 0, value.Length);
        if (length > 0 && length < value.Length &&
            char.IsHighSurrogate(value[length - 1]) &&
            char.IsLowSurrogate(value[length]))
        {
            length--;
        }
        return length;
    }

    /// <summary>
    /// Widths are relative to one wide character. Non-ASCII is tested before punctuation, so CJK
    /// punctuation and each half of a surrogate pair count as 1. Example: 'ab, c' is 0.56 + 0.56 +
    /// 0.45 + 0.35 + 0.56 = 2.48 units.
    /// </summary>
    private static double CharacterWidthUnits(char character)
    {
        if (character == '\t') return 2;
        if (char.IsWhiteSpace(character)) return 0.35;
        if (character > 127) return 1;
        if (char.IsPunctuation(character)) return 0.45;
        return 0.56;
    }

    public bool ShowChannelComments { get; private set; }

    public ICommand? OpenChannelCommentsCommand { get; private set; }

    /// <summary>
    /// The count is used as given text. Only the exact string "0" selects the plain label, and
    /// anything else, including an empty string, is shown with the count. The properties have plain
    /// setters, so their change notifications are raised here by hand.
    /// </summary>
    public void ConfigureChannelComments(
        bool enabled,
        string count,
        ICommand command)
    {
        ShowChannelComments = enabled;
        ChannelCommentsTitle = count == "0" ? "留言" : $"{count} 条评论";
        OpenChannelCommentsCommand = command;
        OnPropertyChanged(nameof(ChannelCommentsTitle));
        OnPropertyChanged(nameof(ShowChannelComments));
        OnPropertyChanged(nameof(OpenChannelCommentsCommand));
    }

    public bool IsContextFocusActive
    {
        get => _isContextFocusActive;
        private set
        {
            // Opacity is computed from both flags, so it is re-announced whenever either flag
            // really changes.
            if (SetProperty(ref _isContextFocusActive, value))
                OnPropertyChanged(nameof(ContextFocusOpacity));
        }
    }

    public bool IsContextFocused
    {
        get => _isContextFocused;
        private set
        {
            if (SetProperty(ref _isContextFocused, value))
                OnPropertyChanged(nameof(ContextFocusOpacity));
        }
    }

    /// <summary>
    /// While focus mode is active, every message except the focused one is dimmed to 0.24;
    /// otherwise all messages show at full opacity.
    /// </summary>
    public double ContextFocusOpacity => IsContextFocusActive && !IsContextFocused ? 0.24 : 1;

    /// <summary>
    /// Focused is forced to false when focus mode is off, so leaving focus mode also clears the
    /// focused flag.
    /// </summary>
    public void SetContextFocusState(bool isActive, bool isFocused)
    {
        IsContextFocusActive = isActive;
        IsContextFocused = isActive && isFocused;
    }
}
