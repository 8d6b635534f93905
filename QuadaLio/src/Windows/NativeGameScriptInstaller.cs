/*
 * Prepares the platform browser behind an Avalonia WebView for game pages and installs a script
 * that runs at document start. Everything runs on the UI thread and reaches the native engine by
 * reflection. On Windows the engine is reached through CoreWebView2; on macOS it is reached
 * through the WebView configuration's user content controller, plus helper types in the entry
 * assembly. InstallAsync returns an opaque registration, usually an object array of handles.
 * Callers pass that registration to ReleaseRegistration, which disposes the handles in reverse
 * order.
 */
using System.Reflection;
using Avalonia.Threading;
using AvaloniaWebView;
using WebViewCore;

namespace QuadaLio.Windows;

internal static class NativeGameScriptInstaller
{
    public static async Task ConfigureBrowserAsync(WebView view, CancellationToken cancellationToken)
    {
        // Cancellation is checked before the platform test, so a cancelled token throws even on
        // systems where this call would otherwise do nothing.
        cancellationToken.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }
        if (!Dispatcher.UIThread.CheckAccess())
        {
            throw new InvalidOperationException("Game browser configuration requires the UI thread.");
        }
        var platform = ((IVirtualWebView)view).PlatformView ?? throw new InvalidOperationException("The native game view is unavailable.");
        // The helper is looked up by name in the entry assembly rather than referenced directly. A
        // missing type or method, or a result that is not a Task, is reported as
        // NotSupportedException.
        var method = Assembly.GetEntryAssembly()?.GetType("QuadaLio.Windows.NativeWebViewJavaScript")
            ?.GetMethod("ConfigureGameBrowserAsync", BindingFlags.Public | BindingFlags.Static);
        if (method == null)
        {
            throw new NotSupportedException("Game browser compatibility is unavailable.");
        }
        if (method.Invoke(null, [platform, cancellationToken]) is not Task task)
        {
            throw new NotSupportedException("Game browser compatibility is unavailable.");
        }
        await task;
    }

    public static async Task<object> InstallAsync(WebView view, string script, CancellationToken cancellationToken)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            throw new InvalidOperationException("Game script installation requires the UI thread.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        var platform = ((IVirtualWebView)view).PlatformView ?? throw new InvalidOperationException("The native game view is not initialized.");
        if (OperatingSystem.IsWindows())
        {
            // Property throws NotSupportedException if CoreWebView2 or Settings is missing or
            // null. This can happen if the native control has not finished initializing.
            var core = Property(platform, "CoreWebView2");
            var settings = Property(core, "Settings");
            // These settings are changed only when they exist as writable bool properties;
            // otherwise the step is skipped silently.
            SetBooleanIfAvailable(settings, "AreDefaultContextMenusEnabled", false);
            SetBooleanIfAvailable(settings, "AreDevToolsEnabled", false);
            var method = core.GetType().GetMethod("AddScriptToExecuteOnDocumentCreatedAsync", [typeof(string)])
                ?? throw new NotSupportedException("Document-start scripting is unavailable.");
            var invocation = method.Invoke(core, [script]);
            if (invocation is not Task scriptTask)
            {
                throw new NotSupportedException("Document-start scripting did not return a registration.");
            }
            // WaitAsync stops only this wait when cancelled. The registration already started by
            // the engine is not withdrawn.
            await scriptTask.WaitAsync(cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();
            var downloadEvent = core.GetType().GetEvent("DownloadStarting");
            if (downloadEvent?.EventHandlerType is null)
            {
                // Without a DownloadStarting event the bare script Task is returned.
                // ReleaseRegistration ignores anything that is not an object array, so this
                // registration has nothing to release.
                return scriptTask;
            }

            // CancelDownload takes its args as object, so CreateDelegate can bind it to the
            // event's own handler type by parameter relaxation.
            var handler = Delegate.CreateDelegate(
                downloadEvent.EventHandlerType,
                typeof(NativeGameScriptInstaller).GetMethod(nameof(CancelDownload), BindingFlags.Static | BindingFlags.NonPublic)!);
            downloadEvent.AddEventHandler(core, handler);
            // The subscription is first in the array so that the reverse-order release disposes
            // the script Task before removing the download handler.
            return new object[] { new DownloadSubscription(core, downloadEvent, handler), scriptTask };
        }

        if (OperatingSystem.IsMacOS())
        {
            var controller = Property(Property(Property(platform, "WebView"), "Configuration"), "UserContentController");
            var method = controller.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == "AddUserScript" && m.GetParameters().Length == 1)
                ?? throw new NotSupportedException("Document-start scripting is unavailable.");
            var scriptType = method.GetParameters()[0].ParameterType;
            // A constructor qualifies only if it takes script text (string or NSString), an enum
            // injection time, and a bool. It is matched by shape because the native types are not
            // referenced at compile time.
            var constructor = scriptType.GetConstructors(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(c =>
                {
                    var parameters = c.GetParameters();
                    return parameters.Length == 3
                        && parameters[1].ParameterType.IsEnum
                        && parameters[2].ParameterType == typeof(bool)
                        && (parameters[0].ParameterType == typeof(string) || parameters[0].ParameterType.Name == "NSString");
                })
                ?? throw new NotSupportedException("Document-start script construction is unavailable.");
            object? scriptText = null;
            object? userScript = null;
            object? scriptRegistration = null;
            try
            {
                // The navigation guard is installed first and must return a non-null registration.
                // If it is unavailable, the script is never added.
                scriptRegistration = Assembly.GetEntryAssembly()?.GetType("QuadaLio.Windows.NativeGameNavigationGuard")
                    ?.GetMethod("Install", BindingFlags.Public | BindingFlags.Static)
                    ?.Invoke(null, new object[] { platform });
                if (scriptRegistration is null)
                {
                    throw new NotSupportedException("Safe native navigation is unavailable.");
                }
                var parameters = constructor.GetParameters();
                scriptText = parameters[0].ParameterType == typeof(string)
                    ? script
                    : Activator.CreateInstance(parameters[0].ParameterType, script) ?? throw new NotSupportedException("Native script text is unavailable.");
                // Enum.Parse here is case-sensitive and throws if the enum has no AtDocumentStart
                // member; the catch below then releases what was created.
                var injectionTime = Enum.Parse(parameters[1].ParameterType, "AtDocumentStart", false);
                userScript = constructor.Invoke(new object?[] { scriptText, injectionTime, true });
                // This is the last cancellation point. After AddUserScript succeeds, the handles
                // are returned and are only released through ReleaseRegistration.
                cancellationToken.ThrowIfCancellationRequested();
                method.Invoke(controller, new[] { userScript });
                return new object[] { scriptRegistration, scriptText, userScript };
            }
            catch
            {
                // Partially built handles are released in reverse order of creation. Slots still
                // null are skipped because null is not IDisposable.
                ReleaseRegistration(new object?[] { scriptRegistration, scriptText, userScript });
                throw;
            }
        }

        throw new PlatformNotSupportedException("The game view supports Windows and macOS.");
    }

    public static void ReleaseRegistration(object? registration)
    {
        if (registration is not object[] handles)
        {
            return;
        }
        // Handles are disposed last-to-first. An exception from one handle is swallowed so the
        // remaining handles are still disposed.
        for (var index = handles.Length - 1; index >= 0; index--)
        {
            try
            {
                if (handles[index] is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Reads a public instance property by name. A missing property and a null value both surface
    /// as the same NotSupportedException.
    /// </summary>
    private static object Property(object target, string name) =>
        target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(target)
        ?? throw new NotSupportedException("The native game view is unavailable.");

    private static void SetBooleanIfAvailable(object target, string name, bool value)
    {
        var property = target.GetType().GetProperty(name);
        // A missing, read-only or non-bool property is skipped without error, so callers cannot
        // tell whether the value was applied.
        if (property?.CanWrite == true && property.PropertyType == typeof(bool))
        {
            property.SetValue(target, value);
        }
    }

    private static void CancelDownload(object? sender, object args)
    {
        try
        {
            // The fallback below runs only if setting Cancel throws. A Cancel property that is
            // merely absent does not trigger it.
            SetBooleanIfAvailable(args, "Cancel", true);
        }
        catch
        {
            try
            {
                var operation = args.GetType().GetProperty("DownloadOperation")?.GetValue(args);
                operation?.GetType().GetMethod("Cancel", Type.EmptyTypes)?.Invoke(operation, null);
            }
            catch { }
        }
    }

    /// <summary>
    /// Holds an event subscription made by reflection so it can later be removed through
    /// IDisposable. Errors during removal are swallowed.
    /// </summary>
    private sealed class DownloadSubscription : IDisposable
    {
        private object? _core;
        private EventInfo _downloadEvent;
        private Delegate? _handler;

        public DownloadSubscription(object core, EventInfo downloadEvent, Delegate handler)
        {
            _core = core;
            _downloadEvent = downloadEvent;
            _handler = handler;
        }

        public void Dispose()
        {
            try
            {
                _downloadEvent.RemoveEventHandler(_core!, _handler!);
            }
            catch { }
        }
    }
}
