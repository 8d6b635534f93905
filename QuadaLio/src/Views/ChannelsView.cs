using Avalonia.Controls;
using Avalonia.Input;
using QuadaLio.Media;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

/// <summary>
/// A host for channel message lists built from the chat message templates: pressing a voice
/// message there plays it, the way the chat workspace does.
/// </summary>
public class ChannelsView : UserControl
{
    private readonly VoiceMessagePlaybackSession _voicePlayback = new();

    public ChannelsView()
    {
        DetachedFromVisualTree += (_, _) => _voicePlayback.Stop();
    }

    internal async void OnVoiceMessagePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control control
            || control.DataContext is not ChatMessageItemViewModel message
            || !message.IsVoiceMessage
            || !e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
        {
            return;
        }

        e.Handled = true;
        if (!message.HasDownloadableContent)
        {
            return;
        }

        await _voicePlayback.ToggleAsync(message);
    }
}
