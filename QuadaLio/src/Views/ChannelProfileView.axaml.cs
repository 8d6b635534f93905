/*
 * Code-behind for a channel profile overlay driven by ChannelsPageViewModel: a backdrop press or
 * Escape runs CloseDetailsCommand, and the avatar handler picks one image file and passes its
 * local path to UpdateAvatarAsync.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

public partial class ChannelProfileView : UserControl
{
    public ChannelProfileView() => InitializeComponent();

    private void OnBackdrop(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is ChannelsPageViewModel vm) vm.CloseDetailsCommand.Execute(null);
        e.Handled = true;
    }
    /// <summary>
    /// Marking presses on the surface as handled keeps them from reaching handlers further up the
    /// route, such as the backdrop's close handler.
    /// </summary>
    private void OnSurface(object? sender, PointerPressedEventArgs e) => e.Handled = true;
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || DataContext is not ChannelsPageViewModel vm) return;
        vm.CloseDetailsCommand.Execute(null);
        e.Handled = true;
    }
    private async void OnChangeAvatar(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ChannelsPageViewModel vm || !vm.CanUploadAvatar || TopLevel.GetTopLevel(this) is not TopLevel top) return;
        var channel = vm.Selected?.Id;
        try
        {
            var files = await top.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "更换频道头像", AllowMultiple = false, FileTypeFilter = [Avalonia.Platform.Storage.FilePickerFileTypes.ImageAll]
            });
            // The picker waits on the user, so the view model or selected channel may have changed
            // in the meantime; the result is then dropped rather than applied to another channel.
            if (!ReferenceEquals(vm, DataContext) || vm.Selected?.Id != channel) return;
            var file = files.FirstOrDefault();
            // A picked file with no local path gives null, and no upload is attempted.
            var path = file?.TryGetLocalPath();
            if (path != null) await vm.UpdateAvatarAsync(path);
        }
        catch (Exception ex) { Shared.AppDebugLog.Exception("channel.avatar.picker", ex); }
    }
}
