using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Media;

namespace QuadaLio.ViewModels;

/// <summary>
/// The assistant's side drawer (its introduction, its details and the web sources of an answer)
/// and the event helpers of the assistant stream: request options, reasoning schema, search
/// sources, the clear event and the rendering of the user's prompt.
/// </summary>
public sealed partial class ShellViewModel
{
    public RelayCommand CloseAIAssistantDrawerCommand { get; private set; } = null!;

    public RelayCommand OpenAIAssistantDetailDrawerCommand { get; private set; } = null!;

    public RelayCommand OpenAIAssistantSourceCommand { get; private set; } = null!;

    public RelayCommand OpenAIAssistantSourcesCommand { get; private set; } = null!;

    /// <summary>
    /// Follows the host flag, so the drawer stays on screen while it slides shut.
    /// </summary>
    public bool IsAIAssistantDrawerVisible => _isAIAssistantDrawerHostVisible && IsAIAssistantConversation;

    public bool IsAIAssistantDrawerOpen => _isAIAssistantDrawerOpen;

    public double AIAssistantDrawerOffset
    {
        get => _aiAssistantDrawerOffset;
        private set => SetProperty(ref _aiAssistantDrawerOffset, value);
    }

    public double AIAssistantDrawerOverlayOpacity
    {
        get => _aiAssistantDrawerOverlayOpacity;
        private set
        {
            if (SetProperty(ref _aiAssistantDrawerOverlayOpacity, value))
            {
                OnPropertyChanged(nameof(ChatDrawerModalOverlayOpacity));
            }
        }
    }

    /// <summary>
    /// "Welcome" (introduction and suggestions), "Detail" (the assistant's profile and
    /// capabilities) or "Sources" (the web sources of one answer).
    /// </summary>
    public string AIAssistantDrawerMode => _aiAssistantDrawerMode;

    public bool IsAIAssistantDrawerWelcomeMode => _aiAssistantDrawerMode == "Welcome";

    public bool IsAIAssistantDrawerDetailMode => _aiAssistantDrawerMode == "Detail";

    public bool IsAIAssistantDrawerSourcesMode => _aiAssistantDrawerMode == "Sources";

    public string AIAssistantDrawerTitle => _aiAssistantDrawerMode switch
    {
        "Detail" => T("AI智能助手"),
        "Sources" => T("参考来源"),
        _ => T("欢迎使用AI智能助手"),
    };

    /// <summary>
    /// The answer whose sources the drawer shows; otherwise the answer being streamed.
    /// </summary>
    public ChatMessageItemViewModel? AIAssistantDrawerMessage => _aiAssistantDrawerMessage;

    public IReadOnlyList<AISearchSourceItemViewModel> AIAssistantDrawerSources =>
        _aiAssistantDrawerMessage?.AIAssistantSearchSources is { Count: > 0 } sources
            ? sources
            : _aiAssistantSearchSources;

    public bool HasAIAssistantDrawerSources => AIAssistantDrawerSources.Count > 0;

    private void InitializeAIAssistantDrawer()
    {
        CloseAIAssistantDrawerCommand = new RelayCommand(CloseAIAssistantDrawer);
        OpenAIAssistantDetailDrawerCommand = new RelayCommand(OpenAIAssistantDetailDrawer, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        OpenAIAssistantSourceCommand = new RelayCommand(OpenAIAssistantSource);
        // The sources of the latest answer that has any (or of the answer being streamed).
        OpenAIAssistantSourcesCommand = new RelayCommand(() => OpenAIAssistantSourcesDrawer(Messages.LastOrDefault(message => message.AIAssistantSearchSourceCount > 0)));
    }

    private void OpenAIAssistantDetailDrawer()
    {
        OpenAIAssistantDrawer("Detail", null);
    }

    /// <summary>
    /// Shows the web sources of an answer bubble in the drawer.
    /// </summary>
    private void OpenAIAssistantSourcesDrawer(ChatMessageItemViewModel? message)
    {
        OpenAIAssistantDrawer("Sources", message);
    }

    private async void OpenAIAssistantDrawer(string mode, ChatMessageItemViewModel? message)
    {
        if (!IsAIAssistantConversation)
        {
            return;
        }

        _aiAssistantDrawerMode = mode;
        _aiAssistantDrawerMessage = message;
        RaiseAIAssistantDrawerContentChanged();
        _isAIAssistantDrawerHostVisible = true;
        _isAIAssistantDrawerOpen = true;
        OnPropertyChanged(nameof(IsAIAssistantDrawerVisible));
        OnPropertyChanged(nameof(IsAIAssistantDrawerOpen));
        OnPropertyChanged(nameof(IsChatDrawerModalVisible));
        AIAssistantDrawerOffset = AIAssistantDrawerWidth;
        // One yield lets the host appear off-screen first, so the offset change animates.
        await Task.Yield();
        if (!_isAIAssistantDrawerOpen)
        {
            return;
        }

        AIAssistantDrawerOffset = 0;
        AIAssistantDrawerOverlayOpacity = 1;
    }

    private async void CloseAIAssistantDrawer()
    {
        if (!_isAIAssistantDrawerHostVisible)
        {
            return;
        }

        _isAIAssistantDrawerOpen = false;
        OnPropertyChanged(nameof(IsAIAssistantDrawerOpen));
        AIAssistantDrawerOffset = AIAssistantDrawerWidth;
        AIAssistantDrawerOverlayOpacity = 0;
        await Task.Delay(PeerDetailDrawerAnimationDuration);
        // Reopened while sliding out: the new opening owns the host.
        if (_isAIAssistantDrawerOpen)
        {
            return;
        }

        _isAIAssistantDrawerHostVisible = false;
        _aiAssistantDrawerMode = "Welcome";
        _aiAssistantDrawerMessage = null;
        OnPropertyChanged(nameof(IsAIAssistantDrawerVisible));
        OnPropertyChanged(nameof(IsChatDrawerModalVisible));
        RaiseAIAssistantDrawerContentChanged();
    }

    private void OpenAIAssistantSource(object? parameter)
    {
        var url = parameter switch
        {
            AISearchSourceItemViewModel source => source.Url,
            string text => text,
            _ => string.Empty,
        };
        if (string.IsNullOrWhiteSpace(url) || !ExternalLinkService.Open(url))
        {
            _showToast(T("无法打开链接"));
        }
    }

    /// <summary>
    /// Everything the drawer shows is computed from assistant state, so it is raised whenever
    /// that state changes.
    /// </summary>
    private void RaiseAIAssistantDrawerContentChanged()
    {
        OnPropertyChanged(nameof(IsAIAssistantDrawerVisible));
        OnPropertyChanged(nameof(AIAssistantDrawerMode));
        OnPropertyChanged(nameof(IsAIAssistantDrawerWelcomeMode));
        OnPropertyChanged(nameof(IsAIAssistantDrawerDetailMode));
        OnPropertyChanged(nameof(IsAIAssistantDrawerSourcesMode));
        OnPropertyChanged(nameof(AIAssistantDrawerTitle));
        OnPropertyChanged(nameof(AIAssistantDrawerMessage));
        OnPropertyChanged(nameof(AIAssistantDrawerSources));
        OnPropertyChanged(nameof(HasAIAssistantDrawerSources));
        OnPropertyChanged(nameof(IsChatDrawerModalVisible));
        OnPropertyChanged(nameof(ChatDrawerModalOverlayOpacity));
    }

    /// <summary>
    /// The options the server actually applies to the request (it may turn off what it does not
    /// support); fields the event does not carry keep their value.
    /// </summary>
    private void ApplyAIAssistantOptionState(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        if (payload.TryGetProperty("deep_thinking", out var deepThinking) && deepThinking.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            _aiAssistantDeepThinking = deepThinking.GetBoolean();
        }

        if (payload.TryGetProperty("web_search", out var webSearch) && webSearch.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            _aiAssistantWebSearch = webSearch.GetBoolean();
        }

        SaveAIAssistantState();
    }

    /// <summary>
    /// The reasoning schema tells the bubble how the reasoning text is structured; an event
    /// without one keeps the schema already known for the request.
    /// </summary>
    private void ApplyAIAssistantReasoningSchema(JsonElement payload)
    {
        var schema = ReadAIAssistantString(payload, "reasoning_schema").Trim();
        if (!string.IsNullOrWhiteSpace(schema))
        {
            _aiAssistantReasoningSchema = schema;
        }
    }

    /// <summary>
    /// Web search sources replace the ones shown for the request when the event lists any.
    /// </summary>
    private void ApplyAIAssistantSearchSources(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (var name in new[] { "search_sources", "sources", "ai_search_sources" })
        {
            if (payload.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.Array or JsonValueKind.String)
            {
                var sources = AISearchSourceItemViewModel.Parse(value);
                if (sources.Count > 0)
                {
                    _aiAssistantSearchSources = sources;
                }

                return;
            }
        }
    }

    /// <summary>
    /// The assistant history was cleared (from this device or another): a running answer is
    /// dropped, and the clear point removes the cleared messages from the view and the local store
    /// through the clear store. Without a clear point the open assistant chat is emptied and
    /// reloaded.
    /// </summary>
    private void ApplyAIAssistantCleared(JsonElement payload)
    {
        _isAIAssistantClearInFlight = false;
        if (payload.TryGetProperty("ok", out _) && !ReadAIAssistantBool(payload, "ok"))
        {
            var message = ReadAIAssistantString(payload, "message");
            _showToast(string.IsNullOrWhiteSpace(message) ? T("清空失败，请稍后重试") : message);
            return;
        }

        ClearAIAssistantRequest(removeTransient: true);
        var assistant = Conversations.FirstOrDefault(conversation => conversation.IsAIAssistant);
        if (payload.TryGetProperty("clear_seq", out _))
        {
            ConversationClearStore.ApplyPayload(_session, payload, 1, assistant?.TargetId ?? "10004");
        }
        else if (IsAIAssistantConversation && SelectedConversation is { } conversation)
        {
            ResetMessageItemsForConversation();
            LoadMessagesAsync(conversation);
        }

        if (assistant is not null)
        {
            assistant.ApplySessionSnapshot(string.Empty, assistant.Time, assistant.LatestTimestamp, 0, string.Empty, assistant.LatestSeq);
            RefreshConversationState();
        }

        PrepareAIAssistantSuggestions(randomize: true);
        RaiseAIAssistantStateChanged();
    }

    private bool IsAIAssistantPromptAlreadyRendered()
    {
        var promptId = _aiAssistantPromptMessageId;
        return !string.IsNullOrWhiteSpace(promptId)
            && Messages.Any(message => string.Equals(message.MessageId, promptId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Once the user's prompt shows in the assistant chat, the streaming answer may appear under
    /// it. The prompt is recognised by the id the server announced, or, before that id is known,
    /// as the user's own message in the assistant chat during a request.
    /// </summary>
    private void HandleAIAssistantPromptMessageRendered(HistoryMessageItem message)
    {
        if (!_aiAssistantGenerating
            || _aiAssistantPromptMessageRendered
            || !IsAIAssistantConversation
            || !IsOwnMessage(message))
        {
            return;
        }

        var promptId = _aiAssistantPromptMessageId;
        if (!string.IsNullOrWhiteSpace(promptId)
            && !string.Equals(message.MessageId, promptId, StringComparison.Ordinal))
        {
            return;
        }

        _aiAssistantPromptMessageRendered = true;
        EnsureAIAssistantTransientMessageVisible();
        UpdateAIAssistantTransientMessage();
    }
}
