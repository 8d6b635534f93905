/*
 * Checks the current server endpoint for a newer client release and controls the update prompt.
 * Each endpoint maps to a scope string. Switching scope resets the per-scope flags and first shows
 * any cached release that still applies, before the network check. CheckAsync fetches the latest
 * release with a 15-second timeout, decides whether to show the prompt and saves the result.
 * OnActivatedAsync throttles automatic checks. Download opens the release URL only when the policy
 * allows it. A mandatory release keeps the prompt open against both Later and a successful
 * Download.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using QuadaLio.Infrastructure.Runtime;
using QuadaLio.Infrastructure.Updates;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

public sealed class VersionUpdateViewModel : ViewModelBase
{
    private readonly IVersionUpdateService _service;
    private readonly Func<RuntimeEndpointConfig?> _endpoint;
    private readonly Action<string> _openDownload;
    private readonly Action<string> _showToast;
    private VersionRelease? _release;
    private bool _isVisible;
    private bool _isChecking;
    /// <summary>
    /// Set by any manual call, even one that arrives while a check is running, so that the running
    /// check reports its outcome by toast. It is cleared in CheckAsync's finally block.
    /// </summary>
    private bool _manualRequested;
    private bool _didCheck;
    /// <summary>
    /// Whether the prompt has been shown in the current scope. Automatic checks show a
    /// non-mandatory update only once per scope.
    /// </summary>
    private bool _prompted;
    /// <summary>
    /// Stopwatch timestamp of the last started check. 0 means no check has been attempted yet.
    /// </summary>
    private long _lastAttempt;
    private string _scope = "";
    private string _status = "";
    private string _errorMessage = "";

    public VersionUpdateViewModel(
        Action<string> showToast,
        IVersionUpdateService? service = null,
        Func<RuntimeEndpointConfig?>? endpoint = null,
        Action<string>? openDownload = null)
    {
        _service = service ?? new VersionUpdateService();
        _endpoint = endpoint ?? (() => RuntimeEndpointRegistry.Current);
        _openDownload = openDownload ?? (url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }));
        _showToast = showToast;
        CheckCommand = new AsyncRelayCommand(() => CheckAsync(true));
        DownloadCommand = new RelayCommand(_ => Download());
        LaterCommand = new RelayCommand(_ =>
        {
            if (!IsMandatory) IsVisible = false;
        });
    }

    public AsyncRelayCommand CheckCommand { get; }
    public RelayCommand DownloadCommand { get; }
    public RelayCommand LaterCommand { get; }
    public bool IsVisible { get => _isVisible; private set => SetProperty(ref _isVisible, value); }
    public bool IsChecking { get => _isChecking; private set => SetProperty(ref _isChecking, value); }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public string ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            SetProperty(ref _errorMessage, value);
            OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public bool HasUpdate => _release?.HasUpdate == true;
    public bool IsMandatory => _release?.IsMandatory == true;
    public string ReleaseTitle => _release?.VersionName ?? "";
    public string ReleaseNotes => _release?.ReleaseNotes ?? "";
    public string CurrentVersionText => "v1.1.4 · Build 18 · 内部版本 5";
    public string TargetVersionText
    {
        get
        {
            List<string> parts = [];
            if (!string.IsNullOrWhiteSpace(_release?.VersionCode)) parts.Add(_release.VersionCode);
            if (!string.IsNullOrWhiteSpace(_release?.BuildVersion)) parts.Add($"Build {_release.BuildVersion}");
            if (_release?.InternalVersion > 0) parts.Add($"内部版本 {_release.InternalVersion}");
            return string.Join(" · ", parts);
        }
    }

    public Task OnActivatedAsync()
    {
        RuntimeEndpointConfig? endpoint = _endpoint();
        // A changed scope forces a check regardless of throttling.
        if (endpoint is not null && VersionUpdateService.Scope(endpoint) != _scope) return CheckAsync();
        TimeSpan elapsed = Stopwatch.GetElapsedTime(_lastAttempt);
        // The throttle window is 60 s for a mandatory release and 15 s otherwise.
        bool frequent = _lastAttempt != 0 && elapsed < TimeSpan.FromSeconds(IsMandatory ? 60 : 15);
        // Because && binds first, activation is skipped while checking, after a completed
        // non-mandatory check, or inside the window. For example, a mandatory release last checked
        // 30 s ago is skipped, and one checked 70 s ago is checked again.
        return IsChecking || _didCheck && !IsMandatory || frequent ? Task.CompletedTask : CheckAsync();
    }

    public async Task CheckAsync(bool manual = false)
    {
        // The flag is ORed in before the IsChecking guard, so a manual request is not lost while a
        // check is running.
        _manualRequested |= manual;
        if (IsChecking) return;
        RuntimeEndpointConfig? endpoint = _endpoint();
        if (endpoint is null || string.IsNullOrWhiteSpace(endpoint.ApiBaseUrl))
        {
            if (manual) _showToast("正在连接服务器，请稍后重试");
            _manualRequested = false;
            return;
        }

        string scope = VersionUpdateService.Scope(endpoint);
        if (_scope != scope)
        {
            _scope = scope;
            _didCheck = false;
            _prompted = false;
            // The release is cleared and the prompt hidden before the cache loads, so one scope's
            // release never shows under another.
            Apply(null, false);
            VersionUpdateCache? cached = _service.Load(scope);
            // A cached release is shown, but the prompt opens only if that release is mandatory.
            // CachedUpdateApplies is given 1.1.4, 18 and 5 as the running version.
            if (cached is not null && VersionUpdatePolicy.CachedUpdateApplies(cached, "1.1.4", "18", 5L))
                Apply(cached.Release, cached.Release?.IsMandatory == true);
        }

        IsChecking = true;
        ErrorMessage = "";
        Status = "正在检查更新";
        _lastAttempt = Stopwatch.GetTimestamp();
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            VersionRelease release = await _service.LatestAsync(endpoint, timeout.Token);
            // If the endpoint's scope changed during the request, the result is discarded without
            // saving. The finally block still resets the flags.
            if (_endpoint() is not { } current || VersionUpdateService.Scope(current) != scope) return;
            _didCheck = true;
            // The prompt is shown for an update when it is manual, mandatory or not yet prompted.
            // For example, a second automatic check finding the same optional update leaves the
            // prompt hidden.
            Apply(release, release.HasUpdate && (_manualRequested || release.IsMandatory || !_prompted));
            if (IsVisible) _prompted = true;
            Status = HasUpdate ? "发现新版本" : "已是最新版本";
            if (_manualRequested && !HasUpdate) _showToast(Status);
            // A save failure lands in the catch below and is reported as a failed check, although
            // the release has already been applied.
            await _service.SaveAsync(scope, release);
        }
        catch (Exception exception)
        {
            AppDebugLog.Exception("version-update.check", exception);
            Status = "检查失败，请重试";
            ErrorMessage = "版本检查失败，请稍后重试";
            if (_manualRequested) _showToast("版本检查失败，请稍后重试");
        }
        finally
        {
            _manualRequested = false;
            IsChecking = false;
        }
    }

    /// <summary>
    /// Notifies every property derived from _release, then sets visibility.
    /// </summary>
    private void Apply(VersionRelease? release, bool show)
    {
        _release = release;
        OnPropertyChanged(nameof(HasUpdate));
        OnPropertyChanged(nameof(IsMandatory));
        OnPropertyChanged(nameof(ReleaseTitle));
        OnPropertyChanged(nameof(ReleaseNotes));
        OnPropertyChanged(nameof(TargetVersionText));
        IsVisible = show;
    }

    private void Download()
    {
        // The policy is checked first. With no release, a null URL is passed to it.
        if (!VersionUpdatePolicy.IsDownloadUrlAllowed(_release?.DownloadUrl))
        {
            ErrorMessage = "更新链接不可用，请联系管理员";
            _showToast("更新链接不可用，请联系管理员");
            return;
        }

        try
        {
            ErrorMessage = "";
            _openDownload(_release!.DownloadUrl);
            // A mandatory release keeps the prompt open after opening the link.
            if (!IsMandatory) IsVisible = false;
        }
        catch (Exception exception)
        {
            AppDebugLog.Exception("version-update.download", exception);
            ErrorMessage = "无法打开更新链接，请稍后重试";
            _showToast("无法打开更新链接，请稍后重试");
        }
    }
}
