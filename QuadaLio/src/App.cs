/*
 * Avalonia application object that configures the embedded web view, then on framework start loads
 * saved client settings, applies language and appearance, and opens the main window.
 * RegisterServices runs before Initialize, which loads the XAML and names the app "IMPC".
 * OnFrameworkInitializationCompleted does the rest. Each stage logs begin and completed markers. A
 * UI-thread handler logs every unhandled dispatcher exception and swallows it unless AppDebugLog
 * judges it fatal, so recoverable UI errors do not end the process.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using QuadaLio.Infrastructure.Settings;
using QuadaLio.ViewModels;
using QuadaLio.Views;
using QuadaLio.Appearance;
using QuadaLio.Shared;

namespace QuadaLio;

public class App : Application
{
    public override void RegisterServices()
    {
        AppDebugLog.Info("startup.app.register_services.begin");
        base.RegisterServices();
        // These web view options are set once for the whole process, before any web view is
        // created.
        AvaloniaWebView.AvaloniaWebViewBuilder.Initialize(properties =>
        {
            properties.AreDefaultContextMenusEnabled = false;
            properties.AreDevToolEnabled = false;
            properties.IsStatusBarEnabled = false;
            // Browser profile data goes in a "webview" folder under the local data directory.
            properties.UserDataFolder = System.IO.Path.Combine(
                AppRuntimePaths.LocalDataDirectory,
                "webview");
            // Lets media start playing without a user gesture, and lets pages loaded from files
            // read other local files.
            properties.AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required --allow-file-access-from-files";
        });
        AppDebugLog.Info("startup.app.register_services.completed");
    }

    public override void Initialize()
    {
        AppDebugLog.Info("startup.app.initialize.begin");
        AvaloniaXamlLoader.Load(this);
        Name = "IMPC";
        if (OperatingSystem.IsMacOS())
        {
            NativeMenu.SetMenu(this, new NativeMenu());
        }
        AppDebugLog.Info("startup.app.initialize.completed");
    }

    public override void OnFrameworkInitializationCompleted()
    {
        AppDebugLog.Info("startup.framework.begin");
        // Attached before settings and the window are set up, so dispatcher exceptions from then
        // on are logged.
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += OnUiThreadUnhandledException;
        var appearance = new ClientSettingsStore().Load();
        // Language and then appearance are applied before the window exists, so it is built with
        // both in effect.
        ClientLanguageManager.Apply(appearance);
        ClientAppearanceManager.Apply(appearance);
        // Only desktop-style lifetimes get a main window; any other lifetime skips window
        // creation.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow
            {
                DataContext = new AppHostViewModel()
            };
            AppDebugLog.Info("startup.main_window.created");
        }

        base.OnFrameworkInitializationCompleted();
        AppDebugLog.Info("startup.framework.completed");
    }

    private static void OnUiThreadUnhandledException(
        object? sender,
        Avalonia.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        AppDebugLog.Exception("ui.unhandled", e.Exception);
        // Fatal exceptions stay unhandled and keep propagating; all others are marked handled and
        // the app keeps running.
        if (!AppDebugLog.IsFatal(e.Exception))
        {
            e.Handled = true;
        }
    }
}
