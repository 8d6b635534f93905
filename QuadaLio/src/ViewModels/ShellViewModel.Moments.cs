/*
 * Drives the moments page of the shell view model: a paged feed of friends' or the user's own
 * moments, a composer that uploads images or a video before posting, a detail pane with likes and
 * comments, and a notifications panel with an unread badge. Each service call runs off the UI
 * thread, and its results are applied inside RunOnUiThreadAsync, where stale results are dropped
 * by checking a cancellation token, the captured section or the selected moment. Feed and
 * notification loads share one pattern: a reset cancels the previous linked token source and
 * clears the list, while load-more continues from the stored cursor. Composer state lives in
 * backing fields changed directly, so every change must end with RaiseMomentComposerChanged to
 * refresh the bound properties and the publish command.
 */
using QuadaLio.Infrastructure.Moments;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

/// <summary>
/// The moments page: the friends' feed or the user's own moments, the composer with its images
/// or video and audience, the detail with likes and comments, and the notifications panel.
/// </summary>
public sealed partial class ShellViewModel
{
    /// <summary>
    /// Enforced only in AddMomentImageFilesAsync; a video counts as the single attachment instead.
    /// </summary>
    private const int MomentImageLimit = 9;

    public bool IsMomentComposerOpen
    {
        get => _isMomentComposerOpen;
        private set => SetProperty(ref _isMomentComposerOpen, value);
    }

    public bool IsMomentPublishing
    {
        get => _isMomentPublishing;
        private set
        {
            // SetProperty reports whether the value changed, so dependent notifications fire only
            // on a real change; CanPublishMoment reads this flag, and CloseMomentComposer refuses
            // to run while it is true.
            if (SetProperty(ref _isMomentPublishing, value))
            {
                OnPropertyChanged(nameof(CanPublishMoment));
                PublishMomentCommand?.NotifyCanExecuteChanged();
                CloseMomentComposerCommand?.NotifyCanExecuteChanged();
            }
        }
    }

    public string MomentsStatusText
    {
        get => _momentsStatusText;
        // Null is stored as an empty string, so bindings never see null.
        private set => SetProperty(ref _momentsStatusText, value ?? string.Empty);
    }

    public string MomentComposerText
    {
        get => _momentComposerText;
        set
        {
            // Text alone can make a moment publishable, so each change re-evaluates
            // CanPublishMoment and the publish command.
            if (SetProperty(ref _momentComposerText, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(CanPublishMoment));
                PublishMomentCommand?.NotifyCanExecuteChanged();
            }
        }
    }

    public string MomentCommentText
    {
        get => _momentCommentText;
        set
        {
            if (SetProperty(ref _momentCommentText, value ?? string.Empty))
            {
                // Only the command state is refreshed here; SubmitMomentCommentAsync does its own
                // trimming and empty check.
                SubmitMomentCommentCommand?.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The backing field is set directly by OpenMomentComposer and SelectMomentVisibility, so this
    /// property only updates through RaiseMomentComposerChanged.
    /// </summary>
    public int MomentComposerVisibility => _momentComposerVisibility;

    /// <summary>
    /// Only the two friend-list audiences need a picker; public and private need no friends chosen.
    /// </summary>
    public bool IsMomentAudiencePickerVisible => _momentComposerVisibility is MomentVisibilityTypes.Partial or MomentVisibilityTypes.ExcludeSome;

    /// <summary>
    /// Text, images or a video make a moment; partial audiences need at least one friend.
    /// </summary>
    public bool CanPublishMoment =>
        !IsMomentPublishing
        && (!string.IsNullOrWhiteSpace(_momentComposerText) || MomentComposerAttachments.Count > 0)
        && (!IsMomentAudiencePickerVisible || MomentAudienceFriends.Any(friend => friend.IsSelected));

    public string MomentAudienceSummaryText
    {
        get
        {
            // The selected count is shown after the label only for the two picker audiences; any
            // value not matched falls back to the public label.
            var selected = MomentAudienceFriends.Count(friend => friend.IsSelected);
            return _momentComposerVisibility switch
            {
                MomentVisibilityTypes.Private => T("仅自己可见"),
                MomentVisibilityTypes.Partial => $"{T("部分可见")} · {selected}",
                MomentVisibilityTypes.ExcludeSome => $"{T("不给谁看")} · {selected}",
                _ => T("公开")
            };
        }
    }

    /// <summary>
    /// Loads the feed from its start (reset) or, before anything is loaded, its first page.
    /// </summary>
    private Task LoadMomentsAsync(bool reset, bool showErrors = true) => LoadMomentsPageAsync(reset: reset || !_hasLoadedMoments, showErrors);

    /// <summary>
    /// Never forces a reset, so it does nothing until a first page has set HasMoreMoments.
    /// </summary>
    public Task LoadMoreMomentsAsync() => LoadMomentsPageAsync(reset: false, showErrors: true);

    /// <summary>
    /// Loads the first page of the selected section, or the next page after the cursor.
    /// </summary>
    private async Task LoadMomentsPageAsync(bool reset, bool showErrors)
    {
        // A reset cancels the load in flight, whose late result is then dropped by the token check
        // below; a load-more is skipped when there is no next page or any load is running, so
        // repeated scroll triggers send one request.
        if (reset)
        {
            CancelAndDispose(ref _momentsLoadCts);
            _momentsLoadCts = CancellationTokenSource.CreateLinkedTokenSource(ShellLifetimeToken);
        }
        else if (!HasMoreMoments || IsMomentsLoading || IsMoreMomentsLoading)
        {
            return;
        }

        // A load-more shares the token of the last reset, so switching section or reloading
        // cancels it as well; before any reset the shell token is used.
        var token = _momentsLoadCts?.Token ?? ShellLifetimeToken;
        // The section is captured before awaiting so a page fetched for one section is never added
        // after the user switched to the other.
        var mode = _momentsMode;
        if (reset)
        {
            IsMomentsLoading = true;
        }
        else
        {
            IsMoreMomentsLoading = true;
        }

        try
        {
            // A reset always starts from the beginning, ignoring any stored cursor.
            var cursor = reset ? null : _momentsNextCursor;
            var page = string.Equals(mode, "mine", StringComparison.Ordinal)
                ? await _momentService.GetUserFeedAsync(_session, _session.UserId, cursor, MomentPageSize, token)
                : await _momentService.GetFeedAsync(_session, cursor, MomentPageSize, token);
            await RunOnUiThreadAsync(() =>
            {
                if (token.IsCancellationRequested || !string.Equals(mode, _momentsMode, StringComparison.Ordinal))
                {
                    return;
                }

                if (reset)
                {
                    MomentItems.Clear();
                }

                // The filter runs lazily while items are added, so a moment already listed, or
                // repeated within this page, is skipped; this covers moments that shift between
                // pages between requests.
                foreach (var item in page.List.Where(item => MomentItems.All(existing => existing.MomentId != item.MomentId)))
                {
                    MomentItems.Add(new MomentItemViewModel(item, _session.ApiBaseUrl, _session.UserId));
                }

                _momentsNextCursor = page.NextCursor;
                // Paging continues only with a non-blank cursor, so a page claiming more without a
                // cursor ends the feed.
                HasMoreMoments = page.HasMore && !string.IsNullOrWhiteSpace(page.NextCursor);
                _hasLoadedMoments = true;
                MomentsStatusText = MomentItems.Count == 0 ? T("暂无动态") : string.Empty;
                RaiseMomentListChanged();
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Failures show in the status text every time; the toast is only for callers that
            // asked for errors.
            var message = FormatExceptionMessage(exception);
            await RunOnUiThreadAsync(() => MomentsStatusText = message);
            if (showErrors)
            {
                _showToast(message);
            }
        }
        finally
        {
            // Both loading flags are cleared whichever load ran, and the list notifications are
            // raised again so placeholders and the load-more command follow the final state.
            await RunOnUiThreadAsync(() =>
            {
                IsMomentsLoading = false;
                IsMoreMomentsLoading = false;
                RaiseMomentListChanged();
            });
        }
    }

    private void RaiseMomentListChanged()
    {
        OnPropertyChanged(nameof(IsMomentsInitialPlaceholderVisible));
        OnPropertyChanged(nameof(IsMomentEndTipVisible));
        LoadMoreMomentsCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Switches between the friends' feed ("feed") and the user's own moments ("mine").
    /// </summary>
    private void SelectMomentsSection(object? parameter)
    {
        // The parameter is trimmed text; anything other than the two section names, or the section
        // already shown, is ignored so a repeated click does not reload.
        var mode = parameter?.ToString()?.Trim();
        if (mode is not ("feed" or "mine") || string.Equals(mode, _momentsMode, StringComparison.Ordinal))
        {
            return;
        }

        _momentsMode = mode;
        SelectedMoment = null;
        MomentItems.Clear();
        _momentsNextCursor = string.Empty;
        // Clearing HasMoreMoments blocks load-more until the reset load started below sets it from
        // the first page.
        HasMoreMoments = false;
        OnPropertyChanged(nameof(IsMomentsFeedSelected));
        OnPropertyChanged(nameof(IsMomentsMineSelected));
        OnPropertyChanged(nameof(MomentsSectionTitle));
        OnPropertyChanged(nameof(MomentsSectionSubtitle));
        // Fire and forget: errors are handled inside the load itself.
        _ = LoadMomentsAsync(true);
    }

    /// <summary>
    /// Opens an empty composer, public by default, with the friends to pick an audience from.
    /// </summary>
    private void OpenMomentComposer()
    {
        MomentComposerText = string.Empty;
        MomentComposerAttachments.Clear();
        _momentComposerVisibility = MomentVisibilityTypes.Public;
        MomentAudienceFriends.Clear();
        // The audience list is rebuilt from the picker friends each time, leaving out hidden
        // system friends, so selections from an earlier composer are discarded.
        foreach (var friend in _pickerFriends.Values.Where(friend => !IsHiddenSystemFriend(friend)))
        {
            MomentAudienceFriends.Add(new MomentAudienceFriendItemViewModel(MergeListFriendProfile(friend), _session.ApiBaseUrl));
        }

        MomentAudienceSearchText = string.Empty;
        // The filter is reapplied after the search text is reset so every friend is listed again.
        ApplyMomentAudienceFilter();
        RaiseMomentComposerChanged();
        IsMomentComposerOpen = true;
    }

    private void CloseMomentComposer()
    {
        // Closing is blocked during publishing, which is why PublishMomentAsync clears the
        // publishing flag before closing on success.
        if (IsMomentPublishing)
        {
            return;
        }

        // Only a publish source left from an earlier run can be cancelled here, since a running
        // publish blocks closing above.
        CancelAndDispose(ref _momentPublishCts);
        IsMomentComposerOpen = false;
        MomentComposerAttachments.Clear();
        MomentComposerText = string.Empty;
    }

    /// <summary>
    /// Adds images up to nine in all; a video and images do not go together.
    /// </summary>
    public Task AddMomentImageFilesAsync(IEnumerable<string> paths)
    {
        // Images and a video never mix: picking images drops an attached video first.
        if (MomentComposerAttachments.Any(item => item.IsVideo))
        {
            MomentComposerAttachments.Clear();
        }

        // Missing files are skipped silently; paths already attached (compared exactly) are not
        // added twice.
        foreach (var path in paths.Where(File.Exists))
        {
            // The limit is checked before each add, so the toast appears only when another path
            // remains; with seven attached and four picked, two are added and the toast shows on
            // the third.
            if (MomentComposerAttachments.Count >= MomentImageLimit)
            {
                _showToast(T("最多选择 9 张图片"));
                break;
            }

            if (MomentComposerAttachments.All(item => !string.Equals(item.FilePath, path, StringComparison.Ordinal)))
            {
                MomentComposerAttachments.Add(new MomentAttachmentDraftViewModel(path, isVideo: false));
            }
        }

        RaiseMomentComposerChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// A video replaces whatever was attached before.
    /// </summary>
    public Task AddMomentVideoFileAsync(string path)
    {
        if (!File.Exists(path))
        {
            return Task.CompletedTask;
        }

        // Any images or earlier video are dropped so the video is the only attachment.
        MomentComposerAttachments.Clear();
        MomentComposerAttachments.Add(new MomentAttachmentDraftViewModel(path, isVideo: true));
        RaiseMomentComposerChanged();
        return Task.CompletedTask;
    }

    private void RemoveMomentAttachment(object? parameter)
    {
        // Remove returns false for an item not in the list, so unknown parameters cause no
        // notifications.
        if (parameter is MomentAttachmentDraftViewModel attachment && MomentComposerAttachments.Remove(attachment))
        {
            RaiseMomentComposerChanged();
        }
    }

    /// <summary>
    /// Sets who sees the moment: public (1), only me (2), some friends (3) or all but some (4).
    /// </summary>
    private void SelectMomentVisibility(object? parameter)
    {
        var text = parameter?.ToString();
        // The parameter arrives as text; non-numbers and values outside the Public to ExcludeSome
        // range leave the audience unchanged.
        if (!int.TryParse(text, out var visibility) || visibility is < MomentVisibilityTypes.Public or > MomentVisibilityTypes.ExcludeSome)
        {
            return;
        }

        _momentComposerVisibility = visibility;
        RaiseMomentComposerChanged();
    }

    private void ToggleMomentAudienceFriend(object? parameter)
    {
        if (parameter is MomentAudienceFriendItemViewModel friend)
        {
            // Selection lives on the friend item itself; the composer is notified because
            // CanPublishMoment and the summary count depend on it.
            friend.IsSelected = !friend.IsSelected;
            RaiseMomentComposerChanged();
        }
    }

    /// <summary>
    /// Single refresh point for composer-derived properties, since attachments, audience and
    /// visibility change without going through a property setter.
    /// </summary>
    private void RaiseMomentComposerChanged()
    {
        OnPropertyChanged(nameof(MomentComposerVisibility));
        OnPropertyChanged(nameof(IsMomentAudiencePickerVisible));
        OnPropertyChanged(nameof(MomentAudienceSummaryText));
        OnPropertyChanged(nameof(CanPublishMoment));
        PublishMomentCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Uploads the attachments, then posts the moment; the feed reloads to show it.
    /// </summary>
    private async Task PublishMomentAsync()
    {
        // CanPublishMoment includes IsMomentPublishing, so this guard also stops a second publish
        // while one runs.
        if (!CanPublishMoment)
        {
            return;
        }

        CancelAndDispose(ref _momentPublishCts);
        // Linked to the shell lifetime so shutting down the shell stops uploads and the post.
        _momentPublishCts = CancellationTokenSource.CreateLinkedTokenSource(ShellLifetimeToken);
        var token = _momentPublishCts.Token;
        IsMomentPublishing = true;
        try
        {
            // Friend ids are sent only for the two picker audiences; friends ticked before
            // switching to public or private are not sent.
            var request = new CreateMomentRequest
            {
                Text = _momentComposerText.Trim(),
                Visibility = _momentComposerVisibility,
                UserIds = IsMomentAudiencePickerVisible
                    ? MomentAudienceFriends.Where(friend => friend.IsSelected).Select(friend => friend.FriendId).ToList()
                    : [],
            };
            // A video takes precedence over images; its URL is FirstNonEmpty of the display URL
            // and the stored path, with the thumbnail as cover.
            var video = MomentComposerAttachments.FirstOrDefault(item => item.IsVideo);
            if (video is not null)
            {
                var uploaded = await _mediaUploadService.UploadVideoAsync(_session, video.FilePath, null, token, "moment");
                request.ContentType = MomentContentTypes.Video;
                request.Video = new MomentVideo { Url = FirstNonEmpty(uploaded.DisplayUrl, uploaded.Path), Cover = uploaded.ThumbUrl };
            }
            else if (MomentComposerAttachments.Count > 0)
            {
                // Images upload one at a time in attachment order; a failed upload throws out of
                // the loop, so nothing is posted and the composer keeps its contents.
                foreach (var image in MomentComposerAttachments.Where(item => item.IsImage))
                {
                    var uploaded = await _mediaUploadService.UploadImageAsync(_session, image.FilePath, null, token, "moment");
                    request.Images.Add(new MomentImage { Url = FirstNonEmpty(uploaded.DisplayUrl, uploaded.Path) });
                }

                request.ContentType = MomentContentTypes.Image;
            }

            // Text-only moments reach here with no upload and the content type left as the request
            // sets it.
            await _momentService.CreateAsync(_session, request, token);
            await RunOnUiThreadAsync(() =>
            {
                // The flag is cleared first because CloseMomentComposer returns without closing
                // while publishing.
                IsMomentPublishing = false;
                CloseMomentComposer();
                _showToast(T("动态已发布"));
            });
            // Reloads the feed from its start so the new moment appears; errors there are handled
            // by the load itself.
            await LoadMomentsAsync(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            _showToast(FormatExceptionMessage(exception));
        }
        finally
        {
            // Also runs after a failure, re-enabling the composer so the user can retry.
            await RunOnUiThreadAsync(() => IsMomentPublishing = false);
        }
    }

    private void ClearMomentDetailCollections()
    {
        // Any detail load in flight is cancelled so it cannot refill the collections after they
        // are cleared.
        CancelAndDispose(ref _momentDetailLoadCts);
        SelectedMomentLikes.Clear();
        SelectedMomentComments.Clear();
        _momentCommentsNextCursor = string.Empty;
        HasMoreMomentComments = false;
        MomentCommentText = string.Empty;
    }

    /// <summary>
    /// Loads the moment's likes and first comments for the detail pane.
    /// </summary>
    private async Task LoadMomentDetailAsync(MomentItemViewModel moment)
    {
        _momentDetailLoadCts = CancellationTokenSource.CreateLinkedTokenSource(ShellLifetimeToken);
        var token = _momentDetailLoadCts.Token;
        IsMomentDetailLoading = true;
        try
        {
            var detail = await _momentService.GetDetailAsync(_session, moment.MomentId, token);
            await RunOnUiThreadAsync(() =>
            {
                // A result for a moment no longer selected, or from a cancelled load, is dropped.
                if (token.IsCancellationRequested || !ReferenceEquals(SelectedMoment, moment))
                {
                    return;
                }

                if (detail.Moment is not null)
                {
                    // The list item is updated in place so its counts and content match the
                    // server.
                    moment.Apply(detail.Moment);
                }

                SelectedMomentLikes.Clear();
                foreach (var like in detail.Likes)
                {
                    SelectedMomentLikes.Add(new MomentLikeUserViewModel(like, _session.ApiBaseUrl));
                }

                SelectedMomentComments.Clear();
                foreach (var comment in detail.Comments)
                {
                    SelectedMomentComments.Add(new MomentCommentItemViewModel(comment, _session.ApiBaseUrl, _session.UserId));
                }

                // The comment cursor is the id of the last loaded comment; more comments are
                // assumed only when a full page came back.
                _momentCommentsNextCursor = detail.Comments.LastOrDefault()?.CommentId ?? string.Empty;
                HasMoreMomentComments = detail.Comments.Count >= MomentCommentPageSize;
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            _showToast(FormatExceptionMessage(exception));
        }
        finally
        {
            await RunOnUiThreadAsync(() => IsMomentDetailLoading = false);
        }
    }

    private async Task LoadMoreMomentCommentsAsync()
    {
        var moment = SelectedMoment;
        if (moment is null || !HasMoreMomentComments || IsMoreMomentCommentsLoading)
        {
            return;
        }

        IsMoreMomentCommentsLoading = true;
        try
        {
            // Uses the shell token, so this request is not cancelled when the selection changes;
            // the selection check below drops its result instead.
            var page = await _momentService.GetCommentsAsync(_session, moment.MomentId, _momentCommentsNextCursor, MomentCommentPageSize, ShellLifetimeToken);
            await RunOnUiThreadAsync(() =>
            {
                if (!ReferenceEquals(SelectedMoment, moment))
                {
                    return;
                }

                foreach (var comment in page.List.Where(comment => SelectedMomentComments.All(existing => existing.CommentId != comment.CommentId)))
                {
                    SelectedMomentComments.Add(new MomentCommentItemViewModel(comment, _session.ApiBaseUrl, _session.UserId));
                }

                // An empty page keeps the previous cursor and ends paging, so an empty response
                // cannot loop.
                _momentCommentsNextCursor = page.List.LastOrDefault()?.CommentId ?? _momentCommentsNextCursor;
                HasMoreMomentComments = page.HasMore && page.List.Count > 0;
            });
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _showToast(FormatExceptionMessage(exception));
        }
        finally
        {
            await RunOnUiThreadAsync(() => IsMoreMomentCommentsLoading = false);
        }
    }

    /// <summary>
    /// Likes or unlikes at once in the list and sends it; the change is undone when it fails.
    /// </summary>
    private async Task ToggleMomentLikeAsync(MomentItemViewModel? moment)
    {
        if (moment is null)
        {
            return;
        }

        // Optimistic update: the count never drops below zero, e.g. 5 becomes 6 on like and back
        // to 5 if the request fails.
        var liked = !moment.IsLiked;
        moment.IsLiked = liked;
        moment.LikeCount = Math.Max(0, moment.LikeCount + (liked ? 1 : -1));
        try
        {
            if (liked)
            {
                await _momentService.LikeAsync(_session, moment.MomentId, ShellLifetimeToken);
            }
            else
            {
                await _momentService.UnlikeAsync(_session, moment.MomentId, ShellLifetimeToken);
            }

            // When the moment is open in the detail pane its likes list is reloaded to include or
            // drop the user.
            if (ReferenceEquals(SelectedMoment, moment))
            {
                await LoadMomentDetailAsync(moment);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            await RunOnUiThreadAsync(() =>
            {
                // Undo applies the opposite step with the same zero clamp.
                moment.IsLiked = !liked;
                moment.LikeCount = Math.Max(0, moment.LikeCount + (liked ? -1 : 1));
            });
            _showToast(FormatExceptionMessage(exception));
        }
    }

    private async Task SubmitMomentCommentAsync()
    {
        var moment = SelectedMoment;
        // Surrounding whitespace is trimmed; an empty comment or no selected moment sends nothing.
        var content = (MomentCommentText ?? string.Empty).Trim();
        if (moment is null || content.Length == 0)
        {
            return;
        }

        try
        {
            await _momentService.CommentAsync(_session, moment.MomentId, content, null, ShellLifetimeToken);
            await RunOnUiThreadAsync(() =>
            {
                MomentCommentText = string.Empty;
                // The local count is bumped at once; the detail reload that follows may replace it
                // with the server's count through Apply.
                moment.CommentCount++;
            });
            await LoadMomentDetailAsync(moment);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _showToast(FormatExceptionMessage(exception));
        }
    }

    private async Task DeleteMomentCommentAsync(MomentCommentItemViewModel? comment)
    {
        var moment = SelectedMoment;
        // Only the user's own comments can be deleted.
        if (moment is null || comment is not { IsMine: true })
        {
            return;
        }

        try
        {
            await _momentService.DeleteCommentAsync(_session, comment.MomentId, comment.CommentId, ShellLifetimeToken);
            // The count is lowered only after the server confirmed the delete.
            await RunOnUiThreadAsync(() => moment.CommentCount--);
            await LoadMomentDetailAsync(moment);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _showToast(FormatExceptionMessage(exception));
        }
    }

    private Task DeleteMomentAsync(MomentItemViewModel? moment)
    {
        if (moment is not { CanDelete: true })
        {
            return Task.CompletedTask;
        }

        // The method returns at once; the delete runs only when the user confirms, and the moment
        // leaves the list and the detail pane only after the server call succeeds.
        ShowConfirmDialog(T("删除动态"), T("确定删除这条动态吗？"), T("删除"), async () =>
        {
            await _momentService.DeleteAsync(_session, moment.MomentId, ShellLifetimeToken);
            await RunOnUiThreadAsync(() =>
            {
                if (ReferenceEquals(SelectedMoment, moment))
                {
                    SelectedMoment = null;
                }

                MomentItems.Remove(moment);
                RaiseMomentListChanged();
            });
        });
        return Task.CompletedTask;
    }

    private async Task LoadMomentUnreadCountAsync()
    {
        try
        {
            // Failures are only logged; the badge keeps its last value.
            var count = await _momentService.GetNotificationUnreadCountAsync(_session, ShellLifetimeToken);
            await RunOnUiThreadAsync(() => SetMomentNotificationUnreadCount(count));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            AppDebugLog.Exception("moment-unread", exception);
        }
    }

    private void SetMomentNotificationUnreadCount(int count)
    {
        // Negative counts are clamped to zero; the moments menu entry shows the same number as its
        // badge.
        _momentNotificationUnreadCount = Math.Max(0, count);
        OnPropertyChanged(nameof(HasMomentUnreadBanner));
        OnPropertyChanged(nameof(MomentUnreadBannerText));
        MenuItems.FirstOrDefault(item => item.Id == "moments")?.SetBadge(_momentNotificationUnreadCount);
    }

    /// <summary>
    /// Likes and comments on the user's moments count up the notifications banner.
    /// </summary>
    private Task HandleMomentNotificationAsync(MomentNotification notification)
    {
        // Notifications about the user's own actions are not counted.
        if (string.Equals(notification.FromUserId, _session.UserId, StringComparison.Ordinal))
        {
            return Task.CompletedTask;
        }

        return RunOnUiThreadAsync(() =>
        {
            // The count is raised locally without asking the server; an open panel reloads so the
            // new notification shows.
            SetMomentNotificationUnreadCount(_momentNotificationUnreadCount + 1);
            if (IsMomentNotificationsPanelVisible)
            {
                _ = LoadMomentNotificationsAsync(true);
            }
        });
    }

    /// <summary>
    /// Shows the notifications panel, loads it and marks the notifications read.
    /// </summary>
    private async Task OpenMomentNotificationsAsync()
    {
        // Clearing the selected moment lets the panel take over the detail area.
        SelectedMoment = null;
        IsMomentNotificationsPanelVisible = true;
        await LoadMomentNotificationsAsync(true);
        // Marking read is attempted only when something is unread and no earlier mark is still
        // running; on failure the unread count stays.
        if (_momentNotificationUnreadCount > 0 && !_isMarkingMomentNotificationsRead)
        {
            _isMarkingMomentNotificationsRead = true;
            try
            {
                await _momentService.MarkNotificationsReadAsync(_session, ShellLifetimeToken);
                await RunOnUiThreadAsync(() => SetMomentNotificationUnreadCount(0));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                AppDebugLog.Exception("moment-notifications-read", exception);
            }
            finally
            {
                _isMarkingMomentNotificationsRead = false;
            }
        }
    }

    private async Task LoadMomentNotificationsAsync(bool reset)
    {
        if (reset)
        {
            CancelAndDispose(ref _momentNotificationsLoadCts);
            _momentNotificationsLoadCts = CancellationTokenSource.CreateLinkedTokenSource(ShellLifetimeToken);
            IsMomentNotificationsLoading = true;
        }
        else
        {
            IsMoreMomentNotificationsLoading = true;
        }

        // A load-more reuses the token of the last reset load so a newer reset cancels it.
        var token = _momentNotificationsLoadCts?.Token ?? ShellLifetimeToken;
        try
        {
            var page = await _momentService.GetNotificationsAsync(_session, reset ? null : _momentNotificationsNextCursor, MomentNotificationPageSize, token);
            await RunOnUiThreadAsync(() =>
            {
                if (reset)
                {
                    MomentNotifications.Clear();
                }

                // Unlike the feed, notifications are appended without removing duplicates.
                foreach (var item in page.List)
                {
                    MomentNotifications.Add(new MomentNotificationItemViewModel(item, _session.ApiBaseUrl));
                }

                _momentNotificationsNextCursor = page.NextCursor;
                // Same rule as the feed: more pages only with a non-blank cursor.
                HasMoreMomentNotifications = page.HasMore && !string.IsNullOrWhiteSpace(page.NextCursor);
                MomentNotificationsStatusText = MomentNotifications.Count == 0 ? T("暂无互动消息") : string.Empty;
                OnPropertyChanged(nameof(IsMomentNotificationsEmptyVisible));
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            var message = FormatExceptionMessage(exception);
            await RunOnUiThreadAsync(() => MomentNotificationsStatusText = message);
        }
        finally
        {
            await RunOnUiThreadAsync(() =>
            {
                IsMomentNotificationsLoading = false;
                IsMoreMomentNotificationsLoading = false;
                OnPropertyChanged(nameof(IsMomentNotificationsEmptyVisible));
            });
        }
    }

    /// <summary>
    /// Opens the moment a notification is about, from the list or fetched when not loaded.
    /// </summary>
    private async Task OpenMomentFromNotificationAsync(MomentNotificationItemViewModel? notification)
    {
        if (notification is null || string.IsNullOrWhiteSpace(notification.MomentId))
        {
            return;
        }

        // A moment already in the loaded feed is reused so the detail pane and the list share one
        // item.
        var moment = MomentItems.FirstOrDefault(item => item.MomentId == notification.MomentId);
        if (moment is null)
        {
            try
            {
                var detail = await _momentService.GetDetailAsync(_session, notification.MomentId, ShellLifetimeToken);
                // A detail without a moment is treated as deleted and only a toast is shown.
                if (detail.Moment is null)
                {
                    _showToast(T("动态已删除"));
                    return;
                }

                // The fetched moment is shown in the detail pane without being added to the feed
                // list.
                moment = new MomentItemViewModel(detail.Moment, _session.ApiBaseUrl, _session.UserId);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _showToast(FormatExceptionMessage(exception));
                return;
            }
        }

        await RunOnUiThreadAsync(() =>
        {
            // The panel is hidden and the moment selected in one UI step.
            IsMomentNotificationsPanelVisible = false;
            SelectedMoment = moment;
        });
    }
}
