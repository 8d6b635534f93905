/*
 * Puts an unread count on the app icon through native calls, chosen by the running OS. SetBadge
 * and ClearTransientState each check the platform and pass the window's native handle or the
 * shared NSApplication to a private helper class. Each step that can fail returns quietly when a
 * handle or object is zero, and any exception is logged rather than thrown to the caller. On
 * Windows the count itself is never shown; only whether it is above zero decides between starting
 * and stopping a flash.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Controls;

namespace QuadaLio.Platform;

/// <summary>
/// Shows the unread count on the application's icon where the platform has a place for it: the
/// Dock badge on macOS, and a taskbar flash on Windows while the window is in the background.
/// Other platforms have no such badge and are left as they are.
/// </summary>
public static class NativeApplicationBadgeService
{
    public static void SetBadge(Window window, int count)
    {
        try
        {
            // The macOS branch never uses the window: the badge belongs to the shared
            // application's Dock tile.
            if (OperatingSystem.IsMacOS())
            {
                // Counts above 99 are capped, so 150 shows "99+" and 7 shows "7"; zero or a
                // negative count passes null, which removes the label.
                MacDock.SetBadgeLabel(count > 0 ? (count > 99 ? "99+" : count.ToString()) : null);
            }
            else if (OperatingSystem.IsWindows())
            {
                // A window without a platform handle yields zero, which Flash treats as nothing to
                // do.
                var handle = window.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
                // A zero count stops any flash, while a positive count on the active window does
                // nothing, because there is nothing to draw attention to.
                if (count <= 0)
                {
                    WindowsTaskbar.Flash(handle, WindowsTaskbar.FlashStop);
                }
                else if (!window.IsActive)
                {
                    WindowsTaskbar.Flash(handle, WindowsTaskbar.FlashTray | WindowsTaskbar.FlashUntilForeground);
                }
            }
        }
        catch (Exception ex)
        {
            // Badge failures are only logged, so callers on the UI path never see them.
            QuadaLio.Shared.AppDebugLog.Exception("app.badge", ex);
        }
    }

    /// <summary>
    /// Stops any attention request (Dock bounce, taskbar flash) once the window is active again.
    /// </summary>
    public static void ClearTransientState(Window window)
    {
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                MacDock.CancelAttentionRequests();
            }
            else if (OperatingSystem.IsWindows())
            {
                var handle = window.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
                WindowsTaskbar.Flash(handle, WindowsTaskbar.FlashStop);
            }
        }
        catch (Exception ex)
        {
            QuadaLio.Shared.AppDebugLog.Exception("app.badge.clear", ex);
        }
    }

    [SupportedOSPlatform("macos")]
    private static class MacDock
    {
        private const string ObjCLibrary = "/usr/lib/libobjc.A.dylib";

        public static void SetBadgeLabel(string? label)
        {
            // Every step returns early on a nil object, so a missing application or Dock tile
            // leaves the badge as it is.
            var app = SharedApplication();
            if (app == IntPtr.Zero)
            {
                return;
            }

            var dockTile = objc_msgSend_IntPtr(app, sel_registerName("dockTile"));
            if (dockTile == IntPtr.Zero)
            {
                return;
            }

            var text = IntPtr.Zero;
            if (label is not null)
            {
                // The label is marshalled as a null-terminated UTF-8 string for
                // stringWithUTF8String:, so "99+" and digits pass unchanged.
                text = objc_msgSend_IntPtr_string(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), label);
            }

            // Setting a nil label (text left as zero) clears the Dock badge.
            objc_msgSend_void_IntPtr(dockTile, sel_registerName("setBadgeLabel:"), text);
        }

        public static void CancelAttentionRequests()
        {
            var app = SharedApplication();
            if (app == IntPtr.Zero)
            {
                return;
            }

            // NSCriticalRequest = 0, NSInformationalRequest = 10; both are cancelled.
            objc_msgSend_void_long(app, sel_registerName("cancelUserAttentionRequest:"), 0);
            objc_msgSend_void_long(app, sel_registerName("cancelUserAttentionRequest:"), 10);
        }

        private static IntPtr SharedApplication() =>
            objc_msgSend_IntPtr(objc_getClass("NSApplication"), sel_registerName("sharedApplication"));

        /// <summary>
        /// Each objc_msgSend import below binds the same native export with a different managed
        /// signature, one per argument and return shape used here.
        /// </summary>
        [DllImport(ObjCLibrary)]
        private static extern IntPtr objc_getClass(string name);

        [DllImport(ObjCLibrary)]
        private static extern IntPtr sel_registerName(string name);

        [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        private static extern IntPtr objc_msgSend_IntPtr(IntPtr receiver, IntPtr selector);

        [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        private static extern IntPtr objc_msgSend_IntPtr_string(IntPtr receiver, IntPtr selector, [MarshalAs(UnmanagedType.LPUTF8Str)] string arg);

        [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_void_IntPtr(IntPtr receiver, IntPtr selector, IntPtr arg);

        [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_void_long(IntPtr receiver, IntPtr selector, long arg);
    }

    [SupportedOSPlatform("windows")]
    private static class WindowsTaskbar
    {
        /// <summary>
        /// These are the Win32 FLASHW flag values: stop, flash the taskbar button, and keep
        /// flashing until the window comes to the foreground.
        /// </summary>
        public const uint FlashStop = 0;
        public const uint FlashTray = 2;
        public const uint FlashUntilForeground = 12;

        public static void Flash(IntPtr hwnd, uint flags)
        {
            // Without a window handle there is nothing to flash or stop.
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            var info = new FlashWindowInfo
            {
                Size = (uint)Marshal.SizeOf<FlashWindowInfo>(),
                Hwnd = hwnd,
                Flags = flags,
                Count = flags == FlashStop ? 0u : uint.MaxValue,
                Timeout = 0
            };
            FlashWindowEx(ref info);
        }

        /// <summary>
        /// The field order must match the native FLASHWINFO layout, and Size must hold the struct's
        /// size or the call is rejected.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FlashWindowInfo
        {
            public uint Size;
            public IntPtr Hwnd;
            public uint Flags;
            public uint Count;
            public uint Timeout;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool FlashWindowEx(ref FlashWindowInfo info);
    }
}
