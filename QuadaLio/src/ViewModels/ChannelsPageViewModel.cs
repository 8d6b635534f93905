/*
 * Drives a channel page: a sorted, searchable list of subscribed channels, a reader for the
 * selected channel whose state becomes post rows, publishing of text, quotes, voice and
 * attachments, and dialogs for profile edits, member management, invites, QR codes, leaving and
 * dissolving. ResumeAsync builds the store, directory and maintenance loop, and Pause tears them
 * down. Both, like each change of the selected channel, bump _epoch, and async work checks
 * Current(epoch) before touching state, so results from an older selection or session are dropped.
 * Reader changes are coalesced into one UI-thread ApplyReaderView, which also merges the reader's
 * subscription back into the list rows. Realtime head watches cover up to 32 other channels, and
 * opening comments on a post creates a nested discussion-mode instance of this type that shares
 * the store and transports.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Channels;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Stickers;
using QuadaLio.Localization;
using QuadaLio.Shared;
using QuadaLio.Windows;
using QRCoder;

namespace QuadaLio.ViewModels;

public sealed partial class ChannelsPageViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Invoked on each use rather than cached, so the current account is always read; Current
    /// compares its store key with the store's AccountKey.
    /// </summary>
    private readonly Func<LoginSession> _session;
    private readonly IChannelTransport _io;
    private readonly IChannelRealtimeTransport _tcp;
    private readonly string? _cacheDirectory;
    private readonly MediaUploadService? _mediaUploads;
    /// <summary>
    /// Sticker lookup passed unchanged into every ChannelPostRow.
    /// </summary>
    private readonly Func<string, Task<StickerCatalogItem?>>? _stickers;
    /// <summary>
    /// Friend list provider; when null, OpenInviteCommand can never execute and
    /// SaveInvitationsAsync rejects the save.
    /// </summary>
    private readonly Func<CancellationToken, Task<IReadOnlyList<FriendListItem>>>? _friends;
    /// <summary>
    /// Non-null only for a nested discussion instance; IsDiscussion tests it, and it supplies the
    /// channel, title and parent post sequence for that mode.
    /// </summary>
    private readonly ChannelDetail? _discussionSeed;
    /// <summary>
    /// Store handed in by a parent; when set, ResumeAsync reuses it and Pause leaves it undisposed
    /// because the parent still uses it.
    /// </summary>
    private readonly ChannelStore? _sharedStore;
    /// <summary>
    /// DisposeAsync disposes _io only when this is true; discussion children are built with false
    /// so closing one never disposes the parent's transport.
    /// </summary>
    private readonly bool _ownsTransport;
    /// <summary>
    /// Recreated by ResumeAsync and cancelled by Pause; its token goes to every request, upload and
    /// background loop, so pausing stops them all together.
    /// </summary>
    private CancellationTokenSource? _visible;
    private ChannelStore? _store;
    private ChannelDirectory? _directory;
    private ChannelReader? _reader;
    /// <summary>
    /// The maintenance loop's task, awaited by DisposeAsync after Pause has cancelled its token.
    /// </summary>
    private Task? _maintenance;
    /// <summary>
    /// Incremented by ResumeAsync, Pause and each change of selected channel. Async work captures
    /// it before awaiting, and Current(epoch) rejects the continuation once it has moved on.
    /// </summary>
    private long _epoch;
    /// <summary>
    /// _changingList is true only while Filter reconciles Channels; the Selected setter then
    /// returns at once, so selection writes during the reconcile are ignored and Filter restores
    /// the selection itself.
    /// </summary>
    private bool _active, _disposed, _directoryLoaded, _changingList;
    /// <summary>
    /// 0 or 1, swapped with Interlocked: the first reader change sets it and posts one render,
    /// later changes are dropped until ApplyReaderView resets it.
    /// </summary>
    private int _readerRenderQueued;
    private ChannelPostRow? _dialogPost;
    private ChannelManagementPage? _managementPage;
    private ChannelManagementRow? _managementTarget;
    private ChannelSubscription? _managementActor;
    /// <summary>
    /// Incremented by ResetManagement; member-list loads compare it through ManagementCurrent so a
    /// page arriving after the dialog closed or changed is discarded.
    /// </summary>
    private long _managementGeneration;
    private ChannelPost? _quotePost;
    /// <summary>
    /// Guards every _head* field, because HeadFrame reads and writes them from the transport's
    /// event callback while UI-thread code does the same.
    /// </summary>
    private readonly object _headLock = new();
    /// <summary>
    /// Bumped by StartHeadWatches and StopHeadWatches; head tasks capture it and stop through
    /// HeadsCurrent once it changes.
    /// </summary>
    private long _headLifetime;
    /// <summary>
    /// Channel id to row for each watched channel; RenewHeads replaces the whole dictionary rather
    /// than editing it in place.
    /// </summary>
    private Dictionary<string, ChannelRow> _headWatches = new(StringComparer.Ordinal);
    /// <summary>
    /// Tick count (Environment.TickCount64) before which a watched channel is not resubscribed;
    /// absent means due now.
    /// </summary>
    private readonly Dictionary<string, long> _headRenewAt = new(StringComparer.Ordinal);
    /// <summary>
    /// Latest unprocessed frame per channel; a newer frame for the same id overwrites the older
    /// one, so DrainHeads sees at most one per channel.
    /// </summary>
    private readonly Dictionary<string, JsonElement> _headFrames = new(StringComparer.Ordinal);
    /// <summary>
    /// Random per-lifetime prefix; the subscription id sent and expected in frames is prefix +
    /// channel id, so frames from an earlier lifetime fail the match in HeadFrame.
    /// </summary>
    private string _headPrefix = "";
    private Task _headCleanup = Task.CompletedTask;
    private bool _headScheduled;
    /// <summary>
    /// Allows one head refresh at a time. RefreshHeads tries it with a zero timeout and skips when
    /// busy; DisposeAsync waits for it so an in-flight refresh finishes first.
    /// </summary>
    private readonly SemaphoreSlim _listGate = new(1);
    private ChannelViewState _view = new(null, null, false, false, "0", false, "");
    /// <summary>
    /// _createId and _createDigest make channel creation repeatable: the id is kept across failed
    /// attempts and reused only while the form contents still match the digest.
    /// </summary>
    private string _error = "", _draft = "", _search = "", _dialog = "", _formName = "", _formDescription = "", _formNumber = "", _formText = "", _dialogError = "", _formGreeting = "", _createId = "", _createDigest = "";
    private bool _formPublic = true;
    /// <summary>
    /// Unfiltered channel rows; Channels is the pinned-first, searched view built from them by
    /// Filter.
    /// </summary>
    private ChannelRow[] _rows = Array.Empty<ChannelRow>();
    private bool _readerHeadRefreshQueued;
    /// <summary>
    /// Receives post rows through CollectionReconciler, bracketed by PostsUpdating and
    /// PostsUpdated.
    /// </summary>
    private readonly BulkObservableCollection<ChannelPostRow> _posts = new();

    public ObservableCollection<ChannelRow> Channels { get; } = new();
    public ObservableCollection<ChannelPostRow> Posts => _posts;
    public event EventHandler? PostsUpdating, PostsUpdated, Published, SelectionChanged, ConversationsChanged;
    public ChannelRow[] ConversationRows => _rows;
    /// <summary>
    /// A GUID suffix keeps the group name distinct for every instance, so a parent and its
    /// discussion child never share it.
    /// </summary>
    public string DialogGroupName { get; } = "channel-dialog-" + Guid.NewGuid().ToString("N");
    private string _managementSearch = "";
    public ObservableCollection<ChannelManagementRow> ManagementRows { get; } = new();
    /// <summary>
    /// The i-th title gets bit 1 &lt;&lt; i, giving 1, 2, 4, 8, 16 and 32; these match the
    /// Subscription.Can checks below, for example the sixth (32) is what CanManageProfile tests.
    /// </summary>
    public ObservableCollection<ChannelRight> MemberRights { get; } = new(new[] { "发布内容", "编辑自己的内容", "撤回消息", "管理成员", "邀请好友", "修改资料" }.Select((title, i) => new ChannelRight(title, 1 << i)));
    private ChannelFriendChoice[] _inviteChoices = Array.Empty<ChannelFriendChoice>();
    private string _inviteSearch = "";
    private string _qrExpiry = "";
    public ObservableCollection<GroupPreviewSlotViewModel> MemberPreview { get; } = new();
    public ObservableCollection<ChannelFriendChoice> InviteChoices { get; } = new();

    /// <summary>
    /// Commands are built here, so every command property is set before any notification runs; the
    /// Notify helpers still use ?. because InitializeManagement and InitializeProfile create theirs
    /// partway through.
    /// </summary>
    public ChannelsPageViewModel(Func<LoginSession> session, IChannelTransport io, IChannelRealtimeTransport tcp, string? cacheDirectory = null, MediaUploadService? mediaUploads = null, Func<CancellationToken, Task<IReadOnlyList<FriendListItem>>>? friends = null, ChannelDetail? discussion = null, ChannelStore? sharedStore = null, bool ownsTransport = true, Func<string, Task<StickerCatalogItem?>>? stickers = null)
    { _session = session; _io = io; _tcp = tcp; _cacheDirectory = cacheDirectory; _mediaUploads = mediaUploads; _friends = friends; _stickers = stickers; _discussionSeed = discussion; _sharedStore = sharedStore; _ownsTransport = ownsTransport;
        // A no-op by default; OpenDiscussionAsync replaces it on each child through an object
        // initializer so that Back closes the discussion in the parent.
        BackFromDiscussionCommand = new(() => { });
        RefreshCommand = Command(RefreshAsync);
        // A pending publish can be retried with an empty draft; otherwise a non-blank draft is
        // required, and nothing can be sent while a send is in flight.
        PublishCommand = Command(PublishAsync, () => CanPublish && !_sending && (HasPendingPublish || !string.IsNullOrWhiteSpace(Draft)));
        HistoryCommand = Command(() => _reader?.HistoryAsync() ?? Task.CompletedTask, () => _view.HasMore && !_view.Loading);
        // Leaving is offered only to non-owners (role 3 is shown as the channel owner); closing
        // details is refused while a dialog save is running.
        OpenCreateCommand = new(() => OpenDialog("create")); OpenProfileCommand = new(() => OpenDialog("profile"), () => CanManageProfile && !SettingsBusy); OpenDetailsCommand = new(() => DetailsVisible = true, () => CanOpenDetails); CloseDetailsCommand = new(() => { if (!DialogBusy) { CloseDialog(); DetailsVisible = false; } }); OpenLeaveCommand = new(() => OpenDialog("leave"), () => HasSelection && _view.Replica?.Subscription.Role != 3);
        InitializeManagement();
        CloseDialogCommand = new(CloseDialog, () => !_dialogBusy);
        SaveDialogCommand = Command(SaveDialogAsync, () => DialogVisible && CanSubmitDialog && CanSaveManagement);
        ToggleMuteCommand = Command(() => SaveSettings(true), () => HasContent && !SettingsBusy);
        TogglePinCommand = Command(() => SaveSettings(false), () => HasContent && !SettingsBusy);
        InitializeProfile();
        CancelQuoteCommand = new RelayCommand(ClearQuote);
        OpenQuotedMessageCommand = new RelayCommand(parameter => _ = OpenQuotedMessageAsync(parameter));
    }

    /// <summary>
    /// Wraps async work in a command: it runs only while active, swallows cancellation, and shows
    /// other errors only if the epoch and reader captured at the start are still current. The
    /// reader's own error text wins over the exception message, and the text is copied into
    /// DialogError when a dialog is open. Exceptions from a stale epoch or replaced reader do not
    /// match the filter and are not caught here.
    /// </summary>
    private AsyncRelayCommand Command(Func<Task> action, Func<bool>? can = null) => new(async () =>
    {
        var epoch = _epoch; var reader = _reader;
        try { if (_active) await action(); }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (Current(epoch) && ReferenceEquals(reader, _reader))
        { var line = _reader?.View.Error; Error = line is { Length: > 0 } ? line : ex.Message; if (DialogVisible) DialogError = Error; }
    }, () => _active && !_disposed && (can?.Invoke() ?? true));
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand PublishCommand { get; }
    public AsyncRelayCommand HistoryCommand { get; }
    public AsyncRelayCommand SaveDialogCommand { get; }
    public AsyncRelayCommand ToggleMuteCommand { get; }
    public AsyncRelayCommand TogglePinCommand { get; }
    public RelayCommand OpenCreateCommand { get; }
    public RelayCommand OpenProfileCommand { get; }
    public RelayCommand OpenDetailsCommand { get; }
    public RelayCommand CloseDetailsCommand { get; }
    public RelayCommand OpenLeaveCommand { get; }
    public RelayCommand CloseDialogCommand { get; }
    /// <summary>
    /// Raises HasError with every write so bindings on the flag follow the text.
    /// </summary>
    public string Error { get => _error; private set { SetProperty(ref _error, value); OnPropertyChanged(nameof(HasError)); } }
    public bool HasError => Error != "";
    private bool _loading;
    public bool Loading { get => _loading; private set => SetProperty(ref _loading, value); }
    public bool ReaderLoading => _view.Loading;
    public bool HasSelection => _selected is not null;
    public bool HasContent => _view.Replica is not null && !_view.Denied;
    /// <summary>
    /// Bit 1 of the subscription's permissions, and only while the reader has not reported access
    /// denied.
    /// </summary>
    public bool CanPublish => _view.Replica?.Subscription.Can(1) == true && !_view.Denied;
    public bool ShowSubscriberActions => HasContent && !CanPublish && !IsDiscussion;
    public string NotificationsTitle => IsChannelMuted ? "开启通知" : "静音";
    public bool HasPendingPublish => _view.Replica?.Pending is not null;
    public string PublishTitle => HasPendingPublish ? "重试发布" : "发布";
    public bool CanManageProfile => _view.Replica?.Subscription.Can(32) == true;
    private bool _detailsVisible;
    public bool DetailsVisible { get => _detailsVisible; private set => SetProperty(ref _detailsVisible, value); }
    private bool _settingsBusy;
    /// <summary>
    /// Busy state disables mute, pin, profile and avatar actions; each dependent property and
    /// command is re-notified here so the UI updates together.
    /// </summary>
    public bool SettingsBusy { get => _settingsBusy; private set { SetProperty(ref _settingsBusy, value); OnPropertyChanged(nameof(CanChangeSettings)); OnPropertyChanged(nameof(CanEditProfile)); OnPropertyChanged(nameof(CanUploadAvatar)); ToggleMuteCommand.NotifyCanExecuteChanged(); TogglePinCommand.NotifyCanExecuteChanged(); OpenProfileCommand.NotifyCanExecuteChanged(); NotifyProfileCommands(); } }
    public bool CanChangeSettings => HasContent && !SettingsBusy;
    private bool? _pendingMuted, _pendingPinned;
    /// <summary>
    /// A binding write stores the requested value as pending, shows it at once, and runs
    /// ToggleMuteCommand; SaveSettings clears the pending value when done. Writes that equal the
    /// shown value or arrive while the command cannot run are ignored.
    /// </summary>
    public bool IsChannelMuted { get => _pendingMuted ?? _view.Replica?.Subscription.Muted == true; set { if (value != IsChannelMuted && ToggleMuteCommand.CanExecute(null)) { _pendingMuted = value; OnPropertyChanged(nameof(IsChannelMuted)); ToggleMuteCommand.Execute(null); } } }
    public bool IsChannelPinned { get => _pendingPinned ?? _view.Replica?.Subscription.Pinned == true; set { if (value != IsChannelPinned && TogglePinCommand.CanExecute(null)) { _pendingPinned = value; OnPropertyChanged(nameof(IsChannelPinned)); TogglePinCommand.Execute(null); } } }
    /// <summary>
    /// Shows the channel number when one is set and otherwise falls back to the channel id.
    /// </summary>
    public string ChannelIdentifier => string.IsNullOrEmpty(ChannelNumber) ? "频道 ID：" + Selected?.Id : "频道号码：" + ChannelNumber;
    /// <summary>
    /// With no avatar in the detail, a per-channel path is built from the id, e.g. id "42" gives
    /// "/static/channel-avatars/42.png", then resolved against the session's API base URL.
    /// </summary>
    public string ChannelAvatarUrl => Selected is null ? "" : MediaUrlResolver.ResolveMediaUrl(string.IsNullOrWhiteSpace(_view.Detail?.Channel.Avatar) ? "/static/channel-avatars/" + Selected.Id + ".png" : _view.Detail.Channel.Avatar, _session().ApiBaseUrl);
    public string ChannelTypeText => _view.Detail?.Channel.IsPublic == true ? "公开频道" : "私有频道";
    public string ChannelRoleText => _view.Replica?.Subscription.Role switch { 3 => "频道主", 2 => "管理员", _ => "订阅者" };
    /// <summary>
    /// Formatted with N0 under the invariant culture, so 12345 subscribers reads "12,345" before
    /// the suffix.
    /// </summary>
    public string SubscribersText { get { var item = _view.Detail; return item is null ? "" : ChannelProtocol.Seq(item.Subscribers).ToString("N0", CultureInfo.InvariantCulture) + " 位订阅者"; } }
    /// <summary>
    /// In discussion mode the title is the comment count, taken from the live detail or else the
    /// seed.
    /// </summary>
    public string Title => !IsDiscussion ? _view.Detail?.Channel.Name ?? Selected?.Name ?? "频道" : (_view.Detail?.Channel.VisibleCount ?? _discussionSeed!.Channel.VisibleCount) + " 条评论";
    public string Subtitle => !IsDiscussion ? SubscribersText : "";
    public string Description => _view.Detail?.Channel.Description ?? "";
    public string MutedTitle => _view.Replica?.Subscription.Muted == true ? "关闭免打扰" : "免打扰";
    public string PinnedTitle => _view.Replica?.Subscription.Pinned == true ? "取消置顶" : "置顶频道";
    public bool CanLeave => _view.Replica is not null && _view.Replica.Subscription.Role != 3;
    public bool CanInvite => _view.Replica?.Subscription.Can(16) == true;
    public bool CanManageMembers => _view.Replica?.Subscription.Can(8) == true;
    public bool HasMore => _view.HasMore;
    private bool _sending;
    public bool Sending { get => _sending; private set { SetProperty(ref _sending, value); OnPropertyChanged(nameof(CanSendAttachment)); PublishCommand.NotifyCanExecuteChanged(); } }
    public bool CanSendAttachment => CanPublish && !Sending && !HasPendingPublish;
    public string Draft { get => _draft; set { SetProperty(ref _draft, value); PublishCommand.NotifyCanExecuteChanged(); } }
    public string Search { get => _search; set { if (SetProperty(ref _search, value)) Filter(); } }
    private ChannelRow? _selected;
    /// <summary>
    /// A same-Id assignment only swaps the row instance. A real change closes any discussion, bumps
    /// _epoch, disposes the old reader and clears quote, dialog, details, pending toggles, sending
    /// state and draft. _dialogBusy is forced false first because CloseDialog refuses while busy.
    /// Head watches are then renewed, since the watch set excludes the selected channel, and a
    /// reader opens for the new id.
    /// </summary>
    public ChannelRow? Selected { get => _selected; set
    { if (_changingList) return; if (value?.Id == _selected?.Id) { if (value is not null) SetProperty(ref _selected, value); return; } CloseDiscussion(); _epoch++; SetProperty(ref _selected, value); ResetReader(); ClearQuote(); _dialogBusy = false; CloseDialog(); DetailsVisible = false; _pendingMuted = _pendingPinned = _pendingComments = null; SettingsBusy = false; Sending = false; Draft = ""; _view = new(null, null, value is not null, false, "0", false, ""); NotifyView(); SelectionChanged?.Invoke(this, EventArgs.Empty); if (_active && !IsDiscussion) _ = RenewHeadsSafe(); if (_active && value is not null) _ = OpenReaderAsync(value.Id);
    } }

    /// <summary>
    /// Discussion mode builds the selection from the seed and opens its reader directly, with no
    /// directory, list or head watches. Otherwise it makes a fresh directory for the current user,
    /// clears the list, starts head watches and does a full refresh. Maintenance starts last and
    /// only if Pause did not run during the awaits.
    /// </summary>
    public async Task ResumeAsync(){ if (_disposed || _active) return; _active = true; _epoch++; _visible = new(); _store = _sharedStore ?? new(_session(), _cacheDirectory); if (IsDiscussion) { _selected = new(new ChannelEntry(_discussionSeed!.Channel, _discussionSeed.Subscription, null)); _view = new(_discussionSeed, null, true, false, "0", false, ""); NotifyView(); SelectionChanged?.Invoke(this, EventArgs.Empty); await OpenReaderAsync(_selected.Id); if (_active) _maintenance = Maintain(_visible.Token); return; } _directory = new(_io, _session().UserId); _directoryLoaded = false; _rows = Array.Empty<ChannelRow>(); Channels.Clear(); Selected = null; StartHeadWatches(); NotifyCommands(); await RefreshSafe(); if (_active) _maintenance = Maintain(_visible.Token); }
    /// <summary>
    /// Undoes ResumeAsync and resets all page state. Head watches stop before _active is cleared
    /// because that check needs the old state; cancelling _visible ends maintenance and in-flight
    /// requests, and the epoch bump makes their late continuations no-ops.
    /// </summary>
    public void Pause(){ CloseDiscussion(); if (_active && !IsDiscussion) StopHeadWatches(); _active = false; _epoch++; _visible?.Cancel(); ResetReader(); if (_sharedStore is null) _store?.Dispose(); _store = null; _selected = null; _rows = Array.Empty<ChannelRow>(); Channels.Clear(); _view = new(null, null, false, false, "0", false, ""); Draft = ""; ClearQuote(); _dialogBusy = false; CloseDialog(); DetailsVisible = false; _pendingMuted = _pendingPinned = _pendingComments = null; SettingsBusy = false; Sending = false; Error = ""; Loading = false; NotifyView(); NotifyCommands(); }
    /// <summary>
    /// Also false after an account switch, when the session's store key no longer equals the open
    /// store's AccountKey.
    /// </summary>
    private bool Current(long epoch) => !_disposed && _active && epoch == _epoch && _store is not null && ChannelStore.Key(_session()) == _store.AccountKey;
    /// <summary>
    /// Errors are shown only while no directory load has succeeded yet; once a list is on screen,
    /// background refresh failures are logged so they do not replace it.
    /// </summary>
    private async Task RefreshSafe(){ try { await RefreshAsync(true); } catch(OperationCanceledException){} catch(Exception ex){ if (_active && !_directoryLoaded) { Error = ex is TextMessageLimitException ? ClientLocalizer.Instance["文字消息最多5000字，请缩短后重试，输入内容已保留"] : ex.Message; } else AppDebugLog.Exception("channel.background.refresh", ex); } }
    /// <summary>
    /// Ticks every 5 seconds; a full refresh runs once 30 seconds have passed and resets the
    /// deadline, and the other ticks only renew head watches. From the start, ticks at 5 to 25 s
    /// renew, the one at 30 s refreshes, and the next refresh is due 30 s after that.
    /// </summary>
    private async Task Maintain(CancellationToken token){ try { using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5)); long refreshAt = Environment.TickCount64 + 30000; while (await timer.WaitForNextTickAsync(token)) { if (Environment.TickCount64 >= refreshAt) { refreshAt = Environment.TickCount64 + 30000; await RefreshSafe(); } else { await RenewHeadsSafe(); } } } catch(OperationCanceledException){} }
    public Task RefreshAsync() => RefreshAsync(false);

    private void Filter()
    {
        var selected = _selected; _changingList = true;
        try
        {
            // Pinned rows sort first, then by channel id read as a sequence number, highest first;
            // the search is a case-insensitive substring match on the name, and an empty search
            // keeps every row.
            var rows = _rows.OrderByDescending(r => r.Entry.Subscription.Pinned).ThenByDescending(r => ChannelProtocol.Seq(r.Id)).Where(row => Search == "" || row.Name.Contains(Search, StringComparison.OrdinalIgnoreCase)).ToArray();
            CollectionReconciler.Apply(Channels, rows, row => row.Id);
            // The selection is looked up in _rows, not in the filtered list, so a selected channel
            // hidden by the search stays selected; the field is set directly because the setter is
            // blocked here.
            if (selected is not null) { _selected = _rows.FirstOrDefault(r => r.Id == selected.Id); OnPropertyChanged(nameof(Selected)); }
        }
        finally { _changingList = false; }
    }
    private async Task OpenReaderAsync(string cid)
    {
        var epoch = _epoch; if (_store is null) return;
        // The reader is stored before StartAsync so change events raised during start already pass
        // the sender check in ReaderChanged.
        var reader = new ChannelReader(_session, cid, _store, _io, _tcp); _reader = reader; reader.Changed += ReaderChanged;
        try { await reader.StartAsync(); }
        catch(OperationCanceledException){}
        catch(Exception ex){ if (Current(epoch) && ReferenceEquals(_reader, reader)) { Error = ex is TextMessageLimitException ? ClientLocalizer.Instance["文字消息最多5000字，请缩短后重试，输入内容已保留"] : ex.Message; NotifyView(); } }
    }
    /// <summary>
    /// Drops events from a replaced reader and posts at most one render at a time; the render reads
    /// the reader's latest View rather than this argument, so skipped events lose nothing.
    /// </summary>
    private void ReaderChanged(object? sender, ChannelViewState view){ if (!ReferenceEquals(sender, _reader) || Interlocked.Exchange(ref _readerRenderQueued, 1) != 0) return; Dispatcher.UIThread.Post(ApplyReaderView, DispatcherPriority.Background); }
    private void ApplyReaderView()
    {
        // Cleared first so a change arriving while this runs queues a new render instead of being
        // lost.
        Interlocked.Exchange(ref _readerRenderQueued, 0);
        if (!_active || _disposed || _reader is null) return;
        // The reader exposes an immutable state object, so an unchanged reference means nothing to
        // apply.
        var next = _reader.View; if (ReferenceEquals(_view, next)) return;
        _view = next; Error = _view.Error;
        // Denied access clears the discussion, dialogs, details and draft. An open discussion also
        // closes when comments are disabled, the replica is gone, or its parent post is no longer
        // visible, deleted or revoked.
        if (_view.Denied) { CloseDiscussion(); _dialogBusy = false; CloseDialog(); DetailsVisible = false; Draft = ""; }
        else if (Discussion is { } discussion && (_view.Detail?.Channel.CommentsEnabled == false || _view.Replica is not { } visible || !visible.Messages.Any(p => p.PostSeq == discussion._discussionSeed?.Channel.ParentPostSeq && !p.Deleted && !p.IsRevoke))) CloseDiscussion();
        if (_view.Replica is { } state)
        {
            var row = _rows.FirstOrDefault(r => r.Id == state.ChannelId);
            // The list row takes the reader's subscription and channel only when its subscription
            // version is not older, e.g. row version 7 and reader version 7 or 8 merge, but reader
            // version 6 is ignored.
            if (row is not null && ChannelProtocol.Seq(state.Subscription.Version) >= ChannelProtocol.Seq(row.Entry.Subscription.Version)) { _rows = _rows.Select(r => r.Id != state.ChannelId ? r : new ChannelRow(r.Entry with { Subscription = state.Subscription, Channel = _view.Detail?.Channel ?? r.Entry.Channel })).ToArray(); Filter(); }
            // A failed or pending text publish (type 1) puts its text back in an empty composer.
            if (state.Pending is { MsgType: 1 } pending && Draft == "") Draft = pending.Text;
        }
        // UpdatePosts runs before RestorePendingQuote because the quote is looked up among the
        // rebuilt rows.
        UpdatePosts(); RestorePendingQuote(); NotifyView();
        // When the reader's event sequence or read position differs from the list row, the
        // selected channel's head is refreshed so the list catches up.
        if (!IsDiscussion && _view.Replica is { } replica && _rows.FirstOrDefault(r => r.Id == replica.ChannelId) is { } current && (replica.EventSeq != current.Entry.Channel.EventSeq || replica.Subscription.ReadPostSeq != current.Entry.Conversation?.LastReadSeq)) QueueReaderHeadRefresh();
        // Member-management dialogs close as soon as the member-management permission is lost.
        if (_dialog != "" && !CanManageMembers && (IsManagement || HasManagementBack)) { _dialogBusy = false; CloseDialog(); }
    }
    private void UpdatePosts()
    {
        var state = _view.Replica;
        // Deleted posts are hidden; with no replica the list becomes empty, which is how
        // NotifyView clears it.
        var posts = state?.Messages.Where(p => !p.Deleted).ToList() ?? new List<ChannelPost>();
        if (state is not null && ChannelProtocol.PrivateGreeting(_view.Detail) is { } greeting)
        {
            // An unparsable greeting time counts as the Unix epoch, which places the greeting
            // before the first post with a parsable time.
            var joined = DateTimeOffset.TryParse(greeting.CreatedAt, out var created) ? created : DateTimeOffset.UnixEpoch;
            // The greeting goes before the first post created after it; greeting at 10:00 with
            // posts at 09:00 and 11:00 gives index 1, and with no later post it is appended.
            var index = posts.FindIndex(p => DateTimeOffset.TryParse(p.CreatedAt, out var time) && time > joined);
            posts.Insert(index < 0 ? posts.Count : index, greeting);
        }
        // Existing rows are indexed by post sequence so unchanged posts keep their row objects.
        var old = _posts.ToDictionary(r => r.Post.PostSeq, StringComparer.Ordinal);
        var rows = posts.Select(p =>
        {
            var subscription = state!.Subscription;
            // A row is reused when the post is equal apart from comment count and discussion id,
            // and its edit and delete rights are unchanged; only the comment data is refreshed in
            // place. Editing needs bit 2 on own text posts, deleting needs bit 4, or bit 1 for own
            // posts.
            if (old.TryGetValue(p.PostSeq, out var row) && row.Post with { CommentCount = p.CommentCount, DiscussionId = p.DiscussionId } == p
                && row.CanEdit == (p.PostSeq != "0" && p.MsgType == 1 && !p.IsRevoke && p.AuthorId == subscription.UserId && subscription.Can(2))
                && row.CanDelete == (p.PostSeq != "0" && !p.IsRevoke && (subscription.Can(4) || p.AuthorId == subscription.UserId && subscription.Can(1))))
            { row.UpdateComments(p); return row; }
            // Rows in a discussion get no opener, so comments cannot nest further.
            return new ChannelPostRow(p, subscription, Title, _session().ApiBaseUrl, IsDiscussion ? null : new Func<ChannelPostRow, Task>(OpenDiscussionAsync), _stickers);
        }).ToArray();
        // The quote is dropped when publishing is no longer allowed or the quoted post is gone,
        // changed version or can no longer be quoted.
        if (_quotePost is not null && (!CanPublish || !rows.Any(row => row.Post.Id == _quotePost.Id && row.Post.Version == _quotePost.Version && ChannelPostActions.CanQuote(row.Post)))) ClearQuote();
        // Identical rows in the same order mean no events and no reconcile.
        if (_posts.SequenceEqual(rows)) return;
        PostsUpdating?.Invoke(this, EventArgs.Empty);
        CollectionReconciler.Apply(_posts, rows, row => row.Post.PostSeq);
        PostsUpdated?.Invoke(this, EventArgs.Empty);
    }
    private void NotifyView()
    {
        NotifyProfile();
        OnPropertyChanged(nameof(CanSendAttachment));
        // Properties derived from _view are all re-raised together, since any reader update can
        // change any of them.
        foreach (var name in new[] { nameof(ChannelIdentifier), nameof(Selected), nameof(HasSelection), nameof(ReaderLoading), nameof(HasContent), nameof(CanPublish), nameof(CanOpenDetails), nameof(HasPendingPublish), nameof(PublishTitle), nameof(CanManageProfile), nameof(CanLeave), nameof(CanInvite), nameof(CanManageMembers), nameof(Title), nameof(Subtitle), nameof(Description), nameof(MutedTitle), nameof(PinnedTitle), nameof(HasMore) }) OnPropertyChanged(name);
        foreach (var name in new[] { nameof(ChannelAvatarUrl), nameof(ChannelTypeText), nameof(ChannelRoleText), nameof(SubscribersText), nameof(IsChannelMuted), nameof(IsChannelPinned), nameof(CanChangeSettings), nameof(ShowSubscriberActions), nameof(NotificationsTitle) }) OnPropertyChanged(name);
        // ApplyReaderView rebuilds the posts itself, so this call covers only the empty-replica
        // case.
        if (_view.Replica is null) UpdatePosts();
        NotifyCommands();
    }
    private void NotifyCommands(){ RefreshCommand.NotifyCanExecuteChanged(); PublishCommand.NotifyCanExecuteChanged(); HistoryCommand.NotifyCanExecuteChanged(); SaveDialogCommand.NotifyCanExecuteChanged(); ToggleMuteCommand.NotifyCanExecuteChanged(); TogglePinCommand.NotifyCanExecuteChanged(); OpenProfileCommand.NotifyCanExecuteChanged(); OpenLeaveCommand.NotifyCanExecuteChanged(); OpenDetailsCommand.NotifyCanExecuteChanged(); NotifyManagement(); NotifyProfileCommands(); }
    private async Task PublishAsync(){ await SendDraftAsync(); }

    /// <summary>
    /// A new lifetime and prefix make frames and tasks from any earlier start unusable; event
    /// handlers are attached after that so the first frame already sees the new prefix.
    /// </summary>
    private void StartHeadWatches(){ lock (_headLock){ _headLifetime++; _headPrefix = "heads-" + Guid.NewGuid().ToString("N") + "-"; _headScheduled = false; } _readerHeadRefreshQueued = false; if (_tcp is not null){ _tcp.ChannelFrameReceived += HeadFrame; _tcp.ChannelConnectionChanged += HeadConnection; } }
    /// <summary>
    /// Handlers are detached and the watch set is snapshotted and cleared under the lock with a
    /// lifetime bump, so running drains stop. Unsubscribes go out afterwards using the session and
    /// prefix captured here.
    /// </summary>
    private void StopHeadWatches(){ if (_tcp is not null){ _tcp.ChannelFrameReceived -= HeadFrame; _tcp.ChannelConnectionChanged -= HeadConnection; } var session = _session(); string prefix; string[] ids; lock(_headLock){ prefix = _headPrefix; ids = _headWatches.Keys.ToArray(); _headLifetime++; _headWatches.Clear(); _headRenewAt.Clear(); _headFrames.Clear(); _headScheduled = false; } _headCleanup = RemoveHeadWatches(session, prefix, ids); }
    /// <summary>
    /// The subscription id ties each control message to this instance and lifetime through the
    /// prefix.
    /// </summary>
    private Dictionary<string, object?> HeadControl(string ev, string cid, string prefix) => new() { ["event"] = ev, ["protocol"] = 1, ["channel_id"] = cid, ["subscription_id"] = prefix + cid };
    /// <summary>
    /// One 2-second timeout covers the whole loop; a timeout or any failure ends it and the
    /// remaining channels get no unsubscribe.
    /// </summary>
    private async Task RemoveHeadWatches(LoginSession session, string prefix, string[] ids){ if (_tcp is null || ids.Length == 0) return; using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2)); try { foreach (var cid in ids) await _tcp.SendChannelControlAsync(session, HeadControl("channel.sync.unsubscribe", cid, prefix), timeout.Token); } catch(OperationCanceledException){} catch(Exception ex){ AppDebugLog.Exception("channel.heads.unsubscribe", ex); } }
    private bool HeadsCurrent(long lifetime) => lifetime == _headLifetime && Current(_epoch);
    private async Task RenewHeadsSafe(){ try { await RenewHeads(); } catch(OperationCanceledException){} catch(Exception ex){ AppDebugLog.Exception("channel.heads.subscribe", ex); } }
    /// <summary>
    /// Recomputes the watch set and sends the unsubscribe and subscribe messages needed to match
    /// it; it returns if heads are stopped, paused or the realtime transport is absent.
    /// </summary>
    private async Task RenewHeads(bool leases = true){ if (_tcp is null || _visible is null || !Current(_epoch)) return; var lifetime = _headLifetime; var token = _visible.Token; var session = _session();
        // Up to 32 rows other than the selected one (its reader already follows it), pinned first,
        // then by latest conversation time, newest first.
        var next = _rows.Where(r => r.Id != Selected?.Id).OrderByDescending(r => r.Entry.Subscription.Pinned).ThenByDescending(r => ChannelProtocol.Seq(r.Entry.Conversation?.LatestTime ?? "0")).Take(32).ToDictionary(r => r.Id, StringComparer.Ordinal);
        // Diff and swap happen under the lock: removed and added ids are computed against the old
        // set, and frames or renew times for ids no longer watched are dropped.
        string[] removed; string prefix; HashSet<string> added; lock(_headLock){ if (!HeadsCurrent(lifetime)) return; prefix = _headPrefix; removed = _headWatches.Keys.Where(id => !next.ContainsKey(id)).ToArray(); added = next.Keys.Where(id => !_headWatches.ContainsKey(id)).ToHashSet(StringComparer.Ordinal); _headWatches = next; foreach (var id in _headFrames.Keys.Where(id => !next.ContainsKey(id)).ToArray()) _headFrames.Remove(id); foreach (var id in _headRenewAt.Keys.Where(id => !next.ContainsKey(id)).ToArray()) _headRenewAt.Remove(id); }
        // While offline only the bookkeeping changes; HeadConnection clears renew times on
        // reconnect, so every watch is sent again then.
        if (!_tcp.IsChannelOnline(session)) return;
        foreach (var cid in removed) { if (!HeadsCurrent(lifetime)) return; await _tcp.SendChannelControlAsync(session, HeadControl("channel.sync.unsubscribe", cid, prefix), token); }
        // New watches subscribe at once; existing ones only when their renew time has passed. The
        // renew time is set 30 s ahead before sending, and "after" carries the row's event
        // sequence so the stream starts from what the list already has.
        foreach (var row in next.Values) { if (!HeadsCurrent(lifetime)) return; lock(_headLock) { if (!_headWatches.ContainsKey(row.Id) || Selected?.Id == row.Id || (!added.Contains(row.Id) && _headRenewAt.GetValueOrDefault(row.Id) > Environment.TickCount64)) continue; _headRenewAt[row.Id] = Environment.TickCount64 + 30000; } var control = HeadControl("channel.sync.subscribe", row.Id, prefix); control["request_id"] = Guid.NewGuid().ToString("N"); control["after"] = row.Entry.Channel.EventSeq; await _tcp.SendChannelControlAsync(session, control, token); }
    }
    /// <summary>
    /// Returns "" for a non-object frame, a missing field or a non-string value, so callers compare
    /// against "" without type checks.
    /// </summary>
    private static string HeadText(JsonElement frame, string field) => frame.ValueKind == JsonValueKind.Object && frame.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
    /// <summary>
    /// Keeps only change and watch frames for a watched channel under the current prefix. A watch
    /// status of active or unsupported defers renewal 30 s; otherwise retry_after_ms clamped to
    /// 1000–30000 (2000 when absent), e.g. 500 becomes 1000, plus up to 999 ms jitter. The frame is
    /// cloned so it outlives the callback's document, and only one drain is scheduled at a time.
    /// </summary>
    private void HeadFrame(object? sender, JsonElement frame){ var ev = HeadText(frame, "event"); if (ev != "channel.changed" && ev != "channel.sync.watch") return; var cid = HeadText(frame, "channel_id"); long lifetime; lock(_headLock){ if (!_active || !_headWatches.ContainsKey(cid) || HeadText(frame, "subscription_id") != _headPrefix + cid) return; if (ev == "channel.sync.watch"){ var status = HeadText(frame, "status"); var retry = frame.TryGetProperty("retry_after_ms", out var item) && item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var value) ? Math.Clamp(value, 1000, 30000) : 2000; _headRenewAt[cid] = Environment.TickCount64 + ((status == "active" || status == "unsupported") ? 30000 : retry) + Random.Shared.Next(1000); } _headFrames[cid] = frame.Clone(); if (_headScheduled) return; _headScheduled = true; lifetime = _headLifetime; } Dispatcher.UIThread.Post(() => DrainHeads(lifetime)); }
    /// <summary>
    /// Waits 200 ms so bursts collapse, then snapshots and empties the pending frames. Frames must
    /// carry protocol 1; forbidden or reset_required marks a channel stale, other non-empty
    /// statuses besides active are skipped, and an event sequence above the row's marks it stale,
    /// e.g. frame 12 over row 9. If frames arrived meanwhile, the finally block schedules another
    /// drain for the same lifetime.
    /// </summary>
    private async Task DrainHeads(long lifetime){ try { if (!HeadsCurrent(lifetime) || _visible is null) return; var token = _visible.Token; await Task.Delay(TimeSpan.FromMilliseconds(200), token); if (!HeadsCurrent(lifetime)) return; Dictionary<string, JsonElement> frames; Dictionary<string, ChannelRow> watches; lock(_headLock){ frames = new(_headFrames); _headFrames.Clear(); watches = new(_headWatches); } var stale = new List<string>(); foreach (var (id, frame) in frames){ if (!watches.TryGetValue(id, out var row)) continue; if (!frame.TryGetProperty("protocol", out var protocol) || !protocol.TryGetInt32(out var protocolValue) || protocolValue != 1) continue; var status = HeadText(frame, "status"); if (status == "forbidden" || status == "reset_required") stale.Add(id); else if (status != "" && status != "active") continue; else if (ChannelProtocol.Seq(HeadText(frame, "event_seq")) > ChannelProtocol.Seq(row.Entry.Channel.EventSeq)) stale.Add(id); }
            // Each frame with a generation and event sequence is acknowledged with the lower of
            // the frame's and the row's sequence, so it reports only what the list holds, e.g.
            // frame 12 after a refresh to 12 acks 12, but 9 if the row was not refreshed.
            if (stale.Count != 0) await RefreshHeads(stale.ToArray(), lifetime, token); if (!HeadsCurrent(lifetime) || _tcp is null) return; foreach (var (id, frame) in frames){ ChannelRow? row; string prefix; lock(_headLock){ _headWatches.TryGetValue(id, out row); prefix = _headPrefix; } if (row is null || HeadText(frame, "generation") == "" || HeadText(frame, "event_seq") == "") continue; var control = HeadControl("channel.sync.applied", id, prefix); control["event_seq"] = Math.Min(ChannelProtocol.Seq(HeadText(frame, "event_seq")), ChannelProtocol.Seq(row.Entry.Channel.EventSeq)).ToString(CultureInfo.InvariantCulture); await _tcp.SendChannelControlAsync(_session(), control, token); }
        } catch(OperationCanceledException){} catch(Exception ex){ AppDebugLog.Exception("channel.background.heads", ex); } finally { bool rerun = false; lock(_headLock) { if (lifetime == _headLifetime) { _headScheduled = false; if (_headFrames.Count != 0) { _headScheduled = true; rerun = true; } } } if (rerun) Dispatcher.UIThread.Post(() => DrainHeads(lifetime)); }
    }
    /// <summary>
    /// On a connection change that leaves the channel link online, renew times are cleared so every
    /// watch resubscribes, and a full refresh runs on the UI thread.
    /// </summary>
    private void HeadConnection(object? sender, EventArgs args) => Dispatcher.UIThread.Post(() => { if (_active && _tcp?.IsChannelOnline(_session()) == true) { lock(_headLock) _headRenewAt.Clear(); _ = RefreshSafe(); } });
    /// <summary>
    /// At most one reader-head refresh is pending; the flag is reset when it ends, or by
    /// StartHeadWatches for a new lifetime.
    /// </summary>
    private void QueueReaderHeadRefresh(){ if (_readerHeadRefreshQueued || _visible is null) return; _readerHeadRefreshQueued = true; _ = RefreshReaderHead(_headLifetime, _visible.Token); }
    /// <summary>
    /// The 200 ms delay merges repeated triggers, and the selected id is read after it, so a
    /// selection change in between refreshes the new channel.
    /// </summary>
    private async Task RefreshReaderHead(long lifetime, CancellationToken token){ try { await Task.Delay(TimeSpan.FromMilliseconds(200), token); if (HeadsCurrent(lifetime)) { var cid = Selected?.Id; if (cid is not null) await RefreshHeads([cid], lifetime, token); } } catch(OperationCanceledException){} catch(Exception ex){ AppDebugLog.Exception("channel.background.reader-head", ex); } finally { if (lifetime == _headLifetime) _readerHeadRefreshQueued = false; } }
    /// <summary>
    /// Skips when another head refresh holds the gate. The requested rows are replaced by the
    /// returned entries, so a requested id the server omits leaves the list, and the selection is
    /// cleared if its row vanished. Change is judged by comparing both lists sorted by id; watches
    /// are then renewed against the new rows.
    /// </summary>
    private async Task RefreshHeads(string[] ids, long lifetime, CancellationToken token){ if (!await _listGate.WaitAsync(0, token)) return; try { var entries = await _directory!.HeadsAsync(ids, token); if (!HeadsCurrent(lifetime)) return; var requested = ids.ToHashSet(StringComparer.Ordinal); var retained = new List<ChannelRow>(); retained.AddRange(_rows.Where(r => !requested.Contains(r.Id))); retained.AddRange(entries.Select(e => new ChannelRow(e))); var merged = retained.ToArray(); var changed = !_rows.OrderBy(r => r.Id, StringComparer.Ordinal).SequenceEqual(merged.OrderBy(r => r.Id, StringComparer.Ordinal)); _rows = merged; var selected = Selected; if (selected is not null && !_rows.Any(r => r.Id == selected.Id)) Selected = null; if (changed) { Filter(); ConversationsChanged?.Invoke(this, EventArgs.Empty); } Error = ""; await RenewHeads(false); } finally { _listGate.Release(); } }

    /// <summary>
    /// Publishes prepared content of the given kind. The epoch and reader are captured first; the
    /// result counts only if both are unchanged after the await, and the finally applies the reader
    /// view and clears Sending only then, leaving stale sends to the newer state.
    /// </summary>
    public async Task<bool> SendMessageAsync(int kind, string content){ var reader = _reader; var epoch = _epoch; if (reader is null || !CanSendAttachment) return false; Error = ""; Sending = true; try { await reader.PublishMessageAsync(kind, content); if (!Current(epoch) || !ReferenceEquals(reader, _reader)) return false; Published?.Invoke(this, EventArgs.Empty); return true; } catch(OperationCanceledException){ return false; } catch(Exception ex){ if (Current(epoch)) Error = ex.Message; return false; } finally { if (Current(epoch) && ReferenceEquals(reader, _reader)) { ApplyReaderView(); Sending = false; } } }
    /// <summary>
    /// Uploads the voice file then publishes kind 4 with its URL, size and duration clamped to
    /// 1–600 seconds; a zero size from the upload falls back to the local file length. The upload
    /// scene depends on discussion mode.
    /// </summary>
    public async Task<bool> SendVoiceAsync(string path, int durationSeconds){ var reader = _reader; var epoch = _epoch; var session = _session(); if (reader is null || _mediaUploads is null || !CanSendAttachment || durationSeconds <= 0 || !File.Exists(path)) return false; Error = ""; Sending = true; try { var upload = await _mediaUploads.UploadVoiceAsync(session, path, cancellationToken: _visible!.Token, scene: IsDiscussion ? "channel_comment" : "channel"); if (!Current(epoch) || !ReferenceEquals(reader, _reader) || !CanPublish) return false; var size = upload.Size > 0 ? upload.Size : new FileInfo(path).Length; await reader.PublishMessageAsync(4, JsonSerializer.Serialize(new { url = upload.DisplayUrl, size, duration = Math.Clamp(durationSeconds, 1, 600) })); if (!Current(epoch) || !ReferenceEquals(reader, _reader)) return false; Published?.Invoke(this, EventArgs.Empty); return true; } catch(OperationCanceledException){ return false; } catch(Exception ex){ if (Current(epoch)) Error = ex.Message; return false; } finally { if (Current(epoch) && ReferenceEquals(reader, _reader)) { ApplyReaderView(); Sending = false; } } }
    /// <summary>
    /// Accepts kinds 3 (image with dimensions), 5 (video with duration and optional thumbnail) and
    /// 6 (file with name, MIME type and extension). A null caption from the prompt aborts without
    /// uploading. The temporary video thumbnail is deleted in the finally whatever the outcome,
    /// ignoring IO and access errors.
    /// </summary>
    public async Task<bool> SendAttachmentAsync(string path, int kind){ var reader = _reader; var epoch = _epoch; var session = _session(); if (reader is null || _mediaUploads is null || !CanSendAttachment || kind is not (3 or 5 or 6)) return false; Error = ""; Sending = true; string? thumbnailPath = null; try { var caption = await AttachmentCaptionWindow.PromptAsync(path, kind); if (caption is null || !Current(epoch) || !ReferenceEquals(reader, _reader) || !CanPublish) return false; var token = _visible!.Token; string content; if (kind == 3) { var metadata = await _mediaUploads.ReadImageMetadataAsync(path, token); var upload = await _mediaUploads.UploadImageAsync(session, path, cancellationToken: token, scene: IsDiscussion ? "channel_comment" : "channel"); content = JsonSerializer.Serialize(new { url = upload.DisplayUrl, thumb_url = upload.DisplayThumbUrl, width = metadata.Width, height = metadata.Height, size = upload.Size }); } else if (kind == 5) { var duration = await _mediaUploads.TryReadVideoDurationAsync(path, token); var upload = await _mediaUploads.UploadVideoAsync(session, path, cancellationToken: token, scene: IsDiscussion ? "channel_comment" : "channel"); thumbnailPath = await _mediaUploads.TryCreateVideoThumbnailAsync(path, token); var thumbnail = thumbnailPath is null ? null : await _mediaUploads.UploadImageAsync(session, thumbnailPath, cancellationToken: token, scene: IsDiscussion ? "channel_comment" : "channel"); content = JsonSerializer.Serialize(new { url = upload.DisplayUrl, thumb_url = thumbnail?.DisplayUrl ?? "", duration, size = upload.Size }); } else { var upload = await _mediaUploads.UploadCommonFileAsync(session, path, cancellationToken: token, scene: IsDiscussion ? "channel_comment" : "channel"); content = JsonSerializer.Serialize(new { url = upload.DisplayUrl, name = Path.GetFileName(path), size = upload.Size, mime_type = upload.MimeType, extension = Path.GetExtension(path) }); } if (!Current(epoch) || !ReferenceEquals(reader, _reader)) return false; content = AttachmentCaptionContent.WithCaption(content, kind, caption); await reader.PublishAttachmentAsync(kind, content); if (!Current(epoch) || !ReferenceEquals(reader, _reader)) return false; Published?.Invoke(this, EventArgs.Empty); return true; } catch(OperationCanceledException){ return false; } catch(Exception ex){ if (Current(epoch)) Error = ex.Message; return false; } finally { if (thumbnailPath is not null) try { File.Delete(thumbnailPath); } catch(IOException){} catch(UnauthorizedAccessException){} if (Current(epoch) && ReferenceEquals(reader, _reader)) { ApplyReaderView(); Sending = false; } } }

    public async Task<bool> SendDraftAsync()
    {
        var reader = _reader; var epoch = _epoch;
        if (reader is null || !CanPublish || Sending || (!HasPendingPublish && string.IsNullOrWhiteSpace(Draft))) return false;
        var text = Draft;
        var quote = _quotePost;
        var pending = reader.View.Replica?.Pending;
        // Captured before sending: the draft and quote are cleared afterwards only if what is sent
        // corresponds to them, so retrying an unrelated pending message leaves the composer alone.
        var sentDraft = PendingMatchesDraft(pending, text, quote); Error = ""; Sending = true;
        // A pending message is retried in preference to the draft; otherwise the draft goes out as
        // a quote when one is set, or as plain text. Draft and quote are cleared only if the user
        // has not changed them during the send.
        try { if (pending is not null) await reader.RetryPendingAsync(); else if (quote is not null) await reader.PublishQuoteAsync(quote, text); else await reader.PublishAsync(text); if (Current(epoch) && ReferenceEquals(reader, _reader)) { if (sentDraft && Draft == text) Draft = ""; if (sentDraft && _quotePost == quote) ClearQuote(); Published?.Invoke(this, EventArgs.Empty); } return Current(epoch) && ReferenceEquals(reader, _reader); }
        catch(OperationCanceledException){ return false; }
        catch(Exception ex){ if (Current(epoch)) Error = ex is TextMessageLimitException ? ClientLocalizer.Instance["文字消息最多5000字，请缩短后重试，输入内容已保留"] : ex.Message; return false; }
        finally { if (Current(epoch) && ReferenceEquals(reader, _reader)) { ApplyReaderView(); Sending = false; } }
    }
    /// <summary>
    /// With nothing pending the draft is what gets sent. A pending text (type 1) matches only an
    /// identical draft with no quote; a pending quote (type 15) matches when its JSON text and
    /// quote_msg_id equal the draft and the quoted post's id. Other types or malformed JSON do not
    /// match.
    /// </summary>
    private static bool PendingMatchesDraft(ChannelPending? pending, string text, ChannelPost? quote)
    {
        if (pending is null) return true;
        if (pending.MsgType == 1) return pending.Text == text && quote is null;
        if (pending.MsgType != 15 || quote is null) return false;
        try
        {
            using var document = JsonDocument.Parse(pending.Text);
            return document.RootElement.TryGetProperty("text", out var pendingText) && pendingText.ValueKind == JsonValueKind.String && pendingText.GetString() == text && document.RootElement.TryGetProperty("quote_msg_id", out var id) && id.ValueKind == JsonValueKind.String && id.GetString() == quote.Id;
        }
        catch(JsonException) { return false; }
    }

    /// <summary>
    /// Muting flips Muted and keeps Pinned, pinning does the reverse, both based on the reader's
    /// current subscription. Afterwards the list is refreshed and the pending toggle values are
    /// dropped so the displayed state comes from the server.
    /// </summary>
    private async Task SaveSettings(bool mute){ var reader=_reader; var detail=reader?.View.Replica?.Subscription; if(detail is null || SettingsBusy) return; var epoch=_epoch; SettingsBusy=true; try{ await reader!.SettingsAsync(mute?!detail.Muted:detail.Muted, mute?detail.Pinned:!detail.Pinned); if(Current(epoch)) await RefreshAsync(); } finally{ if(Current(epoch)) { ApplyReaderView(); _pendingMuted = _pendingPinned = null; SettingsBusy=false; NotifyView(); } } }
    /// <summary>
    /// Changes list-level settings for any channel by id, then refreshes the list; it does nothing
    /// while paused.
    /// </summary>
    public async Task SetConversationSettingsAsync(string cid, bool pinned, bool muted){ if (!_active || _visible is null) return; await _io.RequestAsync(HttpMethod.Put, "/" + cid + "/settings", new { pinned, muted }, _visible.Token); await RefreshAsync(); }
    /// <summary>
    /// Marks read up to the newest post sequence in the reader's replica.
    /// </summary>
    public void ReadVisibleBottom(){ if(_active && _reader?.View.Replica is {} item) _reader.MarkRead(item.PostSeq); }
    /// <summary>
    /// The handler is detached and the field cleared before disposal, so events during disposal are
    /// ignored; disposal runs in the background and only logs failures.
    /// </summary>
    private void ResetReader(){ if(_reader is not {} reader) return; _reader=null; reader.Changed-=ReaderChanged; _ = DisposeReader(reader); }
    private static async Task DisposeReader(ChannelReader reader){ try{ await reader.DisposeAsync(); } catch(Exception ex){ AppDebugLog.Exception("channel.dispose", ex); } }

    public bool DialogVisible => _dialog != "";
    public bool IsCreate => _dialog == "create";
    public bool IsProfile => _dialog == "profile";
    public bool IsNameForm => IsCreate || IsProfile;
    public bool IsEdit => _dialog == "edit";
    /// <summary>
    /// These kinds show only a confirmation text and are saved without form fields.
    /// </summary>
    public bool IsConfirmation => _dialog is "delete" or "leave" or "dissolve" or "member-remove" or "member-ban" or "member-demote";
    public string DialogTitle => _dialog switch { "create" => "创建频道", "profile" => "编辑频道资料", "name" => "频道名称", "description" => "频道简介", "number" => "频道号码", "type" => "频道类型", "greeting" => "问候语", "qrcode" => "频道二维码", "invite" => "添加订阅者", "dissolve" => "解散频道", "member-remove" => "移除成员", "edit" => "编辑内容", "delete" => "撤回消息", "leave" => "退出频道", "members" => MembersTitle, "member-admin" => "管理员权限", "member-demote" => "取消管理员", "member-ban" => ManagementBanned ? "解除订阅限制" : "限制该成员订阅", _ => "" };
    public string Confirmation => _dialog switch { "delete" => "确定撤回这条消息？撤回后，所有订阅者都将无法查看原内容。", "dissolve" => "确定解散此频道？解散后，所有订阅者都将退出频道，且无法再发布或订阅。此操作无法撤销。", "member-remove" => "确定将“" + MemberTitle + "”移出频道？该成员仍可以重新订阅公开频道。", "member-demote" => "取消该成员的管理员权限？", "member-ban" => ManagementBanned ? "解除后，该成员可以重新订阅频道。" : "该成员将退出频道，且无法再次订阅。", _ => "确定退出此频道？退出后将不再接收频道更新。" };
    public string DialogError { get => _dialogError; private set => SetProperty(ref _dialogError,value); }
    private bool _dialogBusy;
    public bool DialogBusy { get => _dialogBusy; private set { SetProperty(ref _dialogBusy, value); SaveDialogCommand.NotifyCanExecuteChanged(); CloseDialogCommand.NotifyCanExecuteChanged(); NotifyManagement(); NotifyProfileDialog(); } }
    public string FormName { get => _formName; set => SetProperty(ref _formName,value); }
    public string FormDescription { get => _formDescription; set { if (SetProperty(ref _formDescription, value)) OnPropertyChanged(nameof(FormDescriptionCount)); } }
    /// <summary>
    /// Counts Unicode scalar values of the trimmed text, so "a😀 " counts as 2, not 3 UTF-16 units.
    /// </summary>
    public string FormDescriptionCount => $"{FormDescription.Trim().EnumerateRunes().Count()}/100";
    public string FormNumber { get => _formNumber; set => SetProperty(ref _formNumber,value); }
    public string FormText { get => _formText; set => SetProperty(ref _formText,value); }
    public bool FormPublic { get => _formPublic; set => SetProperty(ref _formPublic,value); }
    private bool _formGreetingPublic;
    public string FormGreeting { get => _formGreeting; set => SetProperty(ref _formGreeting,value); }
    public bool FormGreetingPublic { get => _formGreetingPublic; set => SetProperty(ref _formGreetingPublic,value); }
    /// <summary>
    /// The post is set after OpenDialog because OpenDialog clears _dialogPost.
    /// </summary>
    public void OpenEdit(ChannelPostRow row){ if(!IsCurrentPost(row) || !row.CanEdit) return; OpenDialog("edit"); _dialogPost=row; FormText=row.Text; }
    public void OpenDelete(ChannelPostRow row){ if(!IsCurrentPost(row) || !row.CanDelete) return; OpenDialog("delete"); _dialogPost=row; }

    /// <summary>
    /// Prefills every form field from the current detail so any dialog opens with live values;
    /// create starts with empty name and description and public on.
    /// </summary>
    private void OpenDialog(string kind){ if(!_active || _dialogBusy) return;
        _dialog=kind;
        _dialogPost=null;
        DialogError="";
        FormName=kind=="create" ? "" : _view.Detail?.Channel.Name ?? "";
        FormDescription=kind=="create" ? "" : _view.Detail?.Channel.Description ?? "";
        FormGreeting = _view.Detail?.Channel.Greeting ?? "";
        FormGreetingPublic = _view.Detail?.Channel.GreetingPublic == true;
        FormPublic=kind=="create" || _view.Detail?.Channel.IsPublic==true;
        FormNumber=_view.Detail?.Channel.Number ?? "";
        FormText="";
        NotifyDialog(); }
    /// <summary>
    /// Refuses while a save is running; callers that must close anyway set _dialogBusy false first.
    /// Also invalidates pending member and profile loads.
    /// </summary>
    private void CloseDialog(){ if(_dialogBusy) return; _dialog=""; _dialogPost=null; DialogError=""; ResetManagement(); ResetProfileDialog(); NotifyDialog(); }
    private void NotifyDialog(){ foreach(var name in new[]{nameof(DialogBusy),nameof(DialogVisible),nameof(IsCreate),nameof(IsProfile),nameof(IsNameForm),nameof(IsEdit),nameof(IsConfirmation),nameof(DialogTitle),nameof(Confirmation)}) OnPropertyChanged(name); SaveDialogCommand.NotifyCanExecuteChanged(); CloseDialogCommand.NotifyCanExecuteChanged(); NotifyManagement(); NotifyProfileDialog(); }
    /// <summary>
    /// Create reuses one id until success, and a retry with changed fields is refused so the same
    /// id never carries different content. Profile fields save then refresh the reader. Dissolve
    /// and leave remove the channel locally and return early. Member actions manage their own
    /// completion. The rest apply the view, close the dialog and refresh, and create then selects
    /// the new channel.
    /// </summary>
    private async Task SaveDialogAsync(){ if(_visible is null) return; var epoch=_epoch; var kind=_dialog; var reader=_reader; var cid=Selected?.Id ?? ""; var token=_visible.Token; DialogBusy=true; DialogError=""; try { if (kind is "create" or "profile") ChannelProtocol.Require(FormDescription.Trim().EnumerateRunes().Count() <= 100, "频道简介最多可设置100字"); switch(kind){ case "create": ChannelProtocol.Require(!string.IsNullOrWhiteSpace(FormName), "请输入频道名称"); var digest = JsonSerializer.Serialize(new { name = FormName.Trim(), description = FormDescription.Trim(), @public = FormPublic }); if (_createId == "") { _createId = "pc-create-" + Guid.NewGuid().ToString("N"); _createDigest = digest; } ChannelProtocol.Require(_createDigest == digest, "上次创建结果尚未确认，请使用原内容重试"); var created=ChannelProtocol.Parse<ChannelInfo>(await _io.RequestAsync(HttpMethod.Post,"",new { id=_createId, name=FormName.Trim(), description=FormDescription.Trim(), @public=FormPublic},token)); if(!Current(epoch)) return; ChannelProtocol.Validate(created); _createId=_createDigest=""; cid=created.Id; break; case "number": case "profile": case "name": case "type": case "description": case "greeting": await SaveProfileFieldAsync(kind,cid,token); if(Current(epoch) && reader is not null) await reader.RefreshAsync(false); break; case "invite": await SaveInvitationsAsync(cid,token); break; case "dissolve": ChannelProtocol.Require(CanDissolve,"只有频道主可以解散频道"); await _io.RequestAsync(HttpMethod.Post,"/"+cid+"/dissolve",new{version=_view.Detail!.Channel.Version},token); if(Current(epoch)){ RemoveChannel(cid,token); await RefreshSafe(); } return; case "edit": if(_dialogPost is not null && reader is not null) await reader.EditAsync(_dialogPost.Post,FormText); break; case "delete": if(_dialogPost is not null && reader is not null) await reader.RevokeAsync(_dialogPost.Post); break; case "leave": await _io.RequestAsync(HttpMethod.Delete,"/"+cid+"/subscribe",null,token); if(Current(epoch)){ RemoveChannel(cid,token); await RefreshSafe(); } return; case "member-admin": case "member-ban": case "member-demote": case "member-remove": await SaveManagementAsync(kind, cid, token); return; } if(!Current(epoch)) return; ApplyReaderView(); DialogBusy=false; CloseDialog(); await RefreshAsync(); if(kind=="create") Selected=Channels.FirstOrDefault(c=>c.Id==cid); } finally{ if(Current(epoch)) { ApplyReaderView(); DialogBusy=false; } } }

    /// <summary>
    /// Pause cancels everything first; the maintenance loop, head unsubscribes and any head refresh
    /// holding the gate are then awaited before the owned transport is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    { Pause(); _disposed = true; if(_maintenance is not null)await _maintenance;await _headCleanup;await _listGate.WaitAsync();_listGate.Release(); if (_ownsTransport && _io is IDisposable disposable) disposable.Dispose(); }

    public bool IsDiscussion => _discussionSeed is not null;
    public bool CanOpenDetails => HasContent && !IsDiscussion;
    public string ComposerPlaceholder => IsDiscussion ? "发送留言" : "发布频道内容";
    public ChannelsPageViewModel? Discussion { get; private set; }
    public bool HasOpenDiscussion => Discussion is not null;
    public RelayCommand BackFromDiscussionCommand { get; private set; }
    private bool _openingDiscussion;
    /// <summary>
    /// Opens only from a non-discussion instance with comments enabled, on a post still shown, and
    /// never twice at once.
    /// </summary>
    private async Task OpenDiscussionAsync(ChannelPostRow post)
    { if(IsDiscussion||_openingDiscussion||!_active||HasOpenDiscussion||_visible is null||_store is null||!CommentsEnabled||!post.Bubble.ShowChannelComments||!Posts.Contains(post)||Selected is null) return; var epoch=_epoch;
        var cid=Selected.Id;
        _openingDiscussion = true;
        // The discussion is requested from the server, then the post, epoch and comment setting
        // are checked again because they may change during the await.
        try { var item=ChannelProtocol.Parse<ChannelDetail>(await _io.RequestAsync(HttpMethod.Post,$"/{cid}/posts/{post.Post.PostSeq}/discussion",new {}, _visible.Token)); if(!Current(epoch)||!Posts.Contains(post)||!CommentsEnabled) return;
            ChannelProtocol.Validate(item.Channel);
            // The returned discussion must belong to this channel and post and carry a
            // subscription, checked before any child is built.
            ChannelProtocol.Require(item.Channel.ParentChannelId==cid&&item.Channel.ParentPostSeq==post.Post.PostSeq&&item.Subscription is not null,"频道数据不完整，请重新加载");
            ChannelProtocol.Validate(item.Subscription,item.Channel.Id,_session().UserId,true);
            // The child shares session, transports, cache directory and store, does not own the
            // transport, and gets no friend provider, so invites are unavailable inside
            // discussions.
            var child=new ChannelsPageViewModel(_session,_io,_tcp,_cacheDirectory,_mediaUploads,null,item,_store,false,_stickers) { BackFromDiscussionCommand=new(() => CloseDiscussion(true)) };
            Discussion=child;OnPropertyChanged(nameof(Discussion));OnPropertyChanged(nameof(HasOpenDiscussion));
            await child.ResumeAsync();
        }
        catch(OperationCanceledException){ } catch(Exception ex){ if(Current(epoch)) Error=ex.Message; } finally { if (Current(epoch)) _openingDiscussion = false; }}
    /// <summary>
    /// Disposal of the child runs in the background after Pause; Back from the child passes refresh
    /// so the parent reloads comment counts.
    /// </summary>
    private void CloseDiscussion(bool refresh = false)
    { _openingDiscussion = false;
        if(Discussion is not {} child) return;
        Discussion=null;child.Pause();_=DisposeDiscussion(child);OnPropertyChanged(nameof(Discussion));OnPropertyChanged(nameof(HasOpenDiscussion)); if(refresh&&_active&&_reader is {} reader) _=RefreshDiscussionCounts(reader,_epoch); }
    private static async Task DisposeDiscussion(ChannelsPageViewModel child){ try{ await child.DisposeAsync(); } catch(Exception ex){ AppDebugLog.Exception("channel.discussion.dispose",ex); } }
    private async Task RefreshDiscussionCounts(ChannelReader reader,long epoch){ try{ await reader.RefreshCommentsAsync(); } catch(OperationCanceledException){} catch(Exception ex){ if(Current(epoch)) AppDebugLog.Exception("channel.discussion.counts",ex); } }
    public RelayCommand OpenMembersCommand { get; private set; }
    public RelayCommand ManagementBackCommand { get; private set; }
    public AsyncRelayCommand ManagementRefreshCommand { get; private set; }
    public AsyncRelayCommand ManagementNextCommand { get; private set; }
    public AsyncRelayCommand ManagementPreviousCommand { get; private set; }
    public bool IsManagement => _dialog == "members";
    public bool IsMembers => _dialog == "members";
    public bool IsMemberAdmin => _dialog == "member-admin";
    public bool HasManagementBack => _dialog is "member-admin" or "member-ban" or "member-demote" or "member-remove";
    private int _managementFilter;
    public bool ManagementBanned => _managementFilter == 1;
    /// <summary>
    /// While a dialog save runs, the change is refused and the property re-raised so the bound
    /// control snaps back; otherwise the page is reset and the members list reloads from the start.
    /// </summary>
    public int ManagementFilter { get => _managementFilter; set { if (_dialogBusy) { OnPropertyChanged(nameof(ManagementFilter)); return; } if (SetProperty(ref _managementFilter, value)) { _managementPage = null; ManagementRows.Clear(); if (IsMembers) ManagementRefreshCommand.Execute(null); } } }
    public bool CanSaveManagement => !_dialogBusy;
    public double DialogMaxWidth => IsManagement || IsInvite ? 600 : 420;
    public string ManagementSearch { get => _managementSearch; set => SetProperty(ref _managementSearch, value); }
    public bool CanFilterMembers => CanViewAllMembers && CanManageMembers;
    public string ManagementSummary => DialogBusy ? "加载中" : ManagementRows.Count == 0 ? "暂无记录" : $"本页 {ManagementRows.Count} 条";
    public string MemberTitle => _managementTarget?.Title ?? "";

    private void InitializeManagement()
    {
        OpenMembersCommand = new RelayCommand(() => OpenManagement(), () => CanViewMembers && !DialogBusy);
        // Returns from a member action dialog to the member list and reloads it, since the action
        // may have changed it.
        ManagementBackCommand = new RelayCommand(() => { if (!_dialogBusy) { _dialog = "members"; DialogError = ""; NotifyDialog(); ManagementRefreshCommand.Execute(null); } }, () => HasManagementBack && !_dialogBusy);
        ManagementRefreshCommand = Command(() => LoadManagementAsync("0"), () => IsManagement && !_dialogBusy);
        // Next and previous use cursors from the last loaded page and are enabled only when that
        // page reports them.
        ManagementNextCommand = Command(() => LoadManagementAsync(_managementPage!.Next), () => IsManagement && !_dialogBusy && _managementPage?.More == true);
        ManagementPreviousCommand = Command(() => LoadManagementAsync(_managementPage!.Previous), () => IsManagement && !_dialogBusy && _managementPage?.Previous is not null);
    }

    private void NotifyManagement()
    {
        foreach (var name in new[] { nameof(IsManagement), nameof(IsMembers), nameof(IsMemberAdmin), nameof(HasManagementBack), nameof(ManagementBanned), nameof(CanSaveManagement), nameof(MemberTitle), nameof(DialogMaxWidth), nameof(ManagementSummary), nameof(CanFilterMembers) }) OnPropertyChanged(name);
        OpenMembersCommand?.NotifyCanExecuteChanged(); ManagementRefreshCommand?.NotifyCanExecuteChanged(); ManagementNextCommand?.NotifyCanExecuteChanged(); ManagementPreviousCommand?.NotifyCanExecuteChanged(); ManagementBackCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The generation bump makes any member page still loading be discarded by ManagementCurrent.
    /// </summary>
    private void ResetManagement()
    {
        _managementGeneration++;
        _managementPage = null;
        _managementTarget = null;
        _managementActor = null;
        ManagementRows.Clear();
    }

    /// <summary>
    /// The filter field is set directly because its setter would start a reload before the dialog
    /// exists; the dialog opens first, then the first page loads.
    /// </summary>
    private void OpenManagement()
    {
        if (!_active || _dialogBusy || Selected is null || !CanViewMembers) return;
        ResetManagement();
        _managementFilter = 0;
        OnPropertyChanged(nameof(ManagementFilter));
        ManagementSearch = "";
        OpenDialog("members");
        ManagementRefreshCommand.Execute(null);
    }

    /// <summary>
    /// A member result applies only if the epoch, management generation, selected channel and open
    /// dialog all still match the request.
    /// </summary>
    private bool ManagementCurrent(long epoch, long generation, string cid) => Current(epoch) && generation == _managementGeneration && Selected?.Id == cid && DialogVisible;

    private ChannelManagementRow ManagementRow(JsonElement json)
    {
        // Declared before construction so the command lambdas can capture the row they belong to.
        ChannelManagementRow? row = null;
        var member = ChannelProtocol.Parse<ChannelMember>(json) ?? throw new InvalidDataException("频道成员无效");
        // A member can be managed if not self and not the owner; admins can be managed only by the
        // owner. An admin viewing another admin gets no actions, while the owner does.
        var manageable = member.UserId != _session().UserId && member.Role != 3
            && (_managementActor?.Role == 3 || member.Role != 2);
        // Only the owner may grant or remove admin rights, and not in the banned list; ban and
        // remove also need bit 8 on the acting subscription.
        var canAddAdmin = manageable && !ManagementBanned && _managementActor?.Role == 3;
        var title = member.Role == 3 ? "频道主" : member.Role == 2 ? "管理员" : ManagementBanned ? "已限制订阅" : "订阅者";
        row = new ChannelManagementRow { Member = member, Title = string.IsNullOrEmpty(member.Nickname) ? "用户 " + member.UserId : member.Nickname, Summary = title + " · " + member.UserId, AvatarUrl = MediaUrlResolver.ResolveAvatarUrl(member.Avatar, _session().ApiBaseUrl), CanAdmin = canAddAdmin, CanDemote = canAddAdmin && member.Role == 2, CanBan = manageable && _managementActor?.Can(8) == true, CanRemove = manageable && !ManagementBanned && _managementActor?.Can(8) == true, BanTitle = ManagementBanned ? "解除订阅限制" : "限制订阅",
            EditCommand = new RelayCommand(() => EditManagement(row!, "member-admin")), DemoteCommand = new RelayCommand(() => EditManagement(row!, "member-demote")), BanCommand = new RelayCommand(() => EditManagement(row!, "member-ban")), RemoveCommand = new RelayCommand(() => EditManagement(row!, "member-remove")) };
        return row;
    }

    /// <summary>
    /// Re-checks that the row is listed and the action allowed before switching the dialog, since
    /// the row's commands outlive list reloads.
    /// </summary>
    private void EditManagement(ChannelManagementRow row, string kind)
    {
        if (_dialogBusy || !IsManagement || !ManagementRows.Contains(row) || _managementActor is null) return;
        var allowed = kind switch { "member-admin" => row.CanAdmin, "member-demote" => row.CanDemote, "member-ban" => row.CanBan, "member-remove" => row.CanRemove, _ => false };
        if (!allowed) return;
        _managementTarget = row; _dialog = kind; DialogError = "";
        // Each right is checked from the member's permission bits, e.g. permissions 5 enable the
        // rights with bits 1 and 4.
        foreach (var right in MemberRights) right.Enabled = ((row.Member?.Permissions ?? 0) & right.Bit) != 0;
        NotifyDialog();
    }


    public RelayCommand CancelQuoteCommand { get; }
    public RelayCommand OpenQuotedMessageCommand { get; }
    public event EventHandler<string>? QuoteNavigationRequested;
    public bool IsQuoteVisible => _quotePost is not null;
    public string QuoteSender => _quotePost?.AuthorNickname ?? "";
    /// <summary>
    /// The preview comes from the quoted post's displayed bubble, so it is empty while that post is
    /// not in Posts.
    /// </summary>
    public string QuotePreview => _quotePost is null ? "" : Posts.FirstOrDefault(p => p.Post.Id == _quotePost.Id)?.Bubble.QuoteSourcePreview ?? "";

    /// <summary>
    /// A post accepts actions only while it belongs to the selected channel, is still in the list,
    /// is active, and no discussion covers the view.
    /// </summary>
    public bool IsCurrentPost(ChannelPostRow row) => Current(_epoch) && HasContent && !HasOpenDiscussion && Selected?.Id == row.Post.ChannelId && Posts.Contains(row) && ChannelPostActions.IsActive(row.Post);
    public bool CanQuote(ChannelPostRow row) => IsCurrentPost(row) && CanPublish && !Sending && !HasPendingPublish && ChannelPostActions.CanQuote(row.Post);
    /// <summary>
    /// Captures the epoch now and returns a check that fails once the epoch moves or the post stops
    /// being current.
    /// </summary>
    public Func<bool> CapturePostAction(ChannelPostRow row){ var epoch = _epoch; return () => Current(epoch) && IsCurrentPost(row); }
    public void StartQuote(ChannelPostRow row){ if (!CanQuote(row)) return; _quotePost = row.Post; NotifyQuote(); }
    private void ClearQuote(){ _quotePost = null; NotifyQuote(); }
    private void NotifyQuote(){ OnPropertyChanged(nameof(IsQuoteVisible)); OnPropertyChanged(nameof(QuoteSender)); OnPropertyChanged(nameof(QuotePreview)); }
    /// <summary>
    /// A pending quote (type 15) refills an empty draft and reselects the quoted post, but only if
    /// that post is loaded and quotable.
    /// </summary>
    private void RestorePendingQuote()
    {
        var pending = _view.Replica?.Pending;
        if (pending is null || pending.MsgType != 15 || !CanPublish) return;
        using var document = JsonDocument.Parse(pending.Text);
        if (Draft == "" && document.RootElement.TryGetProperty("text", out var draft) && draft.ValueKind == JsonValueKind.String) Draft = draft.GetString() ?? "";
        if (document.RootElement.TryGetProperty("quote_msg_id", out var quoteId) && quoteId.ValueKind == JsonValueKind.String)
        { _quotePost = Posts.FirstOrDefault(p => p.Post.Id == quoteId.GetString() && ChannelPostActions.CanQuote(p.Post))?.Post; NotifyQuote(); }
    }
    private bool _quoteNavigating;
    /// <summary>
    /// Pages back through history until the quoted message appears, at most 32 loads. After each
    /// load it yields to the dispatcher at Background priority, the priority ApplyReaderView is
    /// posted with, so Posts is rebuilt before the next search. If not found it shows an error.
    /// </summary>
    private async Task OpenQuotedMessageAsync(object? parameter)
    { if(_quoteNavigating || parameter is not ChatMessageItemViewModel message) return; var row=Posts.FirstOrDefault(p=>ReferenceEquals(p.Bubble,message)); if(row is null||!IsCurrentPost(row)||string.IsNullOrWhiteSpace(message.QuoteMessageId)||_reader is not {} reader) return; var epoch=_epoch; _quoteNavigating=true; try { for(var page=0;page<=32 && Current(epoch) && ReferenceEquals(_reader,reader);page++){ var target=Posts.FirstOrDefault(p=>p.Post.Id==message.QuoteMessageId); if(target is not null){ QuoteNavigationRequested?.Invoke(this,target.Post.Id); return; } if(!reader.View.HasMore||page==32) break; await reader.HistoryAsync(); await Dispatcher.UIThread.InvokeAsync(() => {}, DispatcherPriority.Background); } if(Current(epoch)) Error="引用的消息暂时无法查看"; } catch(OperationCanceledException){} catch(Exception ex){ if(Current(epoch)) Error=ex.Message; } finally { _quoteNavigating=false; } }

    public RelayCommand PreviewSlotCommand { get; private set; }
    public RelayCommand OpenNameCommand { get; private set; }
    public RelayCommand OpenDescriptionCommand { get; private set; }
    public RelayCommand OpenNumberCommand { get; private set; }
    public RelayCommand OpenTypeCommand { get; private set; }
    public RelayCommand OpenGreetingCommand { get; private set; }
    public RelayCommand OpenDissolveCommand { get; private set; }
    public AsyncRelayCommand OpenQrCommand { get; private set; }
    public AsyncRelayCommand OpenInviteCommand { get; private set; }
    public AsyncRelayCommand ToggleCommentsCommand { get; private set; }
    public string ChannelNumber => _view.Detail?.Channel.Number ?? Selected?.Entry.Channel.Number ?? "";
    public string ChannelNumberText => ChannelNumber.Length == 0 ? "未设置" : ChannelNumber;
    public string DescriptionText => Description.Length == 0 ? "暂无简介" : Description;
    public string GreetingText => string.IsNullOrWhiteSpace(_view.Detail?.Channel.Greeting) ? "未设置" : "已设置";
    /// <summary>
    /// Active subscriptions with admin or owner role see all members; others see only owner and
    /// admins.
    /// </summary>
    public bool CanViewAllMembers => _view.Replica?.Subscription is { Status: 1, Role: >= 2 };
    public bool CanViewMembers => HasContent;
    public string MembersTitle => CanViewAllMembers ? "查看全部成员" : "查看频道主与管理员";
    public bool CanDissolve => HasContent && _view.Replica?.Subscription is { Status: 1, Role: 3 };
    /// <summary>
    /// The QR code is available for public channels, or to members allowed to invite.
    /// </summary>
    public bool CanShowQr => HasContent && (_view.Detail?.Channel.IsPublic == true || CanInvite);
    public bool CanEditProfile => HasContent && CanManageProfile && !SettingsBusy && !DialogBusy;
    public bool CanUploadAvatar => CanEditProfile && _mediaUploads is not null;
    /// <summary>
    /// Extra bottom padding leaves room for the subscriber action bar when it is shown.
    /// </summary>
    public Thickness PostsPadding => new(22, 10, 22, ShowSubscriberActions ? 72 : 10);
    private bool? _pendingComments;
    /// <summary>
    /// Works like IsChannelMuted: the binding sets a pending value shown at once and runs
    /// ToggleCommentsCommand, which clears it when done.
    /// </summary>
    public bool CommentsEnabled { get => _pendingComments ?? _view.Detail?.Channel.CommentsEnabled == true; set { if (value != CommentsEnabled && ToggleCommentsCommand.CanExecute(null)) { _pendingComments = value; OnPropertyChanged(nameof(CommentsEnabled)); ToggleCommentsCommand.Execute(null); } } }
    public bool IsNameField => _dialog == "name"; public bool IsDescriptionField => _dialog == "description"; public bool IsNumberField => _dialog == "number"; public bool IsTypeField => _dialog == "type"; public bool IsGreetingField => _dialog == "greeting"; public bool IsQr => _dialog == "qrcode"; public bool IsInvite => _dialog == "invite"; public bool CanSubmitDialog => !IsManagement && !IsQr;
    private Bitmap? _qrImage;
    public Bitmap? QrImage => _qrImage;
    public string QrExpiry => _qrExpiry;
    public bool HasQrExpiry => _qrExpiry.Length > 0;
    public string InviteSearch { get => _inviteSearch; set { if (SetProperty(ref _inviteSearch, value)) FilterInviteChoices(); } }
    private long _profileGeneration;

    private void InitializeProfile()
    {
        // Only slots still in MemberPreview respond; the add slot opens invites, any other slot
        // the member list.
        PreviewSlotCommand = new RelayCommand(parameter => { if (parameter is GroupPreviewSlotViewModel slot && MemberPreview.Contains(slot)) { if (slot.IsAddAction) OpenInviteCommand.Execute(null); else OpenMembersCommand.Execute(null); } });
        OpenNameCommand = new RelayCommand(() => OpenDialog("name"), () => CanEditProfile);
        OpenDescriptionCommand = new RelayCommand(() => OpenDialog("description"), () => CanEditProfile);
        OpenNumberCommand = new RelayCommand(() => OpenDialog("number"), () => CanEditProfile);
        OpenTypeCommand = new RelayCommand(() => OpenDialog("type"), () => CanEditProfile);
        OpenGreetingCommand = new RelayCommand(() => OpenDialog("greeting"), () => CanEditProfile);
        OpenDissolveCommand = new RelayCommand(() => OpenDialog("dissolve"), () => CanDissolve && !DialogBusy);
        OpenQrCommand = Command(LoadQrAsync, () => CanShowQr && !DialogBusy);
        OpenInviteCommand = Command(LoadInviteChoicesAsync, () => CanInvite && !DialogBusy && _friends is not null);
        ToggleCommentsCommand = Command(SaveCommentsAsync, () => CanEditProfile);
    }
    private void NotifyProfileCommands() { OpenNameCommand?.NotifyCanExecuteChanged(); OpenDescriptionCommand?.NotifyCanExecuteChanged(); OpenNumberCommand?.NotifyCanExecuteChanged(); OpenTypeCommand?.NotifyCanExecuteChanged(); OpenGreetingCommand?.NotifyCanExecuteChanged(); OpenDissolveCommand?.NotifyCanExecuteChanged(); OpenQrCommand?.NotifyCanExecuteChanged(); OpenInviteCommand?.NotifyCanExecuteChanged(); ToggleCommentsCommand?.NotifyCanExecuteChanged(); }
    private void NotifyProfile()
    {
        foreach(var name in new[]{nameof(ChannelNumber),nameof(ChannelNumberText),nameof(DescriptionText),nameof(GreetingText),nameof(CanViewAllMembers),nameof(CanViewMembers),nameof(MembersTitle),nameof(CanDissolve),nameof(CanShowQr),nameof(CanEditProfile),nameof(CanUploadAvatar),nameof(CommentsEnabled),nameof(PostsPadding)}) OnPropertyChanged(name);
        // Up to 8 active members are previewed, limited to owner and admins for viewers without
        // full access, followed by add and remove actions when invite or member rights allow.
        var slots=(_view.Detail?.MemberPreview ?? Array.Empty<ChannelMember>()).Where(m=>m.Status==1 && (CanViewAllMembers || m.Role>=2)).Take(8).Select(m=>GroupPreviewSlotViewModel.Member(m.UserId,m.Nickname,MediaUrlResolver.ResolveAvatarUrl(m.Avatar,_session().ApiBaseUrl),m.Role==3?"频道主":m.Role==2?"管理员":"")).ToList();
        if(CanInvite) slots.Add(GroupPreviewSlotViewModel.AddAction());
        if(CanManageMembers) slots.Add(GroupPreviewSlotViewModel.RemoveAction());
        // The collection is rebuilt only when the slot contents differ, so repeated notifications
        // do not reset the bound list.
        if(!MemberPreview.Select(s=>(s.Kind,s.UserId,s.DisplayName,s.AvatarUrl,s.RoleLabel)).SequenceEqual(slots.Select(s=>(s.Kind,s.UserId,s.DisplayName,s.AvatarUrl,s.RoleLabel)))) { MemberPreview.Clear(); foreach(var slot in slots) MemberPreview.Add(slot); }
    }
    private void NotifyProfileDialog()
    {
        foreach(var name in new[]{nameof(IsNameField),nameof(IsDescriptionField),nameof(IsNumberField),nameof(IsTypeField),nameof(IsGreetingField),nameof(IsQr),nameof(IsInvite),nameof(CanSubmitDialog),nameof(QrImage),nameof(QrExpiry),nameof(HasQrExpiry),nameof(CanEditProfile),nameof(CanUploadAvatar)}) OnPropertyChanged(name);
        NotifyProfileCommands();
    }
    /// <summary>
    /// Bumping the generation discards QR and invite loads still in flight; the old bitmap is
    /// disposed after the binding is told it is gone.
    /// </summary>
    private void ResetProfileDialog()
    {
        _profileGeneration++;
        _inviteChoices = Array.Empty<ChannelFriendChoice>();
        InviteChoices.Clear(); _inviteSearch = ""; OnPropertyChanged(nameof(InviteSearch));
        var image = _qrImage; _qrImage = null; _qrExpiry = ""; OnPropertyChanged(nameof(QrImage));
        image?.Dispose();
    }

    private async Task SaveProfileFieldAsync(string kind, string cid, CancellationToken token)
    {
        // Fields outside the edited kind keep the channel's current values, while "profile" takes
        // all from the form; the number is trimmed and lowercased.
        ChannelProtocol.Require(CanManageProfile, "当前没有修改频道资料的权限"); var item = _view.Detail?.Channel ?? throw new InvalidOperationException("请先打开频道"); var name=kind is "name" or "profile" ? FormName.Trim() : item.Name; var description=kind is "description" or "profile" ? FormDescription.Trim() : item.Description; var number=kind is "number" or "profile" ? FormNumber.Trim().ToLowerInvariant() : item.Number; var greeting=kind is "greeting" or "profile" ? FormGreeting.Trim() : item.Greeting;
        // The number may be empty, or 6–32 characters of a–z, 0–9 and underscore with at least one
        // letter: "abc123" passes, "123456" fails for no letter, "ab_12" fails for length.
        ChannelProtocol.Require(name.Length>0 && name.EnumerateRunes().Count()<=64,"频道名称应为1至64字"); ChannelProtocol.Require(description.EnumerateRunes().Count()<=100,"频道简介最多可设置100字"); ChannelProtocol.Require(number.Length==0 || (number.Length is >=6 and <=32 && number.All(c=>(c>='a'&&c<='z')||(c>='0'&&c<='9')||c=='_') && number.Any(c=>c>='a'&&c<='z')),"频道号码应为6至32位字母、数字或下划线，且至少包含一个字母"); ChannelProtocol.Require(greeting.EnumerateRunes().Count()<=500,"问候语最多500字");
        // The full field set is sent with the detail's version, so one request carries both edited
        // and unchanged values.
        await _io.RequestAsync(HttpMethod.Put,"/"+cid,new{version=item.Version,name,description,number,greeting,@public=kind is "type" or "profile" ? FormPublic : item.IsPublic,greeting_public=kind is "greeting" or "profile" ? FormGreetingPublic : item.GreetingPublic},token);
    }
    private async Task SaveCommentsAsync()
    {
        if (_visible is null || _reader is not { } reader || _view.Detail is not { } item) return;
        var epoch=_epoch;
        SettingsBusy=true;
        try
        {
            // Sends the pending choice when the bound toggle set one, otherwise the inverse of the
            // current setting, together with the unchanged name, description and visibility.
            await _io.RequestAsync(HttpMethod.Put,"/"+item.Channel.Id,new{version=item.Channel.Version,name=item.Channel.Name,description=item.Channel.Description,@public=item.Channel.IsPublic,comments_enabled=_pendingComments ?? !item.Channel.CommentsEnabled},_visible.Token);
            if(!Current(epoch)) return;
            await reader.RefreshAsync(false);
            if(Current(epoch)) await RefreshAsync();
        }
        finally { if(Current(epoch)) { ApplyReaderView(); _pendingComments=null; SettingsBusy=false; NotifyView(); } }
    }
    public async Task UpdateAvatarAsync(string path)
    {
        // The image is uploaded under its own scene, then its URL is written to the channel with
        // the current fields and version, followed by reader and list refreshes.
        if (!CanUploadAvatar || _visible is null || _reader is not { } reader || _view.Detail is not { } detail) return;
        var epoch = _epoch; var session = _session(); var token = _visible.Token; SettingsBusy = true;
        try { var upload = await _mediaUploads!.UploadImageAsync(session, path, cancellationToken: token, scene: "channel_avatar"); if (!Current(epoch)) return; ChannelProtocol.Require(!string.IsNullOrWhiteSpace(upload.DisplayUrl), "头像上传未完成，请重试"); await _io.RequestAsync(HttpMethod.Put, "/"+detail.Channel.Id, new { version = detail.Channel.Version, name = detail.Channel.Name, description = detail.Channel.Description, @public = detail.Channel.IsPublic, avatar = upload.DisplayUrl }, token); if (Current(epoch)) { await reader.RefreshAsync(false); if(Current(epoch)) await RefreshAsync(); } }
        catch(OperationCanceledException){} catch(Exception ex){ if(Current(epoch)) Error=ex.Message; }
        finally { if(Current(epoch)) { ApplyReaderView(); SettingsBusy=false; NotifyView(); } }
    }
    /// <summary>
    /// Opens the dialog before loading so the busy state shows; the profile generation and IsQr
    /// checks drop the result if the dialog closed or changed meanwhile.
    /// </summary>
    private async Task LoadQrAsync()
    {
        if (_visible is null || Selected is null) return;
        OpenDialog("qrcode");
        var epoch = _epoch; var generation = _profileGeneration; var cid = Selected.Id; DialogBusy = true;
        try
        {
            var item = await _io.RequestAsync(HttpMethod.Get, "/" + cid + "/qrcode", null, _visible.Token);
            if (!Current(epoch) || generation != _profileGeneration || !IsQr) return;
            var scope = item.GetProperty("qr_scope").GetString() ?? "";
            // The scope must be exactly 64 lowercase hexadecimal characters, otherwise the code is
            // not generated.
            ChannelProtocol.Require(scope.Length == 64 && scope.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'), "请更新频道服务后重新打开二维码");
            var token = item.GetProperty("token").GetString() ?? "";
            // The token is URL-escaped; the channel id and the already-checked scope are inserted
            // as they are.
            var link = $"smianim://channel?protocol=1&id={cid}&scope={scope}&token={Uri.EscapeDataString(token)}&scope_version=2";
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(link, QRCodeGenerator.ECCLevel.M);
            using var code = new PngByteQRCode(data);
            // Rendered as a PNG with 8 pixels per module and quiet zones, then decoded into an
            // Avalonia bitmap.
            using var stream = new MemoryStream(code.GetGraphic(8, drawQuietZones: true));
            _qrImage?.Dispose();
            _qrImage = new Bitmap(stream);
            // Expiry shows only for a parsable timestamp with a year above 1, converted to local
            // time, e.g. "2030-01-02T03:04:05Z" renders in the local zone as yyyy-MM-dd HH:mm.
            _qrExpiry = item.TryGetProperty("expires_at", out var expiryItem) && expiryItem.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(expiryItem.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var expires) && expires.Year > 1 ? "有效期至 " + expires.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "";
            NotifyProfileDialog();
        }
        finally { if (Current(epoch) && generation == _profileGeneration) DialogBusy = false; }
    }
    private async Task LoadInviteChoicesAsync()
    {
        if (_friends is null || _visible is null) return;
        OpenDialog("invite");
        var epoch = _epoch; var generation = _profileGeneration; DialogBusy = true;
        try
        {
            var friends = await _friends(_visible.Token);
            if (!Current(epoch) || generation != _profileGeneration || !IsInvite) return;
            // The current user is excluded and duplicate friend ids keep their first entry.
            _inviteChoices = friends.Where(f => f.FriendId != _session().UserId).DistinctBy(f => f.FriendId).Select(f => new ChannelFriendChoice(f, _session().ApiBaseUrl)).ToArray();
            FilterInviteChoices();
        }
        finally { if (Current(epoch) && generation == _profileGeneration) DialogBusy = false; }
    }
    private void FilterInviteChoices()
    {
        var query = InviteSearch.Trim();
        InviteChoices.Clear();
        // An empty query shows all choices; otherwise title or summary must contain it, ignoring
        // case.
        foreach (var choice in _inviteChoices.Where(r => query.Length == 0 || r.Title.Contains(query, StringComparison.OrdinalIgnoreCase) || r.Summary.Contains(query, StringComparison.OrdinalIgnoreCase))) InviteChoices.Add(choice);
    }
    private async Task SaveInvitationsAsync(string cid, CancellationToken token)
    {
        ChannelProtocol.Require(CanInvite && _friends is not null, "当前没有添加订阅者的权限");
        var epoch = _epoch;
        var selected = _inviteChoices.Where(r => r.Selected).ToArray();
        ChannelProtocol.Require(selected.Length != 0, "请选择好友");
        var friends = await _friends!(token);
        var valid = friends.Select(f => f.FriendId).ToHashSet(StringComparer.Ordinal);
        if (!Current(epoch)) return;
        // The selection is checked against a freshly fetched friend list, so a friend removed
        // since the dialog opened blocks the whole save.
        ChannelProtocol.Require(selected.All(r => valid.Contains(r.Id)), "好友列表已发生变化，请重新选择");
        // Sent in batches of 50, e.g. 120 friends give 50, 50 and 20; each batch is deselected
        // after success, so a retry after a failure sends only the remainder.
        foreach (var batch in selected.Chunk(50))
        {
            await _io.RequestAsync(HttpMethod.Post, "/"+cid+"/friends", new { user_ids = batch.Select(r => r.Id).ToArray() }, token);
            if (!Current(epoch)) return;
            foreach (var row in batch) row.Selected = false;
        }
        if (_reader is not null) await _reader.RefreshAsync(false);
    }

    /// <summary>
    /// Erases the channel's cached data from the store, clears the selection and removes the row
    /// before re-filtering and signalling the list change.
    /// </summary>
    private void RemoveChannel(string cid,CancellationToken token)
    { _store!.Erase(cid,token); Selected=null; _rows=_rows.Where(row=>row.Id!=cid).ToArray();Filter();ConversationsChanged?.Invoke(this,EventArgs.Empty); }
}
