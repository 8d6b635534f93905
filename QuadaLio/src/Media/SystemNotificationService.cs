/*
 * Shows desktop notifications, reports and requests notification permission, and opens the system
 * notification settings on macOS and Windows. Other systems get no-op or "unsupported" answers.
 * Each public method checks the operating system and hands off to a private bridge:
 * MacNotificationBridge sends Objective-C runtime messages to the UserNotifications framework and
 * falls back to osascript, and WindowsNotificationBridge registers a fixed app user model ID and a
 * Start-menu shortcut before toasts are sent through PowerShell. Exceptions from the bridges are
 * caught at the public surface and turned into Unknown, false or a completed task, so callers
 * never see platform failures.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using QuadaLio.Localization;

namespace QuadaLio.Media;

internal static partial class SystemNotificationService
{
    /// <summary>
    /// Only macOS and Windows get the settings hint; every other system gets the localized "not
    /// supported" text.
    /// </summary>
    public static string PermissionText =>
        OperatingSystem.IsMacOS() || OperatingSystem.IsWindows()
            ? LocalizedText.T("可在系统设置中管理通知权限")
            : LocalizedText.T("当前系统暂不支持");

    /// <summary>
    /// Runs the one-time platform setup on the thread pool. Its catch is empty, so a failed
    /// framework load or shortcut write completes the task normally, and later calls retry the
    /// setup.
    /// </summary>
    public static Task EnsureApplicationIdentityAsync()
    {
        return Task.Run(() =>
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    WindowsNotificationBridge.EnsureIdentity();
                }
                else if (OperatingSystem.IsMacOS())
                {
                    MacNotificationBridge.EnsureLoaded();
                }
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Returns Unsupported for systems other than macOS and Windows, and Unknown when a bridge
    /// throws. On macOS a settings query that does not answer within its timeout also yields
    /// Unknown.
    /// </summary>
    public static async Task<SystemNotificationPermissionStatus> GetPermissionStatusAsync()
    {
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                MacNotificationBridge.EnsureLoaded();
                return await MacNotificationBridge.GetAuthorizationStatusAsync().ConfigureAwait(false);
            }

            if (OperatingSystem.IsWindows())
            {
                WindowsNotificationBridge.EnsureIdentity();
                return WindowsNotificationBridge.GetPermissionStatus();
            }
        }
        catch
        {
            return SystemNotificationPermissionStatus.Unknown;
        }

        return SystemNotificationPermissionStatus.Unsupported;
    }

    /// <summary>
    /// On Windows nothing is asked of the user. The identity is registered and the current
    /// registry-based status is read, so the result is true only when GetPermissionStatus reports
    /// Granted. Unsupported systems and any exception give false.
    /// </summary>
    public static async Task<bool> RequestPermissionAsync()
    {
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                MacNotificationBridge.EnsureLoaded();
                return await MacNotificationBridge.RequestAuthorizationAsync().ConfigureAwait(false);
            }

            if (OperatingSystem.IsWindows())
            {
                WindowsNotificationBridge.EnsureIdentity();
                return WindowsNotificationBridge.GetPermissionStatus() == SystemNotificationPermissionStatus.Granted;
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Null is treated as empty and both texts are trimmed before the check. For example, title "
    /// Done " with message "" returns a completed task and shows nothing, because a notification
    /// needs both parts. The macOS path skips EnsureIdentity because ShowNotification loads the
    /// framework itself.
    /// </summary>
    public static Task ShowAsync(string title, string message)
    {
        var normalizedTitle = (title ?? string.Empty).Trim();
        var normalizedMessage = (message ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedTitle) || string.IsNullOrWhiteSpace(normalizedMessage))
        {
            return Task.CompletedTask;
        }

        return Task.Run(() =>
        {
            try
            {
                if (OperatingSystem.IsMacOS())
                {
                    MacNotificationBridge.ShowNotification(normalizedTitle, normalizedMessage);
                    return;
                }

                if (OperatingSystem.IsWindows())
                {
                    WindowsNotificationBridge.EnsureIdentity();
                    ShowWindowsNotification(normalizedTitle, normalizedMessage);
                }
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// The result only says whether a process could be started. It does not confirm that a settings
    /// page actually opened.
    /// </summary>
    public static Task<bool> OpenPermissionSettingsAsync()
    {
        return Task.Run(() =>
        {
            try
            {
                if (OperatingSystem.IsMacOS())
                {
                    return OpenMacNotificationSettings();
                }

                if (OperatingSystem.IsWindows())
                {
                    WindowsNotificationBridge.EnsureIdentity();
                    return OpenWindowsNotificationSettings();
                }
            }
            catch
            {
            }

            return false;
        });
    }

    /// <summary>
    /// Builds a single PowerShell command that loads the WinRT toast types, fills the two text
    /// nodes of the ToastText02 template, and shows the toast. The notifier is created with the
    /// same app ID that EnsureIdentity sets, so the toast is attributed to that identity. Title and
    /// message go through ToPowerShellString, so user text stays inside quoted literals and never
    /// becomes script.
    /// </summary>
    private static void ShowWindowsNotification(string title, string message)
    {
        var script = string.Join(
            "; ",
            "[Windows.UI.Notifications.ToastNotificationManager, Windows.UI.Notifications, ContentType = WindowsRuntime] > $null",
            "$template = [Windows.UI.Notifications.ToastTemplateType]::ToastText02",
            "$xml = [Windows.UI.Notifications.ToastNotificationManager]::GetTemplateContent($template)",
            "$texts = $xml.GetElementsByTagName('text')",
            $"$texts.Item(0).AppendChild($xml.CreateTextNode({ToPowerShellString(title)})) > $null",
            $"$texts.Item(1).AppendChild($xml.CreateTextNode({ToPowerShellString(message)})) > $null",
            "$toast = [Windows.UI.Notifications.ToastNotification]::new($xml)",
            $"[Windows.UI.Notifications.ToastNotificationManager]::CreateToastNotifier({ToPowerShellString("IMPC.Desktop")}).Show($toast)");

        // PowerShell is started without waiting for it. Disposing the Process object only releases
        // its handle and does not stop the child, so a launch failure throws into ShowAsync's
        // catch.
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = "powershell.exe",
            ArgumentList =
            {
                "-NoProfile",
                "-ExecutionPolicy",
                "Bypass",
                "-Command",
                script
            },
            CreateNoWindow = true,
            UseShellExecute = false
        });
    }

    /// <summary>
    /// Passes a settings URL to `open`. The URL's id query is meant to select this app's entry in
    /// the Notifications pane.
    /// </summary>
    private static bool OpenMacNotificationSettings()
    {
        return TryStartProcess(new ProcessStartInfo
        {
            FileName = "open",
            ArgumentList =
            {
                "x-apple.systempreferences:com.apple.Notifications-Settings.extension?id=com.impc.desktop"
            },
            CreateNoWindow = true,
            UseShellExecute = false
        });
    }

    /// <summary>
    /// Tries three launch routes in order and stops at the first that starts. The shell-execute
    /// route goes first, then explorer with the URI as an argument, then `cmd /c start`, where the
    /// empty quoted string fills start's window-title slot.
    /// </summary>
    private static bool OpenWindowsNotificationSettings()
    {
        if (TryStartProcess(new ProcessStartInfo
            {
                FileName = "ms-settings:notifications",
                UseShellExecute = true
            }))
        {
            return true;
        }

        // Reached only if shell execution of the URI threw.
        if (TryStartProcess(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                ArgumentList =
                {
                    "ms-settings:notifications"
                },
                CreateNoWindow = true,
                UseShellExecute = false
            }))
        {
            return true;
        }

        // Last resort. Its result is returned as is, so false means all three routes failed to
        // start.
        return TryStartProcess(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/c start \"\" \"ms-settings:notifications\"",
            CreateNoWindow = true,
            UseShellExecute = false
        });
    }

    /// <summary>
    /// Returns true whenever Process.Start does not throw, including when it returns no process
    /// object, as it can with shell execution. The process is not awaited.
    /// </summary>
    private static bool TryStartProcess(ProcessStartInfo startInfo)
    {
        try
        {
            using var process = Process.Start(startInfo);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Wraps a value in a PowerShell single-quoted literal, where the only escape is doubling the
    /// quote. PowerShell also treats the typographic single quotes as quote marks, so each of those
    /// is doubled too. For example, it's becomes 'it''s'.
    /// </summary>
    private static string ToPowerShellString(string value)
    {
        var escaped = value.Replace("'", "''", StringComparison.Ordinal);
        foreach (var quote in new[] { "\u2018", "\u2019", "\u201A", "\u201B" })
        {
            escaped = escaped.Replace(quote, quote + quote, StringComparison.Ordinal);
        }

        return "'" + escaped + "'";
    }

    /// <summary>
    /// Talks to macOS by resolving classes and selectors by name and calling objc_msgSend through
    /// typed P/Invoke signatures. Every handle it gets is a raw pointer whose lifetime follows
    /// Objective-C retain and release rules.
    /// </summary>
    private static class MacNotificationBridge
    {
        /// <summary>
        /// Loaded at most once per process and never unloaded. If the load throws, Lazy caches that
        /// exception, so later accesses rethrow it.
        /// </summary>
        private static readonly Lazy<IntPtr> UserNotificationsHandle = new(static () =>
            NativeLibrary.Load("/System/Library/Frameworks/UserNotifications.framework/UserNotifications"));

        /// <summary>
        /// Touching Value forces the framework load. Any load failure surfaces here as an
        /// exception, and the public callers catch it.
        /// </summary>
        public static void EnsureLoaded()
        {
            _ = UserNotificationsHandle.Value;
        }

        /// <summary>
        /// Without a notification center, for example when the process has no bundle identifier,
        /// the answer is Unsupported. Otherwise the framework's completion handler fills the
        /// TaskCompletionSource, and an answer that takes longer than 2.5 seconds yields Unknown.
        /// </summary>
        public static async Task<SystemNotificationPermissionStatus> GetAuthorizationStatusAsync()
        {
            EnsureLoaded();

            var center = GetNotificationCenter();
            if (center == IntPtr.Zero)
            {
                return SystemNotificationPermissionStatus.Unsupported;
            }

            // RunContinuationsAsynchronously keeps the awaiting code off the native callback's
            // thread. TrySetResult tolerates a handler that fires more than once.
            var tcs = new TaskCompletionSource<SystemNotificationPermissionStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var block = MacNotificationCallback.ForSettings(settings => tcs.TrySetResult(ReadAuthorizationStatus(settings)));
            objc_msgSend_void_IntPtr(center, sel_registerName("getNotificationSettingsWithCompletionHandler:"), block.DangerousGetHandle());

            if (await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(2.5))).ConfigureAwait(false) == tcs.Task)
            {
                return await tcs.Task.ConfigureAwait(false);
            }

            return SystemNotificationPermissionStatus.Unknown;
        }

        /// <summary>
        /// Allows 30 seconds, long enough for the user to answer the system prompt. Granted counts
        /// only if the flag is true and the error pointer is null; a timeout gives false.
        /// </summary>
        public static async Task<bool> RequestAuthorizationAsync()
        {
            EnsureLoaded();

            var center = GetNotificationCenter();
            if (center == IntPtr.Zero)
            {
                return false;
            }

            // Option bits are combined: 4 | 2 | 1 = 7, which asks for alerts, sounds and badges at
            // once.
            const ulong alert = 1UL << 2;
            const ulong sound = 1UL << 1;
            const ulong badge = 1UL << 0;
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var block = MacNotificationCallback.ForAuthorization(
                (granted, error) => tcs.TrySetResult(granted && error == IntPtr.Zero));
            objc_msgSend_void_ulong_IntPtr(
                center,
                sel_registerName("requestAuthorizationWithOptions:completionHandler:"),
                alert | sound | badge,
                block.DangerousGetHandle());

            if (await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(30))).ConfigureAwait(false) == tcs.Task)
            {
                return await tcs.Task.ConfigureAwait(false);
            }

            return false;
        }

        /// <summary>
        /// An exception from the framework path propagates to ShowAsync's catch. The AppleScript
        /// fallback runs only when TryShowUserNotification returns false.
        /// </summary>
        public static void ShowNotification(string title, string message)
        {
            EnsureLoaded();

            if (!TryShowUserNotification(title, message))
            {
                ShowAppleScriptFallback(title, message);
            }
        }

        /// <summary>
        /// Returns false before allocating anything if the center or either class is unavailable.
        /// That lets ShowNotification fall back without leaking.
        /// </summary>
        private static bool TryShowUserNotification(string title, string message)
        {
            var center = GetNotificationCenter();
            var contentClass = objc_getClass("UNMutableNotificationContent");
            var requestClass = objc_getClass("UNNotificationRequest");
            if (center == IntPtr.Zero || contentClass == IntPtr.Zero || requestClass == IntPtr.Zero)
            {
                return false;
            }

            // Objects from alloc/init are owned by the caller, so content is released on both exit
            // paths once it is no longer needed.
            var content = objc_msgSend_IntPtr(objc_msgSend_IntPtr(contentClass, sel_registerName("alloc")), sel_registerName("init"));
            if (content == IntPtr.Zero)
            {
                return false;
            }

            using var titleString = new NativeNSString(title);
            using var messageString = new NativeNSString(message);
            // A fresh identifier is made for each call, so two notifications never share one and
            // neither replaces the other.
            using var identifier = new NativeNSString($"impc-{Guid.NewGuid():N}");

            objc_msgSend_void_IntPtr(content, sel_registerName("setTitle:"), titleString.Handle);
            objc_msgSend_void_IntPtr(content, sel_registerName("setBody:"), messageString.Handle);

            var soundClass = objc_getClass("UNNotificationSound");
            if (soundClass != IntPtr.Zero)
            {
                var defaultSound = objc_msgSend_IntPtr(soundClass, sel_registerName("defaultSound"));
                if (defaultSound != IntPtr.Zero)
                {
                    objc_msgSend_void_IntPtr(content, sel_registerName("setSound:"), defaultSound);
                }
            }

            // A null trigger asks for immediate delivery.
            var request = objc_msgSend_IntPtr_IntPtr_IntPtr(
                requestClass,
                sel_registerName("requestWithIdentifier:content:trigger:"),
                identifier.Handle,
                content,
                IntPtr.Zero);

            if (request == IntPtr.Zero)
            {
                Release(content);
                return false;
            }

            // No completion handler is passed, so delivery errors are not observed. True only
            // means the request was handed to the center.
            objc_msgSend_void_IntPtr_IntPtr(center, sel_registerName("addNotificationRequest:withCompletionHandler:"), request, IntPtr.Zero);
            // Drops the reference taken by alloc/init. The request was built from this content
            // before the release.
            Release(content);
            return true;
        }

        /// <summary>
        /// The bundle check comes before the notification center is touched. A process without a
        /// bundle identifier gets Zero, and callers treat that as unsupported or fall back.
        /// </summary>
        private static IntPtr GetNotificationCenter()
        {
            if (!HasApplicationBundleIdentity())
            {
                return IntPtr.Zero;
            }

            var centerClass = objc_getClass("UNUserNotificationCenter");
            return centerClass == IntPtr.Zero
                ? IntPtr.Zero
                : objc_msgSend_IntPtr(centerClass, sel_registerName("currentNotificationCenter"));
        }

        /// <summary>
        /// Walks NSBundle, then mainBundle, then bundleIdentifier, then UTF8String. Any null link,
        /// a blank identifier or an exception gives false.
        /// </summary>
        private static bool HasApplicationBundleIdentity()
        {
            try
            {
                var bundleClass = objc_getClass("NSBundle");
                if (bundleClass == IntPtr.Zero)
                {
                    return false;
                }

                var mainBundle = objc_msgSend_IntPtr(bundleClass, sel_registerName("mainBundle"));
                if (mainBundle == IntPtr.Zero)
                {
                    return false;
                }

                var bundleIdentifier = objc_msgSend_IntPtr(mainBundle, sel_registerName("bundleIdentifier"));
                if (bundleIdentifier == IntPtr.Zero)
                {
                    return false;
                }

                var utf8 = objc_msgSend_IntPtr(bundleIdentifier, sel_registerName("UTF8String"));
                return utf8 != IntPtr.Zero && !string.IsNullOrWhiteSpace(Marshal.PtrToStringUTF8(utf8));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs a one-line AppleScript through osascript without waiting for it. Both texts are
        /// quoted by ToAppleScriptString, so the script cannot be broken out of.
        /// </summary>
        private static void ShowAppleScriptFallback(string title, string message)
        {
            var script = $"display notification {ToAppleScriptString(message)} with title {ToAppleScriptString(title)}";
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "osascript",
                ArgumentList =
                {
                    "-e",
                    script
                },
                CreateNoWindow = true,
                UseShellExecute = false
            });
        }

        /// <summary>
        /// Maps the raw authorizationStatus value by the switch: 0 gives NotDetermined, 1 gives
        /// Denied, and 2, 3 or 4 give Granted. Any other value, a null settings pointer or an
        /// exception gives Unknown.
        /// </summary>
        private static SystemNotificationPermissionStatus ReadAuthorizationStatus(IntPtr settings)
        {
            try
            {
                if (settings == IntPtr.Zero)
                {
                    return SystemNotificationPermissionStatus.Unknown;
                }

                var status = objc_msgSend_long(settings, sel_registerName("authorizationStatus"));
                return status switch
                {
                    0 => SystemNotificationPermissionStatus.NotDetermined,
                    1 => SystemNotificationPermissionStatus.Denied,
                    2 or 3 or 4 => SystemNotificationPermissionStatus.Granted,
                    _ => SystemNotificationPermissionStatus.Unknown
                };
            }
            catch
            {
                return SystemNotificationPermissionStatus.Unknown;
            }
        }

        /// <summary>
        /// A null handle is skipped, so callers need not check before releasing.
        /// </summary>
        private static void Release(IntPtr handle)
        {
            if (handle != IntPtr.Zero)
            {
                objc_msgSend_void(handle, sel_registerName("release"));
            }
        }

        /// <summary>
        /// Backslashes are escaped before double quotes. Otherwise the backslash added for a quote
        /// would be doubled again. For example, a"b\c becomes "a\"b\\c".
        /// </summary>
        private static string ToAppleScriptString(string value)
        {
            return "\"" + value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
        }

        /// <summary>
        /// Owns an unmanaged NUL-terminated UTF-8 copy of a string and the NSString created from
        /// it. Dispose frees only the byte buffer; the NSString handle is not released here.
        /// </summary>
        private sealed class NativeNSString : IDisposable
        {
            private IntPtr _buffer;

            public NativeNSString(string value)
            {
                // Null becomes empty, and the appended NUL gives the C terminator that
                // stringWithUTF8String: reads up to.
                var bytes = System.Text.Encoding.UTF8.GetBytes((value ?? string.Empty) + "\0");
                _buffer = Marshal.AllocHGlobal(bytes.Length);
                Marshal.Copy(bytes, 0, _buffer, bytes.Length);
                var stringClass = objc_getClass("NSString");
                Handle = objc_msgSend_IntPtr_IntPtr(stringClass, sel_registerName("stringWithUTF8String:"), _buffer);
            }

            public IntPtr Handle { get; }

            public void Dispose()
            {
                if (_buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(_buffer);
                    _buffer = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Declares the runtime entry points. objc_msgSend is bound several times, once per call
        /// shape. Each wrapper's argument and return types must match the selector it sends, or the
        /// native call reads its arguments wrongly.
        /// </summary>
        [DllImport("/usr/lib/libobjc.A.dylib", CharSet = CharSet.Ansi)]
        private static extern IntPtr objc_getClass(string name);

        [DllImport("/usr/lib/libobjc.A.dylib", CharSet = CharSet.Ansi)]
        private static extern IntPtr sel_registerName(string name);

        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern IntPtr objc_msgSend_IntPtr(IntPtr receiver, IntPtr selector);

        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern IntPtr objc_msgSend_IntPtr_IntPtr(IntPtr receiver, IntPtr selector, IntPtr arg1);

        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern IntPtr objc_msgSend_IntPtr_IntPtr_IntPtr(IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2, IntPtr arg3);

        /// <summary>
        /// Used to read authorizationStatus as a 64-bit integer.
        /// </summary>
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern long objc_msgSend_long(IntPtr receiver, IntPtr selector);

        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_void(IntPtr receiver, IntPtr selector);

        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_void_IntPtr(IntPtr receiver, IntPtr selector, IntPtr arg1);

        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_void_IntPtr_IntPtr(IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2);

        /// <summary>
        /// Carries the authorization option bitmask as a 64-bit unsigned value, followed by the
        /// completion block.
        /// </summary>
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_void_ulong_IntPtr(IntPtr receiver, IntPtr selector, ulong arg1, IntPtr arg2);
    }

    [SupportedOSPlatform("windows")]
    private static partial class WindowsNotificationBridge
    {
        /// <summary>
        /// Type tag written at offset 0 of the PROPVARIANT built by FromString. It marks the
        /// pointer at offset 8 as a wide string.
        /// </summary>
        private const ushort VtLpwstr = 31;
        /// <summary>
        /// Serializes EnsureIdentity, which thread-pool tasks from several public methods can call
        /// at the same time.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// Set only after both setup steps return. If either throws, the flag stays false and the
        /// next call repeats the setup.
        /// </summary>
        private static bool s_identityEnsured;

        /// <summary>
        /// Sets the process-wide app user model ID first, then writes a shortcut carrying the same
        /// ID. That ID must match the notifier ID in ShowWindowsNotification and the registry key
        /// read by GetPermissionStatus.
        /// </summary>
        public static void EnsureIdentity()
        {
            lock (Gate)
            {
                if (s_identityEnsured)
                {
                    return;
                }

                SetCurrentProcessExplicitAppUserModelID("IMPC.Desktop");
                TryCreateStartMenuShortcut();
                s_identityEnsured = true;
            }
        }

        /// <summary>
        /// Checks the per-user global toast switch first, then this app's switch. Only a stored
        /// integer 0 means Denied. For example, ToastEnabled = 0 gives Denied even when the app
        /// entry is enabled. Missing keys, missing values or non-integer values fall through to
        /// Granted, and a registry exception gives Unknown.
        /// </summary>
        public static SystemNotificationPermissionStatus GetPermissionStatus()
        {
            try
            {
                using var pushKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\PushNotifications");
                if (pushKey?.GetValue("ToastEnabled") is int toastEnabled && toastEnabled == 0)
                {
                    return SystemNotificationPermissionStatus.Denied;
                }

                using var appKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings\IMPC.Desktop");
                if (appKey?.GetValue("Enabled") is int enabled && enabled == 0)
                {
                    return SystemNotificationPermissionStatus.Denied;
                }

                return SystemNotificationPermissionStatus.Granted;
            }
            catch
            {
                return SystemNotificationPermissionStatus.Unknown;
            }
        }

        /// <summary>
        /// Skips silently when the executable path or the Start menu folder cannot be found.
        /// Otherwise it creates the Programs folder if needed and overwrites the same shortcut file
        /// on every first call in a process.
        /// </summary>
        private static void TryCreateStartMenuShortcut()
        {
            var executablePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            {
                return;
            }

            var startMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
            if (string.IsNullOrWhiteSpace(startMenu))
            {
                return;
            }

            var programsPath = Path.Combine(startMenu, "Programs");
            Directory.CreateDirectory(programsPath);
            var shortcutPath = Path.Combine(programsPath, "IMPC.lnk");

            // The shell link object is cast to the interface it needs at each step: link
            // properties here, then the property store, then the persist interface.
            var shellLink = (IShellLinkW)new CShellLink();
            shellLink.SetPath(executablePath);
            shellLink.SetWorkingDirectory(Path.GetDirectoryName(executablePath) ?? string.Empty);
            shellLink.SetDescription("IMPC");
            shellLink.SetIconLocation(executablePath, 0);

            // The app ID is written through the property store. Commit must come before Save, or
            // the shortcut would be saved without it.
            var propertyStore = (IPropertyStore)shellLink;
            using var appIdValue = PropVariantHandle.FromString("IMPC.Desktop");
            var key = PropertyKeys.AppUserModelId;
            var propValue = appIdValue.Value;
            propertyStore.SetValue(ref key, ref propValue);
            propertyStore.Commit();

            // Writes the shortcut to disk, replacing any file already at that path.
            var persistFile = (IPersistFile)shellLink;
            persistFile.Save(shortcutPath, true);
        }

        /// <summary>
        /// SetValue takes the key by ref, so the field is copied into a local first. The shared
        /// static is never passed directly.
        /// </summary>
        private static class PropertyKeys
        {
            public static PropertyKey AppUserModelId = new()
            {
                FormatId = new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3"),
                PropertyId = 5
            };
        }

        /// <summary>
        /// Owns a 16-byte unmanaged PROPVARIANT and the wide string it points to. Value returns a
        /// managed copy of the struct, while the string stays owned by this handle.
        /// </summary>
        private sealed class PropVariantHandle : IDisposable
        {
            private readonly IntPtr _native;

            private PropVariantHandle(IntPtr native)
            {
                _native = native;
            }

            public PropVariantValue Value => Marshal.PtrToStructure<PropVariantValue>(_native);

            public static PropVariantHandle FromString(string value)
            {
                // The 16 bytes hold the type tag at offset 0 and the string pointer at offset 8,
                // matching the explicit offsets of PropVariantValue.
                var native = Marshal.AllocHGlobal(16);
                // Zeroes the block before the tag and pointer are written, so the unused bytes
                // hold no leftover data.
                Marshal.Copy(((Span<byte>)stackalloc byte[16]).ToArray(), 0, native, 16);
                Marshal.WriteInt16(native, 0, unchecked((short)VtLpwstr));
                // The string is allocated with CoTaskMem so that PropVariantClear in Dispose can
                // free it.
                Marshal.WriteIntPtr(native, 8, Marshal.StringToCoTaskMemUni(value));
                return new PropVariantHandle(native);
            }

            /// <summary>
            /// PropVariantClear frees the string the variant points to. After that, the 16-byte
            /// block itself is freed.
            /// </summary>
            public void Dispose()
            {
                if (_native != IntPtr.Zero)
                {
                    PropVariantClear(_native);
                    Marshal.FreeHGlobal(_native);
                }
            }
        }

        /// <summary>
        /// With PreserveSig false, a failing HRESULT is raised as an exception, and the exception
        /// ends EnsureIdentity before its flag is set.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void SetCurrentProcessExplicitAppUserModelID(string appID);

        [DllImport("ole32.dll")]
        private static extern int PropVariantClear(IntPtr pvar);

        /// <summary>
        /// Members are declared in vtable order, including the ones never called. Removing or
        /// reordering any of them would shift the slots, and SetPath or SetIconLocation would then
        /// call the wrong method.
        /// </summary>
        [ComImport]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszFile, int cchMaxPath, IntPtr pfd, uint fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszName, int cchMaxName);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszDir, int cchMaxPath);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszArgs, int cchMaxPath);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszIconPath, int cchIconPath, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
            void Resolve(IntPtr hwnd, uint fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }

        [ComImport]
        [Guid("00000138-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPropertyStore
        {
            /// <summary>
            /// As with IShellLinkW, slot order matters: SetValue and Commit are reached by their
            /// vtable position.
            /// </summary>
            void GetCount(out uint cProps);
            void GetAt(uint iProp, out PropertyKey pkey);
            void GetValue(ref PropertyKey key, out PropVariantValue value);
            void SetValue(ref PropertyKey key, [In] ref PropVariantValue value);
            void Commit();
        }

        [ComImport]
        [Guid("0000010b-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPersistFile
        {
            /// <summary>
            /// Save must stay in its fifth slot, after GetClassID, IsDirty and Load.
            /// </summary>
            void GetClassID(out Guid pClassID);
            void IsDirty();
            void Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, uint dwMode);
            void Save([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, bool fRemember);
            void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string pszFileName);
            void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string ppszFileName);
        }

        /// <summary>
        /// Only the tag and the pointer are modelled. Their offsets match what FromString writes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct PropVariantValue
        {
            [FieldOffset(0)]
            public ushort VarType;

            [FieldOffset(8)]
            public IntPtr Pointer;
        }

        /// <summary>
        /// A Guid followed by a uint, packed to 4 bytes for a 20-byte key, matching the native
        /// property key layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct PropertyKey
        {
            public Guid FormatId;
            public uint PropertyId;
        }
    }
}
