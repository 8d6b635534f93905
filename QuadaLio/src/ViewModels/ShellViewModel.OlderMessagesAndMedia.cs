/*
 * Extends the shell view model with three async flows: paging older conversation history upward,
 * repeatedly reporting the visible conversation as read, and sending an image, video or file
 * attachment. The history and read flows capture the selected conversation and the message-load
 * version at the start, then recheck them after awaits, so results that arrive after the user
 * switches conversation are dropped. Older history comes first from a prefetched page, otherwise
 * from a remote request, and on failure from local storage, and a non-empty page schedules the
 * next prefetch. Sending shows a placeholder message at once and removes it if the upload fails or
 * is cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Shared;
using QuadaLio.Windows;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Number of messages requested per remote history page when paging upward.
    /// </summary>
    private const int RemoteConversationPageSize = 50;

    /// <summary>
    /// Returns how many older messages were added, or zero when nothing was loaded (failed guard,
    /// stale version, cancellation or error), so zero alone does not tell "no more history" from a
    /// failed load.
    /// </summary>
    public async Task<int> LoadOlderMessagesAsync()
    {
        var conversation = SelectedConversation;
        // Bails out without touching the loading flag when another load is running, no history
        // remains, the list is empty and has no anchor to page from, or the conversation lacks a
        // valid chat type or target.
        if (conversation == null
            || IsMessageLoading
            || IsOlderMessagesLoading
            || !_hasMoreOlderMessages
            || Messages.Count == 0
            || conversation.ChatType <= 0
            || string.IsNullOrWhiteSpace(conversation.TargetId))
        {
            return 0;
        }

        // The cached oldest sequence is the paging cursor; when it is empty, it is recomputed from
        // the current messages.
        var beforeConversationSeq = string.IsNullOrWhiteSpace(_oldestConversationSeq)
            ? ResolveOldestConversationSeq()
            : _oldestConversationSeq;
        // A missing or "0" cursor means nothing older exists, so further paging is disabled and
        // the end-of-history tip is shown.
        if (string.IsNullOrWhiteSpace(beforeConversationSeq) || beforeConversationSeq == "0")
        {
            _hasMoreOlderMessages = false;
            await RunOnUiThreadAsync(EnsureHistoryEndTip);
            return 0;
        }

        // Comparing this snapshot with the current version after each await shows whether a newer
        // load has replaced this one, in which case its results are discarded.
        var requestVersion = _messageLoadVersion;
        // Falls back to the shell lifetime token when no per-load token source exists.
        var cancellationToken = _messageLoadCts?.Token ?? ShellLifetimeToken;
        // A null result means no usable prefetch, and the page is then fetched remotely below.
        var prefetch = TryTakeOlderMessagesPrefetch(conversation, beforeConversationSeq, requestVersion);
        int loadedOlderCount;
        try
        {
            try
            {
                IsOlderMessagesLoading = true;
                if (prefetch is not null)
                {
                    var prefetchedCount = await ApplyOlderMessagesPageAsync(
                        conversation,
                        prefetch.Page,
                        beforeConversationSeq,
                        requestVersion,
                        cancellationToken,
                        prefetch);
                    if (prefetchedCount > 0)
                    {
                        // The next page is prefetched only when this one added messages, so an
                        // empty page ends the prefetch chain.
                        ScheduleOlderMessagesPrefetch(conversation, requestVersion, cancellationToken);
                    }

                    loadedOlderCount = prefetchedCount;
                }
                else
                {
                    var page = await _messageService.GetHistoryByDirectionAsync(
                        _session,
                        conversation.ChatType,
                        conversation.TargetId,
                        beforeConversationSeq,
                        "up",
                        RemoteConversationPageSize,
                        cancellationToken);
                    // The conversation load changed during the request, so the fetched page is
                    // dropped.
                    if (requestVersion != _messageLoadVersion)
                    {
                        loadedOlderCount = 0;
                    }
                    else
                    {
                        // Local persistence is fire-and-forget, so storage delay or failure does
                        // not hold up showing the page.
                        _ = StoreLocalMessagesAsync(
                            page.Messages,
                            conversation,
                            page.PeerLastReadSeq,
                            cancellationToken);
                        var remoteCount = await ApplyOlderMessagesPageAsync(
                            conversation,
                            page,
                            beforeConversationSeq,
                            requestVersion,
                            cancellationToken,
                            null);
                        if (remoteCount > 0)
                        {
                            ScheduleOlderMessagesPrefetch(conversation, requestVersion, cancellationToken);
                        }

                        loadedOlderCount = remoteCount;
                    }
                }
            }
            catch (System.OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Cancellation from this load's own token is a silent zero result; any other
                // cancellation falls into the general handler below.
                loadedOlderCount = 0;
            }
            catch (Exception ex)
            {
                // For a load that is still current, a remote error first triggers a local-storage
                // attempt, and the user sees an error toast only if that also yields nothing.
                if (requestVersion == _messageLoadVersion)
                {
                    var localCount = await TryLoadOlderLocalMessagesAsync(
                        conversation,
                        beforeConversationSeq,
                        requestVersion,
                        cancellationToken);
                    if (localCount > 0)
                    {
                        ScheduleOlderMessagesPrefetch(conversation, requestVersion, cancellationToken);
                        loadedOlderCount = localCount;
                    }
                    else
                    {
                        _showToast.Invoke(FormatExceptionMessage(ex));
                        loadedOlderCount = 0;
                    }
                }
                else
                {
                    loadedOlderCount = 0;
                }
            }
        }
        finally
        {
            // A superseded load leaves the loading flag alone, since a newer load may now own it.
            if (requestVersion == _messageLoadVersion)
            {
                await RunOnUiThreadAsync(() => IsOlderMessagesLoading = false);
            }
        }

        return loadedOlderCount;
    }

    /// <summary>
    /// Waits 180 ms, then reports the read state, repeating while a report is still pending and the
    /// same conversation stays selected, current and visible.
    /// </summary>
    private async Task UpdateViewportReadContextAsync(
        ConversationItemViewModel conversation,
        int version,
        CancellationToken cancellationToken)
    {
        var attempt = 0;
        try
        {
            do
            {
                await Task.Delay(180, cancellationToken);
                // The pending flag is cleared before each attempt and set again here only on
                // failure, so a successful report ends the loop.
                _readReportPending = false;

                var reported = await ReportConversationReadAsync(conversation, version, cancellationToken);
                // Success resets the attempt count, and each failure raises it up to a cap of 7,
                // so consecutive failures give 1, 2, …, 7, 7, which bounds the retry delay.
                attempt = reported ? 0 : Math.Min(attempt + 1, 7);

                if (!reported)
                {
                    _readReportPending = true;
                    // Logs only on the first and fourth consecutive failures to keep the log
                    // quiet.
                    if (attempt is 1 or 4)
                    {
                        AppDebugLog.Info($"read-report-pending chat_type={conversation.ChatType} attempts={attempt}");
                    }

                    await Task.Delay(ReadReportRetryDelay(attempt), cancellationToken);
                }
            }
            while (_readReportPending
                && version == _messageLoadVersion
                && ReferenceEquals(SelectedConversation, conversation)
                && IsNativeConversationReadVisible(conversation)
                && !cancellationToken.IsCancellationRequested);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            // The shared token source is disposed only if it still belongs to this run, because a
            // newer run will have replaced it.
            if (_readReportCts?.Token == cancellationToken)
            {
                _readReportCts.Dispose();
                _readReportCts = null;
            }
        }
    }

    /// <summary>
    /// Returns true only when the message was confirmed; an invalid target, a dismissed caption
    /// dialog, a changed user or conversation, cancellation or failure all return false.
    /// </summary>
    private async Task<bool> SendMediaAsync(string? filePath, MediaSendKind kind)
    {
        var composer = ActiveChannelComposer;
        // An active channel composer takes over the whole send with the same type codes, and the
        // placeholder flow below is skipped.
        if (composer is not null)
        {
            return await composer.SendAttachmentAsync(
                filePath,
                kind switch
                {
                    MediaSendKind.Image => 3,
                    MediaSendKind.Video => 5,
                    _ => 6
                });
        }

        var conversation = SelectedConversation;
        if (!CanSendMedia(conversation, filePath))
        {
            return false;
        }

        var sessionUserId = _session.UserId;
        // Message type codes are 3 for image, 5 for video and 6 for anything else.
        var messageType = kind switch
        {
            MediaSendKind.Image => 3,
            MediaSendKind.Video => 5,
            _ => 6
        };
        var userCaption = await AttachmentCaptionWindow.PromptAsync(filePath!, messageType);
        // A null caption means the dialog was dismissed; a change of signed-in user or selected
        // conversation while it was open also aborts the send.
        if (userCaption == null || sessionUserId != _session.UserId || conversation != SelectedConversation)
        {
            return false;
        }
        // Checked again because state may have changed while the dialog was awaited.
        if (!CanSendMedia(conversation, filePath))
        {
            return false;
        }

        // The placeholder appears immediately in sending state with 1% progress, and the list
        // scrolls to the end.
        var pendingMessage = CreatePendingMediaMessage(conversation!, filePath!, messageType, userCaption);
        var pendingViewModel = await BuildMessageViewModelAsync(
            pendingMessage,
            _session.UserId,
            viewModel =>
            {
                viewModel.SetSending();
                viewModel.BeginUploadProgress(0.01);
            });
        await RunOnUiThreadAsync(() =>
        {
            Messages.Add(pendingViewModel);
            ScrollMessagesToEndCommand?.Execute(null);
        });

        // The token source is registered under the placeholder's message id for the length of the
        // upload and unregistered in finally on every exit path.
        var uploadCancellationSource = new CancellationTokenSource();
        RegisterPendingMediaUpload(pendingMessage.MessageId, uploadCancellationSource);

        try
        {
            var rawContent = kind switch
            {
                MediaSendKind.Image => await UploadImageAndBuildContentAsync(filePath!, pendingViewModel, uploadCancellationSource.Token),
                MediaSendKind.Video => await UploadVideoAndBuildContentAsync(filePath!, pendingViewModel, uploadCancellationSource.Token),
                _ => await UploadFileAndBuildContentAsync(filePath!, pendingViewModel, uploadCancellationSource.Token)
            };
            rawContent = AttachmentCaptionContent.WithCaption(rawContent, messageType, userCaption);
            // Progress moves to 96% once the upload and caption are done, leaving the rest for
            // confirmation.
            pendingViewModel.SetUploadProgress(0.96);

            return await ConfirmPendingMediaMessageAsync(
                conversation!,
                pendingMessage,
                pendingViewModel,
                messageType,
                rawContent,
                uploadCancellationSource.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation removes the placeholder quietly, while other failures also remove it
            // but notify the user.
            await RunOnUiThreadAsync(() => Messages.Remove(pendingViewModel));
            return false;
        }
        catch (Exception ex)
        {
            await RunOnUiThreadAsync(() => Messages.Remove(pendingViewModel));
            NotifySendFailure(ex);
            return false;
        }
        finally
        {
            UnregisterPendingMediaUpload(pendingMessage.MessageId, uploadCancellationSource);
        }
    }
}
