using System.Diagnostics;
using QuadaLio.Infrastructure.Runtime;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

/// <summary>
/// The entry address settings dialog (save and test an entry, switch to the best node), the side
/// navigation and starting a separate virtual instance of the app.
/// </summary>
public sealed partial class ShellViewModel
{
    /// <summary>
    /// Starts from the saved settings and the endpoint the app is connected through.
    /// </summary>
    private void InitializeEndpointSettings()
    {
        _endpointSettings = _endpointSettingsStore.Load();
        _activeEndpoint = RuntimeEndpointRegistry.Current ?? _activeEndpoint;
        var entry = FirstNonEmpty(
            _endpointSettings.BootstrapEntryUrl,
            _activeEndpoint?.BootstrapEntryUrl ?? string.Empty,
            _session.BootstrapEntryUrl);
        EndpointEntryUrl = entry;
        EndpointDialogUrl = entry;
        RefreshEndpointComputedProperties();
    }

    private void OpenEndpointSettings()
    {
        EndpointDialogUrl = EndpointEntryUrl;
        EndpointStatusText = string.Empty;
        IsEndpointSettingsOpen = true;
    }

    private void CloseEndpointSettings()
    {
        if (IsResolvingEndpoint || IsSwitchingEndpoint || IsAutoSwitchingEndpoint)
        {
            return;
        }

        IsEndpointSettingsOpen = false;
        IsEndpointNodeListOpen = false;
        EndpointDialogUrl = EndpointEntryUrl;
    }

    /// <summary>
    /// Tests the typed entry address and, when it answers, connects through it and keeps it.
    /// </summary>
    private async Task ApplyEndpointSettingsAsync()
    {
        var entry = (EndpointDialogUrl ?? string.Empty).Trim();
        if (entry.Length == 0)
        {
            EndpointStatusText = T("请输入入口地址");
            return;
        }

        IsResolvingEndpoint = true;
        EndpointStatusText = T("正在检测...");
        try
        {
            ClearCachedEndpointIfEntryChanged(entry);
            var result = await _endpointBootstrapService.ResolveAsync(entry, null, ShellLifetimeToken);
            EndpointEntryUrl = entry;
            await ApplyResolvedEndpointAsync(result, T("已切换到节点") + "：" + result.Config.DisplayName, EndpointReadyTimeout);
            IsEndpointSettingsOpen = false;
            _showToast(T("已切换到节点") + "：" + result.Config.DisplayName);
        }
        catch (OperationCanceledException) when (ShellLifetimeToken.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            EndpointStatusText = FormatExceptionMessage(exception);
        }
        finally
        {
            IsResolvingEndpoint = false;
        }
    }

    /// <summary>
    /// Measures the entry's nodes and connects through the best one.
    /// </summary>
    private async Task SwitchEndpointAsync()
    {
        IsSwitchingEndpoint = true;
        EndpointStatusText = T("正在自动切换最优节点...");
        try
        {
            var entry = FirstNonEmpty(EndpointEntryUrl, _endpointSettings.BootstrapEntryUrl, _activeEndpoint?.BootstrapEntryUrl ?? string.Empty);
            var bootstrap = FirstNonEmpty(
                _activeEndpoint?.BootstrapApiBaseUrl ?? string.Empty,
                _endpointSettings.LastGoodApiBaseUrl,
                _session.ApiBaseUrl);
            var result = await _endpointBootstrapService.SwitchBestAsync(entry, bootstrap, ShellLifetimeToken);
            await ApplyResolvedEndpointAsync(result, T("已切换到节点") + "：" + result.Config.DisplayName, EndpointReadyTimeout);
            _showToast(T("已切换到节点") + "：" + result.Config.DisplayName);
        }
        catch (OperationCanceledException) when (ShellLifetimeToken.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            EndpointStatusText = FormatExceptionMessage(exception);
            _showToast(EndpointStatusText);
        }
        finally
        {
            IsSwitchingEndpoint = false;
        }
    }

    /// <summary>
    /// Starts another copy of the app with its own data folder, so a second account can be used
    /// side by side.
    /// </summary>
    private void OpenVirtualInstance()
    {
        var executable = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executable))
        {
            _showToast(T("无法启动新的实例"));
            return;
        }

        try
        {
            var startInfo = new ProcessStartInfo(executable) { UseShellExecute = false };
            var entryAssembly = System.Reflection.Assembly.GetEntryAssembly()?.Location;
            // Under "dotnet app.dll" the process is the host, so the app's assembly is passed on.
            if (!string.IsNullOrWhiteSpace(entryAssembly)
                && string.Equals(Path.GetFileNameWithoutExtension(executable), "dotnet", StringComparison.OrdinalIgnoreCase))
            {
                startInfo.ArgumentList.Add(entryAssembly);
            }

            startInfo.Environment[AppRuntimePaths.VirtualInstanceEnvironmentVariable] = AppRuntimePaths.CreateVirtualInstanceId();
            Process.Start(startInfo);
        }
        catch (Exception exception)
        {
            _showToast(FormatExceptionMessage(exception));
        }
    }

    /// <summary>
    /// Side navigation: a menu entry switches the page.
    /// </summary>
    private void SelectNavigationMenu(object? parameter)
    {
        if (parameter is not MenuItemViewModel item)
        {
            return;
        }

        // The game entry opens its own window and is never a page of the shell.
        if (item.Id == DoudizhuMenuId)
        {
            OpenDoudizhuGame();
            return;
        }

        if (item.Id == AIAssistantMenuId)
        {
            OpenAIAssistantConversation();
        }

        SelectedMenuItem = item;
    }
}
