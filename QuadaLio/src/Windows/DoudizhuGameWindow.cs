/*
 * Hosts a web-based card game in an Avalonia window. Each attempt builds a fresh WebView on
 * about:blank, installs a bootstrap script that carries a random per-document capability,
 * configures the browser, and then navigates to the launch URL. The navigation, completion and
 * message handlers gate every step on a set of flags and a generation counter. Every asynchronous
 * continuation re-checks IsCurrent, so work started for a destroyed or superseded document is
 * dropped. Messages from the trusted page are parsed into login requests and passed to
 * GameBridgeService, and the ticket is sent back by running a response script. CreateDocument
 * calls DestroyDocument before building, and Shutdown calls it once on close.
 */
namespace QuadaLio.Windows;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaWebView;
using QuadaLio.Appearance;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Games;
using QuadaLio.Localization;
using WebViewCore.Events;
using WebViewCore.Enums;

public sealed class DoudizhuGameWindow : Window
{
    private readonly GameBridgeService _service;
    private readonly LoginSession _session;
    private readonly GameSsoConfig _config;
    /// <summary>
    /// Linked to the owner's token, so cancelling the owner also stops this window's work. Each
    /// per-document token source is linked to this one, and it is cancelled and disposed only in
    /// Shutdown.
    /// </summary>
    private readonly CancellationTokenSource _lifetime;
    private readonly Grid _surface = new();
    private readonly TextBlock _status = new()
    {
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        FontSize = 12,
    };
    private readonly Border _error;
    private readonly Button _retry;
    /// <summary>
    /// Request IDs accepted for the current document, compared ordinally. The set is cleared by
    /// CreateDocument and capped at four entries in ProcessMessageAsync.
    /// </summary>
    private readonly HashSet<string> _requestIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Started by CreateDocument and stopped either when StartGameAsync begins the launch
    /// navigation or by DestroyDocument. If configuration has not finished 15 seconds after the
    /// document was created, the tick shows the error panel.
    /// </summary>
    private readonly DispatcherTimer _initializationTimer = new()
    {
        Interval = TimeSpan.FromSeconds(15),
    };

    private WebView? _webView;
    private CancellationTokenSource? _document;
    private Action? _unsubscribeDocument;
    private object? _scriptRegistration;
    /// <summary>
    /// Holds 32 random bytes as 64 hex characters, embedded in the bootstrap script and required by
    /// TryParseHostMessage. It is reset to empty whenever the document is destroyed.
    /// </summary>
    private string _capability = string.Empty;
    private string _activeUrl = string.Empty;
    /// <summary>
    /// Incremented by DestroyDocument and by each accepted trusted navigation. Async work captures
    /// the value and compares it through IsCurrent to detect that it has been superseded.
    /// </summary>
    private long _generation;
    private bool _installed;
    private bool _installing;
    private bool _blankCompleted;
    /// <summary>
    /// True from CreateDocument until StartGameAsync navigates to the launch URL. While it is true,
    /// only about:blank navigations are allowed.
    /// </summary>
    private bool _bootstrapPending;
    private bool _startingGame;
    private bool _reloadQueued;
    private bool _loadingTrustedDocument;
    private bool _navigationStarted;
    private bool _documentLoaded;
    /// <summary>
    /// Allows only one LaunchAsync call per document at a time.
    /// </summary>
    private bool _launchInFlight;
    private bool _closed;

    public DoudizhuGameWindow(
        GameBridgeService service,
        LoginSession session,
        GameSsoConfig config,
        CancellationToken ownerLifetime)
    {
        _service = service;
        _session = session;
        _config = config;
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(ownerLifetime);
        Title = LocalizedText.T("斗地主");
        Width = 1280;
        Height = 800;
        MinWidth = 960;
        MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = ClientAppearanceManager.GetBrush("PanelBrush", "#FFFFFF");

        _retry = new Button { Content = LocalizedText.T("重试"), Padding = new Avalonia.Thickness(12, 5) };
        // Retry rebuilds the whole document. The button is disabled during bootstrap and
        // re-enabled by StartGameAsync, by a successful load, or by ShowError.
        _retry.Click += (_, _) => CreateDocument();
        var close = new Button { Content = LocalizedText.T("关闭"), Padding = new Avalonia.Thickness(12, 5) };
        close.Click += (_, _) => Close();
        var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(_retry);
        actions.Children.Add(close);
        var toolbar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Avalonia.Thickness(14, 8),
        };
        _status.Foreground = ClientAppearanceManager.GetBrush("MutedInkBrush", "#65758B");
        toolbar.Children.Add(_status);
        Grid.SetColumn(actions, 1);
        toolbar.Children.Add(actions);

        _error = new Border
        {
            Background = ClientAppearanceManager.GetBrush("PanelBrush", "#FFFFFF"),
            IsVisible = false,
            Child = new TextBlock
            {
                Text = LocalizedText.T("游戏暂时无法加载，请点击重试"),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Foreground = ClientAppearanceManager.GetBrush("InkBrush", "#172B46"),
                Margin = new Avalonia.Thickness(24),
            },
        };
        var body = new Grid();
        body.Children.Add(_surface);
        body.Children.Add(_error);
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        root.Children.Add(toolbar);
        Grid.SetRow(body, 1);
        root.Children.Add(body);
        Content = root;

        _initializationTimer.Tick += (_, _) =>
        {
            // Stopping first makes the tick one-shot. It then reports an error when the script was
            // never installed or bootstrap is still pending.
            _initializationTimer.Stop();
            if (!_installed || _bootstrapPending)
            {
                ShowError();
            }
        };
        // The first document is built only after the window has opened. Closing the window runs
        // Shutdown exactly once, because Shutdown checks _closed.
        Opened += (_, _) => CreateDocument();
        Closed += (_, _) => Shutdown();
    }

    private void CreateDocument()
    {
        if (_closed || _lifetime.IsCancellationRequested)
        {
            return;
        }

        // Destroying first bumps the generation, so continuations still pending from the previous
        // document see themselves as stale before any new state is set.
        DestroyDocument();
        _capability = Convert.ToHexString(
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        // Linked to _lifetime, so either Shutdown or DestroyDocument cancels the installs,
        // configuration and launches started for this document.
        _document = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _requestIds.Clear();
        _installed = false;
        _installing = false;
        _documentLoaded = false;
        _navigationStarted = false;
        _blankCompleted = false;
        _bootstrapPending = true;
        _startingGame = false;
        _reloadQueued = false;
        _loadingTrustedDocument = false;
        _launchInFlight = false;
        _activeUrl = string.Empty;
        _error.IsVisible = false;
        _retry.IsEnabled = false;
        _status.Text = LocalizedText.T("正在打开斗地主…");

        // Starts on about:blank. Completion of this blank load is one of the conditions
        // TryStartGame waits for.
        var view = new WebView
        {
            Url = new Uri("about:blank"),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
            Background = Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(0),
        };
        _webView = view;
        // Each handler passes the captured view as the sender, so the ReferenceEquals checks
        // compare this document's view with _webView. The delegates are kept so
        // _unsubscribeDocument can detach exactly these handlers.
        var created = new EventHandler<WebViewCreatedEventArgs>((_, args) =>
            OnWebViewCreated(view, args));
        var starting = new EventHandler<WebViewUrlLoadingEventArg>((_, args) =>
            OnNavigationStarting(view, args));
        var completed = new EventHandler<WebViewUrlLoadedEventArg>((_, args) =>
            OnNavigationCompleted(view, args));
        var newWindow = new EventHandler<WebViewNewWindowEventArgs>((_, args) =>
            OnNewWindowRequested(view, args));
        var message = new EventHandler<WebViewMessageReceivedEventArgs>((_, args) =>
            OnWebMessageReceived(view, args));
        view.WebViewCreated += created;
        view.NavigationStarting += starting;
        view.NavigationCompleted += completed;
        view.WebViewNewWindowRequested += newWindow;
        view.WebMessageReceived += message;
        _unsubscribeDocument = () =>
        {
            view.WebViewCreated -= created;
            view.NavigationStarting -= starting;
            view.NavigationCompleted -= completed;
            view.WebViewNewWindowRequested -= newWindow;
            view.WebMessageReceived -= message;
        };
        _surface.Children.Add(view);
        _initializationTimer.Start();
    }

    private void OnWebViewCreated(object? sender, WebViewCreatedEventArgs e)
    {
        var view = sender as WebView;
        // The work runs as a posted UI-thread callback, so state is re-read there rather than at
        // event time.
        Dispatcher.UIThread.Post(async () =>
        {
            // The _installing and _installed checks make repeated creation events install the
            // script only once per document.
            if (_closed || view is null || !ReferenceEquals(view, _webView) || _installing || _installed)
            {
                return;
            }
            if (!e.IsSucceed)
            {
                ShowError();
                return;
            }
            _installing = true;
            long generation = _generation;
            var token = _document!.Token;
            try
            {
                var registration = await NativeGameScriptInstaller.InstallAsync(
                    view,
                    GameSsoContract.BuildBootstrapScript(_config, _capability),
                    token);
                // A registration for a superseded document is never stored in _scriptRegistration,
                // so it must be released here; DestroyDocument would not see it.
                if (!IsCurrent(view, generation))
                {
                    NativeGameScriptInstaller.ReleaseRegistration(registration);
                    return;
                }
                _scriptRegistration = registration;
                _installed = true;
                // The game starts only after both the install and the blank load have completed.
                // Whichever of the two finishes second triggers the start.
                TryStartGame(view);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch
            {
                if (IsCurrent(view, generation))
                {
                    ShowError();
                }
            }
            finally
            {
                // A newer document already had this flag reset by CreateDocument, so only the
                // still-current view clears it here.
                if (ReferenceEquals(view, _webView))
                {
                    _installing = false;
                }
            }
        });
    }

    private void OnNavigationStarting(object? sender, WebViewUrlLoadingEventArg e)
    {
        if (!ReferenceEquals(sender, _webView))
        {
            // Navigations raised for a view that is no longer current are cancelled.
            e.Cancel = true;
            return;
        }
        string requested = e.Url?.ToString() ?? string.Empty;
        if (_bootstrapPending)
        {
            // StartGameAsync clears _bootstrapPending before it sets Url, so the launch navigation
            // skips this branch and reaches the checks below.
            e.Cancel = _closed || !string.Equals(requested, "about:blank", StringComparison.Ordinal);
            return;
        }
        // A main-frame reload of a loaded trusted page is cancelled and replaced by a full
        // CreateDocument, which gives a new capability and script. _reloadQueued collapses
        // repeated reload events into a single rebuild.
        if (!_closed
            && _documentLoaded
            && GameSsoContract.IsTrustedNavigation(requested, _config)
            && IsNativeMainFrameReload(e))
        {
            e.Cancel = true;
            if (!_reloadQueued)
            {
                _reloadQueued = true;
                var view = _webView;
                long generation = _generation;
                Dispatcher.UIThread.Post(() =>
                {
                    // The posted rebuild is skipped if the document has been replaced or destroyed
                    // in the meantime.
                    if (view is not null && IsCurrent(view, generation))
                    {
                        CreateDocument();
                    }
                });
            }
            return;
        }
        // A navigation is cancelled if it comes before install, after the load has finished, or
        // goes to an untrusted URL. It is also cancelled if it is a second navigation that is not
        // a native redirect. For example, once the first trusted navigation sets
        // _navigationStarted, a plain navigation before the load completes is cancelled.
        if (_closed
            || !_installed
            || _documentLoaded
            || !GameSsoContract.IsTrustedNavigation(requested, _config)
            || _navigationStarted && !IsNativeRedirect(e))
        {
            e.Cancel = true;
            return;
        }
        // Native redirects reuse the current document, so retain the already
        // installed script, message capability, and pending timeout.
        _navigationStarted = true;
        // The generation bump and the new token source make message and launch work tied to the
        // previous navigation stale, and cancel any LaunchAsync that is still running.
        _generation++;
        _document?.Cancel();
        _document?.Dispose();
        _document = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _launchInFlight = false;
        // ProcessMessageAsync requires this URL to be trusted as well as the message source.
        _activeUrl = requested;
        _loadingTrustedDocument = true;
    }

    private void OnNavigationCompleted(object? sender, WebViewUrlLoadedEventArg e)
    {
        if (_closed || sender is not WebView view || !ReferenceEquals(view, _webView))
        {
            return;
        }
        if (_bootstrapPending)
        {
            if (!e.IsSuccess)
            {
                ShowError();
                return;
            }
            // Marks the blank load as one of the two prerequisites for TryStartGame.
            _blankCompleted = true;
            TryStartGame(view);
            return;
        }
        // Ignores completion events that do not belong to an accepted trusted navigation.
        if (!_installed || !_loadingTrustedDocument)
        {
            return;
        }
        if (!e.IsSuccess)
        {
            ShowError();
            return;
        }
        // Once this is set, every later navigation except a main-frame reload is cancelled.
        _documentLoaded = true;
        _status.Text = LocalizedText.T("斗地主");
        _retry.IsEnabled = true;
    }

    private void TryStartGame(WebView view)
    {
        if (_closed || !ReferenceEquals(view, _webView)
            || !_bootstrapPending || !_installed || !_blankCompleted || _startingGame)
        {
            return;
        }
        // WebView configuration asynchronously releases native objects and
        // must be allowed to finish before URL navigation reuses them.
        _startingGame = true;
        // Fire-and-forget call: StartGameAsync catches its own failures and reports them through
        // ShowError.
        _ = StartGameAsync(view, _generation, _document!.Token);
    }

    private async Task StartGameAsync(WebView view, long generation, CancellationToken token)
    {
        try
        {
            await NativeGameScriptInstaller.ConfigureBrowserAsync(view, token);
            if (!IsCurrent(view, generation))
            {
                return;
            }
            // The order matters here. If the flag were cleared after setting Url,
            // OnNavigationStarting would cancel the launch navigation. Stopping the timer keeps it
            // from firing while the game page loads.
            _bootstrapPending = false;
            _initializationTimer.Stop();
            _retry.IsEnabled = true;
            view.Url = new Uri(
                GameSsoContract.BuildLaunchUrl(_config),
                UriKind.Absolute);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch
        {
            if (IsCurrent(view, generation))
            {
                ShowError();
            }
        }
        finally
        {
            if (ReferenceEquals(view, _webView))
            {
                _startingGame = false;
            }
        }
    }

    private void OnNewWindowRequested(object? sender, WebViewNewWindowEventArgs e)
    {
        // Every popup or new-window request is cancelled.
        e.UrlLoadingStrategy = UrlRequestStrategy.CancelLoad;
    }

    // WebView.Core 2.0 reports native same-URL redirects through RawArgs, but
    // Avalonia has no cross-platform property for that capability.
    private static bool IsNativeRedirect(WebViewUrlLoadingEventArg e)
    {
        try
        {
            // Read through reflection. A missing property, a non-bool value or any exception gives
            // false.
            return e.RawArgs?.GetType().GetProperty("IsRedirected")
                ?.GetValue(e.RawArgs) is bool value && value;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsNativeMainFrameReload(WebViewUrlLoadingEventArg e)
    {
        try
        {
            var raw = e.RawArgs;
            // Only a navigation whose type reads "Reload" and whose source and target frames both
            // report MainFrame true counts as a reload. Otherwise the navigation falls through to
            // the normal rules, which cancel it once the document has loaded.
            if (raw is null || raw.GetType().GetProperty("NavigationType")?.GetValue(raw)?.ToString() != "Reload")
            {
                return false;
            }
            var source = raw.GetType().GetProperty("SourceFrame")?.GetValue(raw);
            var target = raw.GetType().GetProperty("TargetFrame")?.GetValue(raw);
            return source?.GetType().GetProperty("MainFrame")?.GetValue(source) is true
                && target?.GetType().GetProperty("MainFrame")?.GetValue(target) is true;
        }
        catch
        {
            return false;
        }
    }

    private void OnWebMessageReceived(object? sender, WebViewMessageReceivedEventArgs e)
    {
        var view = sender as WebView;
        string raw = e.Message;
        string source = e.Source?.ToString() ?? string.Empty;
        // The generation is captured when the event fires, so a message raised before a navigation
        // bump is dropped after it.
        long generation = _generation;
        // Null messages and messages longer than 8192 characters are dropped before any work is
        // posted.
        if (raw is null || raw.Length > 8192)
        {
            return;
        }
        Dispatcher.UIThread.Post(() => _ = ProcessMessageAsync(view, source, raw, generation));
    }

    private async Task ProcessMessageAsync(
        WebView? view,
        string source,
        string raw,
        long observedGeneration)
    {
        // A message is accepted only for the current document, after install and a trusted
        // navigation, from a trusted source, and with the matching capability.
        if (view is null
            || !IsCurrent(view, observedGeneration)
            || !_installed
            || !_loadingTrustedDocument
            || !GameSsoContract.IsTrustedNavigation(source, _config)
            || !GameSsoContract.IsTrustedNavigation(_activeUrl, _config)
            || !GameSsoContract.TryParseHostMessage(raw, _config, _capability, out var request, out bool close))
        {
            return;
        }
        if (close)
        {
            Close();
            return;
        }
        // Each document gets at most four distinct request IDs and one launch in flight. A
        // repeated ID or a fifth request is ignored.
        if (request is null || _launchInFlight || _requestIds.Count >= 4 || !_requestIds.Add(request.RequestId))
        {
            return;
        }
        _launchInFlight = true;
        long launchGeneration = _generation;
        // The capability is captured so the response is sent only if the document was not rebuilt
        // during the launch.
        string launchCapability = _capability;
        var token = _document!.Token;
        GameSsoTicket? ticket = null;
        try
        {
            // A failure other than cancellation leaves the ticket null, and execution still
            // continues to the response script.
            ticket = await _service.LaunchAsync(_session, request, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return;
        }
        catch
        {
            // The game requires an independent login and will retry on request.
        }
        finally
        {
            // The flag belongs to the generation that set it, so it is cleared only if that
            // generation is still current.
            if (IsCurrent(view, launchGeneration))
            {
                _launchInFlight = false;
            }
        }
        if (!IsCurrent(view, launchGeneration)
            || !string.Equals(launchCapability, _capability, StringComparison.Ordinal))
        {
            return;
        }
        try
        {
            await NativeWebViewScriptExecutor.ExecuteAsync(
                view,
                GameSsoContract.BuildResponseScript(request, ticket, _config, launchCapability),
                token);
        }
        catch
        {
            if (IsCurrent(view, launchGeneration))
            {
                ShowError();
            }
        }
    }

    /// <summary>
    /// A result counts as current only while the window is open, its lifetime is not cancelled, the
    /// view is still _webView, and no generation bump has happened since the value was captured.
    /// </summary>
    private bool IsCurrent(WebView view, long generation)
    {
        return !_closed && !_lifetime.IsCancellationRequested
            && ReferenceEquals(_webView, view) && generation == _generation;
    }

    private void ShowError()
    {
        if (_closed)
        {
            return;
        }
        // Tearing down the view leaves the error panel as the only content, and Retry builds a
        // fresh document.
        DestroyDocument();
        _error.IsVisible = true;
        _retry.IsEnabled = true;
        _status.Text = LocalizedText.T("游戏暂时无法加载，请点击重试");
    }

    private void DestroyDocument()
    {
        // Incremented before teardown so that every pending continuation fails its IsCurrent
        // check.
        _generation++;
        _initializationTimer.Stop();
        _document?.Cancel();
        _document?.Dispose();
        _document = null;
        _loadingTrustedDocument = false;

        var view = _webView;
        // Cleared before Stop and the blank navigation, so any handler raised during teardown sees
        // a different view and returns.
        _webView = null;
        try
        {
            if (view is not null)
            {
                _unsubscribeDocument?.Invoke();
                _unsubscribeDocument = null;
                try
                {
                    view.Stop();
                }
                catch
                {
                }
                try
                {
                    // Runs after the handlers are unsubscribed, so this blank load triggers none
                    // of the document logic.
                    view.Url = new Uri("about:blank");
                }
                catch
                {
                }
                _surface.Children.Remove(view);
            }
        }
        finally
        {
            // Placed in finally so the script registration is released even if teardown of the
            // view throws.
            NativeGameScriptInstaller.ReleaseRegistration(_scriptRegistration);
            _scriptRegistration = null;
        }
        _capability = string.Empty;
    }

    private void Shutdown()
    {
        if (_closed)
        {
            return;
        }
        // Setting the flag first makes every handler and ShowError bail out. Cancelling _lifetime
        // also cancels the linked per-document token.
        _closed = true;
        _lifetime.Cancel();
        DestroyDocument();
        _lifetime.Dispose();
    }
}
