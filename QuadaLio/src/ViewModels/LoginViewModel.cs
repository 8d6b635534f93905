/*
 * Runs the login screen's state machine for password login, QR login, registration, SMS password
 * recovery and choosing a server endpoint. Property setters raise notifications for the properties
 * derived from them and re-query the command predicates that read them, so the view follows every
 * flag change. Every auth call first goes through PrepareRuntimeEndpointForAuth, which passes the
 * cached endpoint only while the server field still matches it. The QR flow treats the
 * CancellationTokenSource in _qrLoginCts as proof of ownership: any create or poll task whose
 * source is no longer current stops touching state. Startup configuration decides whether
 * registration uses a mobile number, whether it needs an SMS code and whether recovery is offered.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using QRCoder;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Runtime;

namespace QuadaLio.ViewModels;

public sealed class LoginViewModel : ViewModelBase
{
    /// <summary>
    /// Every network operation on this screen goes through this service: login, registration, SMS
    /// codes, password reset, QR create, poll and cancel, and the startup config fetch.
    /// </summary>
    private readonly AuthService _authService;
    private readonly EndpointBootstrapService _endpointBootstrapService;
    private readonly EndpointSettingsStore _endpointSettingsStore;
    private readonly StartupConfigStore _startupConfigStore;
    private readonly RememberedLoginAccountStore _rememberedAccountStore;
    /// <summary>
    /// Raised with the session after any successful login path: password, register-then-login or a
    /// confirmed QR scan.
    /// </summary>
    private readonly Action<LoginSession> _loginSucceeded;
    /// <summary>
    /// Every validation message and caught exception message on this screen is reported through
    /// this callback instead of a dialog.
    /// </summary>
    private readonly Action<string> _showToast;
    private bool _isBusy;
    private bool _isEndpointSettingsOpen;
    private bool _isResolvingEndpoint;
    private bool _isRegisterMode;
    private bool _isForgotPasswordMode;
    private bool _isRegisterMobileMode;
    private bool _isRegisterSmsRequired;
    private bool _isRegisterCodeSending;
    private bool _canShowForgotPassword;
    private bool _isForgotCodeSending;
    private bool _isForgotPasswordSubmitting;
    private bool _isRememberedAccountsPopupOpen;
    private int _forgotCodeCooldownRemaining;
    private int _registerCodeCooldownRemaining;
    /// <summary>
    /// Holds the source for the running register cooldown loop; it is replaced by each new
    /// countdown and set to null when the register SMS state is cleared.
    /// </summary>
    private CancellationTokenSource? _registerCodeCountdownCts;
    private CancellationTokenSource? _forgotCodeCountdownCts;
    /// <summary>
    /// The resolved endpoint, restored from settings or produced by the endpoint dialog. When it is
    /// null or has no endpoint, auth calls use the typed ServerAddress directly.
    /// </summary>
    private RuntimeEndpointConfig? _activeEndpoint;
    /// <summary>
    /// The persisted endpoint settings. They are loaded once in the constructor and replaced as a
    /// whole after a successful resolve.
    /// </summary>
    private EndpointSettings _endpointSettings;
    private string _account = string.Empty;
    private string _password = string.Empty;
    private string _registerAccount = string.Empty;
    private string _registerNickname = string.Empty;
    private string _registerPassword = string.Empty;
    private string _registerPasswordConfirm = string.Empty;
    private string _registerSmsCode = string.Empty;
    private string _forgotPasswordMobile = string.Empty;
    private string _forgotPasswordCode = string.Empty;
    private string _forgotPasswordNewPassword = string.Empty;
    private string _forgotPasswordConfirmPassword = string.Empty;
    private string _serverAddress = "";
    private string _endpointEntryUrl = "";
    private string _endpointDialogUrl = "";
    private string _endpointStatusText = string.Empty;
    /// <summary>
    /// Defaults to true, so a successful login saves the credentials unless the user unticks the
    /// option.
    /// </summary>
    private bool _rememberAccount = true;
    /// <summary>
    /// The raw QR choice behind the derived IsQrLoginMode. It is written only through
    /// SetQrLoginMode, so the dependent notifications always fire.
    /// </summary>
    private bool _isQrLoginMode;
    private bool _isQrLoginLoading;
    private bool _isQrLoginExpired;
    private bool _isQrLoginScanned;
    private Bitmap? _qrLoginImage;
    private string _qrLoginStatusText = "请使用手机扫一扫确认登录";
    /// <summary>
    /// Together with _qrLoginEndpoint and _qrLoginCts, this describes the current QR session.
    /// StopQrLogin clears all three at once.
    /// </summary>
    private QrLoginCreateResult? _activeQrLogin;
    /// <summary>
    /// The endpoint used to create the current QR code. Keeping it lets a later server-side cancel
    /// reach the same endpoint.
    /// </summary>
    private RuntimeEndpointConfig? _qrLoginEndpoint;
    private CancellationTokenSource? _qrLoginCts;
    /// <summary>
    /// Used when a send response gives no positive resend interval. ApplyStartupConfig replaces it
    /// with any positive value from the server config.
    /// </summary>
    private int _registerSmsResendIntervalSeconds = 60;
    private int _forgotPasswordResendIntervalSeconds = 60;

    public LoginViewModel(
        AuthService authService,
        EndpointBootstrapService endpointBootstrapService,
        EndpointSettingsStore endpointSettingsStore,
        StartupConfigStore startupConfigStore,
        RememberedLoginAccountStore rememberedAccountStore,
        Action<LoginSession> loginSucceeded,
        Action<string> showToast)
    {
        _authService = authService;
        _endpointBootstrapService = endpointBootstrapService;
        _endpointSettingsStore = endpointSettingsStore;
        _startupConfigStore = startupConfigStore;
        _rememberedAccountStore = rememberedAccountStore;
        _loginSucceeded = loginSucceeded;
        _showToast = showToast;
        // Settings are loaded before RestoreEndpointSettings, which reads _endpointSettings to
        // rebuild the cached endpoint and the entry URL.
        _endpointSettings = _endpointSettingsStore.Load();
        RestoreEndpointSettings();
        // Almost every command shares the guard on IsBusy and IsResolvingEndpoint, so a running
        // login or endpoint check disables the whole form until its finally block clears the flag.
        LoginCommand = new AsyncRelayCommand(LoginAsync, () => !IsBusy && !IsResolvingEndpoint);
        RegisterCommand = new AsyncRelayCommand(RegisterAsync, () => !IsBusy && !IsResolvingEndpoint);
        ShowRegisterCommand = new RelayCommand(ShowRegister, () => !IsBusy && !IsResolvingEndpoint);
        ShowLoginCommand = new RelayCommand(ShowLogin, () => !IsBusy && !IsResolvingEndpoint);
        ShowForgotPasswordCommand = new RelayCommand(ShowForgotPassword, () => !IsBusy && !IsResolvingEndpoint && CanShowForgotPassword);
        CancelForgotPasswordCommand = new RelayCommand(ShowLogin, () => !IsBusy && !IsResolvingEndpoint);
        // The SMS and recovery commands use the aggregate Can* properties instead of inline
        // lambdas, so the bound buttons and the properties the view reads stay in agreement.
        SendRegisterSmsCodeCommand = new AsyncRelayCommand(SendRegisterSmsCodeAsync, () => CanSendRegisterSmsCode);
        SendForgotPasswordSmsCodeCommand = new AsyncRelayCommand(SendForgotPasswordSmsCodeAsync, () => CanSendForgotPasswordSmsCode);
        SubmitForgotPasswordCommand = new AsyncRelayCommand(SubmitForgotPasswordAsync, () => CanSubmitForgotPassword);
        // The third argument is passed without a can-execute predicate, so this command stays
        // enabled while busy.
        OpenEndpointSettingsCommand = new RelayCommand(OpenEndpointSettings, null, 350);
        CloseEndpointSettingsCommand = new RelayCommand(CloseEndpointSettings, () => !IsResolvingEndpoint);
        ApplyEndpointSettingsCommand = new AsyncRelayCommand(ApplyEndpointSettingsAsync, () => !IsBusy && !IsResolvingEndpoint);
        // The QR commands also require login mode, so they disable themselves while the register
        // or recovery form is shown.
        ShowQrLoginCommand = new AsyncRelayCommand(ShowQrLoginAsync, () => IsLoginMode && !IsBusy && !IsResolvingEndpoint);
        ShowPasswordLoginCommand = new RelayCommand(ShowPasswordLogin, () => IsLoginMode && !IsBusy && !IsResolvingEndpoint);
        RefreshQrLoginCommand = new AsyncRelayCommand(RefreshQrLoginAsync, () => IsQrLoginMode && !IsQrLoginLoading && !IsBusy && !IsResolvingEndpoint);
        // The collection must exist before LoadRememberedAccounts runs, because setting Account
        // triggers RefreshRememberedAccountSelection, which walks this collection.
        RememberedAccounts = [];
        LoadRememberedAccounts();
        // This runs after every command is created, because the mode setters it drives call
        // NotifyCanExecuteChanged on the register and recovery commands.
        ApplyStartupConfig(StartupConfigRegistry.Current);
    }

    public string Account
    {
        get => _account;
        set
        {
            if (SetProperty(ref _account, value))
            {
                // Editing the account text re-highlights any remembered entry whose name matches,
                // ignoring case and surrounding whitespace.
                RefreshRememberedAccountSelection();
            }
        }
    }

    public string Password
    {
        get => _password;
        set => SetProperty(ref _password, value);
    }

    public string RegisterAccount
    {
        get => _registerAccount;
        set
        {
            if (SetProperty(ref _registerAccount, value))
            {
                // The SMS send state is re-raised on each edit, so the button's enabled state is
                // queried again after typing.
                NotifyRegisterCommandState();
            }
        }
    }

    public string RegisterNickname
    {
        get => _registerNickname;
        set => SetProperty(ref _registerNickname, value);
    }

    public string RegisterPassword
    {
        get => _registerPassword;
        set => SetProperty(ref _registerPassword, value);
    }

    public string RegisterPasswordConfirm
    {
        get => _registerPasswordConfirm;
        set => SetProperty(ref _registerPasswordConfirm, value);
    }

    public string RegisterSmsCode
    {
        get => _registerSmsCode;
        set
        {
            if (SetProperty(ref _registerSmsCode, value))
            {
                // Re-raises the register command state after each change to the code text, in the
                // same way as the account field.
                NotifyRegisterCommandState();
            }
        }
    }

    public string ForgotPasswordMobile
    {
        get => _forgotPasswordMobile;
        set
        {
            if (SetProperty(ref _forgotPasswordMobile, value))
            {
                // Each of the four recovery fields re-raises both recovery command states when its
                // text changes.
                NotifyForgotPasswordCommandState();
            }
        }
    }

    public string ForgotPasswordCode
    {
        get => _forgotPasswordCode;
        set
        {
            if (SetProperty(ref _forgotPasswordCode, value))
            {
                NotifyForgotPasswordCommandState();
            }
        }
    }

    public string ForgotPasswordNewPassword
    {
        get => _forgotPasswordNewPassword;
        set
        {
            if (SetProperty(ref _forgotPasswordNewPassword, value))
            {
                NotifyForgotPasswordCommandState();
            }
        }
    }

    public string ForgotPasswordConfirmPassword
    {
        get => _forgotPasswordConfirmPassword;
        set
        {
            if (SetProperty(ref _forgotPasswordConfirmPassword, value))
            {
                NotifyForgotPasswordCommandState();
            }
        }
    }

    public string ServerAddress
    {
        get => _serverAddress;
        set
        {
            if (SetProperty(ref _serverAddress, value))
            {
                // EndpointApiBaseUrlText reads ServerAddress whenever no usable endpoint is
                // active, so it is re-raised with it.
                OnPropertyChanged(nameof(EndpointApiBaseUrlText));
            }
        }
    }

    public string EndpointEntryUrl
    {
        get => _endpointEntryUrl;
        private set
        {
            if (SetProperty(ref _endpointEntryUrl, value))
            {
                // The summary text is re-raised after a change to the entry URL, which is the only
                // notifying setter tied to it.
                OnPropertyChanged(nameof(EndpointSummaryText));
            }
        }
    }

    public string EndpointDialogUrl
    {
        get => _endpointDialogUrl;
        set => SetProperty(ref _endpointDialogUrl, value);
    }

    public string EndpointStatusText
    {
        get => _endpointStatusText;
        private set => SetProperty(ref _endpointStatusText, value);
    }

    public bool IsEndpointSettingsOpen
    {
        get => _isEndpointSettingsOpen;
        // Private setter: the dialog opens only through OpenEndpointSettings and closes through
        // CloseEndpointSettings or after a successful apply.
        private set => SetProperty(ref _isEndpointSettingsOpen, value);
    }

    public bool IsResolvingEndpoint
    {
        get => _isResolvingEndpoint;
        private set
        {
            if (SetProperty(ref _isResolvingEndpoint, value))
            {
                OnPropertyChanged(nameof(ApplyEndpointButtonText));
                // Every command predicate except the endpoint-open command reads this flag, so all
                // of them are re-queried on each change.
                RefreshCommandState();
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                // The login and register button captions both switch to their in-progress text
                // while this flag is set.
                OnPropertyChanged(nameof(LoginButtonText));
                OnPropertyChanged(nameof(RegisterButtonText));
                // Re-queries all commands, because password login, registration and endpoint apply
                // all share this flag.
                RefreshCommandState();
            }
        }
    }

    public bool IsRegisterMode
    {
        get => _isRegisterMode;
        private set
        {
            if (SetProperty(ref _isRegisterMode, value))
            {
                // Entering or leaving register mode changes IsLoginMode, and through it the QR and
                // password-login modes, so every derived mode property and caption is re-raised.
                OnPropertyChanged(nameof(IsLoginMode));
                OnPropertyChanged(nameof(IsPasswordLoginMode));
                OnPropertyChanged(nameof(IsQrLoginMode));
                OnPropertyChanged(nameof(IsAuthModeSwitchVisible));
                OnPropertyChanged(nameof(AuthModeTitle));
                OnPropertyChanged(nameof(AuthModeSubtitle));
                OnPropertyChanged(nameof(AuthModeSwitchHint));
                OnPropertyChanged(nameof(AuthModeSwitchText));
                NotifyRegisterCommandState();
                // The QR commands are re-queried because their predicates require IsLoginMode.
                ShowQrLoginCommand.NotifyCanExecuteChanged();
                ShowPasswordLoginCommand.NotifyCanExecuteChanged();
                RefreshQrLoginCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsForgotPasswordMode
    {
        get => _isForgotPasswordMode;
        private set
        {
            if (SetProperty(ref _isForgotPasswordMode, value))
            {
                // The same derived mode properties as in register mode are re-raised, since
                // forgot-password mode also feeds IsLoginMode.
                OnPropertyChanged(nameof(IsLoginMode));
                OnPropertyChanged(nameof(IsPasswordLoginMode));
                OnPropertyChanged(nameof(IsQrLoginMode));
                OnPropertyChanged(nameof(IsAuthModeSwitchVisible));
                OnPropertyChanged(nameof(AuthModeTitle));
                OnPropertyChanged(nameof(AuthModeSubtitle));
                OnPropertyChanged(nameof(AuthModeSwitchHint));
                OnPropertyChanged(nameof(AuthModeSwitchText));
                NotifyForgotPasswordCommandState();
            }
        }
    }

    /// <summary>
    /// Login mode is the default state: neither the register form nor the recovery form is showing.
    /// </summary>
    public bool IsLoginMode => !IsRegisterMode && !IsForgotPasswordMode;

    public bool IsPasswordLoginMode => IsLoginMode && !IsQrLoginMode;

    /// <summary>
    /// The register/login switch link is hidden while the recovery form is shown; ShowLogin is the
    /// way back from recovery.
    /// </summary>
    public bool IsAuthModeSwitchVisible => !IsForgotPasswordMode;

    public bool RememberAccount
    {
        get => _rememberAccount;
        set => SetProperty(ref _rememberAccount, value);
    }

    public bool IsRememberedAccountsPopupOpen
    {
        get => _isRememberedAccountsPopupOpen;
        // The popup can only open while remembered accounts exist; opening an empty list stores
        // false.
        set => SetProperty(ref _isRememberedAccountsPopupOpen, value && HasRememberedAccounts);
    }

    public bool IsRegisterMobileMode
    {
        get => _isRegisterMobileMode;
        private set
        {
            if (SetProperty(ref _isRegisterMobileMode, value))
            {
                // The label, watermark and code-field visibility all depend on mobile mode, so
                // each is re-raised with it.
                OnPropertyChanged(nameof(RegisterAccountLabel));
                OnPropertyChanged(nameof(RegisterAccountWatermark));
                OnPropertyChanged(nameof(IsRegisterSmsCodeVisible));
                NotifyRegisterCommandState();
            }
        }
    }

    public bool IsRegisterSmsRequired
    {
        get => _isRegisterSmsRequired;
        private set
        {
            if (SetProperty(ref _isRegisterSmsRequired, value))
            {
                // The code field appears only when both mobile mode and this flag are set.
                OnPropertyChanged(nameof(IsRegisterSmsCodeVisible));
                NotifyRegisterCommandState();
            }
        }
    }

    public bool IsRegisterCodeSending
    {
        get => _isRegisterCodeSending;
        private set
        {
            if (SetProperty(ref _isRegisterCodeSending, value))
            {
                // The send button caption reads this flag first, so it shows the in-progress text
                // while the send request runs.
                OnPropertyChanged(nameof(RegisterSmsCodeButtonText));
                NotifyRegisterCommandState();
            }
        }
    }

    public bool CanShowForgotPassword
    {
        get => _canShowForgotPassword;
        private set
        {
            if (SetProperty(ref _canShowForgotPassword, value))
            {
                // Turning recovery on or off re-queries the recovery entry command and both
                // recovery form commands, which all read this flag.
                ShowForgotPasswordCommand.NotifyCanExecuteChanged();
                NotifyForgotPasswordCommandState();
            }
        }
    }

    public bool IsForgotCodeSending
    {
        get => _isForgotCodeSending;
        private set
        {
            if (SetProperty(ref _isForgotCodeSending, value))
            {
                OnPropertyChanged(nameof(ForgotPasswordCodeButtonText));
                NotifyForgotPasswordCommandState();
            }
        }
    }

    public bool IsForgotPasswordSubmitting
    {
        get => _isForgotPasswordSubmitting;
        private set
        {
            if (SetProperty(ref _isForgotPasswordSubmitting, value))
            {
                OnPropertyChanged(nameof(ForgotPasswordSubmitText));
                NotifyForgotPasswordCommandState();
            }
        }
    }

    public int ForgotCodeCooldownRemaining
    {
        get => _forgotCodeCooldownRemaining;
        private set
        {
            if (SetProperty(ref _forgotCodeCooldownRemaining, value))
            {
                // A change of a second updates the countdown caption, and reaching zero re-enables
                // the send command.
                OnPropertyChanged(nameof(ForgotPasswordCodeButtonText));
                NotifyForgotPasswordCommandState();
            }
        }
    }

    public int RegisterCodeCooldownRemaining
    {
        get => _registerCodeCooldownRemaining;
        private set
        {
            if (SetProperty(ref _registerCodeCooldownRemaining, value))
            {
                OnPropertyChanged(nameof(RegisterSmsCodeButtonText));
                NotifyRegisterCommandState();
            }
        }
    }

    /// <summary>
    /// Changes with IsBusy, which raises a notification for this caption.
    /// </summary>
    public string LoginButtonText => IsBusy ? L("正在登录...") : L("登录");

    public string RegisterButtonText => IsBusy ? "注册中..." : "创建账号";

    /// <summary>
    /// Captions are chosen by priority: recovery first, then register, then QR, otherwise the
    /// password-login greeting.
    /// </summary>
    public string AuthModeTitle => IsForgotPasswordMode ? "找回密码" : IsRegisterMode ? "创建账号" : IsQrLoginMode ? "扫码登录" : "欢迎回来";

    public string AuthModeSubtitle => IsRegisterMode ? "" : "";

    public string AuthModeSwitchHint => IsRegisterMode ? "已有账号？" : "还没有账号？";

    public string AuthModeSwitchText => IsRegisterMode ? "立即登录" : "立即注册";

    /// <summary>
    /// The caption shows the sending state first, then the remaining seconds; for example 42
    /// seconds left shows "42 秒", and 0 shows the request caption again.
    /// </summary>
    public string ForgotPasswordCodeButtonText => IsForgotCodeSending ? "发送中..."
        : ForgotCodeCooldownRemaining <= 0 ? "获取验证码"
        : $"{ForgotCodeCooldownRemaining} 秒";

    public string ForgotPasswordSubmitText => IsForgotPasswordSubmitting ? "重置中..." : "重置密码";

    /// <summary>
    /// A send is allowed only on the recovery form, with recovery enabled, nothing else running and
    /// no cooldown. For example, with ForgotCodeCooldownRemaining at 5 this is false until the
    /// countdown reaches 0.
    /// </summary>
    public bool CanSendForgotPasswordSmsCode =>
        IsForgotPasswordMode
        && CanShowForgotPassword
        && !IsBusy
        && !IsResolvingEndpoint
        && !IsForgotCodeSending
        && ForgotCodeCooldownRemaining <= 0;

    /// <summary>
    /// Unlike sending a code, submitting ignores the cooldown, so a reset can be submitted while
    /// the resend timer is still running.
    /// </summary>
    public bool CanSubmitForgotPassword =>
        IsForgotPasswordMode
        && CanShowForgotPassword
        && !IsBusy
        && !IsResolvingEndpoint
        && !IsForgotPasswordSubmitting;

    public string RegisterAccountLabel => IsRegisterMobileMode ? "手机号" : "账号";

    /// <summary>
    /// The watermark states the limits that RegisterAsync checks: 11 digits in mobile mode, 8 to 32
    /// characters otherwise.
    /// </summary>
    public string RegisterAccountWatermark => IsRegisterMobileMode ? "请输入 11 位手机号" : "请输入 8-32 位用户名";

    public bool IsRegisterSmsCodeVisible => IsRegisterMobileMode && IsRegisterSmsRequired;

    public string RegisterSmsCodeButtonText => IsRegisterCodeSending ? "发送中..."
        : RegisterCodeCooldownRemaining <= 0 ? "获取验证码"
        : $"{RegisterCodeCooldownRemaining} 秒";

    /// <summary>
    /// Requires the code field to be visible, so username registration and mobile registration
    /// without SMS never enable the send button.
    /// </summary>
    public bool CanSendRegisterSmsCode =>
        IsRegisterMode
        && IsRegisterSmsCodeVisible
        && !IsBusy
        && !IsResolvingEndpoint
        && !IsRegisterCodeSending
        && RegisterCodeCooldownRemaining <= 0;

    public string EndpointButtonText => "入口设置";

    /// <summary>
    /// Reads _activeEndpoint, a plain field, so RefreshEndpointComputedProperties must re-raise
    /// this after the endpoint changes.
    /// </summary>
    public string EndpointSummaryText =>
        _activeEndpoint?.HasAnyEndpoint == true
            ? $"当前入口：{_activeEndpoint.DisplayName}"
            : "使用默认入口";

    /// <summary>
    /// With an active endpoint this shows its API base; otherwise it shows the typed server address
    /// after normalization by RuntimeEndpointRegistry.
    /// </summary>
    public string EndpointApiBaseUrlText =>
        _activeEndpoint?.HasAnyEndpoint == true
            ? _activeEndpoint.ApiBaseUrl
            : RuntimeEndpointRegistry.NormalizeApiBaseUrl(ServerAddress);

    /// <summary>
    /// Shows the endpoint's TCP base only when one exists; a blank value falls back to the
    /// automatic-selection caption.
    /// </summary>
    public string EndpointTcpBaseUrlText =>
        _activeEndpoint?.HasAnyEndpoint == true && !string.IsNullOrWhiteSpace(_activeEndpoint.TcpBaseUrl)
            ? _activeEndpoint.TcpBaseUrl
            : "自动选择";

    public string ApplyEndpointButtonText => IsResolvingEndpoint ? "正在检测..." : "保存并检测";

    public ObservableCollection<RememberedLoginAccountItemViewModel> RememberedAccounts { get; }

    /// <summary>
    /// This is derived from the collection's count and is not raised automatically, so every method
    /// that edits RememberedAccounts raises it by hand.
    /// </summary>
    public bool HasRememberedAccounts => RememberedAccounts.Count > 0;

    public AsyncRelayCommand LoginCommand { get; }
    public AsyncRelayCommand RegisterCommand { get; }
    public RelayCommand ShowRegisterCommand { get; }
    public RelayCommand ShowLoginCommand { get; }
    public RelayCommand ShowForgotPasswordCommand { get; }
    public RelayCommand CancelForgotPasswordCommand { get; }
    public AsyncRelayCommand SendRegisterSmsCodeCommand { get; }
    public AsyncRelayCommand SendForgotPasswordSmsCodeCommand { get; }
    public AsyncRelayCommand SubmitForgotPasswordCommand { get; }
    public RelayCommand OpenEndpointSettingsCommand { get; }
    public RelayCommand CloseEndpointSettingsCommand { get; }
    public AsyncRelayCommand ApplyEndpointSettingsCommand { get; }

    // ---- QR login ----

    public AsyncRelayCommand ShowQrLoginCommand { get; }
    public RelayCommand ShowPasswordLoginCommand { get; }
    public AsyncRelayCommand RefreshQrLoginCommand { get; }

    /// <summary>
    /// QR mode only counts while in login mode; switching to register hides it without clearing the
    /// flag.
    /// </summary>
    public bool IsQrLoginMode => IsLoginMode && _isQrLoginMode;

    public bool IsQrLoginLoading
    {
        get => _isQrLoginLoading;
        private set
        {
            if (SetProperty(ref _isQrLoginLoading, value))
            {
                // The image only counts as ready when it is no longer loading, so readiness is
                // re-raised together with the spinner flag.
                OnPropertyChanged(nameof(IsQrLoginReady));
                RefreshQrLoginCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsQrLoginExpired
    {
        get => _isQrLoginExpired;
        private set
        {
            if (SetProperty(ref _isQrLoginExpired, value))
            {
                // An expired code is never ready, and expiry also hides the scanned overlay, so
                // all three dependents are re-raised.
                OnPropertyChanged(nameof(IsQrLoginReady));
                OnPropertyChanged(nameof(IsQrLoginScannedOverlayVisible));
                OnPropertyChanged(nameof(IsQrLoginStatusBelowVisible));
            }
        }
    }

    public bool IsQrLoginScanned
    {
        get => _isQrLoginScanned;
        private set
        {
            if (SetProperty(ref _isQrLoginScanned, value))
            {
                OnPropertyChanged(nameof(IsQrLoginScannedOverlayVisible));
                OnPropertyChanged(nameof(IsQrLoginStatusBelowVisible));
            }
        }
    }

    // 扫码后且未过期时显示在二维码上方的覆盖提示
    public bool IsQrLoginScannedOverlayVisible => IsQrLoginScanned && !IsQrLoginExpired;

    // 非覆盖状态下（等待扫码或已过期）显示在二维码下方的状态文字
    public bool IsQrLoginStatusBelowVisible => !IsQrLoginScannedOverlayVisible;

    /// <summary>
    /// Ready means an image exists, nothing is loading and the code has not expired; for example, a
    /// failed create leaves the image null and Expired true, so this stays false.
    /// </summary>
    public bool IsQrLoginReady => QrLoginImage is not null && !IsQrLoginLoading && !IsQrLoginExpired;

    public string QrLoginStatusText
    {
        get => _qrLoginStatusText;
        private set => SetProperty(ref _qrLoginStatusText, value);
    }

    public Bitmap? QrLoginImage
    {
        get => _qrLoginImage;
        private set
        {
            // Same-reference assignment returns early, because disposing the previous bitmap here
            // would dispose the one being kept.
            if (ReferenceEquals(_qrLoginImage, value)) return;
            var previous = _qrLoginImage;
            // SetProperty runs before the old bitmap is disposed, so bindings move to the new
            // image first.
            if (SetProperty(ref _qrLoginImage, value))
            {
                OnPropertyChanged(nameof(IsQrLoginReady));
                // The old bitmap is disposed only after the view has been told about the new one.
                previous?.Dispose();
            }
        }
    }

    private async Task ShowQrLoginAsync()
    {
        if (!IsLoginMode)
        {
            return;
        }

        // The mode flips before the network call, so the QR panel with its loading state is shown
        // while the code is being created.
        SetQrLoginMode(true);
        await CreateAndPollQrLoginAsync();
    }

    private void ShowPasswordLogin()
    {
        if (!IsLoginMode)
        {
            return;
        }

        // The session is stopped before the mode is cleared, so no poll result can update the QR
        // panel after the password form returns.
        StopQrLogin(cancelServerRequest: true);
        SetQrLoginMode(false);
    }

    private Task RefreshQrLoginAsync()
    {
        // A refresh is a full restart: CreateAndPollQrLoginAsync first stops the current session,
        // cancelling it on the server, before asking for a new code.
        return CreateAndPollQrLoginAsync();
    }

    private async Task CreateAndPollQrLoginAsync()
    {
        // Any earlier session is stopped first and cancelled on the server, so at most one QR code
        // is live for this screen.
        StopQrLogin(cancelServerRequest: true);
        var cts = new CancellationTokenSource();
        // The new source is published before the first await, so a stale task that resumes later
        // sees a different _qrLoginCts and stops.
        _qrLoginCts = cts;

        IsQrLoginLoading = true;
        IsQrLoginExpired = false;
        IsQrLoginScanned = false;
        QrLoginStatusText = "正在生成登录二维码...";
        // Assigning null through the setter disposes the previous bitmap and makes IsQrLoginReady
        // false while the new code is created.
        QrLoginImage = null;

        try
        {
            var endpoint = PrepareRuntimeEndpointForAuth();
            var qrLogin = await _authService.CreateQrLoginAsync(ServerAddress, cancellationToken: cts.Token, endpointConfig: endpoint);
            // The create call can finish after the user refreshed or left QR mode; only the source
            // that is still current may publish an image and start polling, otherwise a stale code
            // would replace the new one.
            if (cts.IsCancellationRequested || !ReferenceEquals(_qrLoginCts, cts))
            {
                return;
            }

            _activeQrLogin = qrLogin;
            // The endpoint used for creation is stored so that a later cancel goes to the same
            // endpoint, even if the server field changes meanwhile.
            _qrLoginEndpoint = endpoint;
            QrLoginImage = CreateQrLoginBitmap(qrLogin.QrContent);
            QrLoginStatusText = "请使用手机扫一扫确认登录";
            IsQrLoginLoading = false;
            // Polling is fire-and-forget on the same source, so StopQrLogin or a refresh ends it
            // through cancellation and the ownership check.
            _ = PollQrLoginLoopAsync(qrLogin, endpoint, cts);
        }
        catch (OperationCanceledException)
        {
            // Login was switched away; no UI state should be shown for an old request.
        }
        catch (Exception ex)
        {
            if (!cts.IsCancellationRequested)
            {
                // A create failure is shown as an expired code, which hides the image and leaves
                // Refresh as the way to try again; the server's message is used when it has one.
                IsQrLoginExpired = true;
                QrLoginStatusText = string.IsNullOrWhiteSpace(ex.Message) ? "二维码生成失败，请重试" : ex.Message;
            }
        }
        finally
        {
            // Only the current request may clear the loading flag; a superseded one would
            // otherwise hide the spinner of its replacement.
            if (ReferenceEquals(_qrLoginCts, cts))
            {
                IsQrLoginLoading = false;
            }
        }
    }

    private async Task PollQrLoginLoopAsync(
        QrLoginCreateResult qrLogin,
        RuntimeEndpointConfig endpoint,
        CancellationTokenSource cts)
    {
        // The server's poll interval is kept within 700–3000 ms; for example 200 becomes 700 and
        // 10000 becomes 3000.
        var interval = TimeSpan.FromMilliseconds(Math.Clamp(qrLogin.PollIntervalMilliseconds, 700, 3000));
        try
        {
            // The loop ends as soon as this source is cancelled or replaced, so at most one poll
            // loop drives the QR state at a time.
            while (!cts.IsCancellationRequested && ReferenceEquals(_qrLoginCts, cts))
            {
                // The delay comes before each poll, so the first status check happens one interval
                // after the code is shown; for example, a server interval of 1500 ms means the
                // first poll is sent about 1.5 s in.
                await Task.Delay(interval, cts.Token);
                var outcome = await _authService.PollQrLoginAsync(ServerAddress, qrLogin, cts.Token, endpoint);
                // Re-checked after every await because a refresh or mode switch may have swapped
                // the source while the poll was in flight.
                if (cts.IsCancellationRequested || !ReferenceEquals(_qrLoginCts, cts))
                {
                    return;
                }

                switch (outcome.Status)
                {
                    case "pending":
                        // A pending status clears the scanned overlay again, so the panel follows
                        // whatever the server reports on each poll.
                        IsQrLoginScanned = false;
                        QrLoginStatusText = "请使用手机扫一扫确认登录";
                        break;
                    case "scanned":
                        IsQrLoginScanned = true;
                        QrLoginStatusText = "已扫码，等待手机确认登录";
                        break;
                    case "confirmed":
                        // A confirmed status without a session cannot log in, so it is treated
                        // like a failed code and the user must refresh.
                        if (outcome.Session is not null)
                        {
                            IsQrLoginScanned = true;
                            QrLoginStatusText = "确认成功，正在登录...";
                            // Cancelling before raising the success callback stops this loop and
                            // keeps any late poll result from touching the view.
                            cts.Cancel();
                            _loginSucceeded(outcome.Session);
                            return;
                        }

                        // Every branch from here on returns, ending the loop while the source
                        // stays current; the expired code then waits for a manual refresh.
                        IsQrLoginExpired = true;
                        QrLoginStatusText = "登录请求状态异常，请刷新二维码";
                        return;
                    case "rejected":
                        IsQrLoginExpired = true;
                        QrLoginStatusText = "手机已拒绝本次登录，请刷新二维码";
                        return;
                    case "expired":
                    case "cancelled":
                    case "consumed":
                        // All three terminal server states share the same expired display.
                        IsQrLoginExpired = true;
                        QrLoginStatusText = "二维码已失效，请刷新";
                        return;
                    default:
                        // Any status string not listed above is treated as an error state rather
                        // than as pending, so an unknown reply never keeps polling.
                        IsQrLoginExpired = true;
                        QrLoginStatusText = "登录请求状态异常，请刷新二维码";
                        return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when the user switches mode, refreshes, or login succeeds.
        }
        catch (Exception ex)
        {
            // Errors are only shown by the loop that still owns the session, so a stale loop
            // cannot mark a new code as failed.
            if (!cts.IsCancellationRequested && ReferenceEquals(_qrLoginCts, cts))
            {
                IsQrLoginExpired = true;
                QrLoginStatusText = string.IsNullOrWhiteSpace(ex.Message) ? "查询登录状态失败，请刷新" : ex.Message;
            }
        }
    }

    /// <summary>
    /// Clears the fields before cancelling so that the checks against _qrLoginCts in running loops
    /// see a different source and stop updating state.
    /// </summary>
    private void StopQrLogin(bool cancelServerRequest)
    {
        // The three session fields are captured before they are cleared, so the cancel below can
        // still reach the code and endpoint that were active.
        var cts = _qrLoginCts;
        var qrLogin = _activeQrLogin;
        var endpoint = _qrLoginEndpoint;
        _qrLoginCts = null;
        _activeQrLogin = null;
        _qrLoginEndpoint = null;
        cts?.Cancel();
        // Cancellation runs before disposal, so a loop awaiting Task.Delay on this token wakes
        // with OperationCanceledException rather than waiting out its interval.
        cts?.Dispose();

        // The server request is cancelled without waiting, so switching modes never blocks on the
        // network.
        if (cancelServerRequest && qrLogin is not null)
        {
            _ = CancelQrLoginBestEffortAsync(qrLogin, endpoint);
        }
    }

    /// <summary>
    /// Errors are swallowed and the call is capped at three seconds; a failed cancel only leaves
    /// the code to expire on the server.
    /// </summary>
    private async Task CancelQrLoginBestEffortAsync(QrLoginCreateResult qrLogin, RuntimeEndpointConfig? endpoint)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            // ServerAddress is read at the time of the call, while the endpoint is the one
            // captured when the code was created.
            await _authService.CancelQrLoginAsync(ServerAddress, qrLogin, timeout.Token, endpoint);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sets the backing field directly because IsQrLoginMode is derived; dependent properties and
    /// commands are refreshed by hand.
    /// </summary>
    private void SetQrLoginMode(bool enabled)
    {
        // Repeated calls with the same value do nothing, so ShowLogin can call this while QR mode
        // is already off without raising extra notifications.
        if (_isQrLoginMode == enabled)
        {
            return;
        }

        _isQrLoginMode = enabled;
        OnPropertyChanged(nameof(IsQrLoginMode));
        OnPropertyChanged(nameof(IsPasswordLoginMode));
        // The title is re-raised because the QR branch takes part in choosing it while in login
        // mode.
        OnPropertyChanged(nameof(AuthModeTitle));
        ShowQrLoginCommand.NotifyCanExecuteChanged();
        ShowPasswordLoginCommand.NotifyCanExecuteChanged();
        RefreshQrLoginCommand.NotifyCanExecuteChanged();
    }

    private static Bitmap CreateQrLoginBitmap(string content)
    {
        using var generator = new QRCodeGenerator();
        // Content is trimmed and encoded as UTF-8 with ECC level Q.
        using var data = generator.CreateQrCode(content.Trim(), QRCodeGenerator.ECCLevel.Q, true, false, QRCodeGenerator.EciMode.Utf8);
        // Each QR module is drawn as a 9 by 9 pixel square with a quiet-zone border; the colours
        // are given as RGB byte arrays for the dark and light modules.
        var pngBytes = new PngByteQRCode(data).GetGraphic(
            pixelsPerModule: 9,
            darkColorRgba: [17, 24, 39],
            lightColorRgba: [255, 255, 255],
            drawQuietZones: true);
        using var ms = new System.IO.MemoryStream(pngBytes);
        // The Bitmap is built from the PNG bytes while the stream is still open; the stream is
        // disposed when the method returns.
        return new Bitmap(ms);
    }

    public void OpenRememberedAccountsPopup()
    {
        // The list only opens on the password form and when at least one account is stored; in
        // every other state the call does nothing.
        if (IsPasswordLoginMode && HasRememberedAccounts)
        {
            IsRememberedAccountsPopupOpen = true;
        }
    }

    private async Task LoginAsync()
    {
        // The trimmed account is the value checked, sent and remembered; for example, "  ab12  "
        // becomes "ab12" and fails the 6-character check.
        var account = Account.Trim();
        if (string.IsNullOrWhiteSpace(account))
        {
            _showToast(L("请输入账号"));
            return;
        }
        // Minimum lengths are checked here before any network call; the 6 is counted on the
        // trimmed account.
        if (account.Length < 6)
        {
            _showToast("账号至少需要 6 位");
            return;
        }
        if (string.IsNullOrWhiteSpace(Password))
        {
            _showToast(L("请输入密码"));
            return;
        }
        // The password length counts every character as typed, including spaces; for example, a
        // password of six spaces passes this check but has already failed the blank check above.
        if (Password.Length < 6)
        {
            _showToast("密码至少需要 6 位");
            return;
        }

        try
        {
            // The busy flag is set inside try, so the finally block always clears it, including
            // when the endpoint preparation throws.
            IsBusy = true;
            var runtimeEndpoint = PrepareRuntimeEndpointForAuth();
            // Only the account is trimmed; the password is sent as typed.
            var session = await _authService.LoginAsync(ServerAddress, account, Password, CancellationToken.None, runtimeEndpoint);
            if (RememberAccount)
            {
                // Saving happens only after a successful login, so failed credentials are never
                // remembered; a save failure only shows a toast and still logs in.
                await TrySaveRememberedAccountAsync(account, Password);
            }
            // The success callback runs inside try, so an exception it throws is also shown as a
            // toast and the busy flag is still cleared.
            _loginSucceeded(session);
        }
        catch (Exception ex)
        {
            // Server and network errors are reported only through their message text; the form
            // keeps its values so the user can retry.
            _showToast(ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RegisterAsync()
    {
        // Account, nickname and SMS code are trimmed, but both passwords are used exactly as
        // typed.
        var account = RegisterAccount.Trim();
        var nickname = RegisterNickname.Trim();
        var password = RegisterPassword;
        var confirmPassword = RegisterPasswordConfirm;
        var smsCode = RegisterSmsCode.Trim();

        if (string.IsNullOrWhiteSpace(account))
        {
            _showToast(IsRegisterMobileMode ? "请输入手机号" : "请输入账号");
            return;
        }
        if (IsRegisterMobileMode)
        {
            // The normalized mobile number is the value validated and sent, not the raw input.
            account = NormalizeMobileAccount(account);
            // For example, "+86 138-0000-0000" normalizes to "13800000000", which passes;
            // "12800000000" fails because its second digit is 2.
            if (!IsValidMobile(account))
            {
                _showToast("请输入合法的 11 位手机号");
                return;
            }
        }
        else if (account.Length < 8 || account.Length > 32)
        {
            _showToast("账号长度需要在 8-32 位之间");
            return;
        }
        // Because the nickname is trimmed, a nickname of only spaces has length 0 here and is
        // rejected.
        if (nickname.Length < 1 || nickname.Length > 32)
        {
            _showToast("昵称长度需要在 1-32 个字符之间");
            return;
        }
        if (password.Length < 6 || password.Length > 32)
        {
            _showToast("密码长度需要在 6-32 位之间");
            return;
        }
        // The passwords are compared with Ordinal, so a difference in case or in trailing spaces
        // counts as a mismatch.
        if (!string.Equals(password, confirmPassword, StringComparison.Ordinal))
        {
            _showToast("两次密码输入不一致");
            return;
        }
        // The SMS code is only required when the code field is shown, meaning mobile mode with SMS
        // required.
        if (IsRegisterSmsCodeVisible && string.IsNullOrWhiteSpace(smsCode))
        {
            _showToast("请输入短信验证码");
            return;
        }

        try
        {
            IsBusy = true;
            var runtimeEndpoint = PrepareRuntimeEndpointForAuth();
            // The mobile-mode flag tells the service how to treat the account, and the SMS code is
            // sent even when blank, for example in username mode.
            await _authService.RegisterAsync(
                ServerAddress,
                account,
                nickname,
                password,
                IsRegisterMobileMode,
                smsCode,
                cancellationToken: CancellationToken.None,
                endpointConfig: runtimeEndpoint);

            // 注册成功后直接登录，用注册的账号密码
            var session = await _authService.LoginAsync(ServerAddress, account, password, CancellationToken.None, runtimeEndpoint);

            // The SMS code and cooldown are cleared only after both registration and login
            // succeed; if the follow-up login throws, the catch shows its message and this state
            // is kept.
            ClearRegisterSmsCodeState();
            _showToast("注册成功，已自动登录");
            _loginSucceeded(session);
        }
        catch (Exception ex)
        {
            _showToast(ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SendRegisterSmsCodeAsync()
    {
        // The number is normalized first, so formats such as "+86 138 0000 0000" are accepted for
        // sending.
        var mobile = NormalizeMobileAccount(RegisterAccount);
        // Returns quietly when the code field is hidden, because the button should not be
        // reachable then.
        if (!IsRegisterSmsCodeVisible)
        {
            return;
        }

        if (!IsValidMobile(mobile))
        {
            _showToast("请输入合法的 11 位手机号");
            return;
        }

        try
        {
            // The sending flag disables the button and shows the in-progress caption until the
            // finally block resets it, whether the send succeeds or fails.
            IsRegisterCodeSending = true;
            var runtimeEndpoint = PrepareRuntimeEndpointForAuth();
            var result = await _authService.SendRegisterSmsCodeAsync(ServerAddress, mobile, CancellationToken.None, runtimeEndpoint);
            _showToast("验证码已发送");
            // A positive interval from the server takes priority over the configured default.
            StartRegisterCodeCountdown(result.ResendIntervalSeconds > 0 ? result.ResendIntervalSeconds : _registerSmsResendIntervalSeconds);
        }
        catch (Exception ex)
        {
            _showToast(ex.Message);
        }
        finally
        {
            IsRegisterCodeSending = false;
        }
    }

    private async Task SendForgotPasswordSmsCodeAsync()
    {
        // Unlike the register path, there is no visibility check here; the command predicate
        // already limits sending to the recovery form with recovery enabled.
        var mobile = NormalizeMobileAccount(ForgotPasswordMobile);
        if (!IsValidMobile(mobile))
        {
            _showToast("请输入合法的 11 位手机号");
            return;
        }

        try
        {
            IsForgotCodeSending = true;
            var runtimeEndpoint = PrepareRuntimeEndpointForAuth();
            var result = await _authService.SendForgotLoginPasswordSmsCodeAsync(ServerAddress, mobile, CancellationToken.None, runtimeEndpoint);
            _showToast("验证码已发送");
            // The server's positive interval takes priority again, falling back to the recovery
            // interval taken from the SMS config.
            StartForgotCodeCountdown(result.ResendIntervalSeconds > 0 ? result.ResendIntervalSeconds : _forgotPasswordResendIntervalSeconds);
        }
        catch (Exception ex)
        {
            _showToast(ex.Message);
        }
        finally
        {
            IsForgotCodeSending = false;
        }
    }

    private async Task SubmitForgotPasswordAsync()
    {
        // The mobile number is normalized here too, so the value reset on the server matches what
        // the send step used.
        var mobile = NormalizeMobileAccount(ForgotPasswordMobile);
        var smsCode = ForgotPasswordCode.Trim();
        var newPassword = ForgotPasswordNewPassword;
        var confirmPassword = ForgotPasswordConfirmPassword;

        if (!IsValidMobile(mobile))
        {
            _showToast("请输入合法的 11 位手机号");
            return;
        }
        if (string.IsNullOrWhiteSpace(smsCode))
        {
            _showToast("请输入短信验证码");
            return;
        }
        // The same 6–32 character rule as registration applies, counted on the untrimmed new
        // password.
        if (newPassword.Length < 6 || newPassword.Length > 32)
        {
            _showToast("密码长度需要在 6-32 位之间");
            return;
        }
        if (!string.Equals(newPassword, confirmPassword, StringComparison.Ordinal))
        {
            _showToast("两次密码输入不一致");
            return;
        }

        try
        {
            // Only this flag guards the submit button; the busy flag used by login and
            // registration is not set here.
            IsForgotPasswordSubmitting = true;
            var runtimeEndpoint = PrepareRuntimeEndpointForAuth();
            await _authService.ForgotLoginPasswordAsync(
                ServerAddress,
                mobile,
                smsCode,
                newPassword,
                CancellationToken.None,
                runtimeEndpoint);

            _showToast("密码已重置，请重新登录");
            // The mobile number is kept while the code, passwords and countdown are cleared, so a
            // later reset can reuse it.
            ClearForgotPasswordForm();
            // ShowLogin runs after the form is cleared, returning the user to password login to
            // sign in with the new password.
            ShowLogin();
        }
        catch (Exception ex)
        {
            _showToast(ex.Message);
        }
        finally
        {
            IsForgotPasswordSubmitting = false;
        }
    }

    private void ApplyStartupConfig(StartupConfigResult? startupConfig)
    {
        // A null config or section is replaced by defaults, so this also runs before any config
        // has been fetched.
        var safeStartupConfig = startupConfig ?? new StartupConfigResult();
        // Missing sections become empty result objects, so every setting below reads its default
        // instead of throwing.
        var registerConfig = safeStartupConfig.RegisterConfig ?? new RegisterConfigResult();
        var smsConfig = safeStartupConfig.SmsConfig ?? new SmsConfigResult();

        // Mobile registration is chosen when any of these settings asks for it, or when mobile is
        // the only allowed method.
        IsRegisterMobileMode = safeStartupConfig.InputMode == 1
            || registerConfig.InputMode == 1
            || registerConfig.RegisterMethod == 2
            || (registerConfig.AllowMobileRegister && !registerConfig.AllowUsernameRegister);
        // An SMS code is only required in mobile mode; with username registration the server flag
        // is ignored.
        IsRegisterSmsRequired = IsRegisterMobileMode && registerConfig.RegisterSmsRequired;
        // A zero or negative resend interval from the server falls back to 60 seconds.
        _registerSmsResendIntervalSeconds = registerConfig.SmsCodeResendIntervalSeconds > 0
            ? registerConfig.SmsCodeResendIntervalSeconds
            : 60;
        // Recovery is offered only when the SMS config enables verification; with the default
        // empty config it depends on that object's default.
        CanShowForgotPassword = smsConfig.SmsVerificationEnabled;
        // The recovery resend interval comes from the SMS section, while the register interval
        // above comes from the register section; each falls back to 60 on its own.
        _forgotPasswordResendIntervalSeconds = smsConfig.SmsCodeResendIntervalSeconds > 0
            ? smsConfig.SmsCodeResendIntervalSeconds
            : 60;

        // If SMS recovery becomes disabled while the form is open, the view is sent back to login.
        if (!CanShowForgotPassword && IsForgotPasswordMode)
        {
            ShowLogin();
        }
    }

    private async Task RefreshStartupConfigAsync()
    {
        // The endpoint is resolved without updating the shared registry, unlike the auth paths
        // that use PrepareRuntimeEndpointForAuth.
        var runtimeEndpoint = ResolveActiveEndpointForLogin();
        var startupConfig = await _authService.GetStartupConfigAsync(ServerAddress, CancellationToken.None, runtimeEndpoint);
        // The fetched config is published to the registry and saved to the store before it is
        // applied, so this screen and the stored copy hold the same values; exceptions propagate
        // to the caller.
        StartupConfigRegistry.Set(startupConfig);
        _startupConfigStore.Save(startupConfig);
        ApplyStartupConfig(startupConfig);
    }

    private async Task ApplyEndpointSettingsAsync()
    {
        try
        {
            IsResolvingEndpoint = true;
            EndpointStatusText = "正在检测入口节点...";
            // The entry URL typed in the dialog is resolved, with the last known good API base, or
            // else the active endpoint's bootstrap base, passed as a fallback.
            var result = await _endpointBootstrapService.ResolveAsync(
                EndpointDialogUrl,
                FirstNonEmpty(_endpointSettings.LastGoodApiBaseUrl, _activeEndpoint?.BootstrapApiBaseUrl),
                CancellationToken.None);

            // The active endpoint is replaced before ServerAddress is set below, so
            // EndpointApiBaseUrlText and later auth calls compare against the new endpoint.
            _activeEndpoint = result.Config;
            // Replaced as a whole so the saved settings describe only the endpoint just resolved.
            _endpointSettings = new EndpointSettings
            {
                BootstrapEntryUrl = result.Config.BootstrapEntryUrl,
                LastGoodApiBaseUrl = result.Config.BootstrapApiBaseUrl,
                BootstrapApiList = result.BootstrapApiList,
                CurrentEndpoint = result.Config
            };
            _endpointSettingsStore.Save(_endpointSettings);
            RuntimeEndpointRegistry.Set(result.Config);

            EndpointEntryUrl = result.Config.BootstrapEntryUrl;
            EndpointDialogUrl = result.Config.BootstrapEntryUrl;
            // The server field is set to the new endpoint's API base so that
            // ResolveActiveEndpointForLogin keeps choosing this endpoint until the field is
            // edited.
            ServerAddress = result.Config.ApiBaseUrl;
            EndpointStatusText = $"已选择可用节点：{result.Config.DisplayName}";
            // The three computed endpoint texts read _activeEndpoint directly, so they are
            // re-raised by hand after it changes.
            RefreshEndpointComputedProperties();
            IsEndpointSettingsOpen = false;
            _showToast("入口已更新");
            // Runs after the dialog has closed and the toast has shown, so a failure here leaves
            // the new endpoint saved and only reports the error.
            await RefreshStartupConfigAsync();
        }
        catch (Exception ex)
        {
            // On failure the dialog stays open with the error as its status text, and the previous
            // endpoint and settings are kept unless the failure came from the startup config
            // refresh.
            EndpointStatusText = ex.Message;
            _showToast(ex.Message);
        }
        finally
        {
            IsResolvingEndpoint = false;
        }
    }

    private void ShowRegister()
    {
        // Any QR session is stopped, but the raw QR flag is kept; IsQrLoginMode reads false while
        // register mode is on.
        StopQrLogin(cancelServerRequest: true);
        IsForgotPasswordMode = false;
        IsRegisterMode = true;
    }

    private void ShowLogin()
    {
        // This is also the way out of recovery mode: the cancel command, a successful reset and a
        // config that disables recovery all land here.
        StopQrLogin(cancelServerRequest: true);
        SetQrLoginMode(false);
        IsForgotPasswordMode = false;
        IsRegisterMode = false;
    }

    private void ShowForgotPassword()
    {
        // The command predicate already requires this flag, but the method also checks it and
        // explains with a toast when recovery is off.
        if (!CanShowForgotPassword)
        {
            _showToast("暂未开启短信找回");
            return;
        }

        StopQrLogin(cancelServerRequest: true);
        SetQrLoginMode(false);
        IsRegisterMode = false;
        IsForgotPasswordMode = true;
        // The login account is copied only when the recovery field is empty and the account is a
        // valid mobile number.
        if (string.IsNullOrWhiteSpace(ForgotPasswordMobile) && IsValidMobile(NormalizeMobileAccount(Account)))
        {
            // The raw account text is copied, not its normalized form; the recovery handlers
            // normalize it again before use.
            ForgotPasswordMobile = Account;
        }
    }

    private void LoadRememberedAccounts()
    {
        // The list is rebuilt from the store on every call, so entries never pile up as
        // duplicates.
        RememberedAccounts.Clear();
        foreach (var account in _rememberedAccountStore.Load())
        {
            RememberedAccounts.Add(CreateRememberedAccountItem(account));
        }

        // The first remembered account fills the form only when no account has been typed.
        if (RememberedAccounts.Count > 0 && string.IsNullOrWhiteSpace(Account))
        {
            // The first stored entry fills both account and password; the store's order decides
            // which entry comes first.
            ApplyRememberedAccount(RememberedAccounts[0]);
        }

        OnPropertyChanged(nameof(HasRememberedAccounts));
        RefreshRememberedAccountSelection();
    }

    /// <summary>
    /// Used after a save. Unlike LoadRememberedAccounts, it never fills the form; it only marks the
    /// account that was just saved.
    /// </summary>
    private void ReloadRememberedAccountsFromStore(string? preferredAccount)
    {
        RememberedAccounts.Clear();
        foreach (var account in _rememberedAccountStore.Load())
        {
            RememberedAccounts.Add(CreateRememberedAccountItem(account));
        }

        OnPropertyChanged(nameof(HasRememberedAccounts));

        // Matching is case-insensitive, like the selection refresh below.
        var selected = RememberedAccounts.FirstOrDefault(item => string.Equals(item.Account, preferredAccount, StringComparison.OrdinalIgnoreCase));
        if (selected is not null)
        {
            selected.IsSelected = true;
        }
        else
        {
            // When the preferred account is not in the reloaded list, selection falls back to
            // whatever matches the current Account text.
            RefreshRememberedAccountSelection();
        }
    }

    private RememberedLoginAccountItemViewModel CreateRememberedAccountItem(RememberedLoginAccount account)
    {
        // Each item gets two callbacks: choosing it fills the form and closes the popup, and
        // deleting it starts an asynchronous delete that reports its own errors.
        return new RememberedLoginAccountItemViewModel(
            account.Account,
            account.Password,
            account.UpdatedAt,
            item =>
            {
                ApplyRememberedAccount(item);
                IsRememberedAccountsPopupOpen = false;
            },
            item => _ = DeleteRememberedAccountAsync(item));
    }

    private async Task DeleteRememberedAccountAsync(RememberedLoginAccountItemViewModel item)
    {
        try
        {
            // The store is updated first; if the delete throws, the item stays in the list and
            // only a toast is shown.
            await _rememberedAccountStore.DeleteAsync(item.Account);
            RememberedAccounts.Remove(item);
            // Clears the form only when it shows the deleted account, so its stored password does
            // not remain filled in.
            if (string.Equals(Account.Trim(), item.Account, StringComparison.OrdinalIgnoreCase))
            {
                // Clearing Account through its setter also refreshes the selection highlight for
                // the remaining items.
                Account = string.Empty;
                Password = string.Empty;
            }

            OnPropertyChanged(nameof(HasRememberedAccounts));
            RefreshRememberedAccountSelection();
            // The popup is closed when the list becomes empty.
            if (!HasRememberedAccounts)
            {
                IsRememberedAccountsPopupOpen = false;
            }
        }
        catch (Exception ex)
        {
            _showToast(string.IsNullOrWhiteSpace(ex.Message) ? "删除账号失败，请稍后重试" : ex.Message);
        }
    }

    private void ApplyRememberedAccount(RememberedLoginAccountItemViewModel item)
    {
        // When the value is unchanged, the Account setter skips its refresh, so the explicit
        // refresh below still marks the chosen item.
        Account = item.Account;
        Password = item.Password;
        // Choosing a stored account re-enables remembering, so the next successful login updates
        // that entry.
        RememberAccount = true;
        RefreshRememberedAccountSelection();
    }

    private async Task TrySaveRememberedAccountAsync(string account, string password)
    {
        try
        {
            await _rememberedAccountStore.SaveOrUpdateAsync(account, password);
            // The list is reloaded from the store instead of being patched in place, so the
            // store's order and any change made by the update are shown.
            ReloadRememberedAccountsFromStore(account);
        }
        catch (Exception ex)
        {
            _showToast(string.IsNullOrWhiteSpace(ex.Message) ? "账号保存失败，请稍后重试" : ex.Message);
        }
    }

    private void RefreshRememberedAccountSelection()
    {
        // The comparison trims the typed account and ignores case; for example " Alice " selects a
        // stored "alice".
        var current = Account.Trim();
        foreach (var item in RememberedAccounts)
        {
            // An empty account selects nothing, even if a stored entry were blank.
            item.IsSelected = !string.IsNullOrWhiteSpace(current)
                && string.Equals(item.Account, current, StringComparison.OrdinalIgnoreCase);
        }
    }

    private void OpenEndpointSettings()
    {
        // The dialog is pre-filled with the current entry URL, or else the saved bootstrap entry,
        // or else left empty.
        EndpointDialogUrl = FirstNonEmpty(EndpointEntryUrl, _endpointSettings.BootstrapEntryUrl, "");
        EndpointStatusText = _activeEndpoint?.HasAnyEndpoint == true
            ? $"当前使用：{_activeEndpoint.DisplayName}"
            : "填写入口地址后，系统会自动选择可用节点";
        IsEndpointSettingsOpen = true;
    }

    private void CloseEndpointSettings()
    {
        // The dialog stays open during resolution so the status text and result are not lost.
        if (IsResolvingEndpoint)
        {
            return;
        }

        IsEndpointSettingsOpen = false;
    }

    private void RestoreEndpointSettings()
    {
        // The bootstrap service rebuilds the endpoint from the saved settings; a result with no
        // endpoint leaves login on the typed server address.
        _activeEndpoint = _endpointBootstrapService.RestoreCachedEndpoint(_endpointSettings);
        if (_activeEndpoint?.HasAnyEndpoint == true)
        {
            // The restored endpoint is published to the shared registry at startup, before any
            // auth call prepares it again.
            RuntimeEndpointRegistry.Set(_activeEndpoint);
            EndpointEntryUrl = FirstNonEmpty(_activeEndpoint.BootstrapEntryUrl, _endpointSettings.BootstrapEntryUrl, "");
            EndpointDialogUrl = EndpointEntryUrl;
            ServerAddress = _activeEndpoint.ApiBaseUrl;
            RefreshEndpointComputedProperties();
        }
        else
        {
            // Without a usable cached endpoint, only the saved entry URL is shown, and
            // ServerAddress keeps its initial empty value.
            EndpointEntryUrl = FirstNonEmpty(_endpointSettings.BootstrapEntryUrl, "");
            EndpointDialogUrl = EndpointEntryUrl;
        }
    }

    /// <summary>
    /// Keeps the shared registry in step with the endpoint passed to the auth call, clearing it
    /// when the typed address is used directly.
    /// </summary>
    private RuntimeEndpointConfig? PrepareRuntimeEndpointForAuth()
    {
        // The registry is updated on every auth call, so a field edited after resolving also
        // clears the shared endpoint.
        var runtimeEndpoint = ResolveActiveEndpointForLogin();
        if (runtimeEndpoint is null)
        {
            RuntimeEndpointRegistry.Clear();
        }
        else
        {
            RuntimeEndpointRegistry.Set(runtimeEndpoint);
        }

        return runtimeEndpoint;
    }

    /// <summary>
    /// Uses the cached endpoint only while the server field still normalizes to its API base; any
    /// manual edit falls back to the typed address with a null endpoint.
    /// </summary>
    private RuntimeEndpointConfig? ResolveActiveEndpointForLogin()
    {
        var endpoint = _activeEndpoint;
        if (endpoint?.HasAnyEndpoint != true)
        {
            return null;
        }

        var currentApiBase = RuntimeEndpointRegistry.NormalizeApiBaseUrl(ServerAddress);
        // Example: with an endpoint whose API base is the address shown in the field, login uses
        // it; once the user types a different host, this returns null and the typed address is
        // used instead.
        if (!string.Equals(currentApiBase, endpoint.ApiBaseUrl, StringComparison.OrdinalIgnoreCase))
        {
            // The visible server field is the source of truth for direct URL logins.
            // Never send credentials to an old STCP endpoint because the field was edited manually.
            return null;
        }

        return endpoint;
    }

    private void RefreshEndpointComputedProperties()
    {
        OnPropertyChanged(nameof(EndpointSummaryText));
        OnPropertyChanged(nameof(EndpointApiBaseUrlText));
        OnPropertyChanged(nameof(EndpointTcpBaseUrlText));
    }

    /// <summary>
    /// A new countdown cancels the old one so that two loops never decrement the same counter.
    /// </summary>
    private void StartRegisterCodeCountdown(int seconds)
    {
        _registerCodeCountdownCts?.Cancel();
        _registerCodeCountdownCts = new CancellationTokenSource();
        var token = _registerCodeCountdownCts.Token;
        // At least one second, so a zero interval still briefly blocks resending.
        RegisterCodeCooldownRemaining = Math.Max(1, seconds);
        _ = RunRegisterCodeCountdownAsync(token);
    }

    private async Task RunRegisterCodeCountdownAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The loop stops once the counter reaches zero, or when the token is cancelled by a
            // restart or a cleared form.
            while (RegisterCodeCooldownRemaining > 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                // Math.Max keeps the counter at zero or above, even if it was set to zero
                // elsewhere between ticks.
                RegisterCodeCooldownRemaining = Math.Max(0, RegisterCodeCooldownRemaining - 1);
            }
        }
        catch (OperationCanceledException)
        {
            // ignore
        }
    }

    /// <summary>
    /// Works like the register countdown: it cancels any previous loop and starts at no less than
    /// one second.
    /// </summary>
    private void StartForgotCodeCountdown(int seconds)
    {
        // Cancelling the previous source stops its loop at its next delay, so only the new loop
        // decrements the shared counter.
        _forgotCodeCountdownCts?.Cancel();
        _forgotCodeCountdownCts = new CancellationTokenSource();
        var token = _forgotCodeCountdownCts.Token;
        ForgotCodeCooldownRemaining = Math.Max(1, seconds);
        _ = RunForgotCodeCountdownAsync(token);
    }

    private async Task RunForgotCodeCountdownAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (ForgotCodeCooldownRemaining > 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                // Each tick re-raises the caption and the recovery command state through the
                // property setter.
                ForgotCodeCooldownRemaining = Math.Max(0, ForgotCodeCooldownRemaining - 1);
            }
        }
        catch (OperationCanceledException)
        {
            // ignore
        }
    }

    private void ClearForgotPasswordForm()
    {
        // Clearing the fields through their setters re-raises the recovery command state each
        // time.
        ForgotPasswordCode = string.Empty;
        ForgotPasswordNewPassword = string.Empty;
        ForgotPasswordConfirmPassword = string.Empty;
        // The source is dropped after cancelling so the next send starts a fresh countdown.
        _forgotCodeCountdownCts?.Cancel();
        _forgotCodeCountdownCts = null;
        ForgotCodeCooldownRemaining = 0;
    }

    private void ClearRegisterSmsCodeState()
    {
        // Run after a successful registration, so a later visit to the register form starts
        // without a code or a cooldown.
        RegisterSmsCode = string.Empty;
        _registerCodeCountdownCts?.Cancel();
        _registerCodeCountdownCts = null;
        RegisterCodeCooldownRemaining = 0;
    }

    private void NotifyForgotPasswordCommandState()
    {
        // Both aggregate properties are raised for bindings that read them, and both commands are
        // re-queried for buttons bound to the commands.
        OnPropertyChanged(nameof(CanSendForgotPasswordSmsCode));
        OnPropertyChanged(nameof(CanSubmitForgotPassword));
        SendForgotPasswordSmsCodeCommand.NotifyCanExecuteChanged();
        SubmitForgotPasswordCommand.NotifyCanExecuteChanged();
    }

    private void NotifyRegisterCommandState()
    {
        // Registration itself is re-queried through IsBusy changes; this only covers the SMS send
        // state.
        OnPropertyChanged(nameof(CanSendRegisterSmsCode));
        SendRegisterSmsCodeCommand.NotifyCanExecuteChanged();
    }

    private void RefreshCommandState()
    {
        // Re-queries every command except the endpoint-open command, which was created without a
        // predicate.
        LoginCommand.NotifyCanExecuteChanged();
        RegisterCommand.NotifyCanExecuteChanged();
        ShowRegisterCommand.NotifyCanExecuteChanged();
        ShowLoginCommand.NotifyCanExecuteChanged();
        ShowForgotPasswordCommand.NotifyCanExecuteChanged();
        CancelForgotPasswordCommand.NotifyCanExecuteChanged();
        NotifyRegisterCommandState();
        NotifyForgotPasswordCommandState();
        ApplyEndpointSettingsCommand.NotifyCanExecuteChanged();
        CloseEndpointSettingsCommand.NotifyCanExecuteChanged();
        ShowQrLoginCommand.NotifyCanExecuteChanged();
        ShowPasswordLoginCommand.NotifyCanExecuteChanged();
        RefreshQrLoginCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Returns the first value that is not blank, trimmed, or an empty string when every value is
    /// blank.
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
    /// Strips spaces and dashes, then a +86 prefix or a leading 86 on a 13-digit value; for example
    /// "+86 138-0000-0000" becomes "13800000000".
    /// </summary>
    private static string NormalizeMobileAccount(string account)
    {
        var mobile = account.Trim().Replace(" ", "", StringComparison.Ordinal).Replace("-", "", StringComparison.Ordinal);
        if (mobile.StartsWith("+86", StringComparison.Ordinal))
        {
            // "+86" is removed whatever the length; for example, "+8613800000000" becomes
            // "13800000000".
            mobile = mobile[3..];
        }
        else if (mobile.Length == 13 && mobile.StartsWith("86", StringComparison.Ordinal))
        {
            // A bare "86" is removed only from a 13-character value, so an ordinary 11-digit
            // number starting with 86 is left unchanged.
            mobile = mobile[2..];
        }

        // Non-digit characters other than spaces and dashes are kept here; IsValidMobile is the
        // step that rejects them.
        return mobile;
    }

    /// <summary>
    /// Accepts exactly 11 ASCII digits starting with 1 and a second digit from 3 to 9.
    /// </summary>
    private static bool IsValidMobile(string mobile)
    {
        // Example: "13800000000" passes; "12800000000" fails on its second digit, and
        // "1380000000a" fails the ASCII digit check.
        return mobile.Length == 11
            && mobile[0] == '1'
            && mobile[1] >= '3'
            && mobile[1] <= '9'
            && mobile.All(char.IsAsciiDigit);
    }
}
