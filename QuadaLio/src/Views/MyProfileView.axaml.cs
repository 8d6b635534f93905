using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using QuadaLio.Localization;
using QuadaLio.Media;
using QuadaLio.ViewModels;
using System;
using System.Linq;

namespace QuadaLio.Views;

/// <summary>
/// 我的资料页的头像和二维码交互。按钮事件负责需要 TopLevel 的系统对话框逻辑，ViewModel 保持页面数据状态。
/// </summary>
public partial class MyProfileView : UserControl
{
    public MyProfileView()
    {
        // Initialize structural UI references and parse XAML definitions.
        InitializeComponent();
    }

    /// <summary>
    /// The preview opens only when the view is bound to a ShellViewModel that has a non-blank
    /// avatar address.
    /// </summary>
    private void OnMyProfileAvatarPreviewPressed(object? sender, PointerPressedEventArgs e)
    {
        // Require a control sender and an avatar address before previewing.
        if (sender is not Avalonia.Controls.Control visual ||
            DataContext is not ShellViewModel viewModel ||
            string.IsNullOrWhiteSpace(viewModel.MyProfileAvatarUrl))
        {
            return;
        }

        // Ignore presses on embedded buttons to prevent event conflict.
        if (e.Source is Avalonia.Controls.Control source &&
            (source is Button ||
             source.FindAncestorOfType<Button>() is not null))
        {
            return;
        }

        // Only a left press opens the preview, so right-click and middle-click leave the avatar
        // alone.
        if (!e.GetCurrentPoint(visual).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Open the avatar in the image preview.
        MediaPreviewService.OpenImage(visual, viewModel.MyProfileAvatarUrl!);
        // Marking the press handled stops parent controls from also reacting to the same click.
        e.Handled = true;
    }

    /// <summary>
    /// The method is async void because it is an event handler, so exceptions from the picker or
    /// the upload are not caught here.
    /// </summary>
    private async void OnUploadMyProfileAvatarClicked(object? sender, RoutedEventArgs e)
    {
        // Intercept event bubbling to block layout propagation.
        e.Handled = true;

        if (DataContext is not ShellViewModel viewModel)
        {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);

        // Guard against null references before invoking storage providers.
        if (topLevel?.StorageProvider is not { } storageProvider)
        {
            return;
        }

        // Show the system single selection file dialog for images.
        var selectedFile = (await storageProvider.OpenFilePickerAsync(
            new FilePickerOpenOptions
            {
                Title = LocalizedText.T("修改头像"),
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new(LocalizedText.T("图片"))
                    {
                        // Patterns serve platforms that filter by extension, while the Apple type
                        // identifier and MIME type cover platforms that filter by type instead.
                        Patterns = ["*.jpg", "*.jpeg", "*.png", "*.webp", "*.bmp", "*.gif", "*.heic", "*.heif"],
                        AppleUniformTypeIdentifiers = ["public.image"],
                        MimeTypes = ["image/*"]
                    }
                ]
            })).FirstOrDefault();

        // Delegate actual uploading workflow to the presentation ViewModel only if selection exists.
        var fileName = selectedFile?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            await viewModel.UploadMyProfileAvatarAsync(fileName);
        }
    }

    private async void OnDownloadMyProfileQrClicked(object? sender, RoutedEventArgs e)
    {
        // Terminate subsequent UI tree traversals.
        e.Handled = true;

        // Block execution if absent context or display status of QR code is hidden.
        if (DataContext is not ShellViewModel viewModel ||
            !viewModel.IsMyProfileQrContentVisible)
        {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);

        // Abort when unable to bind to file storage frameworks or when visual container is empty.
        if (topLevel?.StorageProvider is null ||
            MyProfileQrCard.Bounds.Width <= 0d ||
            MyProfileQrCard.Bounds.Height <= 0d)
        {
            return;
        }

        var storageProvider = topLevel.StorageProvider;

        // Summon native file saving layout screen with configured default extension.
        var selectedFile = await storageProvider.SaveFilePickerAsync(
            new FilePickerSaveOptions
            {
                Title = LocalizedText.T("保存我的二维码"),
                SuggestedFileName = viewModel.MyProfileQrDownloadFileName,
                DefaultExtension = "png",
                FileTypeChoices =
                [
                    new(LocalizedText.T("PNG 图片"))
                    {
                        Patterns = ["*.png"],
                        AppleUniformTypeIdentifiers = ["public.png"],
                        MimeTypes = ["image/png"]
                    }
                ]
            });

        if (selectedFile is null)
        {
            return;
        }

        // Size target bitmap canvas from the card bounds, at least one pixel each way.
        var pixelSize = new PixelSize(
            Math.Max(1, (int)Math.Ceiling(MyProfileQrCard.Bounds.Width)),
            Math.Max(1, (int)Math.Ceiling(MyProfileQrCard.Bounds.Height)));

        // At 96 DPI one device-independent unit maps to one pixel, so a card 180.4 by 220 units
        // becomes a 181 by 220 pixel bitmap.
        using var bitmap = new RenderTargetBitmap(pixelSize, new Vector(96d, 96d));

        // Render XAML tree base image to the allocated bitmap context.
        bitmap.Render(MyProfileQrCard);
        // Opened only after the picker returns a file and the bitmap is rendered, so a cancelled
        // save never creates or touches the file.
        await using var writeStream = await selectedFile.OpenWriteAsync();

        // If stream is seekable, truncate it to clear out old file content. Non-seekable streams skip this.
        if (writeStream.CanSeek)
        {
            // Truncating first matters when overwriting a larger existing file: without it, old
            // trailing bytes would remain after the new PNG data.
            writeStream.SetLength(0);
        }

        // Serialize the in-memory drawing context onto the chosen storage disk location.
        bitmap.Save(writeStream);
    }
}
