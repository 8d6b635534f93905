using System.Text.Json;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

/// <summary>
/// The composer's send entry points: text (plain, mention, quote or edit), typed messages such as
/// stickers and cards, and picked or dropped media files.
/// </summary>
public sealed partial class ShellViewModel
{
    /// <summary>
    /// Whether the user may send into the conversation now; when not, the reason shows as a
    /// toast.
    /// </summary>
    private bool EnsureCanSendInCurrentConversation(ConversationItemViewModel? conversation)
    {
        if (conversation is null)
        {
            _showToast(T("请先选择会话"));
            return false;
        }

        if (conversation.IsSystemNotice)
        {
            _showToast(T("系统通知仅供查看，不支持回复"));
            return false;
        }

        if (ReferenceEquals(conversation, SelectedConversation) && IsGroupMutedForCurrentUser)
        {
            _showToast(IsCurrentUserSendMutedInGroup ? T("你已被禁言，暂时无法发言") : T("全员禁言中，仅群主和管理员可发言"));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Media can be sent to the open conversation when sending is allowed and the file is there
    /// and not empty.
    /// </summary>
    private bool CanSendMedia(ConversationItemViewModel? conversation, string? filePath)
    {
        if (!EnsureCanSendInCurrentConversation(conversation))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            _showToast(T("文件不存在或已被移动"));
            return false;
        }

        if (new FileInfo(filePath).Length <= 0)
        {
            _showToast(T("文件为空，无法发送"));
            return false;
        }

        return true;
    }

    /// <summary>
    /// The byte size the server reports for an upload, or the local file's size when it reports
    /// none.
    /// </summary>
    private static long ResolveUploadedSize(UploadedMediaResult uploaded, string filePath)
    {
        if (uploaded.Size > 0)
        {
            return uploaded.Size;
        }

        try
        {
            return File.Exists(filePath) ? new FileInfo(filePath).Length : 0L;
        }
        catch (IOException)
        {
            return 0L;
        }
    }

    public Task<bool> SendImageMessageAsync(string filePath) => SendMediaAsync(filePath, MediaSendKind.Image);

    public Task<bool> SendVideoMessageAsync(string filePath) => SendMediaAsync(filePath, MediaSendKind.Video);

    public Task<bool> SendFileMessageAsync(string filePath) => SendMediaAsync(filePath, MediaSendKind.File);

    /// <summary>
    /// Sends each file in order as what its format is; true when at least one was sent.
    /// </summary>
    public async Task<bool> SendMediaFilesAsync(IEnumerable<string> filePaths)
    {
        var anySent = false;
        foreach (var filePath in filePaths.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            if (await SendMediaAsync(filePath, ResolveMediaSendKind(filePath)))
            {
                anySent = true;
            }
        }

        return anySent;
    }

    /// <summary>
    /// Sends the composer text: an edit when a message is being edited, a quote when one is
    /// quoted, a mention message (type 7) when it mentions group members, plain text (type 1)
    /// otherwise. The bubble shows as sending at once and is swapped for the server's copy; a
    /// transient failure leaves it pending in the outbox for replay.
    /// </summary>
    public async Task<bool> SendTextMessageAsync()
    {
        var text = (ComposerText ?? string.Empty).Trim();
        if (text.Length == 0 || IsTextSending)
        {
            return false;
        }

        // A channel composer publishes its own draft, as it uploads its own media.
        if (ActiveChannelComposer is { } channelComposer)
        {
            if (!channelComposer.PublishCommand.CanExecute(null))
            {
                return false;
            }

            channelComposer.PublishCommand.Execute(null);
            return true;
        }

        if (TryGetEditingMessage(out var editingMessage))
        {
            return await SendEditedMessageAsync(editingMessage, text);
        }

        var conversation = SelectedConversation;
        // The AI assistant conversation sends its prompt over the assistant chat, not as a message.
        if (conversation?.IsAIAssistant == true)
        {
            return await StartAIAssistantChatAsync(text);
        }

        if (!EnsureCanSendInCurrentConversation(conversation) || !TryValidateTextMessage(text))
        {
            return false;
        }

        if (TryGetQuoteMessage(out var quoteMessage))
        {
            return await SendQuoteMessageAsync(conversation!, quoteMessage, text);
        }

        TryBuildMentionMessagePayload(conversation!, text, out var messageType, out var rawContent);
        var locals = new SendTextMessageAsyncLocal { vm = this, conversation = conversation };
        IsTextSending = true;
        try
        {
            locals.pendingMessage = CreatePendingOutgoingMessage(conversation!, messageType, text, rawContent);
            locals.pendingViewModel = await BuildMessageViewModelAsync(
                locals.pendingMessage,
                _session.UserId,
                mutateViewModel: viewModel => viewModel.SetSending());
            await RunOnUiThreadAsync(() =>
            {
                ComposerText = string.Empty;
                ClearComposerMentionDrafts();
                locals.ShowPending();
            });
            _firstPageMessageCache.Remove(GetConversationCacheKey(conversation!));

            HistoryMessageItem message;
            try
            {
                await EnqueueOutboxAsync(conversation!, locals.pendingMessage, messageType, rawContent, text, CancellationToken.None);
                message = await _tcpMessageClient.SendMessageAsync(
                    _session,
                    conversation!.ChatType,
                    conversation.TargetId,
                    messageType,
                    rawContent,
                    locals.pendingMessage.MessageId,
                    CancellationToken.None);
                await DeleteOutboxAndListOverlayAsync(locals.pendingMessage.MessageId, CancellationToken.None);
            }
            catch (Exception exception) when (IsTransientSendException(exception))
            {
                await _localMessageStore.MarkOutboxAttemptAsync(
                    _session,
                    locals.pendingMessage.MessageId,
                    FormatExceptionMessage(exception),
                    CancellationToken.None);
                StartOutboxReplay();
                return true;
            }

            message = EnsureGroupMessageRoleBadgeData(message, conversation!);
            var sent = new SendTextMessageAsyncLocal0
            {
                locals = locals,
                message = message,
                viewModel = await BuildMessageViewModelAsync(message, _session.UserId),
            };
            var bodyCommit = StoreLocalMessageAsync(message, ShellLifetimeToken);
            await RunOnUiThreadAsync(sent.ShowSent);
            if (await bodyCommit)
            {
                await PersistMessageCursorAsync(message, ShellLifetimeToken, forceCursorUpdate: true);
            }

            return true;
        }
        catch (Exception exception)
        {
            if (locals.pendingMessage is not null)
            {
                await DeleteOutboxAndListOverlayAsync(locals.pendingMessage.MessageId, CancellationToken.None);
                await RunOnUiThreadAsync(() =>
                {
                    locals.DiscardPending();
                    // The text goes back into the composer only when it is still empty, so a new
                    // draft is never overwritten.
                    if (string.IsNullOrWhiteSpace(ComposerText) && ReferenceEquals(SelectedConversation, conversation))
                    {
                        ComposerText = text;
                    }
                });
            }

            NotifySendFailure(exception);
            return false;
        }
        finally
        {
            await RunOnUiThreadAsync(locals.ResetSending);
        }
    }

    /// <summary>
    /// Sends a recorded voice message (type 4): the file is uploaded, then the message sent.
    /// </summary>
    public async Task<bool> SendVoiceMessageAsync(string filePath, int durationSeconds)
    {
        var conversation = SelectedConversation;
        if (!CanSendMedia(conversation, filePath))
        {
            return false;
        }

        try
        {
            var uploaded = await _mediaUploadService.UploadVoiceAsync(_session, filePath, null, ShellLifetimeToken);
            var rawContent = JsonSerializer.Serialize(new
            {
                url = FirstNonEmpty(uploaded.DisplayUrl, uploaded.Path),
                duration = Math.Max(1, durationSeconds),
                size = ResolveUploadedSize(uploaded, filePath),
            });
            return await SendTypedMessageAsync(4, T("[语音]"), conversation, focusComposerAfterSuccess: false, rawContent: rawContent);
        }
        catch (Exception exception)
        {
            NotifySendFailure(exception);
            return false;
        }
    }

    /// <summary>
    /// Shows the message as sending at once and confirms it with the server in the background;
    /// content is the text shown and rawContent, when given, the body sent.
    /// </summary>
    private async Task<bool> SendTypedMessageAsync(
        int messageType,
        string content,
        ConversationItemViewModel? conversation = null,
        bool focusComposerAfterSuccess = true,
        string? rawContent = null)
    {
        conversation ??= SelectedConversation;
        if (!EnsureCanSendInCurrentConversation(conversation))
        {
            return false;
        }

        var body = rawContent ?? content;
        var displayText = messageType is 1 or 7 ? content : BuildConversationPreview(messageType);
        var pendingMessage = CreatePendingOutgoingMessage(conversation!, messageType, displayText, body);
        var pendingViewModel = await BuildMessageViewModelAsync(
            pendingMessage,
            _session.UserId,
            mutateViewModel: viewModel => viewModel.SetSending());

        await RunOnUiThreadAsync(() =>
        {
            var isActiveConversation = IsChatWorkspacePageVisible && ReferenceEquals(SelectedConversation, conversation);
            UpdateConversationPreview(pendingMessage, isActiveConversation);
            if (!isActiveConversation)
            {
                return;
            }

            RemoveHistoryEndTip();
            if (RememberMessage(pendingMessage))
            {
                pendingViewModel.MarkOutgoingEntrance();
                Messages.Add(pendingViewModel);
            }

            if (messageType is 1 or 7)
            {
                ComposerText = string.Empty;
            }

            if (!focusComposerAfterSuccess)
            {
                IsExpressionPanelOpen = false;
            }

            MessageStatusText = string.Empty;
            RefreshMessageState();
            ScrollMessagesToBottomRequested?.Invoke(this, EventArgs.Empty);
        });
        _firstPageMessageCache.Remove(GetConversationCacheKey(conversation!));
        _ = ConfirmCustomMessageSendAsync(conversation!, pendingMessage, messageType, body, displayText);
        return true;
    }

    /// <summary>
    /// Files dropped on a row of the conversation list: after a confirmation naming the chat and
    /// the number of files, that chat is opened and the files are sent to it in order, each as
    /// what its format is.
    /// </summary>
    public Task RequestSendDroppedMediaToConversationAsync(ConversationItemViewModel conversation, IReadOnlyList<string> filePaths)
    {
        var files = filePaths.Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path)).ToArray();
        if (files.Length == 0 || conversation.IsSystemNotice || conversation.IsAIAssistant)
        {
            return Task.CompletedTask;
        }

        var fileText = files.Length == 1 ? Path.GetFileName(files[0]) : string.Format(T("{0} 个文件"), files.Length);
        ShowConfirmDialog(
            T("发送文件"),
            string.Format(T("确定将{0}发送给“{1}”吗？"), fileText, conversation.Name),
            T("发送"),
            async () =>
            {
                if (!Conversations.Contains(conversation))
                {
                    return;
                }

                if (!IsChatWorkspacePageVisible && GetMessageMenuItem() is { } messages)
                {
                    SelectedMenuItem = messages;
                }

                SelectedConversation = conversation;
                if (!ReferenceEquals(SelectedConversation, conversation))
                {
                    return;
                }

                await SendMediaFilesAsync(files);
            });
        return Task.CompletedTask;
    }
}
