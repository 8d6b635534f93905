/*
 * Runs JavaScript in a WebView from the UI thread and returns the result as a string. On macOS the
 * call goes through a reflected helper in the entry assembly that receives the native view; on
 * other systems it goes to the WebView's own ExecuteScriptAsync.
 */
using System.Reflection;
using Avalonia.Threading;
using AvaloniaWebView;
using WebViewCore;

namespace QuadaLio.Windows;

internal static class NativeWebViewScriptExecutor
{
    public static async Task<string?> ExecuteAsync(
        WebView view,
        string script,
        CancellationToken cancellationToken = default)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            throw new InvalidOperationException("Web scripts require the UI thread.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsMacOS())
        {
            // WaitAsync lets the caller stop waiting on cancellation, but the script already sent
            // to the page keeps running.
            return await view.ExecuteScriptAsync(script).WaitAsync(cancellationToken);
        }

        var platform = ((IVirtualWebView)view).PlatformView
            ?? throw new InvalidOperationException("The native web view is unavailable.");
        var method = Assembly.GetEntryAssembly()?.GetType("QuadaLio.Windows.NativeWebViewJavaScript")
            ?.GetMethod("ExecuteAsync", BindingFlags.Public | BindingFlags.Static);
        if (method == null)
        {
            throw new NotSupportedException("Safe native script execution is unavailable.");
        }
        // The helper must return exactly a Task of nullable string. Any other result, like a
        // missing helper, is reported as NotSupportedException. Cancellation is left to the helper
        // through the token passed in.
        if (method.Invoke(null, [platform, script, cancellationToken]) is not Task<string?> task)
        {
            throw new NotSupportedException("Safe native script execution is unavailable.");
        }
        return await task;
    }
}
