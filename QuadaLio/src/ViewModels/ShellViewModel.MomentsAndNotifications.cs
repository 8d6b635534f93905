/*
 * Backs the moments screens and part of chat messaging for the shell view model. On the moments
 * side, it pages and filters a friend-audience picker and exposes loading, paging and selection
 * state for the feed, detail and notification panels. Each backing flag raises its dependent
 * computed properties and command states only when its value really changes. On the chat side, a
 * timed background loop repairs private history or restarts incremental sync for the open group
 * conversation. Reactions are applied optimistically, then replaced by the server's summary or
 * rolled back. Pushed and batch-loaded reactions are filtered by conversation and load version,
 * and group history items get a role and role label filled in.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Messages;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel
{
    /// <summary>
    /// Holds only the current page slice of the filtered MomentAudienceFriends list;
    /// ApplyMomentAudienceFilter rebuilds it whenever the search text or page changes.
    /// </summary>
    public ObservableCollection<MomentAudienceFriendItemViewModel> PagedMomentAudienceFriends
    {
        get;
    } = new();

    public string MomentAudienceSearchText
    {
        get => _momentAudienceSearchText;
        set
        {
            // Null is stored as an empty string; when SetProperty reports no change, the page and
            // the visible slice are left untouched.
            if (!SetProperty(ref _momentAudienceSearchText, value ?? string.Empty))
            {
                return;
            }

            // A new search always restarts at the first page, because the old page index may lie
            // beyond the new match count.
            _momentAudiencePage = 0;
            ApplyMomentAudienceFilter();
        }
    }

    public string MomentAudienceStatusText
    {
        get => _momentAudienceStatusText;
        private set => SetProperty(ref _momentAudienceStatusText, value);
    }

    /// <summary>
    /// Shows the 1-based page number over the page count, which is the ceiling of matches divided
    /// by page size and never below 1. For example, with a page size of 10 and 25 matches, (25 + 9)
    /// / 10 = 3, so page index 0 reads "1 / 3"; with 0 matches it reads "1 / 1".
    /// </summary>
    public string MomentAudiencePageText => $"{_momentAudiencePage + 1} / {Math.Max(1, (_momentAudienceMatchCount + MomentAudiencePageSize - 1) / MomentAudiencePageSize)}";

    public bool CanPreviousMomentAudiencePage => _momentAudiencePage > 0;

    /// <summary>
    /// True only while items exist past the current page. With a page size of 10 and 20 matches,
    /// page index 1 gives 20 &lt; 20, which is false, so the last page disables Next.
    /// </summary>
    public bool CanNextMomentAudiencePage => (_momentAudiencePage + 1) * MomentAudiencePageSize < _momentAudienceMatchCount;

    /// <summary>
    /// The getter builds a new command object on every read instead of caching one.
    /// </summary>
    public RelayCommand PreviousMomentAudiencePageCommand
        => new(() => ChangeMomentAudiencePage(-1), null, 0);

    public RelayCommand NextMomentAudiencePageCommand
        => new(() => ChangeMomentAudiencePage(1), null, 0);

    private void ChangeMomentAudiencePage(int offset)
    {
        // Only the lower bound is enforced here; ApplyMomentAudienceFilter clamps the upper bound
        // against the current match count.
        _momentAudiencePage = Math.Max(0, _momentAudiencePage + offset);
        ApplyMomentAudienceFilter();
    }

    private void ApplyMomentAudienceFilter()
    {
        // Filters the full friend list by friend id and search text; the count of this result
        // drives the page text and both navigation flags.
        var filtered = MomentAudienceFriends
            .Where(x => MatchesPickerFriend(x.FriendId, MomentAudienceSearchText))
            .ToArray();
        _momentAudienceMatchCount = filtered.Length;
        // Clamps the page to the last valid index, (matches - 1) / size. With 25 matches and size
        // 10 that is 24 / 10 = 2, so a requested page 5 becomes 2; with no matches the Math.Max
        // keeps it at 0.
        _momentAudiencePage = Math.Clamp(_momentAudiencePage, 0, Math.Max(0, (filtered.Length - 1) / MomentAudiencePageSize));
        ReplacePickerItems(PagedMomentAudienceFriends, filtered
            .Skip(_momentAudiencePage * MomentAudiencePageSize)
            .Take(MomentAudiencePageSize));
        // The summary, page text and navigation flags are computed getters, so their change
        // notifications must be raised by hand after every refilter.
        OnPropertyChanged(nameof(MomentAudienceSummaryText));
        OnPropertyChanged(nameof(MomentAudiencePageText));
        OnPropertyChanged(nameof(CanPreviousMomentAudiencePage));
        OnPropertyChanged(nameof(CanNextMomentAudiencePage));
    }

    public ObservableCollection<MomentItemViewModel> MomentItems
    {
        get;
    } = new();

    public ObservableCollection<MomentLikeUserViewModel> SelectedMomentLikes
    {
        get;
    } = new();

    public ObservableCollection<MomentCommentItemViewModel> SelectedMomentComments
    {
        get;
    } = new();

    public ObservableCollection<MomentAttachmentDraftViewModel> MomentComposerAttachments
    {
        get;
    } = new();
    /// <summary>
    /// Full audience source list; the search filter reads from it, and the picker page shows only a
    /// slice of it.
    /// </summary>
    public ObservableCollection<MomentAudienceFriendItemViewModel> MomentAudienceFriends
    {
        get;
    } = new();

    public ObservableCollection<MomentNotificationItemViewModel> MomentNotifications
    {
        get;
    } = new();

    /// <summary>
    /// The flag setters below call NotifyCanExecuteChanged on these commands, so each command must
    /// be assigned before any of those flags changes; the null-forgiving defaults would otherwise
    /// fail there.
    /// </summary>
    public AsyncRelayCommand RefreshMomentsCommand
    {
        get;
        private set;
    } = null!;

    public AsyncRelayCommand LoadMoreMomentsCommand
    {
        get;
        private set;
    } = null!;

    public AsyncRelayCommand LoadMoreMomentCommentsCommand
    {
        get;
        private set;
    } = null!;

    public AsyncRelayCommand SubmitMomentCommentCommand
    {
        get;
        private set;
    } = null!;

    public AsyncRelayCommand PublishMomentCommand
    {
        get;
        private set;
    } = null!;

    public RelayCommand SelectMomentsSectionCommand
    {
        get;
        private set;
    } = null!;

    public RelayCommand OpenMomentComposerCommand
    {
        get;
        private set;
    } = null!;

    public RelayCommand CloseMomentComposerCommand
    {
        get;
        private set;
    } = null!;

    public RelayCommand RemoveMomentAttachmentCommand
    {
        get;
        private set;
    } = null!;

    public RelayCommand SelectMomentVisibilityCommand
    {
        get;
        private set;
    } = null!;

    public RelayCommand ToggleMomentAudienceFriendCommand
    {
        get;
        private set;
    } = null!;

    public RelayCommand ToggleMomentLikeCommand
    {
        get;
        private set;
    } = null!;

    public RelayCommand OpenMomentDetailCommand
    {
        get;
        private set;
    } = null!;

    public RelayCommand DeleteMomentCommand
    {
        get;
        private set;
    } = null!;

    public RelayCommand DeleteMomentCommentCommand
    {
        get;
        private set;
    } = null!;

    public AsyncRelayCommand OpenMomentNotificationsCommand
    {
        get;
        private set;
    } = null!;

    public AsyncRelayCommand LoadMoreMomentNotificationsCommand
    {
        get;
        private set;
    } = null!;

    public RelayCommand CloseMomentNotificationsCommand
    {
        get;
        private set;
    } = null!;

    public RelayCommand OpenMomentNotificationMomentCommand
    {
        get;
        private set;
    } = null!;

    /// <summary>
    /// Computed from the selected menu item's id, so it only refreshes when a notification for it
    /// is raised wherever SelectedMenuItem changes.
    /// </summary>
    public bool IsMomentsPageVisible => SelectedMenuItem?.Id == "moments";

    public bool IsMomentsLoading
    {
        get => _isMomentsLoading;
        private set
        {
            // Side effects run only on a real change: the refresh command re-evaluates whether it
            // can run, and the empty-feed placeholder, which depends on this flag, is re-raised.
            if (SetProperty(ref _isMomentsLoading, value))
            {
                RefreshMomentsCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(IsMomentsInitialPlaceholderVisible));
            }
        }
    }

    public bool IsMoreMomentsLoading
    {
        get => _isMoreMomentsLoading;
        private set
        {
            if (SetProperty(ref _isMoreMomentsLoading, value))
            {
                LoadMoreMomentsCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool HasMoreMoments
    {
        get => _hasMoreMoments;
        private set
        {
            if (SetProperty(ref _hasMoreMoments, value))
            {
                LoadMoreMomentsCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(IsMomentEndTipVisible));
            }
        }
    }

    public bool IsMomentDetailLoading
    {
        get => _isMomentDetailLoading;
        private set => SetProperty(ref _isMomentDetailLoading, value);
    }

    public bool HasMoreMomentComments
    {
        get => _hasMoreMomentComments;
        private set
        {
            if (SetProperty(ref _hasMoreMomentComments, value))
            {
                LoadMoreMomentCommentsCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsMoreMomentCommentsLoading
    {
        get => _isMoreMomentCommentsLoading;
        private set
        {
            if (SetProperty(ref _isMoreMomentCommentsLoading, value))
            {
                LoadMoreMomentCommentsCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public MomentItemViewModel? SelectedMoment
    {
        get => _selectedMoment;
        // Selecting a moment first hides the notifications panel, so HasSelectedMoment becomes
        // true. It then clears the previous moment's likes and comments and starts a detail load
        // without awaiting it. Setting null only clears the detail collections.
        set
        {
            if (SetProperty(ref _selectedMoment, value))
            {
                if (value is not null && IsMomentNotificationsPanelVisible)
                {
                    IsMomentNotificationsPanelVisible = false;
                }

                OnPropertyChanged(nameof(HasSelectedMoment));
                OnPropertyChanged(nameof(IsMomentDetailPlaceholderVisible));
                OnPropertyChanged(nameof(IsSelectedMomentMine));
                ClearMomentDetailCollections();
                if (value is not null)
                {
                    _ = LoadMomentDetailAsync(value);
                }
            }
        }
    }

    /// <summary>
    /// Both this flag and the placeholder flag are false while the notifications panel is open, so
    /// the detail area shows neither. Because they depend on two values, both setters raise them.
    /// </summary>
    public bool HasSelectedMoment => SelectedMoment is not null && !IsMomentNotificationsPanelVisible;

    public bool IsSelectedMomentMine => SelectedMoment?.IsMine == true;

    public bool IsMomentDetailPlaceholderVisible => SelectedMoment is null && !IsMomentNotificationsPanelVisible;

    public bool IsMomentNotificationsPanelVisible
    {
        get => _isMomentNotificationsPanelVisible;
        private set
        {
            if (SetProperty(ref _isMomentNotificationsPanelVisible, value))
            {
                OnPropertyChanged(nameof(HasSelectedMoment));
                OnPropertyChanged(nameof(IsMomentDetailPlaceholderVisible));
            }
        }
    }

    public bool HasMomentUnreadBanner => _momentNotificationUnreadCount > 0;

    /// <summary>
    /// Counts above 99 are shown in the capped "99+" form; for example, 150 unread uses the first
    /// string.
    /// </summary>
    public string MomentUnreadBannerText => _momentNotificationUnreadCount > 99
        ? "你有 99+ 条未读消息"
        : $"你有 {_momentNotificationUnreadCount} 条未读消息";

    public bool IsMomentNotificationsLoading
    {
        get => _isMomentNotificationsLoading;
        private set
        {
            if (SetProperty(ref _isMomentNotificationsLoading, value))
            {
                OpenMomentNotificationsCommand.NotifyCanExecuteChanged();
                LoadMoreMomentNotificationsCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(IsMomentNotificationsEmptyVisible));
            }
        }
    }

    public bool IsMoreMomentNotificationsLoading
    {
        get => _isMoreMomentNotificationsLoading;
        private set
        {
            if (SetProperty(ref _isMoreMomentNotificationsLoading, value))
            {
                LoadMoreMomentNotificationsCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool HasMoreMomentNotifications
    {
        get => _hasMoreMomentNotifications;
        private set
        {
            if (SetProperty(ref _hasMoreMomentNotifications, value))
            {
                LoadMoreMomentNotificationsCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The empty state appears only after loading stops, so a slow first load shows the loading
    /// state rather than "empty".
    /// </summary>
    public bool IsMomentNotificationsEmptyVisible => !IsMomentNotificationsLoading && MomentNotifications.Count == 0;

    public string MomentNotificationsStatusText
    {
        get => _momentNotificationsStatusText;
        private set => SetProperty(ref _momentNotificationsStatusText, value);
    }

    /// <summary>
    /// IsMomentEndTipVisible additionally needs at least one completed load, so the end tip cannot
    /// appear before anything has been fetched.
    /// </summary>
    public bool IsMomentsInitialPlaceholderVisible => !IsMomentsLoading && MomentItems.Count == 0;

    public bool IsMomentEndTipVisible => _hasLoadedMoments && MomentItems.Count > 0 && !HasMoreMoments;

    /// <summary>
    /// The mode is compared ordinally against exact literals; any other value selects neither
    /// section, and the title and subtitle then fall back to the feed texts.
    /// </summary>
    public bool IsMomentsFeedSelected
        => string.Equals(_momentsMode, "feed", StringComparison.Ordinal);

    public bool IsMomentsMineSelected
        => string.Equals(_momentsMode, "mine", StringComparison.Ordinal);

    public string MomentsSectionTitle
        => IsMomentsMineSelected ? "我的朋友圈" : "朋友圈";

    public string MomentsSectionSubtitle
        => IsMomentsMineSelected ? "只看我发布过的动态" : "好友动态实时同步";

    /// <summary>
    /// Loops until cancelled, waiting 30 to 35 seconds per round because Next(6) yields 0 to 5.
    /// Each round's checks run on the UI thread so they see a consistent selection. Cancellation
    /// during the delay ends the loop through the filtered catch below.
    /// </summary>
    private async Task RunGroupMessageAntiEntropyAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(30 + Random.Shared.Next(6)), cancellationToken);
                await RunOnUiThreadAsync(() =>
                {
                    // Private chats (chat type 1) get a history repair whenever no load is running
                    // and the current load token is still live. This check is independent of the
                    // group guard that follows.
                    if (SelectedConversation is { ChatType: 1 } && !IsMessageLoading && _messageLoadCts?.IsCancellationRequested == false)
                    {
                        _ = RepairPrivateHistorySafelyAsync(SelectedConversation, _messageLoadVersion, _messageLoadCts.Token);
                    }

                    // Group sync starts only when realtime is ready, the chat workspace is
                    // visible, no load is running, no incremental sync holds the flag, the chat is
                    // a group (type 2), and the load token exists and is not cancelled. A missing
                    // token counts as cancelled, because the null-conditional comparison with
                    // false is then true.
                    if (!_isRealtimeConnectionReady ||
                        !IsChatWorkspacePageVisible ||
                        IsMessageLoading ||
                        Volatile.Read(ref _incrementalSyncRunning) != 0 ||
                        SelectedConversation is not { ChatType: 2 } conversation ||
                        _messageLoadCts?.IsCancellationRequested != false)
                    {
                        return;
                    }

                    // With no progress record, or one whose expected sequence is not ahead of its
                    // after-sequence, the sync version marker is reset to -1 before a fresh sync
                    // starts.
                    if (_groupSyncProgress is null || _groupSyncProgress.ExpectedSequence <= _groupSyncProgress.AfterSequence)
                    {
                        _groupSyncVersion = -1;
                    }

                    StartIncrementalSync(conversation, _messageLoadVersion, _messageLoadCts.Token);
                });
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // 群聊追平任务已取消。
        }
    }

    /// <summary>
    /// Applies the reaction change to the message at once, then calls the set or delete API. The
    /// server's summary replaces the optimistic one when it arrives; otherwise the snapshot taken
    /// beforehand is restored on failure.
    /// </summary>
    private async Task SetMessageReactionInternalAsync(
        ChatMessageItemViewModel message,
        string reaction,
        bool toggleIfSame)
    {
        // Null becomes empty and whitespace is trimmed before checking against
        // SupportedMessageReactions; unsupported values stop here with a toast and change nothing.
        reaction = (reaction ?? string.Empty).Trim();
        if (!SupportedMessageReactions.Contains(reaction))
        {
            _showToast("不支持的表情回应");
            return;
        }

        var conversation = SelectedConversation;
        if (conversation is null || !CanShowMessageContextMenu(message))
        {
            return;
        }

        // These snapshots are taken before the optimistic update so either catch block can restore
        // the exact prior state.
        var previousSummary = BuildReactionSummaryFromMessage(message);
        var previousReaction = GetMyReaction(message);
        // Picking the reaction you already have removes it, but only in toggle mode; otherwise the
        // same reaction is just set again.
        var shouldRemove = toggleIfSame
            && string.Equals(previousReaction, reaction, StringComparison.Ordinal);
        var optimisticSummary = BuildOptimisticReactionSummary(
            message,
            shouldRemove ? string.Empty : reaction,
            _session.AvatarUrl);
        ApplyReactionSummary(message, optimisticSummary, preserveScroll: true);

        try
        {
            QuadaLio.Infrastructure.Messages.MessageReactionNotification? result;
            if (shouldRemove)
            {
                result = await _messageService.DeleteReactionAsync(
                    _session,
                    message.MessageId,
                    conversation.ChatType,
                    conversation.TargetId,
                    ShellLifetimeToken);
            }
            else
            {
                result = await _messageService.SetReactionAsync(
                    _session,
                    message.MessageId,
                    conversation.ChatType,
                    conversation.TargetId,
                    reaction,
                    ShellLifetimeToken);
            }

            // A returned summary is authoritative and gets the reacting user's avatar patched in.
            // Without one, only this message's reactions are re-fetched, using the current load
            // version.
            if (result?.Summary is not null)
            {
                ApplyReactionSummary(
                    message,
                    WithReactionAvatar(result.Summary, result.Reaction, result.UserAvatarUrl),
                    preserveScroll: true);
            }
            else
            {
                _ = LoadMessageReactionsAsync(conversation, [message.MessageId], _messageLoadVersion, ShellLifetimeToken);
            }
        }
        catch (OperationCanceledException) when (ShellLifetimeToken.IsCancellationRequested)
        {
            // Cancellation caused by shell shutdown restores the snapshot without a toast. A
            // cancellation from any other source falls through to the general handler, which also
            // shows a toast.
            ApplyReactionSummary(message, previousSummary, preserveScroll: true);
        }
        catch (Exception ex)
        {
            ApplyReactionSummary(message, previousSummary, preserveScroll: true);
            _showToast(FormatExceptionMessage(ex));
        }
    }

    private async Task HandleRealtimeMessageReactionAsync(QuadaLio.Infrastructure.Messages.MessageReactionNotification notification)
    {
        // Pushes without a message id cannot be matched to a loaded message and are dropped before
        // switching to the UI thread.
        if (notification is null || string.IsNullOrWhiteSpace(notification.MessageId))
        {
            return;
        }

        await RunOnUiThreadAsync(() =>
        {
            // Pushes for another conversation, or for a message not currently loaded, are ignored;
            // nothing is cached for later.
            if (SelectedConversation is not { } conversation || !IsReactionForConversation(notification, conversation))
            {
                return;
            }

            var message = Messages.OfType<ChatMessageItemViewModel>()
                .FirstOrDefault(item => string.Equals(item.MessageId, notification.MessageId, StringComparison.Ordinal));
            if (message is null)
            {
                return;
            }

            // A push without a summary becomes an empty count list for that message, which clears
            // its displayed reactions.
            var summary = WithReactionAvatar(
                notification.Summary ?? new QuadaLio.Infrastructure.Messages.MessageReactionSummaryItem
                {
                    MessageId = notification.MessageId,
                    Counts = Array.Empty<QuadaLio.Infrastructure.Messages.MessageReactionCountItem>()
                },
                notification.Reaction,
                notification.UserAvatarUrl);
            // For another user's change, the counts come from the push but MyReaction is kept as
            // the message currently shows it, so that change does not alter the local user's own
            // selection.
            var mine = string.Equals(notification.UserId, _session.UserId, StringComparison.Ordinal);
            if (mine)
            {
                ApplyReactionSummary(message, summary, preserveScroll: true);
            }
            else
            {
                ApplyReactionSummary(message, summary, preserveCurrentMyReaction: true, preserveScroll: true);
            }
        });
    }

    private bool IsReactionForConversation(QuadaLio.Infrastructure.Messages.MessageReactionNotification notification, ConversationItemViewModel conversation)
    {
        // A chat type of 0 or less, or a blank target id, acts as a wildcard and matches any
        // conversation on that field.
        if (notification.ChatType > 0 && notification.ChatType != conversation.ChatType)
        {
            return false;
        }

        return string.IsNullOrWhiteSpace(notification.TargetId)
            || string.Equals(notification.TargetId, conversation.TargetId, StringComparison.Ordinal);
    }

    private void QueueLoadMessageReactions(
        ConversationItemViewModel conversation,
        IEnumerable<HistoryMessageItem> messages,
        int version)
    {
        // Drops blank ids, ids with the "pending_" prefix, the "history-end-tip" marker and
        // duplicates; if nothing remains, no request is sent.
        var messageIds = messages
            .Select(message => (message.MessageId ?? string.Empty).Trim())
            .Where(id => !string.IsNullOrWhiteSpace(id)
                && !id.StartsWith("pending_", StringComparison.Ordinal)
                && id != "history-end-tip")
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (messageIds.Length == 0)
        {
            return;
        }

        _ = LoadMessageReactionsAsync(conversation, messageIds, version, ShellLifetimeToken);
    }

    private async Task LoadMessageReactionsAsync(
        ConversationItemViewModel conversation,
        IReadOnlyList<string> messageIds,
        int version,
        CancellationToken cancellationToken)
    {
        try
        {
            var summaries = await _messageService.GetReactionBatchAsync(
                _session,
                conversation.ChatType,
                conversation.TargetId,
                messageIds,
                cancellationToken);
            // If another message load started while this request was in flight, the version no
            // longer matches and the results are discarded.
            if (version != _messageLoadVersion)
            {
                return;
            }

            // A duplicate MessageId in the response makes ToDictionary throw, which the catch
            // below absorbs, so no summaries from that batch are applied.
            var summaryById = summaries.ToDictionary(item => item.MessageId, StringComparer.Ordinal);
            var requested = new HashSet<string>(messageIds, StringComparer.Ordinal);
            await RunOnUiThreadAsync(() =>
            {
                // The conversation is compared by reference on the UI thread, because the
                // selection may have changed after the version check.
                if (!ReferenceEquals(SelectedConversation, conversation))
                {
                    return;
                }

                foreach (ChatMessageItemViewModel message in Messages)
                {
                    if (!requested.Contains(message.MessageId))
                    {
                        continue;
                    }

                    // Requested messages missing from the response get an empty summary, so their
                    // stale reactions are cleared instead of kept.
                    if (!summaryById.TryGetValue(message.MessageId, out var summary))
                    {
                        summary = new QuadaLio.Infrastructure.Messages.MessageReactionSummaryItem
                        {
                            MessageId = message.MessageId,
                            Counts = Array.Empty<QuadaLio.Infrastructure.Messages.MessageReactionCountItem>()
                        };
                    }
                    ApplyReactionSummary(message, summary, preserveScroll: false);
                }
            });
        }
        catch
        {
            // 表情回应是批量增强数据；加载失败不影响消息本身。
        }
    }

    private void ApplyReactionSummary(ChatMessageItemViewModel message, QuadaLio.Infrastructure.Messages.MessageReactionSummaryItem summary, bool preserveCurrentMyReaction = false, bool preserveScroll = true)
    {
        // Rebuilds the summary keeping the incoming counts but taking MyReaction from what the
        // message shows now; a blank incoming id falls back to the message's own id.
        if (preserveCurrentMyReaction)
        {
            summary = new QuadaLio.Infrastructure.Messages.MessageReactionSummaryItem
            {
                MessageId = string.IsNullOrWhiteSpace(summary.MessageId) ? message.MessageId : summary.MessageId,
                Counts = summary.Counts,
                MyReaction = GetMyReaction(message)
            };
        }
        message.ApplyReactions(summary);
    }

    /// <summary>
    /// Captures the displayed reactions as a summary, copying the count text unparsed, so it can be
    /// reapplied unchanged on rollback.
    /// </summary>
    private static QuadaLio.Infrastructure.Messages.MessageReactionSummaryItem BuildReactionSummaryFromMessage(ChatMessageItemViewModel message)
        => new QuadaLio.Infrastructure.Messages.MessageReactionSummaryItem
        {
            MessageId = message.MessageId,
            Counts = message.ReactionItems
                .Select(item => new QuadaLio.Infrastructure.Messages.MessageReactionCountItem
                {
                    Reaction = item.Reaction,
                    Count = item.CountText,
                    UserAvatarUrl = item.UserAvatarUrl
                })
                .ToArray(),
            MyReaction = GetMyReaction(message)
        };

    /// <summary>
    /// Recomputes counts locally: it parses the displayed counts, removes one from the current
    /// user's previous reaction and adds one to the next. For example, with A at 2 (mine) and B at
    /// 1, switching to B gives A 1 and B 2, with B showing the user's avatar. Passing empty only
    /// decrements, so A drops to 1.
    /// </summary>
    private static QuadaLio.Infrastructure.Messages.MessageReactionSummaryItem BuildOptimisticReactionSummary(
        ChatMessageItemViewModel message,
        string nextMyReaction,
        string? myAvatarUrl)
    {
        var counts = new Dictionary<string, long>(StringComparer.Ordinal);
        var avatarByReaction = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in message.ReactionItems)
        {
            // Unparsable, zero or negative counts and blank reaction names are left out of the
            // recomputed summary entirely.
            if (long.TryParse(item.CountText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count)
                && count > 0
                && !string.IsNullOrWhiteSpace(item.Reaction))
            {
                counts[item.Reaction] = count;
                if (!string.IsNullOrWhiteSpace(item.UserAvatarUrl))
                {
                    avatarByReaction[item.Reaction] = item.UserAvatarUrl;
                }
            }
        }

        var previousReaction = GetMyReaction(message);
        if (!string.IsNullOrWhiteSpace(previousReaction)
            && counts.TryGetValue(previousReaction, out var previousCount))
        {
            previousCount--;
            // A count that reaches zero is removed so the reaction chip disappears instead of
            // showing 0.
            if (previousCount <= 0)
            {
                counts.Remove(previousReaction);
            }
            else
            {
                counts[previousReaction] = previousCount;
            }
        }

        nextMyReaction = (nextMyReaction ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(nextMyReaction))
        {
            counts.TryGetValue(nextMyReaction, out var count);
            counts[nextMyReaction] = count + 1;
            // The current user's avatar replaces any avatar previously shown for the chosen
            // reaction.
            avatarByReaction[nextMyReaction] = myAvatarUrl!;
        }

        return new QuadaLio.Infrastructure.Messages.MessageReactionSummaryItem
        {
            MessageId = message.MessageId,
            Counts = counts
                .Where(item => item.Value > 0)
                .Select(item => new QuadaLio.Infrastructure.Messages.MessageReactionCountItem
                {
                    Reaction = item.Key,
                    Count = item.Value.ToString(CultureInfo.InvariantCulture),
                    UserAvatarUrl = avatarByReaction.TryGetValue(item.Key, out var avatarUrl) ? avatarUrl : string.Empty
                })
                .ToArray(),
            MyReaction = nextMyReaction
        };
    }

    /// <summary>
    /// Fills the given avatar into the count entry whose trimmed reaction matches, but only where
    /// that entry has no avatar yet. A blank reaction or avatar returns the summary unchanged.
    /// </summary>
    private static QuadaLio.Infrastructure.Messages.MessageReactionSummaryItem WithReactionAvatar(
        QuadaLio.Infrastructure.Messages.MessageReactionSummaryItem summary,
        string reaction,
        string avatarUrl)
    {
        reaction = (reaction ?? string.Empty).Trim();
        avatarUrl = (avatarUrl ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(reaction) || string.IsNullOrWhiteSpace(avatarUrl))
        {
            return summary;
        }

        return new QuadaLio.Infrastructure.Messages.MessageReactionSummaryItem
        {
            MessageId = summary.MessageId,
            Counts = summary.Counts.Select(item => string.Equals(item.Reaction.Trim(), reaction, StringComparison.Ordinal)
                ? new QuadaLio.Infrastructure.Messages.MessageReactionCountItem
                {
                    Reaction = item.Reaction,
                    Count = item.Count,
                    UserAvatarUrl = string.IsNullOrWhiteSpace(item.UserAvatarUrl) ? avatarUrl : item.UserAvatarUrl
                }
                : item).ToArray(),
            MyReaction = summary.MyReaction
        };
    }

    /// <summary>
    /// The first item flagged IsMine decides the current user's reaction; empty means none.
    /// </summary>
    private static string GetMyReaction(ChatMessageItemViewModel message)
        => message.ReactionItems.FirstOrDefault(item => item.IsMine)?.Reaction ?? string.Empty;

    /// <summary>
    /// Only group messages in a group conversation (type 2 for both) are touched. The role comes
    /// from an explicit FromRole above 0, else from the label text; otherwise the sender is the
    /// current user's role if self, or Member. An unchanged role and label return the same
    /// instance; any difference produces a clone.
    /// </summary>
    private QuadaLio.Infrastructure.Messages.HistoryMessageItem EnsureGroupMessageRoleBadgeData(QuadaLio.Infrastructure.Messages.HistoryMessageItem message, ConversationItemViewModel conversation, QuadaLio.Infrastructure.Groups.GroupListItem? groupInfo = null)
    {
        if (conversation.ChatType != 2 || message.ChatType != 2)
        {
            return message;
        }

        var isSelf = string.Equals(message.FromUserId, _session.UserId, StringComparison.Ordinal);
        var role = message.FromRole > 0
            ? message.FromRole
            : ResolveGroupRoleFromLabel(message.FromRoleLabel);
        if (role <= 0)
        {
            role = isSelf ? ResolveCurrentUserMessageGroupRole(groupInfo) : (int)GroupRole.Member;
        }

        var roleLabel = ResolveMessageGroupRoleLabel(role, message.FromRoleLabel);
        if (role == message.FromRole && string.Equals(roleLabel, message.FromRoleLabel, StringComparison.Ordinal))
        {
            return message;
        }

        return CloneMessageWithGroupRole(message, role, roleLabel);
    }

    /// <summary>
    /// The live role from groupInfo wins, then the cached _chatGroupRole; if neither is positive,
    /// Member is used.
    /// </summary>
    private int ResolveCurrentUserMessageGroupRole(QuadaLio.Infrastructure.Groups.GroupListItem? groupInfo = null)
    {
        if (groupInfo is not null)
        {
            var liveRole = ResolveCurrentGroupRole(groupInfo);
            if (liveRole > 0)
            {
                return liveRole;
            }
        }

        return _chatGroupRole > 0 ? _chatGroupRole : (int)GroupRole.Member;
    }

    private string ResolveCurrentUserMessageGroupRoleLabel(int role)
    {
        // Prefers the normalized cached role text and derives a label from the role only when that
        // text is blank.
        var label = NormalizeGroupRoleText(_chatGroupRoleText);
        return string.IsNullOrWhiteSpace(label) ? ResolveMessageGroupRoleLabel(role, string.Empty) : label;
    }

    private static string ResolveMessageGroupRoleLabel(int role, string? roleLabel)
    {
        // An existing label is kept after normalizing; only a blank or normalized-empty label is
        // replaced by text derived from the role.
        var label = NormalizeGroupRoleText(string.IsNullOrWhiteSpace(roleLabel) ? string.Empty : roleLabel.Trim());
        if (!string.IsNullOrWhiteSpace(label))
        {
            return label;
        }
        return NormalizeGroupRoleText(ResolveGroupRoleText(role));
    }

    private static int ResolveGroupRoleFromLabel(string? roleLabel)
    {
        if (string.IsNullOrWhiteSpace(roleLabel))
        {
            return 0;
        }

        var normalized = roleLabel.Trim();
        // Substring checks run in order, so a label containing both the owner text and the member
        // text resolves to Owner; a label matching none gives 0, meaning unknown.
        if (normalized.Contains("群主", StringComparison.Ordinal))
        {
            return (int)GroupRole.Owner;
        }
        if (normalized.Contains("管理员", StringComparison.Ordinal)
            || normalized.Contains("群管理", StringComparison.Ordinal))
        {
            return (int)GroupRole.Admin;
        }
        if (normalized.Contains("成员", StringComparison.Ordinal))
        {
            return (int)GroupRole.Member;
        }
        return 0;
    }

    private static QuadaLio.Infrastructure.Messages.HistoryMessageItem CloneMessageWithGroupRole(QuadaLio.Infrastructure.Messages.HistoryMessageItem message, int role, string roleLabel)
    {
        // Builds a new item rather than mutating the input; any property not listed here keeps the
        // type's initial value on the copy.
        return new QuadaLio.Infrastructure.Messages.HistoryMessageItem
        {
            MessageId = message.MessageId,
            ConversationId = message.ConversationId,
            ConversationSeq = message.ConversationSeq,
            ChatType = message.ChatType,
            ToId = message.ToId,
            MessageType = message.MessageType,
            FromUserId = message.FromUserId,
            FromNickname = message.FromNickname,
            FromAvatarUrl = message.FromAvatarUrl,
            FromRole = role,
            FromRoleLabel = roleLabel,
            OperatorUserId = message.OperatorUserId,
            OperatorNickname = message.OperatorNickname,
            ContentText = message.ContentText,
            RawContent = message.RawContent,
            ApiBaseUrl = message.ApiBaseUrl,
            SendTimeText = message.SendTimeText,
            SendTimestamp = message.SendTimestamp,
            IsRead = message.IsRead,
            IsRevoked = message.IsRevoked,
            GroupInfo = message.GroupInfo
        };
    }
}
