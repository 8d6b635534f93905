/*
 * Builds the chat-appearance choices each time the palette panel becomes visible: radio buttons
 * for each catalogue palette plus the default, then two wallpaper buttons. Each button's checked
 * state is read from ChatAppearanceManager.Current when it is built, and clicks act only when
 * DataContext is a ShellViewModel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using QuadaLio.Appearance;
using QuadaLio.Localization;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        // Property changes of every kind arrive here, so the check keeps the rebuild to the moment
        // the panel turns visible, when checked states are refreshed from Current.
        ChatPalettePanel.PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty && ChatPalettePanel.IsVisible)
                ShowChatPalettes();
        };
    }

    /// <summary>
    /// One choice per bubble palette of the catalogue (and the default look), then the wallpaper
    /// choices; a click applies it to this account's chat appearance.
    /// </summary>
    private void ShowChatPalettes()
    {
        // Clearing first keeps repeated showings and rebuilds from stacking duplicate buttons.
        ChatPalettePanel.Children.Clear();
        // The prepended default comes first, and its Id "default" is compared with Current.Palette
        // like any other option.
        foreach (var option in ChatAppearanceManager.Options("palettes").Prepend(new ChatAppearanceOption("default", "默认")))
        {
            var choice = new RadioButton
            {
                GroupName = "ChatPalette",
                Content = LocalizedText.T(option.Name),
                IsChecked = ChatAppearanceManager.Current.Palette == option.Id
            };
            choice.Click += async (_, _) =>
            {
                // The `with` copy changes only Palette, so the current Background survives a
                // palette switch.
                if (DataContext is ShellViewModel shell)
                    await ChatAppearanceManager.ApplyAsync(shell.ChatAppearanceUserId, ChatAppearanceManager.Current with { Palette = option.Id });
            };
            ChatPalettePanel.Children.Add(choice);
        }
        // The wallpaper behind the messages: the default background or a picture from disk. The
        // choices are built again afterwards, so a cancelled picker leaves the current one checked.
        ChatPalettePanel.Children.Add(new TextBlock { Text = LocalizedText.T("聊天背景"), Margin = new Thickness(0, 8, 0, 0) });
        // false is the default background and true the picture; a button is checked when
        // "Background is photo" matches its flag, so Background "photo" checks only the picture
        // button.
        foreach (var photo in new[] { false, true })
        {
            var choice = new RadioButton
            {
                GroupName = "ChatBackground",
                Content = LocalizedText.T(photo ? "选择图片" : "默认"),
                IsChecked = (ChatAppearanceManager.Current.Background == "photo") == photo
            };
            choice.Click += async (_, _) =>
            {
                if (DataContext is not ShellViewModel shell)
                    return;
                if (!photo)
                    await shell.SetChatWallpaperAsync(null);
                else if (TopLevel.GetTopLevel(this)?.StorageProvider is { } storage)
                {
                    var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
                    {
                        Title = LocalizedText.T("选择图片"),
                        AllowMultiple = false,
                        FileTypeFilter =
                        [
                            new FilePickerFileType(LocalizedText.T("图片"))
                            {
                                Patterns = ["*.jpg", "*.jpeg", "*.png", "*.webp", "*.bmp"],
                                AppleUniformTypeIdentifiers = ["public.image"],
                                MimeTypes = ["image/*"]
                            }
                        ]
                    });
                    // Only the first file counts, and only with a non-empty local path; otherwise
                    // the wallpaper is left as it was.
                    if (files.FirstOrDefault()?.TryGetLocalPath() is { Length: > 0 } path)
                        await shell.SetChatWallpaperAsync(path);
                }
                ShowChatPalettes();
            };
            ChatPalettePanel.Children.Add(choice);
        }
    }
}
