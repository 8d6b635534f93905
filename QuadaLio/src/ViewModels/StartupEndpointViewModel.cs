/*
 * Drives the startup entry-address dialog. The constructor restores a cached endpoint, if there is
 * one, into the view model and RuntimeEndpointRegistry. The apply command resolves the typed entry
 * URL through EndpointBootstrapService, saves the result, publishes it to the registry and then
 * awaits the endpointReady callback. _endpointSettings, _activeEndpoint and _endpointEntryUrl are
 * the state shared by restore, apply and the entry-change check. The three display texts are
 * computed from _activeEndpoint, so every change to it is followed by
 * RefreshEndpointComputedProperties. The command is disabled while IsResolvingEndpoint is true,
 * which keeps the UI from starting a second resolve.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using QuadaLio.Infrastructure.Runtime;

namespace QuadaLio.ViewModels;

public sealed class StartupEndpointViewModel : ViewModelBase
{
    private readonly EndpointBootstrapService _endpointBootstrapService;
    private readonly EndpointSettingsStore _endpointSettingsStore;
    private readonly Func<RuntimeEndpointConfig, Task> _endpointReady;
    private readonly Action<string> _showToast;
    private EndpointSettings _endpointSettings;
    private RuntimeEndpointConfig _activeEndpoint;
    private bool _isResolvingEndpoint;
    /// <summary>
    /// The last entry URL that was restored or resolved successfully. It is the baseline for
    /// detecting a changed entry, separate from EndpointDialogUrl, which the user edits.
    /// </summary>
    private string _endpointEntryUrl = "";
    private string _endpointDialogUrl = "";
    private string _endpointStatusText = "填写入口地址后，系统会自动选择可用节点。";

    public StartupEndpointViewModel(
        EndpointBootstrapService endpointBootstrapService,
        EndpointSettingsStore endpointSettingsStore,
        Func<RuntimeEndpointConfig, Task> endpointReady,
        Action<string> showToast)
    {
        _endpointBootstrapService = endpointBootstrapService;
        _endpointSettingsStore = endpointSettingsStore;
        _endpointReady = endpointReady;
        _showToast = showToast;
        // Settings must be loaded before RestoreEndpointSettings, which reads them.
        _endpointSettings = _endpointSettingsStore.Load();
        RestoreEndpointSettings();
        ApplyEndpointSettingsCommand = new AsyncRelayCommand(ApplyEndpointSettingsAsync, () => !IsResolvingEndpoint);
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

    public bool IsResolvingEndpoint
    {
        get => _isResolvingEndpoint;
        private set
        {
            // Dependent notifications are raised only on a real change, so setting the same value
            // again is silent.
            if (!SetProperty(ref _isResolvingEndpoint, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ApplyEndpointButtonText));
            ApplyEndpointSettingsCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Each display text falls back to a placeholder while there is no active endpoint or it has no
    /// endpoints.
    /// </summary>
    public string EndpointSummaryText =>
        _activeEndpoint is null || !_activeEndpoint.HasAnyEndpoint
            ? "入口设置"
            : "当前入口：" + _activeEndpoint.DisplayName;

    public string EndpointApiBaseUrlText =>
        _activeEndpoint is null || !_activeEndpoint.HasAnyEndpoint
            ? "检测成功后显示"
            : _activeEndpoint.ApiBaseUrl;

    public string EndpointTcpBaseUrlText =>
        _activeEndpoint is null || !_activeEndpoint.HasAnyEndpoint || string.IsNullOrWhiteSpace(_activeEndpoint.TcpBaseUrl)
            ? "检测成功后显示"
            : _activeEndpoint.TcpBaseUrl;

    public string ApplyEndpointButtonText => IsResolvingEndpoint ? "正在检测..." : "保存并检测";

    public AsyncRelayCommand ApplyEndpointSettingsCommand { get; }

    private async Task ApplyEndpointSettingsAsync()
    {
        try
        {
            string entryUrl = (EndpointDialogUrl ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(entryUrl))
            {
                EndpointStatusText = "请先填写入口地址。";
                _showToast("请先填写入口地址。");
                return;
            }

            IsResolvingEndpoint = true;
            EndpointStatusText = "正在检测入口节点...";
            // This must run before ResolveAsync. On a changed entry it resets _endpointSettings
            // and _activeEndpoint, so the hint below becomes empty and the old entry's API address
            // is not offered for a new entry.
            ClearCachedEndpointIfEntryChanged(entryUrl);
            // The hint is the last good API base, otherwise the active endpoint's bootstrap API
            // base, otherwise an empty string.
            EndpointBootstrapResult result = await _endpointBootstrapService.ResolveAsync(
                entryUrl,
                FirstNonEmpty(_endpointSettings.LastGoodApiBaseUrl, _activeEndpoint?.BootstrapApiBaseUrl),
                CancellationToken.None);

            _activeEndpoint = result.Config;
            // The whole settings object is replaced by values taken from the result, so any older
            // cached fields are dropped.
            _endpointSettings = new EndpointSettings
            {
                BootstrapEntryUrl = result.Config.BootstrapEntryUrl,
                LastGoodApiBaseUrl = result.Config.BootstrapApiBaseUrl,
                BootstrapApiList = result.BootstrapApiList,
                CurrentEndpoint = result.Config
            };
            _endpointSettingsStore.Save(_endpointSettings);
            RuntimeEndpointRegistry.Set(result.Config);
            _endpointEntryUrl = result.Config.BootstrapEntryUrl;
            EndpointDialogUrl = result.Config.BootstrapEntryUrl;
            EndpointStatusText = "已选择可用节点：" + result.Config.DisplayName + "，正在校验登录状态...";
            RefreshEndpointComputedProperties();

            // This is awaited only after state is saved and published. If it throws, the message
            // is shown below, but the new endpoint stays saved.
            await _endpointReady(result.Config);
        }
        catch (Exception exception)
        {
            // Any failure, including an empty or unreachable entry from the service, is shown as
            // both status text and toast.
            EndpointStatusText = exception.Message;
            _showToast(exception.Message);
        }
        finally
        {
            // This also runs after the early return for an empty entry. There the value is already
            // false, so no notification fires.
            IsResolvingEndpoint = false;
        }
    }

    private void RestoreEndpointSettings()
    {
        // May return null or a config without endpoints. In that case only the dialog text is
        // prefilled and the registry is left untouched.
        _activeEndpoint = _endpointBootstrapService.RestoreCachedEndpoint(_endpointSettings);
        if (_activeEndpoint is { HasAnyEndpoint: true })
        {
            RuntimeEndpointRegistry.Set(_activeEndpoint);
            // The restored config's own entry URL wins over the saved settings value.
            _endpointEntryUrl = FirstNonEmpty(_activeEndpoint.BootstrapEntryUrl, _endpointSettings.BootstrapEntryUrl);
            EndpointDialogUrl = _endpointEntryUrl;
            RefreshEndpointComputedProperties();
            return;
        }

        _endpointEntryUrl = FirstNonEmpty(_endpointSettings.BootstrapEntryUrl);
        EndpointDialogUrl = _endpointEntryUrl;
    }

    private void ClearCachedEndpointIfEntryChanged(string entryUrl)
    {
        string normalizedEntry = NormalizeEndpointEntryForCompare(entryUrl);
        // The baseline is the first non-empty of the last accepted entry, the saved entry and the
        // active endpoint's entry.
        string previousEntry = NormalizeEndpointEntryForCompare(FirstNonEmpty(
            _endpointEntryUrl,
            _endpointSettings.BootstrapEntryUrl,
            _activeEndpoint?.BootstrapEntryUrl));

        if (string.IsNullOrWhiteSpace(normalizedEntry)
            || string.IsNullOrWhiteSpace(previousEntry)
            || string.Equals(normalizedEntry, previousEntry, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The persisted store is wiped and the registry cleared. In memory, only the normalized
        // new entry is kept.
        _endpointSettingsStore.Clear();
        _endpointSettings = new EndpointSettings { BootstrapEntryUrl = normalizedEntry };
        _activeEndpoint = null;
        RuntimeEndpointRegistry.Clear();
        _endpointEntryUrl = normalizedEntry;
        EndpointStatusText = "入口已变化，已清空旧入口缓存";
        RefreshEndpointComputedProperties();
    }

    private void RefreshEndpointComputedProperties()
    {
        OnPropertyChanged(nameof(EndpointSummaryText));
        OnPropertyChanged(nameof(EndpointApiBaseUrlText));
        OnPropertyChanged(nameof(EndpointTcpBaseUrlText));
    }

    private static string NormalizeEndpointEntryForCompare(string value)
    {
        string normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        if (!normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            normalized = "http://" + normalized;
        }

        if (!Uri.TryCreate(normalized, UriKind.Absolute, out Uri parsedUri))
        {
            // Input that still fails to parse is compared as the prefixed string without trailing
            // slashes.
            return normalized.TrimEnd('/');
        }

        return parsedUri.ToString().TrimEnd('/');
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or an empty string when
    /// there is none.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (string value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }
}
