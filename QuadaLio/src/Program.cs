/*
 * Process entry point that logs the runtime environment, installs process-wide exception logging,
 * and on macOS points the native media runtime at bundled plugins. It then builds and runs the
 * Avalonia desktop app. Main returns 0 when the desktop lifetime ends normally, and 1 after
 * logging any exception thrown while building or running it.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using QuadaLio.Shared;
using System.Runtime.InteropServices;

namespace QuadaLio;

internal sealed class Program
{
    /// <summary>
    /// The Avalonia UI thread on Windows needs a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        AppDebugLog.Info(
            $"startup.main.enter version=1.1.4 build=18 " +
            $"os={RuntimeInformation.OSDescription} process_arch={RuntimeInformation.ProcessArchitecture} " +
            $"os_arch={RuntimeInformation.OSArchitecture} framework={RuntimeInformation.FrameworkDescription}");
        // Installed first so failures in the later startup steps are still recorded.
        InstallProcessExceptionHandlers();
        AppDebugLog.Info("startup.exception_handlers.ready");
        ConfigureNativeMediaRuntime();
        AppDebugLog.Info("startup.native_media.ready");
        try
        {
            AppDebugLog.Info("startup.avalonia.build.begin");
            // Blocks until the desktop lifetime shuts down.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            AppDebugLog.Info("startup.desktop_lifetime.completed");
            return 0;
        }
        catch (Exception ex)
        {
            AppDebugLog.Exception("app.fatal", ex);
            return 1;
        }
    }

    private static void ConfigureNativeMediaRuntime()
    {
        // Other systems leave the environment untouched.
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        var pluginDirectory = System.IO.Path.Combine(AppContext.BaseDirectory, "plugins");
        // VLC_PLUGIN_PATH is set only if a plugins folder sits beside the app; otherwise any
        // existing value is kept.
        if (System.IO.Directory.Exists(pluginDirectory))
        {
            Environment.SetEnvironmentVariable("VLC_PLUGIN_PATH", pluginDirectory);
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace()
            .UsePlatformWebView();

    private static void InstallProcessExceptionHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            AppDebugLog.Exception("appdomain.unhandled", e.ExceptionObject);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            AppDebugLog.Exception("task.unobserved", e.Exception);
            // Marking the exception observed keeps it from being escalated after it has been
            // logged.
            e.SetObserved();
        };
    }
}
