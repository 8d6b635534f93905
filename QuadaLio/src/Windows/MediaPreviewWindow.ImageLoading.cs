/*
 * Shows an image preview inside the media preview window. It loads the image bytes, then either
 * hands them to the animated-image path or decodes a static bitmap off the UI thread. Once the
 * image is shown, it fits the image to the viewport and starts QR-code detection. Any failure
 * leaves the loading text showing an error and drops the cached copy for the URL.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Animation;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AvaloniaWebView;
using FluentAvalonia.UI.Controls;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Localization;
using QuadaLio.Shared;
using LibVLCSharp.Shared;


namespace QuadaLio.Windows;

public partial class MediaPreviewWindow : Window
{
    /// <summary>
    /// Holds a point-in-time view of video playback: position and length in milliseconds, plus the
    /// playing and ended flags.
    /// </summary>
    private sealed record VideoSnapshot(
        long CurrentMs,
        long DurationMs,
        bool IsPlaying,
        bool HasEnded);

    private async Task LoadImagePreviewAsync()
    {
        Title = LocalizedText.T("图片预览");
        TitleTextBlock.Text = LocalizedText.T("图片预览");
        SubtitleTextBlock.Text = LocalizedText.T("滚轮缩放，拖动查看细节，右键可另存为或定位文件");
        LoadingTextBlock.Text = LocalizedText.T("正在加载图片...");

        try
        {
            // Null or empty bytes are treated as a failed load, but no exception is thrown and the
            // cache entry is kept.
            var bytes = await LoadPreviewImageBytesAsync();
            if (bytes is null || bytes.Length == 0)
            {
                LoadingTextBlock.Text = LocalizedText.T("图片加载失败");
                return;
            }

            // Static decoding runs only when the animated path declines the bytes. Any leftover
            // animation is cleared first so it cannot sit over the bitmap.
            if (!TryUseAnimatedPreviewImage(bytes))
            {
                ClearPreviewAnimatedImage();
                var bitmap = await Task.Run(() => CreatePreviewBitmap(bytes));
                PreviewImage.Source = bitmap;
                // The decoded pixel size is stored here for later zoom and fit calculations; the
                // animated path is left to set these itself.
                _imagePixelWidth = bitmap.PixelSize.Width;
                _imagePixelHeight = bitmap.PixelSize.Height;
            }

            LoadingHost.IsVisible = false;
            ImageScrollViewer.IsVisible = true;
            ImageToolbar.IsVisible = true;
            // The fit is posted at Loaded priority so it runs after the newly visible scroll
            // viewer has been laid out and has real viewport bounds.
            Dispatcher.UIThread.Post(FitImageToViewport, DispatcherPriority.Loaded);
            // QR detection is started without awaiting it. It can be stopped through the shared
            // cancellation source.
            DetectQrCodeAsync(bytes, _qrCodeDetectionCts.Token);
        }
        catch (Exception ex)
        {
            LoadingTextBlock.Text = LocalizedText.T("图片加载失败");
            // A decode or read failure evicts the cached bytes, so the next attempt fetches them
            // again instead of reusing a possibly corrupt file.
            MediaDiskCache.Invalidate(_url);
            AppDebugLog.Exception("media.preview.image", ex);
        }
    }
}
