using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Runtime;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

/// <summary>
/// Work that runs behind the visible chat: prefetching recent messages of the busiest
/// conversations into the local store, and re-checking the resource probe of an endpoint whose
/// static resources were unreachable.
/// </summary>
public sealed partial class ShellViewModel
{
    /// <summary>
    /// Restarts the background prefetch after the conversation list has loaded. Up to
    /// <see cref="BackgroundConversationLimit"/> conversations (unread first, then most recent)
    /// whose local copy is behind the server get their newest messages stored locally, so opening
    /// them shows messages at once. Each call supersedes the pass before it.
    /// </summary>
    private void ScheduleBackgroundConversationSync()
    {
        var ticket = Interlocked.Increment(ref _backgroundConversationSyncTicket);
        CancelAndDispose(ref _backgroundConversationSyncCts);
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ShellLifetimeToken);
        _backgroundConversationSyncCts = cts;
        _ = RunBackgroundConversationSyncAsync(ticket, cts.Token);
    }

    private async Task RunBackgroundConversationSyncAsync(int ticket, CancellationToken token)
    {
        try
        {
            // A short pause lets the foreground (the open chat, the list) finish its own requests
            // first.
            await Task.Delay(TimeSpan.FromSeconds(2), token);
            var targets = new List<(int ChatType, string TargetId, long LatestSeq)>();
            await RunOnUiThreadAsync(() =>
            {
                targets.AddRange(Conversations
                    .Where(c => c.ChatType is 1 or 2
                        && !c.IsSystemNotice
                        && !c.IsAIAssistant
                        && c.LatestSeq > 0
                        && !string.IsNullOrWhiteSpace(c.TargetId)
                        && !ReferenceEquals(c, SelectedConversation))
                    .OrderByDescending(c => c.HasUnread)
                    .ThenByDescending(c => c.LatestTimestamp)
                    .Take(BackgroundConversationLimit)
                    .Select(c => (c.ChatType, c.TargetId, c.LatestSeq)));
            });

            var session = _session;
            foreach (var target in targets)
            {
                if (token.IsCancellationRequested
                    || ticket != Volatile.Read(ref _backgroundConversationSyncTicket)
                    || !ReferenceEquals(session, _session))
                {
                    return;
                }

                try
                {
                    await PrefetchConversationAsync(session, target.ChatType, target.TargetId, target.LatestSeq, token);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    // One failing conversation does not stop the others.
                    AppDebugLog.Exception("background-conversation-sync", exception);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// A conversation at most <see cref="BackgroundRecentMessageWindow"/> messages behind is
    /// caught up forward from its newest local message; one further behind (or with nothing
    /// local) gets its newest page only, and older history is left to normal paging.
    /// </summary>
    private async Task PrefetchConversationAsync(LoginSession session, int chatType, string targetId, long latestSeq, CancellationToken token)
    {
        var local = await _localMessageStore.GetLatestAsync(session, chatType, targetId, 1, token);
        var localSeq = local.Count > 0 ? ParseConversationSeq(local[^1].ConversationSeq) : 0;
        if (localSeq >= latestSeq)
        {
            return;
        }

        if (localSeq <= 0 || latestSeq - localSeq > BackgroundRecentMessageWindow)
        {
            var page = await _messageService.GetHistoryAsync(session, chatType, targetId, "0", BackgroundMessagePageSize, token, withGroupInfo: false);
            await StorePrefetchedMessagesAsync(session, page.Messages, token);
            return;
        }

        var after = localSeq;
        var fetched = 0L;
        while (fetched < BackgroundRecentMessageWindow && !token.IsCancellationRequested)
        {
            var page = await _messageService.GetConversationSyncAsync(
                session,
                chatType,
                targetId,
                after.ToString(CultureInfo.InvariantCulture),
                BackgroundMessagePageSize,
                background: true,
                token);
            await StorePrefetchedMessagesAsync(session, page.Messages, token);
            var newest = page.Messages.Select(m => ParseConversationSeq(m.ConversationSeq)).DefaultIfEmpty().Max();
            // No forward progress ends the walk, so a page that repeats itself cannot loop.
            if (!page.HasMore || newest <= after)
            {
                return;
            }

            fetched += page.Messages.Count;
            after = newest;
        }
    }

    private async Task StorePrefetchedMessagesAsync(LoginSession session, IReadOnlyList<HistoryMessageItem> messages, CancellationToken token)
    {
        // Messages from history the user has cleared are never written back.
        var allowed = messages.Where(message => ConversationClearStore.Allows(session, message)).ToList();
        if (allowed.Count > 0)
        {
            await _localMessageStore.UpsertManyAsync(session, allowed, token);
        }
    }

    /// <summary>
    /// When the active endpoint was taken although its resource probe failed (static files
    /// unreachable or not matching), the probe is retried in the background with growing pauses
    /// (30 s, 1, 2, 4 and 8 min). Once it passes, the endpoint is recorded as healthy so media
    /// URLs use it again. Only one recovery runs at a time.
    /// </summary>
    private void ScheduleResourceProbeRecoveryIfNeeded()
    {
        var endpoint = _activeEndpoint;
        if (endpoint.ResourceProbeAvailable
            || string.IsNullOrWhiteSpace(endpoint.ResourceProbeUrl)
            || string.IsNullOrWhiteSpace(endpoint.BootstrapEntryUrl)
            || Interlocked.CompareExchange(ref _resourceProbeRecoveryInFlight, 1, 0) != 0)
        {
            return;
        }

        _ = RecoverResourceProbeAsync(endpoint, ShellLifetimeToken);
    }

    private async Task RecoverResourceProbeAsync(RuntimeEndpointConfig endpoint, CancellationToken token)
    {
        try
        {
            var delay = TimeSpan.FromSeconds(30);
            for (var attempt = 0; attempt < 5; attempt++)
            {
                await Task.Delay(delay, token);
                delay = attempt == 0 ? TimeSpan.FromMinutes(1) : delay * 2;
                // Another endpoint became active meanwhile; its own probe state applies.
                if (!string.Equals(_activeEndpoint.ApiBaseUrl, endpoint.ApiBaseUrl, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                try
                {
                    var result = await _endpointBootstrapService.ResolveApiBaseAsync(endpoint.BootstrapEntryUrl, endpoint.ApiBaseUrl, token);
                    if (!result.Config.ResourceProbeAvailable)
                    {
                        continue;
                    }

                    await RunOnUiThreadAsync(() =>
                    {
                        if (!string.Equals(_activeEndpoint.ApiBaseUrl, endpoint.ApiBaseUrl, StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }

                        _activeEndpoint = result.Config;
                        _endpointSettings = new EndpointSettings
                        {
                            BootstrapEntryUrl = result.Config.BootstrapEntryUrl,
                            LastGoodApiBaseUrl = result.Config.BootstrapApiBaseUrl,
                            BootstrapApiList = result.BootstrapApiList,
                            CurrentEndpoint = result.Config
                        };
                        _endpointSettingsStore.Save(_endpointSettings);
                        RuntimeEndpointRegistry.Set(result.Config);
                        RefreshEndpointComputedProperties();
                    });
                    return;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    AppDebugLog.Exception("resource-probe-recovery", exception);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            Interlocked.Exchange(ref _resourceProbeRecoveryInFlight, 0);
        }
    }
}
