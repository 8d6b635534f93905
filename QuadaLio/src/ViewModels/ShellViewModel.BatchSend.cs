/*
 * Holds the state of the batch send assistant as bindable collections and properties, plus the
 * async loads and the submit that fill them. LoadBatchSendTargetsAsync rebuilds BatchSendTargets
 * from friends and every page of groups. Each change to that collection reruns
 * ApplyBatchSendTargetFilter, which fills FilteredBatchSendTargets from the open tab and the
 * search text. Choosing a task in SelectedBatchSendTask loads its details, and
 * SubmitBatchSendAsync sends to the selected targets. Most setters end in RefreshBatchSendState so
 * the derived properties stay current. InitializeBatchSendAssistant attaches the collection
 * handlers and should run before these collections change.
 */
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Messages;
using System.Collections.ObjectModel;

namespace QuadaLio.ViewModels;

/// <summary>
/// State of the contacts' batch send assistant: the friends and groups to send to, the text or
/// attachment, the progress of a send and the list of past batch tasks with their details.
/// </summary>
public sealed partial class ShellViewModel
{
    public ObservableCollection<BatchSendTargetItemViewModel> BatchSendTargets { get; } = [];

    public ObservableCollection<BatchSendTargetItemViewModel> FilteredBatchSendTargets { get; } = [];

    public ObservableCollection<BatchSendTaskItemViewModel> BatchSendTasks { get; } = [];

    public ObservableCollection<BatchSendTaskDetailItemViewModel> BatchSendTaskDetails { get; } = [];

    public BatchSendTaskItemViewModel? SelectedBatchSendTask
    {
        get => _selectedBatchSendTask;
        set
        {
            // The old task is read before SetProperty overwrites the field, so its IsActive can be
            // cleared and only the newly chosen task is marked active.
            var previous = _selectedBatchSendTask;
            if (SetProperty(ref _selectedBatchSendTask, value))
            {
                if (previous is not null)
                {
                    previous.IsActive = false;
                }

                if (value is not null)
                {
                    value.IsActive = true;
                    // This is fire-and-forget. The load checks on the UI thread that this task is
                    // still selected, so a late reply for a task the user has already left is
                    // dropped.
                    _ = LoadBatchSendTaskDetailsAsync(value);
                }

                RefreshBatchSendState();
            }
        }
    }

    public string BatchSendTargetSearchText
    {
        get => _batchSendTargetSearchText;
        set
        {
            // Null is turned into an empty string, so ApplyBatchSendTargetFilter can always call
            // Trim on the text.
            if (SetProperty(ref _batchSendTargetSearchText, value ?? string.Empty))
            {
                ApplyBatchSendTargetFilter();
            }
        }
    }

    public string BatchSendText
    {
        get => _batchSendText;
        set
        {
            if (SetProperty(ref _batchSendText, value ?? string.Empty))
            {
                RefreshBatchSendState();
            }
        }
    }

    public string BatchSendStatusText
    {
        get => _batchSendStatusText ?? string.Empty;
        private set => SetProperty(ref _batchSendStatusText, value);
    }

    public string BatchSendResultText
    {
        get => _batchSendResultText ?? string.Empty;
        private set => SetProperty(ref _batchSendResultText, value);
    }

    public double BatchSendProgress
    {
        get => _batchSendProgress;
        private set
        {
            // The value is clamped into 0..1, so 1.2 is stored as 1. The visibility flag depends
            // on the progress, so it is raised as well.
            if (SetProperty(ref _batchSendProgress, Math.Clamp(value, 0d, 1d)))
            {
                OnPropertyChanged(nameof(IsBatchSendProgressVisible));
            }
        }
    }

    public bool IsBatchSendTargetDialogOpen
    {
        get => _isBatchSendTargetDialogOpen;
        private set => SetProperty(ref _isBatchSendTargetDialogOpen, value);
    }

    public bool IsBatchSendTargetsLoading
    {
        get => _isBatchSendTargetsLoading;
        private set
        {
            if (SetProperty(ref _isBatchSendTargetsLoading, value))
            {
                RefreshBatchSendState();
            }
        }
    }

    public bool IsBatchSendSubmitting
    {
        get => _isBatchSendSubmitting;
        private set
        {
            if (SetProperty(ref _isBatchSendSubmitting, value))
            {
                RefreshBatchSendState();
            }
        }
    }

    public bool IsBatchSendTaskDetailLoading
    {
        get => _isBatchSendTaskDetailLoading;
        private set
        {
            if (SetProperty(ref _isBatchSendTaskDetailLoading, value))
            {
                RefreshBatchSendState();
            }
        }
    }

    /// <summary>
    /// The tab is held as a string. SelectBatchSendTargetTabCommand only ever stores "friends" or
    /// "groups".
    /// </summary>
    public bool IsBatchSendFriendsTabSelected => string.Equals(_selectedBatchSendTargetTab, "friends", StringComparison.Ordinal);

    public bool IsBatchSendGroupsTabSelected => string.Equals(_selectedBatchSendTargetTab, "groups", StringComparison.Ordinal);

    public bool HasBatchSendTargets => !IsBatchSendTargetsLoading && FilteredBatchSendTargets.Count > 0;

    public bool IsBatchSendTargetsEmptyVisible => !IsBatchSendTargetsLoading && FilteredBatchSendTargets.Count == 0;

    public bool HasBatchSendTasks => BatchSendTasks.Count > 0;

    public bool IsBatchSendTasksEmptyVisible => BatchSendTasks.Count == 0;

    /// <summary>
    /// There are three cases: still loading, nothing to show with no search, and nothing matching
    /// the search. When targets are visible the text is empty.
    /// </summary>
    public string BatchSendTargetStatusText => IsBatchSendTargetsLoading
        ? T("正在加载群发对象...")
        : FilteredBatchSendTargets.Count == 0
            ? string.IsNullOrWhiteSpace(_batchSendTargetSearchText) ? T("暂无可选择的对象") : T("没有匹配的对象")
            : string.Empty;

    /// <summary>
    /// This counts over all targets, not only the filtered ones. Choices on the other tab or hidden
    /// by the search still count toward the total and the submit check.
    /// </summary>
    public int SelectedBatchSendTargetCount => BatchSendTargets.Count(target => target.IsSelected);

    public string SelectedBatchSendTargetCountText => $"{T("已选择")} {SelectedBatchSendTargetCount}";

    public bool AreAllVisibleBatchSendTargetsSelected => FilteredBatchSendTargets.Count > 0 && FilteredBatchSendTargets.All(target => target.IsSelected);

    /// <summary>
    /// The first few chosen names, then how many more.
    /// </summary>
    public string BatchSendSelectedTargetPreviewText
    {
        get
        {
            var selected = BatchSendTargets.Where(target => target.IsSelected).Select(target => target.Name).ToList();
            if (selected.Count == 0)
            {
                return T("尚未选择群发对象");
            }

            // With five names A to E selected, this joins A, B and C and then appends the word and
            // 5. The number is the total selected, not the remainder.
            var preview = string.Join("、", selected.Take(3));
            return selected.Count > 3 ? $"{preview} {T("等")} {selected.Count}" : preview;
        }
    }

    public bool HasBatchSendAttachment => !string.IsNullOrWhiteSpace(_batchSendAttachmentPath);

    /// <summary>
    /// Only types 3 and 5 get a label. Any other type gives an empty string, so the summary would
    /// start with its separator.
    /// </summary>
    public string BatchSendAttachmentTypeText => _batchSendAttachmentMessageType switch
    {
        3 => T("图片"),
        5 => T("视频"),
        _ => string.Empty
    };

    public string BatchSendAttachmentSummaryText => HasBatchSendAttachment
        ? $"{BatchSendAttachmentTypeText} · {_batchSendAttachmentName}"
        : string.Empty;

    public string BatchSendComposerHintText => HasBatchSendAttachment
        ? T("将把附件逐一发送给已选择的对象")
        : T("输入内容后逐一发送给已选择的对象");

    public string BatchSendSubmitButtonText => IsBatchSendSubmitting ? T("发送中...") : T("开始群发");

    /// <summary>
    /// The bar shows while submitting, or while progress is strictly between 0 and 1. After a
    /// successful send progress is 1, so the bar hides.
    /// </summary>
    public bool IsBatchSendProgressVisible => IsBatchSendSubmitting || (BatchSendProgress > 0d && BatchSendProgress < 1d);

    /// <summary>
    /// A send needs at least one selected target and either an attachment or non-blank text.
    /// </summary>
    public bool CanSubmitBatchSend =>
        !IsBatchSendSubmitting
        && SelectedBatchSendTargetCount > 0
        && (HasBatchSendAttachment || !string.IsNullOrWhiteSpace(_batchSendText));

    public bool HasSelectedBatchSendTask => SelectedBatchSendTask is not null;

    public bool IsBatchSendTaskPlaceholderVisible => SelectedBatchSendTask is null;

    public bool HasBatchSendTaskDetails => BatchSendTaskDetails.Count > 0;

    public bool CanLoadMoreBatchSendTaskDetails => SelectedBatchSendTask is not null && _hasMoreBatchSendTaskDetails && !IsBatchSendTaskDetailLoading;

    /// <summary>
    /// The assistant starts on the friends tab with nothing chosen and the task list on page one.
    /// </summary>
    private void InitializeBatchSendAssistant()
    {
        // The task and detail pages start at 1. LoadBatchSendTargetsAsync and
        // LoadBatchSendTaskDetailsAsync read these shared fields as the page to fetch.
        _selectedBatchSendTargetTab = "friends";
        _batchSendTaskPage = 1;
        _batchSendTaskDetailPage = 1;
        _hasMoreBatchSendTasks = true;
        _batchSendStatusText = "选择好友或群聊后输入内容";
        // With these handlers, any change to BatchSendTargets reruns the filter, and changes to
        // the task lists refresh the derived flags.
        BatchSendTargets.CollectionChanged += (_, _) => ApplyBatchSendTargetFilter();
        BatchSendTasks.CollectionChanged += (_, _) => RefreshBatchSendState();
        BatchSendTaskDetails.CollectionChanged += (_, _) => RefreshBatchSendState();
    }

    private void ClearBatchSendAttachment()
    {
        _batchSendAttachmentPath = null;
        _batchSendAttachmentName = null;
        _batchSendAttachmentMessageType = 0;
        RefreshBatchSendState();
    }

    /// <summary>
    /// Shows the targets of the open tab that match the search.
    /// </summary>
    private void ApplyBatchSendTargetFilter()
    {
        // After trimming, an empty keyword matches every target of the tab. Groups are chat type 2
        // and friends are chat type 1.
        var keyword = _batchSendTargetSearchText.Trim();
        var chatType = IsBatchSendGroupsTabSelected ? 2 : 1;
        ReplaceItems(FilteredBatchSendTargets, BatchSendTargets.Where(target =>
            target.ChatType == chatType
            && (keyword.Length == 0
                || ContainsKeyword(target.Name, keyword)
                || ContainsKeyword(target.TargetId, keyword)
                || ContainsKeyword(target.MetaText, keyword))));
        RefreshBatchSendState();
    }

    private RelayCommand? _loadBatchSendTargetsCommand;
    private RelayCommand? _submitBatchSendCommand;
    private RelayCommand? _selectBatchSendTargetTabCommand;

    public RelayCommand LoadBatchSendTargetsCommand => _loadBatchSendTargetsCommand ??= new RelayCommand(_ => _ = LoadBatchSendTargetsAsync());

    public RelayCommand SubmitBatchSendCommand => _submitBatchSendCommand ??= new RelayCommand(_ => _ = SubmitBatchSendAsync());

    public RelayCommand SelectBatchSendTargetTabCommand => _selectBatchSendTargetTabCommand ??= new RelayCommand(parameter =>
    {
        // Any parameter other than "groups", including null, selects the friends tab.
        _selectedBatchSendTargetTab = parameter as string == "groups" ? "groups" : "friends";
        ApplyBatchSendTargetFilter();
    });

    /// <summary>
    /// Loads every friend and group as a batch target, keeping selections by id, and the past tasks.
    /// </summary>
    private async Task LoadBatchSendTargetsAsync()
    {
        // This guard stops a second load from starting while one is still in progress.
        if (IsBatchSendTargetsLoading)
        {
            return;
        }

        // The scope's token is passed to every fetch. The final UI update goes through
        // OnFriendPickerUiAsync with the same scope.
        var scope = BeginFriendPicker(FriendPickerKind.Batch);
        IsBatchSendTargetsLoading = true;
        try
        {
            await EnsurePickerFriendsAsync(scope);
            var groups = new List<GroupListItem>();
            // Pages are read from 1 until the server reports no more. Groups with a blank id are
            // skipped.
            for (var pageIndex = 1; ; pageIndex++)
            {
                var page = await _groupService.GetMyGroupsPageAsync(_session, pageIndex, BatchSendTargetPageSize, scope.Token);
                groups.AddRange(page.Groups.Where(group => !string.IsNullOrWhiteSpace(group.Id)));
                if (!page.HasMore)
                {
                    break;
                }
            }

            // The past tasks, newest first, under the composer.
            var tasks = await _messageService.GetBatchSendTasksPageAsync(_session, _batchSendTaskPage, BatchSendTargetPageSize, scope.Token);
            await OnFriendPickerUiAsync(scope, () =>
            {
                ReplaceItems(BatchSendTasks, tasks.Tasks.Select(task => new BatchSendTaskItemViewModel(task)));
                // Selections are keyed as "ChatType:TargetId", for example "2:g42". This lets them
                // survive the rebuild even though every item is a new object.
                var selected = BatchSendTargets.Where(item => item.IsSelected).Select(item => $"{item.ChatType}:{item.TargetId}").ToHashSet(StringComparer.Ordinal);
                // RefreshBatchSendState is handed to each item as a callback, so toggling a
                // selection updates the counts, preview and CanSubmitBatchSend.
                var items = _pickerFriends.Values.Select(MergeListFriendProfile).Select(friend => new BatchSendTargetItemViewModel(friend, _session.ApiBaseUrl, RefreshBatchSendState))
                    .Concat(groups.Select(group => new BatchSendTargetItemViewModel(group, _session.ApiBaseUrl, RefreshBatchSendState)))
                    .ToList();
                foreach (var item in items)
                {
                    item.IsSelected = selected.Contains($"{item.ChatType}:{item.TargetId}");
                }

                // Replacing the targets fires the CollectionChanged handler, which reapplies the
                // filter for the open tab.
                ReplaceItems(BatchSendTargets, items);
                _hasLoadedBatchSendTargets = true;
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await RunOnUiThreadAsync(() => BatchSendStatusText = ex.Message);
        }
        finally
        {
            // The loading flag is cleared on the UI thread whatever the outcome, which also
            // refreshes the state.
            await RunOnUiThreadAsync(() => IsBatchSendTargetsLoading = false);
        }
    }

    /// <summary>
    /// Lists the targets of the chosen task with how each one went, named as in the target list.
    /// </summary>
    private async Task LoadBatchSendTaskDetailsAsync(BatchSendTaskItemViewModel task)
    {
        IsBatchSendTaskDetailLoading = true;
        try
        {
            // This fetches the page held in _batchSendTaskDetailPage and passes no filter
            // argument.
            var page = await _messageService.GetBatchSendTaskDetailAsync(_session, task.TaskId, _batchSendTaskDetailPage, BatchSendTargetPageSize, null, ShellLifetimeToken);
            await RunOnUiThreadAsync(() =>
            {
                if (!ReferenceEquals(SelectedBatchSendTask, task))
                {
                    return;
                }

                // Each detail takes its name from the loaded target with the same chat type and
                // id. If that target is not loaded, the name is empty.
                ReplaceItems(BatchSendTaskDetails, page.DetailItems.Select(item => new BatchSendTaskDetailItemViewModel(item,
                    BatchSendTargets.FirstOrDefault(target => target.ChatType == item.ChatType && target.TargetId == item.ToId)?.Name ?? string.Empty)));
                _hasMoreBatchSendTaskDetails = page.HasMore;
            });
        }
        catch (Exception ex)
        {
            await RunOnUiThreadAsync(() => BatchSendStatusText = ex.Message);
        }
        finally
        {
            await RunOnUiThreadAsync(() => IsBatchSendTaskDetailLoading = false);
        }
    }

    /// <summary>
    /// Sends the composed text to every selected target through POST /messages/batch-send.
    /// </summary>
    private async Task SubmitBatchSendAsync()
    {
        if (!CanSubmitBatchSend)
        {
            return;
        }

        // Each target gets its own client message id, written as 32 hex digits with no hyphens.
        var targets = BatchSendTargets.Where(item => item.IsSelected)
            .Select(item => new BatchSendTargetRequest { ChatType = item.ChatType, ToId = item.TargetId, ClientMessageId = Guid.NewGuid().ToString("N") })
            .ToList();
        IsBatchSendSubmitting = true;
        BatchSendProgress = 0d;
        try
        {
            // One request carries every target and the shared text.
            var result = await _messageService.SendBatchTextAsync(_session, targets, _batchSendText, ShellLifetimeToken);
            await RunOnUiThreadAsync(() =>
            {
                BatchSendProgress = 1d;
                // The result compares the messages returned with the targets requested. For
                // example, 3 returned for 4 targets shows 3/4.
                BatchSendResultText = $"{T("已发送")} {result.Messages.Count}/{targets.Count}";
                BatchSendStatusText = T("群发完成");
                // The text is cleared only on success. On failure it stays, so the user can send
                // again.
                BatchSendText = string.Empty;
                if (result.Task is not null)
                {
                    // Inserting at index 0 keeps the newest task at the top of the list.
                    BatchSendTasks.Insert(0, new BatchSendTaskItemViewModel(result.Task));
                }
            });
        }
        catch (Exception ex)
        {
            await RunOnUiThreadAsync(() => BatchSendStatusText = ex.Message);
        }
        finally
        {
            // The submitting flag is reset in every outcome, which re-enables the submit button
            // and restores its caption.
            await RunOnUiThreadAsync(() => IsBatchSendSubmitting = false);
        }
    }
}
