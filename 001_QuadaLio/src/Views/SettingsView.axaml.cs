using Avalonia.Controls;
using Avalonia.Threading;
using QuadaLio.Appearance;
using QuadaLio.Localization;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Code-behind for the settings page; its layout comes from SettingsView.axaml.
    /// </summary>
    public SettingsView()
    {
        // Builds the controls from the markup; named elements are unset before this.
        InitializeComponent();
        ChatPalettePanel.PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty && ChatPalettePanel.IsVisible)
                ShowChatPalettes();
        };
    }

    /// <summary>
    /// One choice per bubble palette of the catalogue (and the default look); a click applies it
    /// to this account's chat appearance.
    /// </summary>
    private void ShowChatPalettes()
    {
        ChatPalettePanel.Children.Clear();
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
                if (DataContext is ShellViewModel shell)
                    await ChatAppearanceManager.ApplyAsync(shell.ChatAppearanceUserId, ChatAppearanceManager.Current with { Palette = option.Id });
            };
            ChatPalettePanel.Children.Add(choice);
        }
    }
}
