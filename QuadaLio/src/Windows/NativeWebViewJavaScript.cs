/*
 * Reads and adjusts the game's WKWebView through Avalonia's platform object, and both public
 * methods must run on the UI thread. ExecuteAsync evaluates a script and turns WebKit's completion
 * callback into a task with a ten-second limit. ConfigureGameBrowserAsync uses it to read the
 * page's user agent and sets Inspectable to false where the view exposes it. When the agent names
 * no browser, it then appends a Safari-style suffix built from the installed Safari bundle's
 * version and the agent's own AppleWebKit version.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Foundation;
using WebKit;

namespace QuadaLio.Windows;
/// <summary>Configures Avalonia's native WebView wrapper for the game's JavaScript runtime.</summary>
internal static class NativeWebViewJavaScript
{
    public static async Task ConfigureGameBrowserAsync(object platform, CancellationToken cancellationToken)
    {
        // Runs first, so the UI-thread check, timeout and failures of ExecuteAsync apply; if it
        // throws, nothing below runs, not even the Inspectable change.
        var userAgent = await ExecuteAsync(platform, "navigator.userAgent", cancellationToken);
        // Inspectable is set only when it is a writable bool, so views without it are left as they
        // are. The change happens before the user-agent checks, whatever their outcome.
        if (platform.GetType().GetProperty("WebView")?.GetValue(platform) is WKWebView v
            && v.GetType().GetProperty("Inspectable") is { CanWrite: true, PropertyType: var t }
            && t == typeof(bool))
        {
            v.GetType().GetProperty("Inspectable")!.SetValue(v, false);
        }
        // ExecuteAsync yields null for a JavaScript null result; empty, blank or overlong agents
        // are left unchanged.
        if (string.IsNullOrWhiteSpace(userAgent) || userAgent.Length > 4096)
        {
            return;
        }
        foreach (var marker in new[]
        {
            "Version/", "Safari/", "Chrome/", "Chromium/", "CriOS/", "Firefox/", "FxiOS/",
            "Edg/", "Edge/", "OPR/", "Opera/", "Vivaldi/", "YaBrowser/", "UCBrowser/"
        })
        {
            // An agent that already carries any browser token is left alone, so a second run never
            // appends the suffix again.
            if (userAgent.Contains(marker, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        // Captures the AppleWebKit version as a standalone token of one to four numeric parts:
        // "AppleWebKit/1.2 (KHTML" yields 1.2 because a space follows. The 100 ms timeout bounds
        // matching time.
        var match = Regex.Match(userAgent, @"(?:^|\s)AppleWebKit/(?<version>[0-9]{1,5}(?:\.[0-9]{1,5}){0,3})(?=\s|$)",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        if (!match.Success)
        {
            return;
        }
        var safariVersion = ReadInstalledSafariVersion();
        if (safariVersion is null)
        {
            return;
        }

        // The cancellation, thread and view checks are repeated after the await, since the caller
        // may have cancelled or the view may be gone by then.
        cancellationToken.ThrowIfCancellationRequested();
        if (!Dispatcher.UIThread.CheckAccess())
        {
            throw new InvalidOperationException("Native browser configuration requires the UI thread.");
        }
        if (platform.GetType().GetProperty("WebView")?.GetValue(platform) is not WKWebView view
            || view.Handle == IntPtr.Zero)
        {
            throw new InvalidOperationException("The native web view is unavailable.");
        }
        var property = view.GetType().GetProperty("CustomUserAgent");
        if (property is not { CanWrite: true })
        {
            return;
        }
        // With an installed Safari version of 3.4 and the match above, the agent gains "
        // Version/3.4 Safari/1.2".
        var customUserAgent = userAgent + " Version/" + safariVersion + " Safari/"
            + match.Groups["version"].Value;

        // The setter may take a managed string or an NSString; any other property type leaves the
        // agent unchanged.
        if (property.PropertyType == typeof(string))
        {
            property.SetValue(view, customUserAgent);
        }
        else if (property.PropertyType == typeof(NSString))
        {
            // The temporary NSString is disposed once the setter returns.
            using var text = new NSString(customUserAgent);
            property.SetValue(view, text);
        }
    }

    private static string? ReadInstalledSafariVersion()
    {
        // Candidates are tried in order, and the first valid one wins. A missing file, an
        // unreadable plist, a wrong bundle identifier or a malformed version moves on to the next
        // path.
        foreach (var root in new[]
        {
            "/Applications/Safari.app",
            "/System/Applications/Safari.app",
            "/System/Cryptexes/App/System/Applications/Safari.app",
            "/System/Volumes/Preboot/Cryptexes/App/System/Applications/Safari.app"
        })
        {
            var plist = System.IO.Path.Combine(root, "Contents", "Info.plist");
            if (!System.IO.File.Exists(plist))
            {
                continue;
            }
            try
            {
                using var info = Foundation.NSDictionary.FromFile(plist);
                if (info is null
                    || info["CFBundleIdentifier"]?.ToString() != "com.apple.Safari")
                {
                    continue;
                }
                var version = info["CFBundleShortVersionString"]?.ToString()?.Trim();
                // Uses the same one-to-four numeric parts as the WebKit version, so only digits
                // and dots reach the user agent.
                if (version is not null && Regex.IsMatch(version,
                    @"\A[0-9]{1,5}(?:\.[0-9]{1,5}){0,3}\z",
                    RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
                {
                    return version;
                }
            }
            catch (Exception)
            {
                continue;
            }
        }
        // With no usable bundle, ConfigureGameBrowserAsync leaves the agent unchanged.
        return null;
    }
    public static async Task<string?> ExecuteAsync(object platform, string script, CancellationToken cancellationToken)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            throw new InvalidOperationException("Native JavaScript evaluation requires the UI thread.");
        }
        ArgumentNullException.ThrowIfNull(platform);
        ArgumentException.ThrowIfNullOrWhiteSpace(script);
        cancellationToken.ThrowIfCancellationRequested();
        if (platform.GetType().GetProperty("WebView")?.GetValue(platform) is not WKWebView view
            || view.Handle == IntPtr.Zero)
        {
            throw new InvalidOperationException("The native web view is unavailable.");
        }

        // TaskCompletionSource gives first-wins semantics for the three
        // possible completion outcomes: result, exception, and cancellation.
        var completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Linked to the caller's token with a ten-second deadline. Disposing it and the
        // registration at method exit stops the timer once the result is in.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cancellation.CancelAfter(TimeSpan.FromSeconds(10));
        using var registration = cancellation.Token.Register(() =>
        {
            // The caller's token decides the outcome: caller cancellation gives a cancelled task,
            // and any other firing is the timeout.
            if (cancellationToken.IsCancellationRequested)
            {
                completion.TrySetCanceled(cancellationToken);
                return;
            }
            completion.TrySetException(new TimeoutException("Native JavaScript evaluation timed out."));
        });
        using var nativeScript = new NSString(script);
        // If cancellation has already completed the task through the registration, the script is
        // never started.
        if (!completion.Task.IsCompleted)
        {
            view.EvaluateJavaScript(nativeScript, (result, error) =>
            {
                // A WebKit callback that arrives after a timeout or cancellation is dropped.
                if (completion.Task.IsCompleted)
                {
                    return;
                }
                try
                {
                    if (error is not null)
                    {
                        // Only the NSError code is carried into the message.
                        completion.TrySetException(new InvalidOperationException(
                            "Native JavaScript evaluation failed (" + error.Code + ")."));
                    }
                    else
                    {
                        // A JavaScript null comes back as NSNull and yields null; any other result
                        // passes through its ToString.
                        completion.TrySetResult(result is NSNull or null ? null : result.ToString());
                    }
                }
                catch (Exception exception)
                {
                    completion.TrySetException(new InvalidOperationException(
                        "Native JavaScript result processing failed.", exception));
                }
            });
        }
        // Because continuations run asynchronously, awaiting code does not run inline inside
        // WebKit's callback or the cancellation callback.
        return await completion.Task;
    }
}
