/*
 * Runs the AI assistant chat inside the shell view model. It restores per-user request state,
 * builds the assistant commands and sends prompts and control calls through the TCP message
 * client. Server events arrive on a client callback, are posted to the UI thread and are matched
 * against the active request id. Matched events update the accumulated reasoning, content, search
 * sources and status text. While a request is active, a transient streaming message is kept in
 * Messages and refreshed on each event; completion, cancellation, error or a persisted assistant
 * reply clears the request and removes it. State changes are saved to the state store so a restart
 * can resume through a sync call, and RaiseAIAssistantStateChanged refreshes the computed bindings
 * and command states.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;
using QuadaLio.Infrastructure.AI;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel
{
    /// <summary>
    /// Prompt pool for the empty-conversation suggestions; PrepareAIAssistantSuggestions passes
    /// each entry through T and shows a random four of them.
    /// </summary>
    private static readonly string[] AIAssistantSuggestionPool =
    [
        "该用哪种类型的美白护肤品？",
        "口罩出现压痕，用什么方法去除口罩印记？",
        "皮肤干燥瘙痒抹护手霜有用吗？",
        "美白护肤品用哪种类型的？",
        "哪些护肤品的香型让人感觉挺清新?",
        "眼部护理注意事项",
        "护肤品祛痘是产品本身的祛痘还是清洗之类的引起其他的闭口儿",
        "需要注意什么皮肤科疾病吗？",
        "基础护肤会使用哪些护肤品和化妆品呢？",
        "怎么选防晒霜。多强才是合适的？",
        "去医院挂号看痘痘一般要挂什么科?",
        "如何预防皮肤病？需注意哪些事项？"
    ];

    /// <summary>
    /// These commands are assigned in InitializeAIAssistant, so that method must run before any
    /// binding or call uses them; the null-conditional calls in the raise methods tolerate the gap.
    /// </summary>
    public AsyncRelayCommand StopAIAssistantCommand { get; private set; } = null!;
    public RelayCommand SendAIAssistantSuggestionCommand { get; private set; } = null!;
    public RelayCommand OpenAIAssistantConversationCommand { get; private set; } = null!;
    /// <summary>
    /// Holds the suggestions currently shown; only PrepareAIAssistantSuggestions fills it, and it
    /// is cleared there or when the feature is turned off.
    /// </summary>
    public ObservableCollection<string> AIAssistantSuggestions { get; } = [];

    public bool IsAIAssistantPageVisible => SelectedMenuItem?.Id == AIAssistantMenuId;
    public bool IsAIAssistantConversation => SelectedConversation?.IsAIAssistant == true;
    public bool IsAIAssistantControlBarVisible => IsAIAssistantConversation;
    /// <summary>
    /// Suggestions show only for an empty, fully loaded assistant conversation with no request
    /// running, and only after PrepareAIAssistantSuggestions has set the ready flag; because this
    /// is computed, each input change must be followed by RaiseAIAssistantSuggestionStateChanged or
    /// RaiseAIAssistantStateChanged.
    /// </summary>
    public bool IsAIAssistantSuggestionsVisible =>
        _aiAssistantSuggestionsReady
        && IsAIAssistantConversation
        && _aiAssistantEnabled
        && !_aiAssistantGenerating
        && !IsMessageLoading
        && Messages.Count == 0
        && AIAssistantSuggestions.Count > 0;
    /// <summary>
    /// The assistant conversation replaces the normal composer toolbar with its own control bar.
    /// </summary>
    public bool IsStandardComposerToolbarVisible => !IsAIAssistantConversation;
    public bool IsAIAssistantGenerating => _aiAssistantGenerating;
    public bool IsAIAssistantStopVisible => IsAIAssistantConversation && IsAIAssistantGenerating;
    public bool IsAIAssistantFeatureEnabled => _aiAssistantEnabled;
    public bool IsAIAssistantConversationEntryVisible => _aiAssistantEnabled;
    public string AIAssistantConversationEntryTitle => T("AI智能助手");
    /// <summary>
    /// The optional toggles need both an assistant conversation and server-reported support, and
    /// ApplyAIAssistantCapabilities grants support only in available cloud mode.
    /// </summary>
    public bool IsAIAssistantDeepThinkingAvailable => IsAIAssistantConversation && _aiAssistantSupportsDeepThinking;
    public bool IsAIAssistantWebSearchAvailable => IsAIAssistantConversation && _aiAssistantSupportsWebSearch;
    public bool IsAIAssistantOptionalControlsVisible => IsAIAssistantDeepThinkingAvailable || IsAIAssistantWebSearchAvailable;
    /// <summary>
    /// Cases are checked in order: unresolved capabilities first, then local mode, then both
    /// options, deep thinking only and web search only, falling back to a generic label; for
    /// example, cloud mode that supports only web search yields the web-search label.
    /// </summary>
    public string AIAssistantCapabilitySummary
    {
        get
        {
            if (!_aiAssistantCapabilitiesResolved)
            {
                return T("正在同步可用能力…");
            }
            if (string.Equals(_aiAssistantCapabilityMode, "local", StringComparison.Ordinal))
            {
                return T("本地知识库问答");
            }
            if (_aiAssistantSupportsDeepThinking && _aiAssistantSupportsWebSearch)
            {
                return T("支持深度思考与联网搜索");
            }
            if (_aiAssistantSupportsDeepThinking)
            {
                return T("支持深度思考");
            }
            if (_aiAssistantSupportsWebSearch)
            {
                return T("支持联网搜索");
            }
            return T("智能问答服务");
        }
    }

    public bool IsAIAssistantDeepThinkingEnabled
    {
        get => _aiAssistantDeepThinking;
        set
        {
            // Requesting true while the option is unsupported is coerced to false. During
            // generation the setter ignores changes so the running request keeps its options, and
            // it saves only when SetProperty reports a real change.
            value = value && _aiAssistantSupportsDeepThinking;
            if (_aiAssistantGenerating || !SetProperty(ref _aiAssistantDeepThinking, value))
            {
                return;
            }
            SaveAIAssistantState();
        }
    }

    public bool IsAIAssistantWebSearchEnabled
    {
        get => _aiAssistantWebSearch;
        set
        {
            // Same rules as the deep-thinking setter: coerced to false when unsupported, ignored
            // while generating, saved only on a change.
            value = value && _aiAssistantSupportsWebSearch;
            if (_aiAssistantGenerating || !SetProperty(ref _aiAssistantWebSearch, value))
            {
                return;
            }
            SaveAIAssistantState();
        }
    }

    public string AIAssistantStatusText => _aiAssistantStatusText;

    /// <summary>
    /// Restores the session user's active request id, toggles and last sequence. A non-blank
    /// restored id puts the view straight into generating mode with a resuming status; a later
    /// sync, triggered on connect or on selecting the conversation, then confirms or clears it.
    /// </summary>
    private void InitializeAIAssistant()
    {
        _aiAssistantStateStore = new AIAssistantStateStore();
        var persistedState = _aiAssistantStateStore.Load(_session.UserId);
        _aiAssistantRequestId = persistedState.ActiveRequestId?.Trim() ?? string.Empty;
        _aiAssistantDeepThinking = persistedState.DeepThinking;
        _aiAssistantWebSearch = persistedState.WebSearch;
        // Clamps a negative stored sequence to 0 so delta filtering starts from a valid floor.
        _aiAssistantSequence = Math.Max(0, persistedState.LastSequence);
        _aiAssistantGenerating = !string.IsNullOrWhiteSpace(_aiAssistantRequestId);
        _aiAssistantStatusText = _aiAssistantGenerating ? T("正在恢复回答…") : string.Empty;

        OpenAIAssistantConversationCommand = new RelayCommand(
            OpenAIAssistantConversation,
            () => IsAIAssistantFeatureEnabled,
            350);
        // Stop can run only while generating, and any failure of the cancel call surfaces as a
        // toast instead of escaping.
        StopAIAssistantCommand = new AsyncRelayCommand(
            StopAIAssistantAsync,
            () => IsAIAssistantGenerating,
            ex => _showToast(FormatExceptionMessage(ex)));
        // The send is fire-and-forget because SendAIAssistantSuggestionAsync catches its own
        // exceptions; CanExecute repeats the visibility check so hidden suggestions can't be sent.
        SendAIAssistantSuggestionCommand = new RelayCommand(
            parameter => _ = SendAIAssistantSuggestionAsync(parameter),
            parameter => parameter is string value
                         && !string.IsNullOrWhiteSpace(value)
                         && IsAIAssistantSuggestionsVisible);
        InitializeAIAssistantDrawer();
        // This handler is detached in DisposeAIAssistant.
        _tcpMessageClient.AIAssistantEventReceived += OnAIAssistantEventReceived;
    }

    /// <summary>
    /// A missing coordinator counts as disabled. Nothing happens unless the flag actually changes,
    /// so the teardown below runs only on an enabled-to-disabled switch. It leaves any assistant
    /// view for the message menu, closes the conversation, and drops assistant conversations, the
    /// streaming message and the suggestions.
    /// </summary>
    private void RefreshAIAssistantAvailability()
    {
        var enabled = _privateCallCoordinator?.AIAssistantEnabled == true;
        if (_aiAssistantEnabled == enabled)
        {
            return;
        }
        _aiAssistantEnabled = enabled;
        if (!enabled)
        {
            if (IsAIAssistantConversation || IsAIAssistantPageVisible)
            {
                var messageMenu = GetMessageMenuItem();
                if (messageMenu is not null)
                {
                    SelectedMenuItem = messageMenu;
                }
                CloseCurrentConversation();
            }
            RemoveAIAssistantConversations();
            RemoveAIAssistantTransientMessage();
            _aiAssistantSuggestionsReady = false;
            AIAssistantSuggestions.Clear();
        }
        RaiseAIAssistantStateChanged();
    }

    private void OpenAIAssistantConversation()
    {
        if (!_aiAssistantEnabled)
        {
            _showToast(T("AI服务暂未开放"));
            return;
        }
        // Resets the filter to all and clears the search text so the assistant conversation can be
        // listed when it is opened.
        _selectedConversationFilterId = "all";
        ApplyConversationFilterSelection();
        ConversationSearchText = string.Empty;
        RefreshConversationFilter();
        // Opens chat type 1 with peer id "10004", the same ids the transient message uses and
        // IsMessageFromAIAssistant checks.
        OpenConversationFromContact(1, "10004", "AI智能助手", string.Empty, "AI", false, false);
        HandleAIAssistantConversationSelected();
    }

    /// <summary>
    /// Returns false without sending on invalid text, a disabled feature, a request already running
    /// or a blank prompt, and true once the start call completes. State is reset and saved before
    /// the network call, so a restart during the send can resume the new id. If the call throws,
    /// the request is cleared, the prompt goes back into the composer and the exception reaches the
    /// caller.
    /// </summary>
    private async Task<bool> StartAIAssistantChatAsync(string prompt)
    {
        if (!TryValidateTextMessage(prompt))
        {
            return false;
        }

        var normalizedPrompt = prompt?.Trim() ?? string.Empty;
        if (!_aiAssistantEnabled)
        {
            _showToast(T("AI服务暂未开放"));
            return false;
        }
        if (_aiAssistantGenerating)
        {
            _showToast(T("请先停止当前回答"));
            return false;
        }
        if (string.IsNullOrWhiteSpace(normalizedPrompt))
        {
            return false;
        }
        // The id is made client-side: "ai_pc_" followed by a 32-hex-digit GUID without dashes ("N"
        // format). Events carrying any other id are dropped by ApplyAIAssistantEvent.
        _aiAssistantRequestId = $"ai_pc_{Guid.NewGuid():N}";
        _aiAssistantLocalPromptMotionPending = true;
        _aiAssistantPromptMessageId = string.Empty;
        _aiAssistantPromptMessageRendered = false;
        // Resetting to 0 lets the first delta, with sequence 1 or more, pass the filter in
        // ApplyAIAssistantDelta.
        _aiAssistantSequence = 0;
        _aiAssistantReasoning = string.Empty;
        _aiAssistantReasoningSchema = string.Empty;
        _aiAssistantContent = string.Empty;
        _aiAssistantSearchSources = Array.Empty<AISearchSourceItemViewModel>();
        _aiAssistantStatusText = T("正在准备回答…");
        _aiAssistantGenerating = true;
        SaveAIAssistantState();
        RaiseAIAssistantStateChanged();
        ComposerText = string.Empty;
        IsExpressionPanelOpen = false;

        try
        {
            await _tcpMessageClient.StartAIAssistantChatAsync(
                _session,
                _aiAssistantRequestId,
                normalizedPrompt,
                _aiAssistantDeepThinking && _aiAssistantSupportsDeepThinking,
                _aiAssistantWebSearch && _aiAssistantSupportsWebSearch,
                ShellLifetimeToken);
            return true;
        }
        catch
        {
            ClearAIAssistantRequest(removeTransient: true);
            ComposerText = normalizedPrompt;
            throw;
        }
    }

    /// <summary>
    /// Cancellation is swallowed silently; any other failure is logged and shown as a toast, so
    /// callers never see an exception.
    /// </summary>
    private async Task SendAIAssistantSuggestionAsync(object? parameter)
    {
        if (parameter is not string prompt
            || string.IsNullOrWhiteSpace(prompt)
            || !IsAIAssistantSuggestionsVisible)
        {
            return;
        }
        try
        {
            await StartAIAssistantChatAsync(prompt);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppDebugLog.Exception("ai.chat.suggestion", ex);
            _showToast(FormatExceptionMessage(ex));
        }
    }

    /// <summary>
    /// Only sends the cancel call and sets a stopping status. The state is cleared later, when
    /// "ai.chat.cancelled" or a failed or cancelled sync result arrives.
    /// </summary>
    private async Task StopAIAssistantAsync()
    {
        var requestId = _aiAssistantRequestId;
        if (string.IsNullOrWhiteSpace(requestId))
        {
            return;
        }
        _aiAssistantStatusText = T("正在停止…");
        RaiseAIAssistantStateChanged();
        await _tcpMessageClient.CancelAIAssistantChatAsync(_session, requestId, ShellLifetimeToken);
    }

    private void OnAIAssistantEventReceived(object? sender, AIAssistantEventNotification notification)
    {
        // Posting to the UI thread serializes event handling with UI work, because the handlers
        // change Messages and raise property notifications.
        Dispatcher.UIThread.Post(() => ApplyAIAssistantEvent(notification));
    }

    /// <summary>
    /// Drops everything while disabled or when the payload is not a JSON object. Clear and
    /// capability events are handled before request matching because they carry no request. Other
    /// events need a non-blank request id. With no active request, only an event that proves a live
    /// request adopts the incoming id and resets the buffers; otherwise events with a different id
    /// are ignored. Terminal cases return early because clearing already removed the streaming
    /// message and raised the state.
    /// </summary>
    private void ApplyAIAssistantEvent(AIAssistantEventNotification notification)
    {
        if (!_aiAssistantEnabled || notification.Payload.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        switch (notification.EventName)
        {
            case "ai.chat.clear.result":
            case "ai.chat.cleared":
                ApplyAIAssistantCleared(notification.Payload);
                return;
            case "ai.chat.capabilities.result":
            case "ai.chat.capabilities.updated":
                ApplyAIAssistantCapabilities(notification.Payload);
                return;
        }

        var requestId = notification.RequestId?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(requestId))
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(_aiAssistantRequestId))
        {
            if (!IsAIAssistantActiveEvent(notification.EventName, notification.Payload))
            {
                return;
            }
            _aiAssistantRequestId = requestId;
            _aiAssistantGenerating = true;
            _aiAssistantSequence = 0;
            _aiAssistantReasoning = string.Empty;
            _aiAssistantReasoningSchema = string.Empty;
            _aiAssistantContent = string.Empty;
            _aiAssistantSearchSources = [];
            SaveAIAssistantState();
        }
        else if (!string.Equals(_aiAssistantRequestId, requestId, StringComparison.Ordinal))
        {
            return;
        }
        // The reasoning schema is applied for every matched event before the event-specific
        // handling.
        ApplyAIAssistantReasoningSchema(notification.Payload);

        switch (notification.EventName)
        {
            case "ai.chat.accepted":
            {
                ApplyAIAssistantOptionState(notification.Payload);
                // Records the prompt's message id so IsAIAssistantPromptAlreadyRendered can tell
                // whether the prompt is already in the list; after that, the reply bubble can be
                // placed below it.
                _aiAssistantPromptMessageId = ReadAIAssistantString(notification.Payload, "prompt_message_id").Trim();
                if (IsAIAssistantPromptAlreadyRendered())
                {
                    _aiAssistantPromptMessageRendered = true;
                }
                _aiAssistantStatusText = T("正在准备回答…");
                break;
            }
            case "ai.chat.started":
            {
                ApplyAIAssistantOptionState(notification.Payload);
                _aiAssistantStatusText = _aiAssistantDeepThinking ? T("正在思考…") : T("正在生成回答…");
                break;
            }
            case "ai.chat.delta":
                ApplyAIAssistantDelta(notification.Payload);
                break;
            case "ai.chat.search.sources":
                ApplyAIAssistantSearchSources(notification.Payload);
                break;
            case "ai.chat.sync.result":
                ApplyAIAssistantSync(notification.Payload);
                break;
            case "ai.chat.cancel.result":
                _aiAssistantStatusText = T("正在停止…");
                break;
            case "ai.chat.completed":
                CompleteAIAssistantAndReloadHistory();
                return;
            case "ai.chat.cancelled":
                _showToast(T("回答已停止"));
                ClearAIAssistantRequest(removeTransient: true);
                return;
            case "ai.chat.error":
            {
                var message = ReadAIAssistantString(notification.Payload, "message");
                _showToast(string.IsNullOrWhiteSpace(message) ? T("AI回答失败，请稍后重试") : message);
                ClearAIAssistantRequest(removeTransient: true);
                return;
            }
        }

        // The streaming message is added only after the prompt is rendered, so the reply never
        // appears above its prompt.
        if (_aiAssistantPromptMessageRendered)
        {
            EnsureAIAssistantTransientMessageVisible();
        }
        UpdateAIAssistantTransientMessage();
        RaiseAIAssistantStateChanged();
    }

    /// <summary>
    /// Each delta carries a sequence, and any delta at or below the last applied one is dropped as
    /// a duplicate or out of order. For example, with a last sequence of 5, a delta with 5 is
    /// ignored, while one with 6 is appended and becomes the new last.
    /// </summary>
    private void ApplyAIAssistantDelta(JsonElement payload)
    {
        var sequence = ReadAIAssistantInt64(payload, "sequence");
        if (sequence <= _aiAssistantSequence)
        {
            return;
        }
        _aiAssistantSequence = sequence;
        _aiAssistantReasoning += ReadAIAssistantString(payload, "reasoning_delta");
        _aiAssistantContent += ReadAIAssistantString(payload, "content_delta");
        // Shows the thinking status only while no content has arrived and deep thinking is on;
        // once content arrives it always shows the generating status.
        _aiAssistantStatusText = string.IsNullOrWhiteSpace(_aiAssistantContent)
            ? _aiAssistantDeepThinking ? T("正在思考…") : T("正在生成回答…")
            : T("正在生成回答…");
    }

    /// <summary>
    /// A result that is not ok clears the request. "completed" reloads the history, and "failed" or
    /// "cancelled" clear the request. Any other status replaces the buffers with the server's full
    /// snapshot and keeps generating.
    /// </summary>
    private void ApplyAIAssistantSync(JsonElement payload)
    {
        if (!ReadAIAssistantBool(payload, "ok"))
        {
            ClearAIAssistantRequest(removeTransient: true);
            return;
        }
        // Lowercased so the status comparisons ignore case.
        var status = ReadAIAssistantString(payload, "status").ToLowerInvariant();
        switch (status)
        {
            case "completed":
                CompleteAIAssistantAndReloadHistory();
                return;
            case "failed":
            case "cancelled":
                ClearAIAssistantRequest(removeTransient: true);
                return;
            default:
                // Takes the larger value, so deltas older than the snapshot are still rejected
                // after it is applied.
                _aiAssistantSequence = Math.Max(_aiAssistantSequence, ReadAIAssistantInt64(payload, "sequence"));
                ApplyAIAssistantOptionState(payload);
                _aiAssistantReasoning = ReadAIAssistantString(payload, "reasoning");
                _aiAssistantContent = ReadAIAssistantString(payload, "content");
                ApplyAIAssistantSearchSources(payload);
                _aiAssistantGenerating = true;
                _aiAssistantStatusText = status == "queued"
                    ? T("正在准备回答…")
                    : string.IsNullOrWhiteSpace(_aiAssistantContent) ? T("正在思考…") : T("正在生成回答…");
                SaveAIAssistantState();
                break;
        }
    }

    /// <summary>
    /// Captures the selection before clearing the request. It then drops the cached first page so
    /// the reload fetches the persisted answer that replaces the removed streaming bubble. The
    /// reload runs only when the selection is an assistant conversation.
    /// </summary>
    private void CompleteAIAssistantAndReloadHistory()
    {
        var conversation = SelectedConversation;
        ClearAIAssistantRequest(removeTransient: true);
        if (conversation?.IsAIAssistant == true)
        {
            _firstPageMessageCache.Remove(GetConversationCacheKey(conversation));
            LoadMessagesAsync(conversation);
        }
    }

    /// <summary>
    /// A persisted reply from the assistant supersedes the streamed one, so the request is cleared
    /// and the streaming bubble removed.
    /// </summary>
    private void HandleAIAssistantPersistedMessage(HistoryMessageItem message)
    {
        if (!IsMessageFromAIAssistant(message))
        {
            return;
        }
        ClearAIAssistantRequest(removeTransient: true);
    }

    /// <summary>
    /// Switches the chat header to the assistant identity and asks for capabilities and a sync;
    /// both calls return at once when offline. Suggestions stay not ready until the message load
    /// finishes.
    /// </summary>
    private void HandleAIAssistantConversationSelected()
    {
        if (!IsAIAssistantConversation)
        {
            return;
        }
        var conversation = SelectedConversation;
        _aiAssistantSuggestionsReady = false;
        _chatPeerDisplayName = "AI智能助手";
        _chatPeerAvatarText = FirstNonEmpty(conversation?.AvatarText ?? string.Empty, "AI");
        _chatPeerAvatarUrl = conversation?.DisplayAvatarUrl ?? string.Empty;
        _chatPeerStatusText = string.Empty;
        _chatPeerMetaText = string.Empty;
        RefreshChatHeaderState();
        RaiseAIAssistantStateChanged();
        _ = RequestAIAssistantCapabilitiesAsync();
        _ = SyncAIAssistantRequestAsync();
    }

    /// <summary>
    /// Acts only when the load belongs to the currently selected assistant conversation. A running
    /// request's prompt counts as rendered once history has loaded, so the streaming bubble is
    /// re-added without its own scroll. A single scroll is then requested afterwards while
    /// generating.
    /// </summary>
    private void HandleAIAssistantMessageLoadFinished(ConversationItemViewModel conversation)
    {
        if (conversation?.IsAIAssistant != true || !ReferenceEquals(conversation, SelectedConversation))
        {
            return;
        }
        if (_aiAssistantGenerating)
        {
            _aiAssistantPromptMessageRendered = true;
        }
        EnsureAIAssistantTransientMessageVisible(false);
        UpdateAIAssistantTransientMessage();
        PrepareAIAssistantSuggestions(randomize: false);
        if (_aiAssistantGenerating)
        {
            ScrollMessagesToBottomRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Sets the ready flag first so the visibility check can pass. Shuffles by ordering on random
    /// keys and takes four; with twelve entries, that gives four distinct translated prompts. An
    /// existing set of four is kept unless randomize is set. The list is cleared once the
    /// conversation has messages.
    /// </summary>
    private void PrepareAIAssistantSuggestions(bool randomize)
    {
        _aiAssistantSuggestionsReady = true;
        if (IsAIAssistantConversation
            && _aiAssistantEnabled
            && !_aiAssistantGenerating
            && !IsMessageLoading
            && Messages.Count == 0)
        {
            if (randomize || AIAssistantSuggestions.Count != 4)
            {
                var suggestions = AIAssistantSuggestionPool
                    .Select(T)
                    .OrderBy(_ => Random.Shared.Next())
                    .Take(4)
                    .ToArray();
                AIAssistantSuggestions.Clear();
                foreach (var suggestion in suggestions)
                {
                    AIAssistantSuggestions.Add(suggestion);
                }
            }
        }
        else if (Messages.Count > 0)
        {
            AIAssistantSuggestions.Clear();
        }
        RaiseAIAssistantSuggestionStateChanged();
    }

    private void RaiseAIAssistantSuggestionStateChanged()
    {
        OnPropertyChanged(nameof(IsAIAssistantSuggestionsVisible));
        OnPropertyChanged(nameof(IsMessageStatusVisible));
        SendAIAssistantSuggestionCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// With a request running, the first scroll is held back; HandleAIAssistantMessageLoadFinished
    /// scrolls after the streaming bubble is added.
    /// </summary>
    private bool ShouldDeferInitialMessageScroll(ConversationItemViewModel conversation) =>
        conversation.IsAIAssistant && _aiAssistantGenerating;

    /// <summary>
    /// Asks the server for the full state of the active request; the reply comes back as
    /// "ai.chat.sync.result". The in-flight flag allows only one sync at a time and is reset in
    /// finally, even on failure.
    /// </summary>
    private async Task SyncAIAssistantRequestAsync()
    {
        if (!_aiAssistantEnabled
            || !_aiAssistantGenerating
            || _aiAssistantSyncInFlight
            || string.IsNullOrWhiteSpace(_aiAssistantRequestId)
            || !_isRealtimeConnectionReady)
        {
            return;
        }
        _aiAssistantSyncInFlight = true;
        try
        {
            await _tcpMessageClient.SyncAIAssistantChatAsync(_session, _aiAssistantRequestId, ShellLifetimeToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppDebugLog.Exception("ai.chat.sync", ex);
        }
        finally
        {
            _aiAssistantSyncInFlight = false;
        }
    }

    /// <summary>
    /// Adds the streaming bubble only while generating, once the prompt is rendered, inside the
    /// assistant conversation, and when the history load version differs from the current message
    /// load version.
    /// </summary>
    private void EnsureAIAssistantTransientMessageVisible(bool requestScroll = true)
    {
        if (!_aiAssistantGenerating
            || !_aiAssistantPromptMessageRendered
            || !IsAIAssistantConversation
            || _aiAssistantHistoryLoadVersion == _messageLoadVersion)
        {
            return;
        }
        // Rebuilt when missing or left over from an earlier request, since its id ends with the
        // request id, as in "ai-stream-ai_pc_" plus the GUID.
        if (_aiAssistantTransientMessage is null
            || !_aiAssistantTransientMessage.MessageId.EndsWith(_aiAssistantRequestId, StringComparison.Ordinal))
        {
            var status = string.IsNullOrWhiteSpace(_aiAssistantStatusText)
                ? T("正在准备回答…")
                : _aiAssistantStatusText;
            // The raw JSON mirrors the streaming fields so the message view model can render the
            // bubble as a markdown assistant reply with the current options and sources.
            var raw = JsonSerializer.Serialize(new
            {
                text = status,
                message_format = "markdown",
                ai_assistant = true,
                ai_status_text = status,
                ai_request_id = string.Empty,
                ai_reasoning = _aiAssistantReasoningSchema,
                ai_answer_mode = string.Empty,
                ai_deep_thinking = _aiAssistantDeepThinking,
                ai_web_search = _aiAssistantWebSearch,
                ai_search_sources = _aiAssistantSearchSources,
                ai_reasoning_expanded = _aiAssistantDeepThinking
            });
            var history = new HistoryMessageItem
            {
                MessageId = $"ai-stream-{_aiAssistantRequestId}",
                ConversationId = "1:10004",
                ConversationSeq = string.Empty,
                ChatType = 1,
                ToId = _session.UserId,
                MessageType = 1,
                FromUserId = "10004",
                FromNickname = "AI智能助手",
                FromAvatarUrl = SelectedConversation?.IsAIAssistant == true
                    ? SelectedConversation.DisplayAvatarUrl
                    : string.Empty,
                FromSystemType = "ai_assistant",
                ContentText = status,
                RawContent = raw,
                ApiBaseUrl = _session.ApiBaseUrl,
                SendTimeText = DateTimeOffset.Now.ToString("HH:mm", CultureInfo.CurrentCulture),
                SendTimestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds()
            };
            _aiAssistantTransientMessage = new ChatMessageItemViewModel(history, _session.UserId);
        }
        // The Contains check keeps repeated calls, one per event, from adding duplicates; the
        // end-of-history tip is removed so the bubble sits last.
        if (!Messages.Contains(_aiAssistantTransientMessage))
        {
            RemoveHistoryEndTip();
            Messages.Add(_aiAssistantTransientMessage);
            RefreshMessageState();
            if (requestScroll)
            {
                ScrollMessagesToBottomRequested?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Pushes the accumulated buffers into the streaming bubble; the stream-updated event fires
    /// only when a bubble exists and the assistant conversation is showing.
    /// </summary>
    private void UpdateAIAssistantTransientMessage()
    {
        _aiAssistantTransientMessage?.ApplyAIAssistantStream(
            _aiAssistantReasoning,
            _aiAssistantReasoningSchema,
            _aiAssistantContent,
            AIAssistantStatusText,
            _aiAssistantDeepThinking,
            _aiAssistantWebSearch,
            _aiAssistantSearchSources);
        if (_aiAssistantTransientMessage is not null && IsAIAssistantConversation)
        {
            AIAssistantStreamUpdatedRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    private void RemoveAIAssistantTransientMessage()
    {
        if (_aiAssistantTransientMessage is null)
        {
            return;
        }
        // Ends the bubble's stream before it leaves the list.
        _aiAssistantTransientMessage.FinishAIAssistantStream();
        Messages.Remove(_aiAssistantTransientMessage);
        _aiAssistantTransientMessage = null;
        RefreshMessageState();
    }

    /// <summary>
    /// Resets all per-request state and saves it with an empty id so a restart won't resume. The
    /// user's toggles survive unless the server no longer supports them. The flag controls whether
    /// the streaming bubble is also removed; every call in this file passes true.
    /// </summary>
    private void ClearAIAssistantRequest(bool removeTransient)
    {
        _aiAssistantLocalPromptMotionPending = false;
        _aiAssistantRequestId = string.Empty;
        _aiAssistantPromptMessageId = string.Empty;
        _aiAssistantPromptMessageRendered = false;
        _aiAssistantSequence = 0;
        _aiAssistantReasoning = string.Empty;
        _aiAssistantReasoningSchema = string.Empty;
        _aiAssistantContent = string.Empty;
        _aiAssistantSearchSources = [];
        _aiAssistantStatusText = string.Empty;
        _aiAssistantGenerating = false;
        if (!_aiAssistantSupportsDeepThinking)
        {
            _aiAssistantDeepThinking = false;
        }
        if (!_aiAssistantSupportsWebSearch)
        {
            _aiAssistantWebSearch = false;
        }
        SaveAIAssistantState();
        if (removeTransient)
        {
            RemoveAIAssistantTransientMessage();
        }
        RaiseAIAssistantStateChanged();
    }

    private void SaveAIAssistantState()
    {
        // StartedAt is null when no request is active; otherwise it is set to the time of this
        // save.
        _aiAssistantStateStore.Save(new AIAssistantClientState
        {
            UserId = _session.UserId,
            ActiveRequestId = _aiAssistantRequestId,
            DeepThinking = _aiAssistantDeepThinking,
            WebSearch = _aiAssistantWebSearch,
            LastSequence = _aiAssistantSequence,
            StartedAt = string.IsNullOrWhiteSpace(_aiAssistantRequestId)
                ? null
                : DateTimeOffset.UtcNow
        });
    }

    /// <summary>
    /// Walks backwards so RemoveAt doesn't skip the following item, and forgets each removed
    /// conversation's loaded-cache key.
    /// </summary>
    private void RemoveAIAssistantConversations()
    {
        for (var index = Conversations.Count - 1; index >= 0; index--)
        {
            if (!Conversations[index].IsAIAssistant)
            {
                continue;
            }
            _loadedConversationKeys.Remove(GetConversationCacheKey(Conversations[index]));
            Conversations.RemoveAt(index);
        }
        RefreshConversationState();
    }

    /// <summary>
    /// The bound properties are computed, so each one needs an explicit notification here; a new
    /// property that depends on assistant state must be added to this list.
    /// </summary>
    private void RaiseAIAssistantStateChanged()
    {
        OnPropertyChanged(nameof(IsAIAssistantPageVisible));
        OnPropertyChanged(nameof(IsAIAssistantConversation));
        OnPropertyChanged(nameof(IsAIAssistantControlBarVisible));
        OnPropertyChanged(nameof(IsAIAssistantSuggestionsVisible));
        OnPropertyChanged(nameof(IsStandardComposerToolbarVisible));
        OnPropertyChanged(nameof(IsAIAssistantGenerating));
        OnPropertyChanged(nameof(IsAIAssistantStopVisible));
        OnPropertyChanged(nameof(IsAIAssistantFeatureEnabled));
        OnPropertyChanged(nameof(IsAIAssistantConversationEntryVisible));
        OnPropertyChanged(nameof(AIAssistantConversationEntryTitle));
        OnPropertyChanged(nameof(IsAIAssistantDeepThinkingAvailable));
        OnPropertyChanged(nameof(IsAIAssistantWebSearchAvailable));
        OnPropertyChanged(nameof(IsAIAssistantOptionalControlsVisible));
        OnPropertyChanged(nameof(AIAssistantCapabilitySummary));
        OnPropertyChanged(nameof(IsAIAssistantDeepThinkingEnabled));
        OnPropertyChanged(nameof(IsAIAssistantWebSearchEnabled));
        OnPropertyChanged(nameof(AIAssistantStatusText));
        OnPropertyChanged(nameof(IsComposerInputEnabled));
        OnPropertyChanged(nameof(IsComposerInputDisabled));
        OnPropertyChanged(nameof(ComposerWatermark));
        OnPropertyChanged(nameof(IsComposerEmojiPreviewVisible));
        OnPropertyChanged(nameof(ComposerInputForeground));
        OnPropertyChanged(nameof(ComposerInputCaretBrush));
        OnPropertyChanged(nameof(IsChatPeerStatusVisible));
        OnPropertyChanged(nameof(IsChatPeerActionVisible));
        OnPropertyChanged(nameof(IsChatPeerIdVisible));
        OnPropertyChanged(nameof(IsPersonalTransferAvailable));
        StopAIAssistantCommand?.NotifyCanExecuteChanged();
        OpenAIAssistantConversationCommand?.NotifyCanExecuteChanged();
        SendAIAssistantSuggestionCommand?.NotifyCanExecuteChanged();
        RaiseAIAssistantDrawerContentChanged();
        RefreshPrivateCallCommands();
    }

    /// <summary>
    /// After a reconnect, refreshes capabilities and resumes any active request.
    /// </summary>
    private void OnAIAssistantRealtimeConnected()
    {
        _ = RequestAIAssistantCapabilitiesAsync();
        _ = SyncAIAssistantRequestAsync();
    }

    private async Task RequestAIAssistantCapabilitiesAsync()
    {
        if (!_aiAssistantEnabled || !_isRealtimeConnectionReady)
        {
            return;
        }
        try
        {
            await _tcpMessageClient.RequestAIAssistantCapabilitiesAsync(_session, ShellLifetimeToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppDebugLog.Exception("ai.chat.capabilities", ex);
        }
    }

    /// <summary>
    /// Skips non-object payloads and those with an explicit false "ok"; a payload without "ok" is
    /// accepted. Mode is trimmed and lowercased, and blank is stored as "unavailable". Both options
    /// are supported only in available cloud mode; for example, mode "Cloud " with available and
    /// supports_web_search true enables web search. While generating, the toggles are left alone so
    /// the running request keeps its display state.
    /// </summary>
    private void ApplyAIAssistantCapabilities(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object
            || (payload.TryGetProperty("ok", out _) && !ReadAIAssistantBool(payload, "ok")))
        {
            return;
        }
        var mode = ReadAIAssistantString(payload, "mode").Trim().ToLowerInvariant();
        var available = ReadAIAssistantBool(payload, "available");
        var cloudAvailable = available && string.Equals(mode, "cloud", StringComparison.Ordinal);
        _aiAssistantCapabilitiesResolved = true;
        _aiAssistantCapabilityAvailable = available;
        _aiAssistantCapabilityMode = string.IsNullOrWhiteSpace(mode) ? "unavailable" : mode;
        _aiAssistantCapabilityProviderKey = ReadAIAssistantString(payload, "provider_key").Trim();
        _aiAssistantCapabilityModelKey = ReadAIAssistantString(payload, "model_key").Trim();
        _aiAssistantSupportsDeepThinking = cloudAvailable
                                           && ReadAIAssistantBool(payload, "supports_deep_thinking");
        _aiAssistantSupportsWebSearch = cloudAvailable
                                        && ReadAIAssistantBool(payload, "supports_web_search");
        if (!_aiAssistantGenerating)
        {
            if (!_aiAssistantSupportsDeepThinking)
            {
                _aiAssistantDeepThinking = false;
            }
            if (!_aiAssistantSupportsWebSearch)
            {
                _aiAssistantWebSearch = false;
            }
            SaveAIAssistantState();
        }
        RaiseAIAssistantStateChanged();
    }

    /// <summary>
    /// Detaches the event handler and removes the streaming bubble; the saved state is kept so the
    /// next start can resume.
    /// </summary>
    private void DisposeAIAssistant()
    {
        _tcpMessageClient.AIAssistantEventReceived -= OnAIAssistantEventReceived;
        RemoveAIAssistantTransientMessage();
    }

    /// <summary>
    /// Events that show a live request: accepted, started, delta, search sources, or a sync result
    /// whose status is "queued" or "streaming", compared without case.
    /// </summary>
    private static bool IsAIAssistantActiveEvent(string eventName, JsonElement payload) =>
        eventName is "ai.chat.accepted"
            or "ai.chat.started"
            or "ai.chat.delta"
            or "ai.chat.search.sources"
               || (string.Equals(eventName, "ai.chat.sync.result", StringComparison.Ordinal)
                   && ReadAIAssistantString(payload, "status")
                   .ToLowerInvariant() is "queued" or "streaming");

    /// <summary>
    /// A message counts as from the assistant when it is chat type 1 and either its sender id is
    /// "10004" or its system type is "ai_assistant", ignoring case; both values are trimmed first.
    /// </summary>
    private static bool IsMessageFromAIAssistant(HistoryMessageItem message) =>
        message.ChatType == 1
        && (string.Equals(message.FromUserId?.Trim(), "10004", StringComparison.Ordinal)
            || string.Equals(message.FromSystemType?.Trim(), "ai_assistant", StringComparison.OrdinalIgnoreCase));
}
