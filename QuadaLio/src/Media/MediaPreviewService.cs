/*
 * Opens image and video previews in separate windows and keeps at most one window per preview kind
 * and trimmed URL. A repeat request restores and activates the existing window instead of creating
 * another. A new window receives the shell view model found from the source control, and it is
 * owned by the source's window when one exists.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using QuadaLio.ViewModels;
using QuadaLio.Windows;

namespace QuadaLio.Media;

public static class MediaPreviewService
{
    /// <summary>
    /// The dictionary maps each preview key to its open window, and an entry lives only until that
    /// window closes.
    /// </summary>
    private static readonly Dictionary<string, MediaPreviewWindow> OpenWindows = new(StringComparer.Ordinal);

    public static void OpenImage(Control source, string? url)
    {
        Open(source, url, Shared.FilePreviewKind.Image);
    }

    public static void OpenVideo(Control source, string? url)
    {
        Open(source, url, Shared.FilePreviewKind.Video);
    }

    private static void Open(Control source, string? url, Shared.FilePreviewKind kind)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        string key = $"{kind}:{url!.Trim()}";
        if (OpenWindows.TryGetValue(key, out MediaPreviewWindow? existingWindow))
        {
            if (existingWindow.WindowState == WindowState.Minimized)
            {
                existingWindow.WindowState = WindowState.Normal;
            }

            existingWindow.Activate();
            return;
        }

        ShellViewModel? shellViewModel = ResolveShellViewModel(source);
        MediaPreviewWindow window = new(url, kind, shellViewModel);
        OpenWindows[key] = window;
        // Removing the entry on Closed lets a later request open a fresh window instead of
        // activating a closed one.
        window.Closed += (_, _) => OpenWindows.Remove(key);

        if (source.GetVisualRoot() is Window hostWindow)
        {
            window.Show(hostWindow);
            return;
        }

        window.Show();
    }

    /// <summary>
    /// The search checks the source's own DataContext first, then each visual ancestor outward, and
    /// finally the current page of an AppHostViewModel on the root window; null means none was
    /// found.
    /// </summary>
    private static ShellViewModel? ResolveShellViewModel(Control source)
    {
        if (source.DataContext is ShellViewModel directShellViewModel)
        {
            return directShellViewModel;
        }

        foreach (Visual visual in source.GetVisualAncestors())
        {
            if (visual is Control control &&
                control.DataContext is ShellViewModel shellViewModel)
            {
                return shellViewModel;
            }
        }

        if (source.GetVisualRoot() is Window window &&
            window.DataContext is AppHostViewModel appHostViewModel &&
            appHostViewModel.CurrentPage is ShellViewModel currentShellViewModel)
        {
            return currentShellViewModel;
        }

        return null;
    }
}
