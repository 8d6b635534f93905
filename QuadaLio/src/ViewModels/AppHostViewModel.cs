/*
 * Chooses which top-level page the window shows: the startup endpoint page, the login page, or a
 * shell for a logged-in session. It also owns the toast, notification-permission, forced-logout
 * and support-debug dialogs. The constructor restores the cached endpoint, startup config and
 * saved session, then shows the startup endpoint page; its callback checks the saved session
 * against the server and opens either the shell or the login page. Page switches go through
 * RunHostOperationAsync, which runs them on the UI thread and turns exceptions into toasts, and
 * both switch paths dispose the previous shell before building the next page. Support-debug mode
 * persists the original and debug sessions together, so the original account can be restored when
 * debug ends, expires or fails at startup.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Moments;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Infrastructure.Runtime;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.PrettyNumbers;
using QuadaLio.Infrastructure.Points;
using QuadaLio.Infrastructure.Sessions;
using QuadaLio.Infrastructure.Stickers;
using QuadaLio.Infrastructure.Sync;
using QuadaLio.Infrastructure.Users;
using QuadaLio.Infrastructure.Wallet;
using QuadaLio.Media;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

/// <summary>
/// CurrentPage holds the page the window shows, and the boolean properties switch the overlay
/// dialogs on and off. The services below are created once and handed to every login page and shell
/// this host builds.
/// </summary>
public sealed class AppHostViewModel : ViewModelBase
{
    private readonly AuthService _authService = new();
    private readonly AuthSessionStore _sessionStore = new();
    private readonly RememberedLoginAccountStore _rememberedLoginAccountStore = new();
    private readonly StartupConfigStore _startupConfigStore = new();
    private readonly EndpointSettingsStore _endpointSettingsStore = new();
    private readonly EndpointBootstrapService _endpointBootstrapService = new();
    private readonly SessionService _sessionService = new();
    private readonly MessageService _messageService = new();
    private readonly FriendService _friendService = new();
    private readonly GroupService _groupService = new();
    private readonly MomentService _momentService = new();
    private readonly TcpMessageClient _tcpMessageClient = new();
    private readonly MediaCompressionService _mediaCompressionService = new();
    private readonly StickerPackDownloadService _stickerPackDownloadService = new();
    /// <summary>
    /// Assigned in the constructor rather than inline because it is built around
    /// _mediaCompressionService.
    /// </summary>
    private readonly MediaUploadService _mediaUploadService;
    private readonly SyncAckService _syncAckService = new();
    private readonly ConversationSyncCursorStore _conversationSyncCursorStore = new();
    private readonly LocalMessageStore _localMessageStore = new();
    private readonly UserService _userService = new();
    private readonly WalletService _walletService = new();
    private readonly PointsService _pointsService = new();
    private readonly PrettyNumberService _prettyNumberService = new();
    private readonly DeviceSessionService _deviceSessionService = new();
    /// <summary>
    /// Rebuilt from the badge count in OnApplicationBadgeChanged and reset to the plain title by
    /// ShowLoginAsync.
    /// </summary>
    private string _windowTitle = "IMPC";
    private ViewModelBase _currentPage;
    private ShellViewModel? _currentShell;
    private string _toastMessage = string.Empty;
    private bool _isToastVisible;
    /// <summary>
    /// Each ShowToast call cancels the previous source, so an older hide timer cannot clear a newer
    /// toast.
    /// </summary>
    private CancellationTokenSource? _toastCancellation;
    private bool _isSystemNotificationPermissionDialogVisible;
    /// <summary>
    /// This flag is only ever set to true, never back to false, so the permission dialog opens
    /// automatically at most once per host lifetime.
    /// </summary>
    private bool _hasShownSystemNotificationPermissionDialog;
    /// <summary>
    /// Keeps a second permission check from starting while one is still awaiting the OS; it is
    /// cleared in a finally block.
    /// </summary>
    private bool _isCheckingSystemNotificationPermission;
    private bool _isForcedLogoutDialogVisible;
    private string _forcedLogoutDialogTitle = string.Empty;
    private string _forcedLogoutDialogMessage = string.Empty;
    /// <summary>
    /// A 0/1 latch that is changed with Interlocked. The first forced logout sets it and later ones
    /// return early, and ShowShellAsync resets it to 0 for the next session.
    /// </summary>
    private int _sessionExpiredHandled;
    private readonly SupportDebugSessionStore _supportDebugSessionStore = new();
    private SupportDebugSessionState? _supportDebugState;
    /// <summary>
    /// The session behind the current shell, or null while the login page is shown.
    /// OpenSupportDebugDialog and ActivateSupportDebugAsync rely on it.
    /// </summary>
    private LoginSession? _activeSession;
    private string _supportDebugCode = string.Empty;
    private string _supportDebugStatus = string.Empty;
    private string _supportDebugWatermark = "您已进入调试模式";
    private bool _isSupportDebugActive;
    private bool _isSupportDebugDialogVisible;
    private bool _isSupportDebugBusy;
    /// <summary>
    /// A 0/1 latch that lets RestoreOriginalSupportDebugSessionAsync run once per debug session;
    /// ActivateSupportDebugAsync resets it to 0.
    /// </summary>
    private int _supportDebugRestoreStarted;

    public AppHostViewModel()
    {
        Updates = new VersionUpdateViewModel(ShowToast);
        // The static event reports an expired token from any API response, so this host can log
        // out whatever shell is showing.
        ApiResponseReader.AuthenticationExpired += OnApiAuthenticationExpired;
        _mediaUploadService = new MediaUploadService(_mediaCompressionService);
        OpenSystemNotificationPermissionCommand = new AsyncRelayCommand(OpenSystemNotificationPermissionAsync);
        DismissSystemNotificationPermissionCommand = new RelayCommand(_ => IsSystemNotificationPermissionDialogVisible = false);
        ConfirmForcedLogoutDialogCommand = new RelayCommand(_ => IsForcedLogoutDialogVisible = false);
        // Must run before ResolveStartupSupportDebugSession below, which reads the
        // _supportDebugState loaded here.
        InitializeSupportDebug();
        var savedEndpoint = _endpointSettingsStore.Load();
        var startupEndpoint = _endpointBootstrapService.RestoreCachedEndpoint(savedEndpoint);
        // The cached endpoint becomes the registry's current endpoint before any session is known.
        RuntimeEndpointRegistry.Set(startupEndpoint);
        StartupConfigRegistry.Set(_startupConfigStore.Load());
        // When an unexpired debug state was persisted, the debug session replaces the saved one,
        // and IsSupportDebugActive is turned on.
        var savedSession = ResolveStartupSupportDebugSession(_sessionStore.Load());
        // If the session carries its own static, TCP or WebSocket URL, those override the startup
        // endpoint just registered.
        RegisterRuntimeEndpoint(savedSession, startupEndpoint);
        // No page is built for the saved session yet; the startup page's callback receives the
        // session captured here once an endpoint is chosen.
        _currentPage = CreateStartupEndpointViewModel(savedSession);
    }

    /// <summary>
    /// Carries the shell's unread count, and 0 when returning to login.
    /// </summary>
    public event EventHandler<int>? ApplicationBadgeChanged;

    public VersionUpdateViewModel Updates { get; }

    public ViewModelBase CurrentPage
    {
        get => _currentPage;
        private set => SetProperty(ref _currentPage, value);
    }

    public string WindowTitle
    {
        get => _windowTitle;
        private set => SetProperty(ref _windowTitle, value);
    }

    public string ToastMessage
    {
        get => _toastMessage;
        private set => SetProperty(ref _toastMessage, value);
    }

    public bool IsToastVisible
    {
        get => _isToastVisible;
        private set => SetProperty(ref _isToastVisible, value);
    }

    public bool IsSystemNotificationPermissionDialogVisible
    {
        get => _isSystemNotificationPermissionDialogVisible;
        private set => SetProperty(ref _isSystemNotificationPermissionDialogVisible, value);
    }

    public string SystemNotificationPermissionDialogTitle => L("开启系统通知");

    public string SystemNotificationPermissionDialogMessage => L("为了不错过新消息，请在系统通知设置中允许 IMPC 发送通知。开启后，新消息会按你的设置显示系统提醒。");

    public string SystemNotificationPermissionDialogActionText => L("去开启");

    public string SystemNotificationPermissionDialogLaterText => L("稍后");

    public AsyncRelayCommand OpenSystemNotificationPermissionCommand { get; }

    public RelayCommand DismissSystemNotificationPermissionCommand { get; }

    public bool IsForcedLogoutDialogVisible
    {
        get => _isForcedLogoutDialogVisible;
        private set => SetProperty(ref _isForcedLogoutDialogVisible, value);
    }

    public string ForcedLogoutDialogTitle
    {
        get => _forcedLogoutDialogTitle;
        private set => SetProperty(ref _forcedLogoutDialogTitle, value);
    }

    public string ForcedLogoutDialogMessage
    {
        get => _forcedLogoutDialogMessage;
        private set => SetProperty(ref _forcedLogoutDialogMessage, value);
    }

    public string ForcedLogoutDialogConfirmText => L("确定");

    public RelayCommand ConfirmForcedLogoutDialogCommand { get; }

    /// <summary>
    /// Runs the switch without waiting for it; RunHostOperationAsync reports any failure. The login
    /// page uses this as its success callback.
    /// </summary>
    private void ShowShell(LoginSession session)
    {
        _ = RunHostOperationAsync(() => ShowShellAsync(session), "show-shell");
    }

    /// <summary>
    /// The order matters. It clears the forced-logout latch and dialog so the new session can be
    /// logged out again, then registers and persists the session. The old shell is detached before
    /// the new one is created, so badge events from the old shell stop first.
    /// </summary>
    private async Task ShowShellAsync(LoginSession session)
    {
        Interlocked.Exchange(ref _sessionExpiredHandled, 0);
        IsForcedLogoutDialogVisible = false;
        ForcedLogoutDialogTitle = string.Empty;
        ForcedLogoutDialogMessage = string.Empty;
        // The session's own endpoint fields take precedence, and the registry's current endpoint
        // is the fallback.
        RegisterRuntimeEndpoint(session, RuntimeEndpointRegistry.Current);
        _activeSession = session;
        _sessionStore.Save(session);
        await DetachCurrentShellAsync();
        CurrentPage = CreateShellViewModel(session);
        // Runs in the background, and returns at once when a check is running or the dialog has
        // already been shown.
        _ = CheckSystemNotificationPermissionAsync();
    }

    private void ShowLogin()
    {
        _ = RunHostOperationAsync(ShowLoginAsync, "show-login");
    }

    /// <summary>
    /// When called off the UI thread, it posts the action to the UI thread and awaits a
    /// TaskCompletionSource that the action completes. On the UI thread it runs the action
    /// directly. In both paths an exception is logged under scope and shown as a toast, so callers
    /// can drop the returned task.
    /// </summary>
    private async Task RunHostOperationAsync(Func<Task> action, string scope)
    {
        try
        {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                // Post accepts only a delegate with no result, so the async lambda reports
                // completion or failure through this source so that the caller can await it.
                var completion = new TaskCompletionSource();
                Dispatcher.UIThread.Post(async () =>
                {
                    try
                    {
                        await action();
                        completion.TrySetResult();
                    }
                    catch (Exception exception)
                    {
                        completion.TrySetException(exception);
                    }
                });
                await completion.Task;
                return;
            }

            await action();
        }
        catch (Exception exception)
        {
            AppDebugLog.Exception(scope, exception);
            ShowToast(exception.Message);
        }
    }

    /// <summary>
    /// Clears the persisted session and the auth service's transient state, disposes the shell, and
    /// resets the window title and the external badge to zero before the login page appears.
    /// </summary>
    private async Task ShowLoginAsync()
    {
        _activeSession = null;
        _sessionStore.Clear();
        _authService.ResetTransientState();
        await DetachCurrentShellAsync();
        WindowTitle = "IMPC";
        ApplicationBadgeChanged?.Invoke(this, 0);

        CurrentPage = CreateLoginViewModel();
    }

    /// <summary>
    /// Handles a token-expiry event raised by any API response, and only acts when a shell is open
    /// and the token plausibly belongs to it.
    /// </summary>
    private void OnApiAuthenticationExpired(object? sender, ApiAuthenticationExpiredEventArgs e)
    {
        var currentToken = _currentShell?.SessionToken ?? string.Empty;

        // Compares the event's token with the shell's token and ignores the event only when both
        // are present and differ. For example, event token "a1" against shell token "b2" is
        // ignored, but a blank token on either side counts as a match.
        if (!string.IsNullOrWhiteSpace(e.BearerToken)
            && !string.IsNullOrWhiteSpace(currentToken)
            && !string.Equals(e.BearerToken, currentToken, StringComparison.Ordinal))
        {
            return;
        }

        // With no shell open, nobody is logged in, so there is nothing to log out.
        if (_currentShell is null)
        {
            return;
        }

        // In debug mode an expired token returns to the original account instead of the login
        // page; the restore latch prevents this from running twice.
        if (IsSupportDebugActive)
        {
            _ = RunHostOperationAsync(
                () => RestoreOriginalSupportDebugSessionAsync(false, "调试会话已失效，已返回原账号"),
                "support-debug-authentication-expired");
            return;
        }

        // The exception's message becomes the dialog text when it is not blank; otherwise a
        // default message is used.
        _ = RunHostOperationAsync(
            () => ForceReturnToLoginAsync("登录状态已失效", FirstNonEmpty(e.Exception.Message, "登录状态已失效，请重新登录")),
            "api-authentication-expired");
    }

    private LoginViewModel CreateLoginViewModel()
    {
        return new LoginViewModel(
            _authService,
            _endpointBootstrapService,
            _endpointSettingsStore,
            _startupConfigStore,
            _rememberedLoginAccountStore,
            ShowShell,
            ShowToast);
    }

    /// <summary>
    /// The page's completion callback carries savedSession into ContinueAfterStartupEndpointAsync.
    /// </summary>
    private StartupEndpointViewModel CreateStartupEndpointViewModel(LoginSession? savedSession)
    {
        return new StartupEndpointViewModel(
            _endpointBootstrapService,
            _endpointSettingsStore,
            endpoint => ContinueAfterStartupEndpointAsync(savedSession, endpoint),
            ShowToast);
    }

    /// <summary>
    /// The logout callback is fixed when the shell is built: in debug mode it ends debug, otherwise
    /// it goes to login. Activation and restore both change IsSupportDebugActive before calling
    /// ShowShellAsync, so each new shell gets the callback for the current mode.
    /// </summary>
    private ShellViewModel CreateShellViewModel(LoginSession session)
    {
        var shell = new ShellViewModel(
            session,
            IsSupportDebugActive ? RequestEndSupportDebug : ShowLogin,
            HandleForcedLogoutRequested,
            HandleLoginPasswordChanged,
            SaveActiveSession,
            _sessionService,
            _messageService,
            _friendService,
            _groupService,
            _userService,
            _momentService,
            _walletService,
            _pointsService,
            _prettyNumberService,
            _deviceSessionService,
            _tcpMessageClient,
            _stickerPackDownloadService,
            _mediaUploadService,
            _syncAckService,
            _conversationSyncCursorStore,
            _localMessageStore,
            _endpointBootstrapService,
            _endpointSettingsStore,
            ShowToast);
        shell.SetSupportDebugRecordStatsEnabled(IsSupportDebugActive);
        shell.Updates = Updates;

        // DetachCurrentShellAsync removes this subscription. _currentShell is also the shell whose
        // token the expiry handler compares against.
        shell.ApplicationBadgeChanged += OnApplicationBadgeChanged;
        _currentShell = shell;

        return shell;
    }

    private void HandleForcedLogoutRequested(string title, string message)
    {
        _ = RunHostOperationAsync(() => ForceReturnToLoginAsync(title, message), "forced-logout");
    }

    /// <summary>
    /// In debug mode this restores the original account. Otherwise only the first caller after a
    /// shell was shown gets past the latch, and it shows the login page and then the forced-logout
    /// dialog. The dialog's text stays until the user confirms it or the next ShowShellAsync clears
    /// it.
    /// </summary>
    private async Task ForceReturnToLoginAsync(string title, string message)
    {
        if (IsSupportDebugActive)
        {
            await RestoreOriginalSupportDebugSessionAsync(false, FirstNonEmpty(message, "调试会话已结束，已返回原账号"));
            return;
        }

        // Exchange returns the old value, so any concurrent or repeated expiry after the first
        // sees 1 and returns.
        if (Interlocked.Exchange(ref _sessionExpiredHandled, 1) != 0)
        {
            return;
        }

        await ShowLoginAsync();
        ForcedLogoutDialogTitle = FirstNonEmpty(title, "登录状态已失效");
        ForcedLogoutDialogMessage = FirstNonEmpty(message, "登录状态已失效，请重新登录");
        IsForcedLogoutDialogVisible = true;
    }

    /// <summary>
    /// Called by the shell with an updated session. It updates the registered endpoint, the
    /// in-memory session and the persisted session, and also the persisted debug state when the
    /// session is the debug user's.
    /// </summary>
    private void SaveActiveSession(LoginSession session)
    {
        RegisterRuntimeEndpoint(session, RuntimeEndpointRegistry.Current);
        _activeSession = session;
        UpdateStoredSupportDebugSession(session);
        _sessionStore.Save(session);
    }

    /// <summary>
    /// If neither the session nor the fallback yields an endpoint, the registry keeps its current
    /// value.
    /// </summary>
    private static void RegisterRuntimeEndpoint(LoginSession? session, RuntimeEndpointConfig? fallback)
    {
        var endpoint = CreateEndpointFromSession(session) ?? fallback;
        if (endpoint is not null)
        {
            RuntimeEndpointRegistry.Set(endpoint);
        }
    }

    /// <summary>
    /// ApiBaseUrl alone does not count. A session whose static, TCP and WebSocket URLs are all
    /// blank returns null, even if it has an API URL, so the caller uses its fallback.
    /// </summary>
    private static RuntimeEndpointConfig? CreateEndpointFromSession(LoginSession? session)
    {
        if (session is null
            || (string.IsNullOrWhiteSpace(session.StaticBaseUrl)
                && string.IsNullOrWhiteSpace(session.TcpBaseUrl)
                && string.IsNullOrWhiteSpace(session.WsBaseUrl)))
        {
            return null;
        }

        return RuntimeEndpointRegistry.Normalize(new RuntimeEndpointConfig
        {
            ApiBaseUrl = session.ApiBaseUrl,
            StaticBaseUrl = session.StaticBaseUrl,
            TcpBaseUrl = session.TcpBaseUrl,
            WsBaseUrl = session.WsBaseUrl,
            BootstrapEntryUrl = session.BootstrapEntryUrl,
            BootstrapApiBaseUrl = session.BootstrapApiBaseUrl
        });
    }

    /// <summary>
    /// The startup-config refresh runs alongside session validation, and it is awaited before any
    /// page is shown. The order of outcomes is: a valid saved session opens the shell; in debug
    /// mode a failed debug session falls back to the validated original account; every other case
    /// ends on the login page.
    /// </summary>
    private async Task ContinueAfterStartupEndpointAsync(LoginSession? savedSession, RuntimeEndpointConfig endpoint)
    {
        RuntimeEndpointRegistry.Set(endpoint);
        Updates.CheckAsync();
        var startupConfigTask = RefreshStartupConfigAsync(endpoint);

        if (savedSession is not null)
        {
            var restoredSession = await TryRestoreSavedSessionAsync(savedSession, endpoint);
            await startupConfigTask;
            if (restoredSession is not null)
            {
                await ShowShellAsync(restoredSession);
                return;
            }

            if (IsSupportDebugActive)
            {
                // Only reached after TryRestoreSavedSessionAsync has failed for the debug session,
                // cleared the stored session and shown its toast.
                var originalSession = await RecoverOriginalSupportDebugSessionAfterStartupFailureAsync(endpoint);
                if (originalSession is not null)
                {
                    await ShowShellAsync(originalSession);
                    return;
                }
            }
        }

        await startupConfigTask;
        await ShowLoginAsync();
    }

    /// <summary>
    /// On success the config goes to the registry and to disk, so the next launch starts from it.
    /// On failure the config the constructor loaded from the store stays in the registry.
    /// </summary>
    private async Task RefreshStartupConfigAsync(RuntimeEndpointConfig endpoint)
    {
        try
        {
            var config = await _authService.GetStartupConfigAsync(endpoint.ApiBaseUrl, CancellationToken.None, endpoint);
            StartupConfigRegistry.Set(config);
            _startupConfigStore.Save(config);
        }
        catch (Exception exception)
        {
            AppDebugLog.Exception("startup.config", exception);
            // 启动开关是体验型配置，拉取失败不能阻断启动页进入登录。
        }
    }

    /// <summary>
    /// The session is rebased onto the chosen endpoint and then checked by fetching the current
    /// user's profile. Either kind of failure clears the stored session, shows a toast and returns
    /// null; only the fallback text differs.
    /// </summary>
    private async Task<LoginSession?> TryRestoreSavedSessionAsync(LoginSession savedSession, RuntimeEndpointConfig endpoint)
    {
        var session = CloneSessionWithEndpoint(savedSession, endpoint);
        try
        {
            var profile = await _userService.GetMeAsync(session, CancellationToken.None);
            return MergeProfileIntoSession(session, profile);
        }
        catch (ApiRequestException exception)
        {
            _sessionStore.Clear();
            ShowToast(string.IsNullOrWhiteSpace(exception.Message) ? "登录状态已失效，请重新登录" : exception.Message);
            return null;
        }
        catch (Exception exception)
        {
            _sessionStore.Clear();
            ShowToast(string.IsNullOrWhiteSpace(exception.Message) ? "登录状态校验失败，请重新登录" : exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Takes all endpoint URLs from the chosen endpoint and the identity fields from the session.
    /// Only the members listed are copied, and any other members of the new object keep their
    /// defaults.
    /// </summary>
    private static LoginSession CloneSessionWithEndpoint(LoginSession session, RuntimeEndpointConfig endpoint)
    {
        return new LoginSession
        {
            ApiBaseUrl = endpoint.ApiBaseUrl,
            StaticBaseUrl = endpoint.StaticBaseUrl,
            TcpBaseUrl = endpoint.TcpBaseUrl,
            WsBaseUrl = endpoint.WsBaseUrl,
            BootstrapEntryUrl = endpoint.BootstrapEntryUrl,
            BootstrapApiBaseUrl = endpoint.BootstrapApiBaseUrl,
            Token = session.Token,
            UserId = session.UserId,
            Username = session.Username,
            PrettyNumber = session.PrettyNumber,
            Mobile = session.Mobile,
            DisplayName = session.DisplayName,
            AvatarUrl = session.AvatarUrl,
            Gender = session.Gender,
            DeviceId = session.DeviceId
        };
    }

    /// <summary>
    /// For each field, a non-blank profile value wins over the session's value. DisplayName falls
    /// back from nickname to username to the old display name to the app title. For example,
    /// Nickname "  " with Username "amy" gives "amy". Gender is taken from the profile even when it
    /// is empty.
    /// </summary>
    private static LoginSession MergeProfileIntoSession(LoginSession session, CurrentUserProfile profile)
    {
        var displayName = FirstNonEmpty(profile.Nickname, profile.Username, session.DisplayName, "IMPC");
        return new LoginSession
        {
            ApiBaseUrl = session.ApiBaseUrl,
            StaticBaseUrl = session.StaticBaseUrl,
            TcpBaseUrl = session.TcpBaseUrl,
            WsBaseUrl = session.WsBaseUrl,
            BootstrapEntryUrl = session.BootstrapEntryUrl,
            BootstrapApiBaseUrl = session.BootstrapApiBaseUrl,
            Token = session.Token,
            UserId = FirstNonEmpty(profile.Id, session.UserId),
            Username = FirstNonEmpty(profile.Username, session.Username),
            PrettyNumber = FirstNonEmpty(profile.PrettyNumber, session.PrettyNumber),
            Mobile = FirstNonEmpty(profile.Mobile, session.Mobile),
            DisplayName = displayName,
            AvatarUrl = MediaUrlResolver.ResolveAvatarUrl(FirstNonEmpty(profile.Avatar, session.AvatarUrl), session.ApiBaseUrl),
            Gender = profile.Gender,
            DeviceId = session.DeviceId
        };
    }

    private void HandleLoginPasswordChanged(LoginSession session, string oldPassword)
    {
        _authService.InvalidatePassword(session, oldPassword);
        _authService.ResetTransientState();
    }

    /// <summary>
    /// The field is cleared before awaiting disposal, so expiry events raised during disposal find
    /// no shell and are ignored. Disposal errors are logged and not rethrown, so the page switch
    /// still goes ahead.
    /// </summary>
    private async Task DetachCurrentShellAsync()
    {
        if (_currentShell is null)
        {
            return;
        }

        var shell = _currentShell;
        _currentShell = null;

        shell.ApplicationBadgeChanged -= OnApplicationBadgeChanged;
        try
        {
            await shell.DisposeAsync();
        }
        catch (Exception exception)
        {
            AppDebugLog.Exception("detach-current-shell", exception);
        }
    }

    /// <summary>
    /// Re-posts itself when raised off the UI thread, so the title and the outward event always
    /// change on the UI thread.
    /// </summary>
    private void OnApplicationBadgeChanged(object? sender, int badgeCount)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnApplicationBadgeChanged(sender, badgeCount));
            return;
        }

        WindowTitle = badgeCount > 0 ? $"({FormatBadgeCount(badgeCount)}) IMPC" : "IMPC";
        ApplicationBadgeChanged?.Invoke(this, badgeCount);
    }

    /// <summary>
    /// 150 gives "99+" and 7 gives "7". The Math.Max call turns a negative count into "0", although
    /// OnApplicationBadgeChanged only calls this for counts above zero.
    /// </summary>
    private static string FormatBadgeCount(int badgeCount)
    {
        return badgeCount > 99 ? "99+" : Math.Max(0, badgeCount).ToString();
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or an empty string if there
    /// is none. For example, (null, " ", " bob ") gives "bob".
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// A blank message is replaced with a generic failure text. Each call restarts the one-second
    /// hide timer, so the newest toast is always shown for the full second.
    /// </summary>
    private void ShowToast(string? message)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => ShowToast(message));
            return;
        }

        var text = string.IsNullOrWhiteSpace(message) ? L("请求失败，请稍后重试") : message.Trim();

        _toastCancellation?.Cancel();
        _toastCancellation = new CancellationTokenSource();

        ToastMessage = text;
        IsToastVisible = true;
        _ = HideToastLaterAsync(_toastCancellation.Token);
    }

    /// <summary>
    /// Returns without a dialog when notifications are unsupported or already granted. On macOS an
    /// undetermined status first triggers the OS prompt and then a re-read of the status. Any other
    /// outcome shows the dialog once.
    /// </summary>
    private async Task CheckSystemNotificationPermissionAsync()
    {
        if (_isCheckingSystemNotificationPermission || _hasShownSystemNotificationPermissionDialog)
        {
            return;
        }

        _isCheckingSystemNotificationPermission = true;
        try
        {
            await SystemNotificationService.EnsureApplicationIdentityAsync();
            var status = await SystemNotificationService.GetPermissionStatusAsync();
            if (status is SystemNotificationPermissionStatus.Unsupported or SystemNotificationPermissionStatus.Granted)
            {
                return;
            }

            if (OperatingSystem.IsMacOS() && status == SystemNotificationPermissionStatus.NotDetermined)
            {
                var granted = await SystemNotificationService.RequestPermissionAsync();
                if (granted)
                {
                    return;
                }

                status = await SystemNotificationService.GetPermissionStatusAsync();
                if (status == SystemNotificationPermissionStatus.Granted)
                {
                    return;
                }
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The flag is checked again on the UI thread because the awaits above leave time
                // for another check to have shown the dialog.
                if (_hasShownSystemNotificationPermissionDialog)
                {
                    return;
                }

                _hasShownSystemNotificationPermissionDialog = true;
                IsSystemNotificationPermissionDialogVisible = true;
            });
        }
        finally
        {
            _isCheckingSystemNotificationPermission = false;
        }
    }

    /// <summary>
    /// Asks for permission first, and opens the OS settings only if that request is refused. It
    /// then re-reads the status and decides on the UI thread: granted closes the dialog, opened
    /// settings closes it with a hint, and anything else keeps it open and points the user to the
    /// manual path.
    /// </summary>
    private async Task OpenSystemNotificationPermissionAsync()
    {
        await SystemNotificationService.EnsureApplicationIdentityAsync();
        var granted = await SystemNotificationService.RequestPermissionAsync();
        var openedSettings = false;
        if (!granted)
        {
            openedSettings = await SystemNotificationService.OpenPermissionSettingsAsync();
        }

        var status = await SystemNotificationService.GetPermissionStatusAsync();
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (status == SystemNotificationPermissionStatus.Granted)
            {
                IsSystemNotificationPermissionDialogVisible = false;
                return;
            }

            if (openedSettings)
            {
                IsSystemNotificationPermissionDialogVisible = false;
                ShowToast(OperatingSystem.IsWindows()
                    ? L("已打开 Windows 通知设置，请允许 IMPC 发送通知")
                    : L("已打开系统通知设置，请允许应用发送通知"));
                return;
            }

            IsSystemNotificationPermissionDialogVisible = true;
            ShowToast(OperatingSystem.IsWindows()
                ? L("无法自动打开 Windows 通知设置，请手动进入 设置 > 系统 > 通知 开启")
                : L("无法自动打开系统通知设置，请手动前往系统设置开启通知"));
        });
    }

    /// <summary>
    /// Waits one second and then hides the toast, unless a newer ShowToast has cancelled this
    /// token. The token is checked again inside the UI-thread callback, because a new toast may
    /// arrive while that callback is queued.
    /// </summary>
    private async Task HideToastLaterAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            IsToastVisible = false;
            ToastMessage = string.Empty;
        });
    }

    public bool IsSupportDebugActive
    {
        get => _isSupportDebugActive;
        private set => SetProperty(ref _isSupportDebugActive, value);
    }

    public bool IsSupportDebugDialogVisible
    {
        get => _isSupportDebugDialogVisible;
        private set => SetProperty(ref _isSupportDebugDialogVisible, value);
    }

    /// <summary>
    /// IsSupportDebugFormEnabled is derived from this value, so its change is raised only when the
    /// value actually changes.
    /// </summary>
    public bool IsSupportDebugBusy
    {
        get => _isSupportDebugBusy;
        private set
        {
            if (SetProperty(ref _isSupportDebugBusy, value))
            {
                OnPropertyChanged(nameof(IsSupportDebugFormEnabled));
            }
        }
    }

    public bool IsSupportDebugFormEnabled => !IsSupportDebugBusy;

    public string SupportDebugCode
    {
        get => _supportDebugCode;
        // A null value is stored as an empty string, so readers never see null.
        set => SetProperty(ref _supportDebugCode, value ?? string.Empty);
    }

    public string SupportDebugStatus
    {
        get => _supportDebugStatus;
        private set => SetProperty(ref _supportDebugStatus, value);
    }

    public string SupportDebugWatermark
    {
        get => _supportDebugWatermark;
        private set => SetProperty(ref _supportDebugWatermark, value);
    }

    /// <summary>
    /// These commands are assigned in InitializeSupportDebug during construction, hence the
    /// null-forgiving initializers.
    /// </summary>
    public AsyncRelayCommand ActivateSupportDebugCommand { get; private set; } = null!;
    public AsyncRelayCommand EndSupportDebugCommand { get; private set; } = null!;
    public RelayCommand CloseSupportDebugDialogCommand { get; private set; } = null!;

    private void InitializeSupportDebug()
    {
        ActivateSupportDebugCommand = new AsyncRelayCommand(ActivateSupportDebugAsync);
        EndSupportDebugCommand = new AsyncRelayCommand(() => RestoreOriginalSupportDebugSessionAsync(true, "已结束调试并返回原账号"));
        CloseSupportDebugDialogCommand = new RelayCommand(_ => CloseSupportDebugDialog());
        _supportDebugState = _supportDebugSessionStore.Load();
    }

    /// <summary>
    /// Opens the dialog only when the current session has a token and debug mode is off, and clears
    /// any earlier code and status first.
    /// </summary>
    public void OpenSupportDebugDialog()
    {
        if (_activeSession is null || string.IsNullOrWhiteSpace(_activeSession.Token))
        {
            return;
        }
        if (IsSupportDebugActive)
        {
            ShowToast("当前已处于调试模式");
            return;
        }
        SupportDebugCode = string.Empty;
        SupportDebugStatus = string.Empty;
        IsSupportDebugDialogVisible = true;
    }

    public void SetSupportDebugCode(string? value)
    {
        SupportDebugCode = value?.Trim() ?? string.Empty;
        SupportDebugStatus = string.Empty;
    }

    /// <summary>
    /// Clears the code and shows the given message, or a default message when the input was not
    /// recognised.
    /// </summary>
    public void SetSupportDebugInputError(string? message)
    {
        SupportDebugCode = string.Empty;
        SupportDebugStatus = string.IsNullOrWhiteSpace(message) ? "未识别到有效的调试二维码" : message.Trim();
    }

    /// <summary>
    /// Ignored while activation is in progress, so the dialog stays open until the request
    /// finishes.
    /// </summary>
    private void CloseSupportDebugDialog()
    {
        if (IsSupportDebugBusy)
        {
            return;
        }
        SupportDebugCode = string.Empty;
        SupportDebugStatus = string.Empty;
        IsSupportDebugDialogVisible = false;
    }

    /// <summary>
    /// Returns silently if a request is running, debug mode is already on, or there is no session.
    /// An empty normalized ticket only sets a prompt. On success the state is persisted, debug mode
    /// is turned on before the shell is rebuilt, and any failure message goes to the dialog's
    /// status line.
    /// </summary>
    private async Task ActivateSupportDebugAsync()
    {
        if (IsSupportDebugBusy || IsSupportDebugActive || _activeSession is null)
        {
            return;
        }
        var ticket = AuthService.NormalizeSupportDebugTicket(SupportDebugCode);
        if (ticket.Length == 0)
        {
            SupportDebugStatus = "请输入后台生成的一次性调试码，或导入调试二维码图片";
            return;
        }
        IsSupportDebugBusy = true;
        SupportDebugStatus = "正在验证一次性调试凭证...";
        try
        {
            var originalSession = _activeSession;
            var activation = await _authService.ActivateSupportDebugAsync(originalSession, ticket, CancellationToken.None);
            var state = new SupportDebugSessionState
            {
                OriginalSession = originalSession,
                DebugSession = activation.Session,
                DebugSessionId = activation.DebugSessionId,
                ActorUserId = activation.ActorUserId,
                AdminUsername = activation.AdminUsername,
                ExpiresAt = activation.ExpiresAt,
                Watermark = activation.Watermark
            };
            // Persisted before the shell switch, so a restart during debug resumes the debug
            // session through ResolveStartupSupportDebugSession.
            _supportDebugSessionStore.Save(state);
            _supportDebugState = state;
            // Reopens the restore latch left closed by any earlier debug session, so this session
            // can be ended.
            Interlocked.Exchange(ref _supportDebugRestoreStarted, 0);
            SupportDebugWatermark = state.Watermark;
            IsSupportDebugActive = true;
            IsSupportDebugDialogVisible = false;
            SupportDebugCode = string.Empty;
            SupportDebugStatus = string.Empty;
            await ShowShellAsync(state.DebugSession);
            ShowToast("已进入调试模式");
        }
        catch (Exception exception)
        {
            SupportDebugStatus = string.IsNullOrWhiteSpace(exception.Message) ? "调试登录失败，请重新生成二维码" : exception.Message.Trim();
        }
        finally
        {
            IsSupportDebugBusy = false;
        }
    }

    private void RequestEndSupportDebug()
    {
        _ = RunHostOperationAsync(() => RestoreOriginalSupportDebugSessionAsync(true, "已结束调试并返回原账号"), "support-debug-end");
    }

    /// <summary>
    /// Runs at most once per activation. With no stored state it falls back to the login page. When
    /// asked, it tells the server the debug session has ended, giving up after eight seconds and
    /// only logging any failure. It then clears all debug state and shows the original account's
    /// shell with the given message.
    /// </summary>
    private async Task RestoreOriginalSupportDebugSessionAsync(bool notifyServer, string message)
    {
        if (Interlocked.Exchange(ref _supportDebugRestoreStarted, 1) != 0)
        {
            return;
        }
        var state = _supportDebugState;
        if (state is null)
        {
            IsSupportDebugActive = false;
            await ShowLoginAsync();
            return;
        }
        if (notifyServer)
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                await _authService.EndSupportDebugAsync(state.DebugSession, timeout.Token);
            }
            catch (Exception exception)
            {
                AppDebugLog.Exception("support-debug.end", exception);
            }
        }
        // The debug shell is let go before debug mode is cleared, so an expiry of the ended debug
        // token seen in between finds no shell instead of logging the original account out.
        await DetachCurrentShellAsync();
        _supportDebugSessionStore.Clear();
        _supportDebugState = null;
        IsSupportDebugActive = false;
        SupportDebugWatermark = "您已进入调试模式";
        SupportDebugCode = string.Empty;
        SupportDebugStatus = string.Empty;
        IsSupportDebugDialogVisible = false;
        _sessionStore.Save(state.OriginalSession);
        await ShowShellAsync(state.OriginalSession);
        ShowToast(message);
    }

    /// <summary>
    /// No stored debug state returns the saved session unchanged. Debug state that expired before
    /// now is discarded, and the original session is persisted and returned. Otherwise debug mode
    /// is switched on with the stored watermark (or the default one), and the debug session is
    /// returned.
    /// </summary>
    private LoginSession? ResolveStartupSupportDebugSession(LoginSession? savedSession)
    {
        var state = _supportDebugState;
        if (state is null)
        {
            return savedSession;
        }
        if (state.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            _supportDebugSessionStore.Clear();
            _supportDebugState = null;
            _sessionStore.Save(state.OriginalSession);
            return state.OriginalSession;
        }
        IsSupportDebugActive = true;
        SupportDebugWatermark = string.IsNullOrWhiteSpace(state.Watermark) ? "您已进入调试模式" : state.Watermark.Trim();
        return state.DebugSession;
    }

    /// <summary>
    /// Only acts when debug mode is on and the session's user matches the debug user. It then
    /// persists a new state object carrying the updated debug session and keeps the original
    /// session and the expiry.
    /// </summary>
    private void UpdateStoredSupportDebugSession(LoginSession session)
    {
        var state = _supportDebugState;
        if (!IsSupportDebugActive || state is null || session.UserId != state.DebugSession.UserId)
        {
            return;
        }
        state = new SupportDebugSessionState
        {
            OriginalSession = state.OriginalSession,
            DebugSession = session,
            DebugSessionId = state.DebugSessionId,
            ActorUserId = state.ActorUserId,
            AdminUsername = state.AdminUsername,
            ExpiresAt = state.ExpiresAt,
            Watermark = state.Watermark
        };
        _supportDebugState = state;
        _supportDebugSessionStore.Save(state);
    }

    /// <summary>
    /// Discards the debug state, rebases the original session onto the endpoint and saves it, then
    /// checks it against the server. A failed check returns null and clears the stored session,
    /// which sends startup to the login page.
    /// </summary>
    private async Task<LoginSession?> RecoverOriginalSupportDebugSessionAfterStartupFailureAsync(RuntimeEndpointConfig endpoint)
    {
        var state = _supportDebugState;
        if (state is null)
        {
            return null;
        }
        _supportDebugSessionStore.Clear();
        _supportDebugState = null;
        IsSupportDebugActive = false;
        SupportDebugWatermark = "您已进入调试模式";
        var originalSession = CloneSessionWithEndpoint(state.OriginalSession, endpoint);
        _sessionStore.Save(originalSession);
        return await TryRestoreSavedSessionAsync(originalSession, endpoint);
    }
}
