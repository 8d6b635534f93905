/*
 * Code-behind for a channel dialog bound to ChannelsPageViewModel. A backdrop press or the Escape
 * key runs CloseDialogCommand, and presses on the dialog surface are marked handled so they stop
 * bubbling. The save handler writes the view model's QR image to a PNG file the user picks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using QuadaLio.Shared;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

/// <summary>
/// 频道创建/编辑面板视图。
/// </summary>
public partial class ChannelDialogView : UserControl
{
    public ChannelDialogView()
    {
        InitializeComponent();
    }

    private void OnBackdrop(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is ChannelsPageViewModel viewModel)
        {
            viewModel.CloseDialogCommand.Execute(null);
        }

        // Marked handled even when DataContext is not the view model, so the press never bubbles
        // past the backdrop.
        e.Handled = true;
    }

    private void OnSurface(object? sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        if (DataContext is ChannelsPageViewModel viewModel)
        {
            viewModel.CloseDialogCommand.Execute(null);
            // Set only when a view model closed the dialog; otherwise Escape keeps bubbling.
            e.Handled = true;
        }
    }

    /// <summary>
    /// 把二维码保存为 PNG 文件。选择保存位置需要顶层窗口的 StorageProvider。
    /// </summary>
    private async void OnSaveQr(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ChannelsPageViewModel { QrImage: { } qrImage } viewModel
            || TopLevel.GetTopLevel(this) is not { } topLevel)
        {
            return;
        }

        // The image is encoded into memory before the picker is awaited.
        using var stream = new MemoryStream();
        qrImage.Save(stream);
        var png = stream.ToArray();
        try
        {
            var provider = topLevel.StorageProvider;
            // If Selected is null, the suggested name becomes "channel-.png".
            var file = await provider.SaveFilePickerAsync(
                new FilePickerSaveOptions
                {
                    Title = "保存频道二维码",
                    SuggestedFileName = "channel-" + viewModel.Selected?.Id + ".png",
                    DefaultExtension = "png",
                    FileTypeChoices = [FilePickerFileTypes.ImagePng]
                });
            // A null file means the user cancelled the picker.
            if (file is null)
            {
                return;
            }

            await using var output = await file.OpenWriteAsync();
            await output.WriteAsync(png);
        }
        catch (Exception error)
        {
            // Picker and write errors are logged here and not rethrown.
            AppDebugLog.Exception("channel.qrcode.save", error);
        }
    }
}
