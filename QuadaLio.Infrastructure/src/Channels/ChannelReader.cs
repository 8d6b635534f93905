/*
 * Keeps a local copy of one channel's posts and subscription in step with the server, saves it
 * through ChannelStore and publishes an immutable view state for the UI. Every public operation
 * and every background tick goes through Run, which runs one action at a time on a semaphore,
 * turns failures into view errors and backoff, and denies the reader on 403 or 404. StartAsync
 * loads a baseline, then starts a one-second loop that decides whether to sync events, renew the
 * realtime watch, refresh comment counts or send a read marker. Frames from the optional realtime
 * transport update watch fields under _watchGate, which tell the loop how far to fetch; without a
 * live watch the loop polls. Check runs after awaits so that an account change or a denial stops
 * the remaining work.
 */
using System.IO;
using System.Text.Json;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Shared;

namespace QuadaLio.Infrastructure.Channels;

public sealed class ChannelReader : IAsyncDisposable
{
    /// <summary>
    /// Called on each Check instead of being cached, so the current login can be compared with the
    /// user id captured in the constructor.
    /// </summary>
    private readonly Func<LoginSession> _session;
    private readonly string _cid;
    private readonly string _uid;
    private readonly ChannelStore _store;
    private readonly IChannelTransport _io;
    /// <summary>
    /// Optional; when it is null or offline, Watch leaves the watch inactive and the loop relies on
    /// polling every 5 seconds.
    /// </summary>
    private readonly IChannelRealtimeTransport? _tcp;
    /// <summary>
    /// Cancelled by Deny and DisposeAsync; its token goes to every store, network and semaphore
    /// wait.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Serializes all Run actions, so user operations and loop ticks never touch the replica
    /// concurrently.
    /// </summary>
    private readonly SemaphoreSlim _serial = new(1);
    /// <summary>
    /// Guards the watch, read-marker and comment fields that Receive and ConnectionChanged change
    /// from transport callbacks outside _serial.
    /// </summary>
    private readonly object _watchGate = new();
    /// <summary>
    /// Serializes view writes with Changed events, and lets Deny mark the reader denied without
    /// racing Emit.
    /// </summary>
    private readonly object _viewGate = new();
    /// <summary>
    /// _watch is the current subscription id; _generation is the server generation whose
    /// channel.changed frames are accepted.
    /// </summary>
    private string _watch = "", _generation = "";
    /// <summary>
    /// Times are Environment.TickCount64 milliseconds; _offered is the highest event seq announced
    /// by the server and _wanted is the seq the loop must reach before it can idle.
    /// </summary>
    private long _offered, _wanted, _readTarget, _readDue, _renewAt, _watchDeadline, _watchLeaseUntil, _pollAt, _retryAt;
    /// <summary>
    /// Consecutive failures, used for exponential backoff in Run and reset on success.
    /// </summary>
    private int _failures;
    private bool _watchActive;
    /// <summary>
    /// Set by operations and by Run on 409; read by the loop without a lock.
    /// </summary>
    private volatile bool _needsSync, _needsBaseline;
    /// <summary>
    /// Receive bumps the revision; the loop refreshes comment counts once due and then records the
    /// revision it handled as applied.
    /// </summary>
    private long _commentsRevision, _commentsApplied, _commentsDue;
    /// <summary>
    /// Starts loading, with no detail or replica, no more history, cursor "0", not denied and no
    /// error.
    /// </summary>
    private ChannelViewState _view = new(null, null, true, false, "0", false, "");
    private volatile bool _denied;
    private Task? _loop;
    /// <summary>
    /// Volatile read so callers on any thread see the latest snapshot without taking _viewGate.
    /// </summary>
    public ChannelViewState View => Volatile.Read(ref _view);
    public event EventHandler<ChannelViewState>? Changed;

    /// <summary>
    /// Transport events are hooked before StartAsync, so frames may arrive early; Receive ignores
    /// them until a subscription id exists.
    /// </summary>
    public ChannelReader(Func<LoginSession> session, string cid, ChannelStore store,
        IChannelTransport io, IChannelRealtimeTransport? tcp)
    {
        ChannelProtocol.Require(ChannelProtocol.Seq(cid) > 0, "频道数据不完整，请重新加载");
        _session = session; _uid = session().UserId; _cid = cid; _store = store; _io = io; _tcp = tcp;
        if (_tcp is not null) { _tcp.ChannelFrameReceived += Receive; _tcp.ChannelConnectionChanged += ConnectionChanged; }
    }

    /// <summary>
    /// Throws OperationCanceledException when the store or lifetime is cancelled, the login changed
    /// or the reader was denied; an account change denies first, which also erases the cached
    /// channel.
    /// </summary>
    private void Check()
    {
        _store.Check(_life.Token);
        var now = _session();
        if (now.UserId != _uid || ChannelStore.Key(now) != _store.AccountKey)
        {
            Deny();
            throw new OperationCanceledException("Channel account changed", _life.Token);
        }

        if (_denied) throw new OperationCanceledException("Stale channel reader", _life.Token);
    }
    /// <summary>
    /// Check runs inside the lock so that once Deny has published the denied view, no later Emit
    /// can replace it.
    /// </summary>
    private void Emit(ChannelViewState view)
    {
        lock (_viewGate)
        {
            Check(); var old = View; Volatile.Write(ref _view, view);
            // Changed fires only when a field differs; replicas are compared by content, so an
            // unchanged rebuilt state raises nothing.
            if (old.Detail == view.Detail && old.Loading == view.Loading && old.HasMore == view.HasMore &&
                old.Before == view.Before && old.Denied == view.Denied && old.Error == view.Error && SameReplica(old.Replica, view.Replica)) return;
            Changed?.Invoke(this, view);
        }
    }

    /// <summary>
    /// Compares Messages element by element, so two replicas with equal posts in different arrays
    /// count as the same.
    /// </summary>
    private static bool SameReplica(ChannelReplica? a, ChannelReplica? b) => ReferenceEquals(a, b) ||
        a is not null && b is not null && a.ChannelId == b.ChannelId && a.EventSeq == b.EventSeq &&
        a.PostSeq == b.PostSeq && a.Subscription == b.Subscription && a.Pending == b.Pending &&
        a.Messages.SequenceEqual(b.Messages);

    /// <summary>
    /// Saves on the thread pool first and publishes only after the save succeeds, so the view never
    /// shows a replica the store lacks.
    /// </summary>
    private async Task Commit(ChannelReplica state)
    {
        Check();
        try { await Task.Run(() => _store.Save(state, _life.Token), _life.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch { Emit(View with { Replica = null, Loading = false, Error = "本地频道记录保存失败，请重新加载" }); throw; }
        Check(); Emit(View with { Replica = state, Error = "" });
    }

    /// <summary>
    /// The loop starts in finally, so even a failed first baseline leaves a loop that retries it;
    /// it starts once and never after denial or disposal.
    /// </summary>
    public async Task StartAsync() { try { await Run(Baseline, notify: true).ConfigureAwait(false); } finally { if (!_life.IsCancellationRequested && !_denied && _loop is null) _loop = Loop(); } }
    /// <summary>
    /// Rebuilds the replica from the server's first page, keeping only a stored unsent draft; when
    /// the store entry is corrupt it is erased and the draft is dropped.
    /// </summary>
    private async Task Baseline()
    {
        Check(); if (View.Replica is null) Emit(View with { Loading = true, Replica = null, Detail = null, Error = "" });
        ChannelPending? pending = null;
        try { pending = await Task.Run(() => _store.Read(_cid, _life.Token)?.Pending, _life.Token).ConfigureAwait(false); }
        catch (InvalidDataException) { await Task.Run(() => _store.Erase(_cid, _life.Token), _life.Token).ConfigureAwait(false); }
        catch (JsonException) { await Task.Run(() => _store.Erase(_cid, _life.Token), _life.Token).ConfigureAwait(false); }
        // Both requests start before either is awaited so they run concurrently; WhenAll makes a
        // failure in either one surface before parsing.
        var detailRequest = _io.InitialRequestAsync("/" + _cid, _life.Token);
        var historyRequest = _io.InitialRequestAsync("/" + _cid + "/posts?limit=50", _life.Token);
        await Task.WhenAll(detailRequest, historyRequest).ConfigureAwait(false);
        var detail = ChannelProtocol.Parse<ChannelDetail>(await detailRequest.ConfigureAwait(false)); Check(); ValidateDetail(detail);
        var history = ChannelProtocol.Parse<ChannelHistory>(await historyRequest.ConfigureAwait(false));
        Check();
        // The baseline decides the subscription, and the detail is rewritten to match so the view
        // and the stored replica agree.
        var baseline = ChannelProtocol.Baseline(history, _cid, _uid, pending);
        detail = detail with { Subscription = baseline.Subscription };
        await Commit(baseline).ConfigureAwait(false); Check(); Emit(View with { Detail = detail, HasMore = history.HasMore, Before = history.NextBefore, Loading = false });
        // Cleared only after the commit succeeds, so a failed rebuild is retried by the loop.
        _needsBaseline = false;
        // A new baseline starts from a new event seq, so sequence values announced for the old
        // watch no longer apply.
        lock (_watchGate) { _wanted = 0; _watchActive = false; _watch = ""; _generation = ""; }
        // The first poll falls 5 seconds later, giving the fresh watch time to become active.
        _pollAt = Environment.TickCount64 + 5000; await Watch(true).ConfigureAwait(false);
    }
    /// <summary>
    /// An inactive channel or subscription (status other than 1) is raised as Forbidden, so Run
    /// denies the reader exactly as it does for a real 403.
    /// </summary>
    private void ValidateDetail(ChannelDetail detail)
    {
        ChannelProtocol.Validate(detail.Channel);
        if (detail.Channel.Id != _cid || detail.Channel.Status != 1 ||
            detail.Subscription?.Status != 1) throw new ApiRequestException("频道不可访问", System.Net.HttpStatusCode.Forbidden);
        ChannelProtocol.Validate(detail.Subscription, _cid, _uid, true); ChannelProtocol.ValidatePreview(detail);
        ChannelProtocol.Seq(detail.Subscribers); ChannelProtocol.Seq(detail.Unread);
    }
    /// <summary>
    /// Requires an existing replica; refetches the channel detail, stores its subscription and
    /// refetches comment counts when the channel-level comments switch changes.
    /// </summary>
    private async Task RefreshDetail()
    {
        var oldCommentsEnabled = View.Detail?.Channel.CommentsEnabled;
        var raw = await _io.RequestAsync(HttpMethod.Get, "/" + _cid, null, _life.Token).ConfigureAwait(false);
        var detail = ChannelProtocol.Parse<ChannelDetail>(raw); Check(); ValidateDetail(detail);
        var state = View.Replica!; var sub = detail.Subscription!;
        // Subscription version and read position may only move forward; for example, stored
        // version 7 with a response of version 6 fails here and Run backs off.
        ChannelProtocol.Require(ChannelProtocol.Seq(sub.Version) >= ChannelProtocol.Seq(state.Subscription.Version) &&
            ChannelProtocol.Seq(sub.ReadPostSeq) >= ChannelProtocol.Seq(state.Subscription.ReadPostSeq), "频道数据不完整，请重新加载");
        await Commit(state with { Subscription = sub }).ConfigureAwait(false);
        Emit(View with { Detail = detail });
        if (oldCommentsEnabled != detail.Channel.CommentsEnabled) await RefreshComments().ConfigureAwait(false);
    }

    /// <summary>
    /// Only for top-level channels (ParentChannelId "0"); asks for counts of visible posts in
    /// groups of 100, so 230 posts cost requests of 100, 100 and 30.
    /// </summary>
    private async Task RefreshComments()
    {
        var detail = View.Detail; var state = View.Replica;
        if (detail is null || state is null || detail.Channel.ParentChannelId != "0") return;
        var posts = state.Messages.Where(p => !p.Deleted && !p.IsRevoke).ToArray();
        var summaries = new Dictionary<string, ChannelCommentSummary>(StringComparer.Ordinal);
        foreach (var chunk in posts.Chunk(100))
        {
            // A set, so the response may list each requested post at most once and nothing else.
            var ids = chunk.Select(p => p.PostSeq).ToHashSet(StringComparer.Ordinal);
            var raw = await _io.RequestAsync(HttpMethod.Get,
                "/" + _cid + "/comment-counts?ids=" + string.Join(',', ids), null, _life.Token).ConfigureAwait(false);
            var page = ChannelProtocol.Parse<ChannelCommentCounts>(raw); Check();
            ChannelProtocol.Require(page.List is not null && page.List.Length <= ids.Count, "频道数据不完整，请重新加载");
            foreach (var i in page.List!)
            {
                // TryAdd also rejects a post listed twice within the whole refresh.
                ChannelProtocol.Require(ids.Contains(i.PostSeq) && summaries.TryAdd(i.PostSeq, i), "频道数据不完整，请重新加载");
                ChannelProtocol.Seq(i.DiscussionId); ChannelProtocol.Seq(i.CommentCount);
            }

            // Every visible post in the group must have a count; a missing one fails the refresh
            // with its own message.
            ChannelProtocol.Require(chunk.All(p => summaries.ContainsKey(p.PostSeq)), "留言计数不完整，请稍后重试");
        }

        // The channel switch is ANDed with each post's flag, so turning comments off at channel
        // level disables them on every post; deleted or revoked posts keep their old values.
        var updated = state.Messages.Select(p => summaries.TryGetValue(p.PostSeq, out var i) ? p with
        {
            CommentsEnabled = detail.Channel.CommentsEnabled && i.CommentsEnabled,
            CommentCount = i.CommentCount,
            DiscussionId = i.DiscussionId
        } : p).ToArray();
        // Commits only on change, avoiding a store write and a Changed event.
        if (!updated.SequenceEqual(state.Messages)) await Commit(state with { Messages = updated }).ConfigureAwait(false);
    }

    /// <summary>
    /// notify false: transient failures are logged, not shown, as long as a replica exists.
    /// </summary>
    public Task RefreshCommentsAsync() => Run(RefreshComments, notify: false);
    /// <summary>
    /// Rebuilds when there is no replica or a 409 flagged one; otherwise refreshes detail and then
    /// syncs events. silent maps to notify false.
    /// </summary>
    public Task RefreshAsync(bool silent = false) => Run(async () =>
    {
        if (View.Replica is null || _needsBaseline) await Baseline().ConfigureAwait(false);
        else
        {
            await RefreshDetail().ConfigureAwait(false);
            await Sync().ConfigureAwait(false);
        }
    }, notify: !silent);
    /// <summary>
    /// Pulls events from the replica's EventSeq, applies and commits each page, then acknowledges
    /// it, for at most 32 pages.
    /// </summary>
    private async Task Sync()
    {
        if (View.Replica is null) return;
        for (var page = 0; page < 32; page++)
        {
            Check(); var state = View.Replica!;
            var events = await _io.EventsAsync(_cid, state.EventSeq, _life.Token).ConfigureAwait(false);
            Check();
            var next = ChannelProtocol.Apply(state, events);
            await Commit(next).ConfigureAwait(false);
            // Events with PostSeq "0", or any events in a sub-channel, also refetch the detail so
            // the subscription stays current.
            if (events.Events.Any(e => e.PostSeq == "0") ||
                events.Events.Length > 0 && View.Detail?.Channel.ParentChannelId != "0") await RefreshDetail().ConfigureAwait(false);
            await Ack().ConfigureAwait(false);
            if (!events.HasMore) return;
        }
        // After 32 full pages, the next loop tick polls at once, and the thrown 503 makes Run back
        // off first.
        _pollAt = 0;
        throw new ApiRequestException("频道正在接收更新，请稍后重试", System.Net.HttpStatusCode.ServiceUnavailable);
    }
    /// <summary>
    /// Loads the next older page before View.Before and merges it; the Baseline call only validates
    /// the page and its result is discarded.
    /// </summary>
    public Task HistoryAsync() => Run(async () =>
    {
        if (!View.HasMore || View.Replica is null) return;
        var before = View.Before;
        var raw = await _io.RequestAsync(HttpMethod.Get, $"/{_cid}/posts?before={before}&limit=50", null, _life.Token).ConfigureAwait(false);
        var page = ChannelProtocol.Parse<ChannelHistory>(raw); Check(); ChannelProtocol.Baseline(page, _cid, _uid, null);
        // The cursor must strictly decrease and every post must be older: with before 120,
        // next_before and each PostSeq must be below 120.
        ChannelProtocol.Require(!page.HasMore || ChannelProtocol.Seq(page.NextBefore) < ChannelProtocol.Seq(before), "频道数据不完整，请重新加载");
        ChannelProtocol.Require(page.Messages.All(p => ChannelProtocol.Seq(p.PostSeq) < ChannelProtocol.Seq(before)), "频道数据不完整，请重新加载");
        // Syncs first so the older page is merged into an up-to-date replica.
        await Sync().ConfigureAwait(false);
        await Commit(View.Replica! with { Messages = ChannelProtocol.Merge(View.Replica.Messages, page.Messages, _cid) }).ConfigureAwait(false);
        Emit(View with { HasMore = page.HasMore, Before = page.NextBefore });
    });
    /// <summary>
    /// Kind 1 is plain text.
    /// </summary>
    public Task PublishAsync(string text) => PublishContentAsync(1, text);
    /// <summary>
    /// Kind 15 carries JSON with the text and quoted post id; the post is passed on so it is
    /// checked again against the replica when the action runs.
    /// </summary>
    public Task PublishQuoteAsync(ChannelPost post, string text)
    {
        TextMessagePolicy.ValidateText(text); ChannelProtocol.ValidateText(text);
        ChannelProtocol.Require(post.ChannelId == _cid && ChannelPostActions.CanQuote(post), "该消息暂不支持引用");
        return PublishContentAsync(15, JsonSerializer.Serialize(new
        {
            text,
            quote_msg_id = post.Id
        }), post);
    }
    /// <summary>
    /// Resends the stored draft's type and content as given, without the quote check.
    /// </summary>
    public Task RetryPendingAsync()
    {
        var pending = View.Replica?.Pending ?? throw new InvalidOperationException("没有待确认的消息");
        return PublishContentAsync(pending.MsgType, pending.Text);
    }
    public Task PublishAttachmentAsync(int kind, string content)
    {
        // Only kinds 3, 5 and 6 pass.
        ChannelProtocol.Require(kind is 3 or >= 5 and <= 6, "频道数据不完整，请重新加载");
        return PublishContentAsync(kind, content);
    }
    public Task PublishMessageAsync(int kind, string content)
    {
        // Only kinds 4, 10, 11, 13 and 14 pass.
        ChannelProtocol.Require(kind is 4 or >= 10 and <= 11 or >= 13 and <= 14, "频道暂不支持此消息类型");
        return PublishContentAsync(kind, content);
    }

    /// <summary>
    /// Needs permission bit 1. The draft is saved as pending before the POST so it survives a
    /// failure and can be retried.
    /// </summary>
    private Task PublishContentAsync(int kind, string content, ChannelPost? quote = null) => Run(async () =>
    {
        var sub = View.Replica?.Subscription;
        ChannelProtocol.Require(sub?.Can(1) == true, "当前账号无发布权限");
        if (quote is not null)
            ChannelProtocol.Require(View.Replica!.Messages.Any(p => p.Id == quote.Id && p.Version == quote.Version &&
                ChannelPostActions.CanQuote(p)), "该消息暂不支持引用");
        var pending = new ChannelPending(ChannelProtocol.Encode(_uid), kind, content, ChannelProtocol.UnixSeconds());
        await Commit(View.Replica! with { Pending = pending }).ConfigureAwait(false);
        ChannelPost post;
        try
        {
            post = ChannelProtocol.Parse<ChannelPost>(await _io.RequestAsync(HttpMethod.Post, "/" + _cid + "/posts",
                new { msg_type = kind, content }, _life.Token).ConfigureAwait(false));
            Check();
        }
        catch (HttpRequestException ex) { throw new ChannelPublishOutcomeUnknownException(ex); }
        catch (IOException ex) { throw new ChannelPublishOutcomeUnknownException(ex); }
        catch (ApiRequestException ex) when (ex.StatusCode is null or System.Net.HttpStatusCode.TooManyRequests
            or System.Net.HttpStatusCode.Conflict or System.Net.HttpStatusCode.ServiceUnavailable || ex.StatusCode >= System.Net.HttpStatusCode.InternalServerError)
        { throw new ChannelPublishOutcomeUnknownException(ex); }
        // Clears pending and merges the returned post in one commit.
        await Commit(View.Replica! with { Pending = null, Messages = ChannelProtocol.Merge(View.Replica.Messages, [post], _cid) }).ConfigureAwait(false);
        // Makes the next loop tick sync events without waiting for the poll interval.
        _needsSync = true;
    });
    /// <summary>
    /// Only the author may edit a live post, with permission bit 2; the version the caller saw is
    /// sent with the new text.
    /// </summary>
    public Task EditAsync(ChannelPost post, string text) => Run(async () =>
    {
        TextMessagePolicy.ValidateText(text); ChannelProtocol.ValidateText(text);
        var state = View.Replica;
        ChannelProtocol.Require(!post.Deleted && !post.IsRevoke && post.AuthorId == _uid && state?.Subscription.Can(2) == true, "当前账号无编辑权限");
        var raw = await _io.RequestAsync(HttpMethod.Put, "/" + _cid + "/posts/" + post.PostSeq,
            new { version = post.Version, content = new { text } }, _life.Token).ConfigureAwait(false);
        var edited = ChannelProtocol.Parse<ChannelPost>(raw); Check();
        ChannelProtocol.Require(edited.PostSeq == post.PostSeq, "频道数据不完整，请重新加载");
        await Commit(View.Replica! with { Messages = ChannelProtocol.Merge(View.Replica.Messages, [edited], _cid) }).ConfigureAwait(false);
        _needsSync = true;
    });
    /// <summary>
    /// Needs permission bit 4. After the server accepts, the local copy is emptied, marked deleted
    /// and given the next version, unless it is missing or already deleted.
    /// </summary>
    public Task DeleteAsync(ChannelPost post) => Run(async () =>
    {
        var state = View.Replica;
        ChannelProtocol.Require(state?.Subscription.Can(4) == true, "当前账号无删除权限");
        await _io.RequestAsync(HttpMethod.Delete, "/" + _cid + "/posts/" + post.PostSeq, null, _life.Token).ConfigureAwait(false);
        Check();
        var old = View.Replica!.Messages.FirstOrDefault(p => p.PostSeq == post.PostSeq);
        if (old is not null && !old.Deleted) await Commit(View.Replica with
        {
            Messages = ChannelProtocol.Merge(View.Replica.Messages,
                [old with { Content = "", Deleted = true, Version = ChannelProtocol.Next(old.Version) }], _cid)
        }).ConfigureAwait(false);
        _needsSync = true;
    });
    /// <summary>
    /// Allowed with permission bit 4, or for the author with bit 1; the response must be the same
    /// post and marked revoked.
    /// </summary>
    public Task RevokeAsync(ChannelPost post) => Run(async () =>
    {
        var state = View.Replica ?? throw new InvalidOperationException("请先打开频道");
        ChannelProtocol.Require(!post.Deleted && !post.IsRevoke && (state.Subscription.Can(4) ||
            post.AuthorId == _uid && state.Subscription.Can(1)), "当前账号无撤回权限");
        var raw = await _io.RequestAsync(HttpMethod.Post, "/" + _cid + "/posts/" + post.PostSeq + "/revoke",
            new { }, _life.Token).ConfigureAwait(false);
        var revoked = ChannelProtocol.Parse<ChannelPost>(raw);
        Check();
        ChannelProtocol.Require(revoked.Id == post.Id && revoked.PostSeq == post.PostSeq && revoked.IsRevoke,
            "频道数据不完整，请重新加载");
        await Commit(View.Replica! with { Messages = ChannelProtocol.Merge(View.Replica.Messages, [revoked], _cid) }).ConfigureAwait(false);
        _needsSync = true;
    });
    /// <summary>
    /// Sends both flags together and stores the subscription the server returns.
    /// </summary>
    public Task SettingsAsync(bool muted, bool pinned) => Run(async () =>
    {
        var raw = await _io.RequestAsync(HttpMethod.Put, "/" + _cid + "/settings",
            new
            {
                is_muted = muted,
                is_pinned = pinned
            }, _life.Token).ConfigureAwait(false);
        var sub = ChannelProtocol.Parse<ChannelSubscription>(raw); Check();
        await ApplySubscription(sub).ConfigureAwait(false);
    });
    /// <summary>
    /// Checks the subscription belongs to this channel and user, and that version and read position
    /// do not go backwards, before committing it.
    /// </summary>
    private Task ApplySubscription(ChannelSubscription sub)
    {
        ChannelProtocol.Validate(sub, _cid, _uid, true);
        var state = View.Replica!;
        ChannelProtocol.Require(ChannelProtocol.Seq(sub.Version) >= ChannelProtocol.Seq(state.Subscription.Version) &&
            ChannelProtocol.Seq(sub.ReadPostSeq) >= ChannelProtocol.Seq(state.Subscription.ReadPostSeq), "频道数据不完整，请重新加载");
        return Commit(state with { Subscription = sub });
    }

    /// <summary>
    /// Only records a target; the loop sends it. Values past the latest post or not past the
    /// current read position are ignored, and only a higher target resets the 600 ms debounce.
    /// </summary>
    public void MarkRead(string seq)
    {
        var state = View.Replica; if (_denied || _life.IsCancellationRequested || state is null) return;
        var value = ChannelProtocol.Seq(seq);
        if (value > ChannelProtocol.Seq(state.PostSeq) || value <= ChannelProtocol.Seq(state.Subscription.ReadPostSeq)) return;
        // Example: read 40, latest 50; MarkRead("45") sets a target of 45 due in 600 ms, and
        // MarkRead("47") 200 ms later raises it to 47 and restarts the delay.
        lock (_watchGate) { if (value <= _readTarget) return; _readTarget = value; _readDue = Environment.TickCount64 + 600; }
    }
    /// <summary>
    /// Wakes every second, skips ticks during backoff or when nothing is due, and otherwise queues
    /// one Run with rethrow and notify off.
    /// </summary>
    private async Task Loop()
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(_life.Token).ConfigureAwait(false))
            {
                var now = Environment.TickCount64; if (now < _retryAt) continue;
                var state = View.Replica; var tcpOnline = _tcp?.IsChannelOnline(_session()) == true;
                lock (_watchGate)
                {
                    // A watch whose 90-second lease passed without an active frame no longer
                    // counts.
                    if (_watchActive && now >= _watchLeaseUntil) _watchActive = false;
                    // Idles only if the replica exists, no rebuild or sync is flagged, the
                    // announced seq is reached, a live online watch exists or the poll is not due,
                    // renewal is not due, no subscribe reply is overdue, and no read marker or
                    // comment refresh is due.
                    if (state is not null && !_needsBaseline && !_needsSync && _wanted <= ChannelProtocol.Seq(state.EventSeq) && (_watchActive && tcpOnline || now < _pollAt) &&
                        now < _renewAt && (_watchActive || _watchDeadline <= 0 || now < _watchDeadline) &&
                        (_readTarget <= ChannelProtocol.Seq(state.Subscription.ReadPostSeq) || now < _readDue) &&
                        (_commentsRevision <= _commentsApplied || now < _commentsDue)) continue;
                }
                await Run(async () =>
                {
                    // Re-read inside Run, because time may have passed while waiting for the
                    // semaphore.
                    var now = Environment.TickCount64; bool active; long wanted;
                    lock (_watchGate) { active = _watchActive; wanted = _wanted; }
                    if (View.Replica is null || _needsBaseline) { await Baseline().ConfigureAwait(false); return; }
                    // Syncs when flagged, when the server announced a higher seq, or when a poll
                    // is due without an active online watch; the flag is cleared only after
                    // success.
                    if (_needsSync || wanted > ChannelProtocol.Seq(View.Replica.EventSeq) || now >= _pollAt && (!active || _tcp?.IsChannelOnline(_session()) != true))
                    { _pollAt = now + 5000; await Sync().ConfigureAwait(false); _needsSync = false; }
                    // About every 30 seconds the detail is refreshed and the watch renewed under
                    // the same id.
                    if (now >= _renewAt) { await RefreshDetail().ConfigureAwait(false); await Watch(false).ConfigureAwait(false); }
                    long comments; lock (_watchGate) comments = _commentsRevision;
                    // The applied mark takes the snapshot, so frames arriving during the refresh
                    // leave the revision ahead and trigger another refresh.
                    if (comments > _commentsApplied && now >= _commentsDue)
                    { await RefreshComments().ConfigureAwait(false); lock (_watchGate) _commentsApplied = comments; }
                    // A subscribe request unanswered past its deadline forces an immediate poll.
                    if (!active && _watchDeadline > 0 && now >= _watchDeadline) { _pollAt = 0; _watchDeadline = 0; }
                    long read; lock (_watchGate) { read = _readTarget; if (now < _readDue) return; }
                    // The next retry is set 3 seconds ahead before sending, so a failure does not
                    // resend at once; the returned read position must cover the target.
                    if (read > ChannelProtocol.Seq(View.Replica.Subscription.ReadPostSeq)) { lock (_watchGate) _readDue = now + 3000; var raw = await _io.RequestAsync(HttpMethod.Post, "/" + _cid + "/read", new { post_seq = read.ToString(System.Globalization.CultureInfo.InvariantCulture) }, _life.Token).ConfigureAwait(false); var sub = ChannelProtocol.Parse<ChannelSubscription>(raw); Check(); ChannelProtocol.Require(ChannelProtocol.Seq(sub.ReadPostSeq) >= read, "频道数据不完整，请重新加载"); await ApplySubscription(sub).ConfigureAwait(false); }
                }, false, false).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }
    /// <summary>
    /// Sets the next renewal 30 seconds ahead even when offline; a fresh call or a missing id
    /// creates a new subscription id and resets generation and offered seq.
    /// </summary>
    private async Task Watch(bool fresh)
    {
        _renewAt = Environment.TickCount64 + 30000;
        if (_tcp?.IsChannelOnline(_session()) != true) { lock (_watchGate) _watchActive = false; return; }
        string id; lock (_watchGate)
        {
            if (fresh || string.IsNullOrEmpty(_watch)) { _watch = Guid.NewGuid().ToString("N"); _generation = ""; _offered = 0; }
            id = _watch;
            // The server has 8 seconds to reply before the loop falls back to polling.
            _watchDeadline = Environment.TickCount64 + 8000;
        }
        await _tcp.SendChannelControlAsync(_session(), new { type = "channel.sync.subscribe", version = 1, request_id = Guid.NewGuid().ToString("N"), channel_id = _cid, subscription_id = id, event_seq = View.Replica!.EventSeq }, _life.Token).ConfigureAwait(false);
    }
    /// <summary>
    /// Runs on the transport's callback, not under _serial, so it only changes watch fields; frames
    /// for another channel or subscription id are dropped.
    /// </summary>
    private void Receive(object? sender, JsonElement frame)
    {
        try
        {
            Check(); if (frame.GetProperty("channel_id").GetString() != _cid) return;
            var eventType = frame.GetProperty("event").GetString(); var forbidden = false;
            lock (_watchGate)
            {
                if (string.IsNullOrEmpty(_watch) || frame.GetProperty("subscription_id").GetString() != _watch) return;
                if (eventType == "channel.sync.watch")
                {
                    var status = frame.GetProperty("status").GetString();
                    if (status == "forbidden") forbidden = true;
                    else if (status == "active")
                    {
                        var generation = frame.GetProperty("generation").GetString() ?? "";
                        ChannelProtocol.Require(generation.Length > 0, "频道数据不完整，请重新加载");
                        // A new generation restarts the offered seq, since values from the old one
                        // do not apply.
                        if (_generation != generation) _offered = 0;
                        _generation = generation;
                        // An active reply grants a 90-second lease and clears the reply deadline.
                        _watchActive = true; _watchLeaseUntil = Environment.TickCount64 + 90000;
                        _watchDeadline = 0; _offered = Math.Max(_offered, ChannelProtocol.Seq(frame.GetProperty("event_seq").GetString()));
                        _wanted = Math.Max(_wanted, _offered);
                    }
                    else
                    {
                        // busy keeps the watch; other statuses drop it.
                        if (status != "busy") { _watchActive = false; _generation = ""; }
                        // retry_after_ms is clamped to 1000–30000 and defaults to 2000; for
                        // example 500 becomes 1000, so the poll falls 1000–1999 ms later with
                        // jitter.
                        int retry = frame.TryGetProperty("retry_after_ms", out var prop) && prop.ValueKind == JsonValueKind.Number && prop.TryGetInt32(out var ms) ? Math.Clamp(ms, 1000, 30000) : 2000;
                        // unsupported waits 30 seconds before trying to subscribe again.
                        _renewAt = Environment.TickCount64 + (status == "unsupported" ? 30000 : retry) + Random.Shared.Next(1000);
                        _pollAt = Environment.TickCount64 + retry + Random.Shared.Next(1000);
                        _watchDeadline = 0;
                    }
                }
                else if (eventType == "channel.changed" && _watchActive &&
                    frame.GetProperty("generation").GetString() == _generation)
                { _offered = Math.Max(_offered, ChannelProtocol.Seq(frame.GetProperty("event_seq").GetString())); _wanted = Math.Max(_wanted, _offered); }
                else if (eventType == "channel.comments.changed" && _watchActive &&
                    frame.GetProperty("generation").GetString() == _generation)
                { if (_commentsRevision == _commentsApplied) _commentsDue = Environment.TickCount64 + 800; _commentsRevision++; }
            }
            // Called outside _watchGate, because Deny takes _viewGate, cancels the lifetime and
            // erases the store.
            if (forbidden) Deny();
        }
        catch (OperationCanceledException) { }
        catch (Exception) { lock (_watchGate) { _watchActive = false; _pollAt = 0; } }
    }
    /// <summary>
    /// A reconnect invalidates the watch; zero renew and poll times make the next tick poll,
    /// refresh detail and subscribe again.
    /// </summary>
    private void ConnectionChanged(object? sender, EventArgs e)
    {
        try
        {
            Check();
            lock (_watchGate)
            {
                _watchActive = false; _watch = ""; _generation = ""; _offered = _wanted = 0;
                _renewAt = _pollAt = 0;
            }
        }
        catch (OperationCanceledException) { }
    }
    /// <summary>
    /// Reports min(local EventSeq, offered seq), so the server is never told of progress beyond
    /// what it announced in this generation; skipped without an active watch or when the result is
    /// zero.
    /// </summary>
    private async Task Ack()
    {
        string id; long visible;
        lock (_watchGate)
        {
            if (!_watchActive || _generation == "") return;
            id = _watch; visible = _offered;
        }
        var seq = Math.Min(ChannelProtocol.Seq(View.Replica!.EventSeq), visible);
        if (seq == 0 || _tcp is null) return;
        await _tcp.SendChannelControlAsync(_session(), new
        {
            type = "channel.sync.applied",
            version = 1,
            channel_id = _cid,
            subscription_id = id,
            event_seq = seq.ToString(System.Globalization.CultureInfo.InvariantCulture)
        }, _life.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Idempotent. It publishes the denied view directly, because Emit would throw once _denied is
    /// set, then erases the cache outside the lock with CancellationToken.None, since _life is
    /// already cancelled.
    /// </summary>
    private void Deny()
    {
        lock (_viewGate)
        {
            if (_denied) return; _denied = true; _life.Cancel();
            var old = new ChannelViewState(null, null, false, false, "0", true, "频道已不可访问");
            Volatile.Write(ref _view, old); Changed?.Invoke(this, old);
        }
        try { _store.Erase(_cid, CancellationToken.None); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppDebugLog.Exception("channel.cache.erase", ex); }
    }
    /// <summary>
    /// Resets the failure count on success. Cancellation is rethrown only when rethrow is set; 403
    /// and 404 deny the reader.
    /// </summary>
    private async Task Run(Func<Task> action, bool rethrow = true, bool notify = true)
    {
        await _serial.WaitAsync(_life.Token).ConfigureAwait(false);
        try { Check(); await action().ConfigureAwait(false); _failures = 0; }
        catch (OperationCanceledException) { if (rethrow) throw; }
        catch (Exception ex) when (ex is ApiRequestException { StatusCode: System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound })
        { Deny(); if (rethrow) throw; }
        catch (Exception ex)
        {
            if (!_life.IsCancellationRequested)
            {
                var now = Environment.TickCount64;
                // A 503 with a future retry time from the transport waits exactly until then.
                if (ex is ApiRequestException { StatusCode: System.Net.HttpStatusCode.ServiceUnavailable } && _io.ReadRetryAt > now)
                { _retryAt = _io.ReadRetryAt; _failures = 0; }
                else _retryAt = now + Math.Min(16000, 1000L << Math.Min(++_failures, 4)) + Random.Shared.Next(1000);
                var message = ex is Microsoft.Data.Sqlite.SqliteException ? "本地频道记录保存失败，请重新加载" :
                    ex is JsonException or KeyNotFoundException ? "频道数据不完整，请重新加载" : ex.Message;
                // 429, 409, 503 and 5xx other than 507, plus network, IO and timeout errors, count
                // as transient.
                var transient = ex is ApiRequestException { StatusCode:
                        System.Net.HttpStatusCode.TooManyRequests or System.Net.HttpStatusCode.Conflict
                        or System.Net.HttpStatusCode.ServiceUnavailable or >= System.Net.HttpStatusCode.InternalServerError
                        and not System.Net.HttpStatusCode.InsufficientStorage } or
                    HttpRequestException or IOException or TimeoutException;
                // Background transient errors with a replica on screen are only logged; anything
                // else replaces the view error.
                if (notify || View.Replica is null || !transient)
                    Emit(View with { Loading = false, Error = message });
                else AppDebugLog.Exception("channel.background.sync", ex);
                // A 409 marks the replica stale: the next tick rebuilds it, and the watch is
                // dropped, with renewal in 5 seconds.
                if (ex is ApiRequestException { StatusCode: System.Net.HttpStatusCode.Conflict })
                {
                    _needsBaseline = true;
                    lock (_watchGate) { _watchActive = false; _watch = ""; _renewAt = Environment.TickCount64 + 5000; }
                }
            }
            if (rethrow) throw;
        }
        finally { _serial.Release(); }
    }

    /// <summary>
    /// Unhooks the transport first so no frame arrives mid-teardown, then cancels and takes the
    /// subscription id.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_tcp is not null) { _tcp.ChannelFrameReceived -= Receive; _tcp.ChannelConnectionChanged -= ConnectionChanged; }
        _life.Cancel(); string watch; lock (_watchGate) { watch = _watch; _watch = ""; _generation = ""; }
        if (watch != "" && _tcp is not null)
        {
            // Its own 2-second token, since _life is already cancelled; unsubscribe errors are
            // ignored.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try
            {
                await _tcp.SendChannelControlAsync(_session(), new { type = "channel.sync.unsubscribe", version = 1, channel_id = _cid, subscription_id = watch }, timeout.Token).ConfigureAwait(false);
            }
            catch (Exception) { }
        }
        // Waits for the loop to stop; its cancellation is expected here.
        if (_loop is not null) { try { await _loop.ConfigureAwait(false); } catch (OperationCanceledException) { } }
    }
}
