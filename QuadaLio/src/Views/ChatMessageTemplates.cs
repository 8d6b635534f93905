/*
 * Builds the shared chat message templates as resources and handles the pointer and click events
 * that their controls raise. The constructor merges the shared resources, registers one data
 * template for each of the media, voice, file and card message bodies, and passes them to a body
 * template selector together with a standard template looked up by key. The selector and the row
 * layout template are stored under fixed keys. Event handlers read the clicked message from the
 * control's DataContext. They then open a preview or window directly, forward to the nearest
 * workspace view, or run a command on the shell view model.
 */
using System.Linq;
using System.Data;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.VisualTree;
using AvaloniaWebView;
using Avalonia.Threading;
using QuadaLio.Controls;
using QuadaLio.Media;
using QuadaLio.ViewModels;
using QuadaLio.Windows;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;
using QRCoder;
using ZXing.Common;

namespace QuadaLio.Views;

public partial class ChatMessageTemplates : ResourceDictionary
{
    public ChatMessageTemplates()
    {
        // The shared resources are merged first so that the FindTemplate lookup below can see any
        // template they define.
        MergedDictionaries.Add(CreateSharedMessageResources());

        // Both template arguments are ignored, so every time the template is applied it builds a
        // new control tree with the same structure.
        var mediaTemplate = new FuncDataTemplate<ChatMessageItemViewModel>((_, _) => BuildMediaMessageBody());
        Add("MediaMessageBodyTemplate", mediaTemplate);

        var voiceTemplate = new FuncDataTemplate<ChatMessageItemViewModel>((_, _) => BuildVoiceMessageBody());
        Add("VoiceMessageBodyTemplate", voiceTemplate);

        var fileTemplate = new FuncDataTemplate<ChatMessageItemViewModel>((_, _) => BuildFileMessageBody());
        Add("FileMessageBodyTemplate", fileTemplate);

        var cardTemplate = new FuncDataTemplate<ChatMessageItemViewModel>((_, _) => BuildCardMessageBody());
        Add("CardMessageBodyTemplate", cardTemplate);

        // StandardTemplate is null if no resource with that key is an IDataTemplate.
        var selector = new ChatMessageBodyTemplateSelector
        {
            StandardTemplate = FindTemplate("StandardMessageBodyTemplate"),
            MediaTemplate = mediaTemplate,
            VoiceTemplate = voiceTemplate,
            FileTemplate = fileTemplate,
            CardTemplate = cardTemplate
        };
        Add("SharedChatMessageBodyTemplateSelector", selector);

        Add("ChatMessageRowLayout", new FuncDataTemplate<ChatMessageItemViewModel>((_, _) => BuildChatMessageRowLayout()));
    }

    /// <summary>
    /// Searches this dictionary, including its merged dictionaries, then the application resources.
    /// It returns null when the key is missing, or when the value found is not an IDataTemplate.
    /// </summary>
    private IDataTemplate? FindTemplate(string key)
    {
        if(TryGetResource(key, null, out var value) && value is IDataTemplate template)
            return template;

        return Application.Current is { } application && application.TryFindResource(key, out value)
            ? value as IDataTemplate
            : null;
    }

    /// <summary>
    /// Handles pointer pressed for media preview presentation.
    /// </summary>
    private void OnMediaPreviewPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press on a previewable message with a non-blank preview URL opens anything.
        // Other presses pass through unhandled.
        if(sender is not Control control ||
           control.DataContext is not ChatMessageItemViewModel message ||
           !message.CanPreviewMedia ||
           string.IsNullOrWhiteSpace(message.MediaPreviewUrl) ||
           !e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Message type 5 opens as video and any other previewable type opens as an image.
        if(message.MessageType == 5)
            MediaPreviewService.OpenVideo(control, message.MediaPreviewUrl);
        else
            MediaPreviewService.OpenImage(control, message.MediaPreviewUrl);
        // Marking the event handled keeps parent controls from also reacting to the press.
        e.Handled = true;
    }

    private void OnFileMessagePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only message type 6 opens the file detail window.
        if(sender is not Control control ||
           control.DataContext is not ChatMessageItemViewModel message ||
           message.MessageType != 6 ||
           !e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Each accepted press opens a new window. It is owned by the enclosing Window when there
        // is one, and shown on its own otherwise.
        var window = new FileDetailWindow(message);
        if(TopLevel.GetTopLevel(control) is Window parentWindow)
            window.Show(parentWindow);
        else
            window.Show();
        e.Handled = true;
    }

    private void OnVoiceMessagePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if(sender is not Control control)
            return;

        // A ChatWorkspaceView ancestor takes precedence over a ChannelsView. With neither, the
        // event is left unhandled here.
        if(control.FindAncestorOfType<ChatWorkspaceView>() is { } chatWorkspace)
        {
            chatWorkspace.OnVoiceMessagePointerPressed(sender, e);
        }
        else if(control.FindAncestorOfType<ChannelsView>() is { } channelWorkspace)
        {
            channelWorkspace.OnVoiceMessagePointerPressed(sender, e);
        }
    }

    private void OnMessageAvatarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Avatar presses are forwarded only inside a ChatWorkspaceView and are ignored elsewhere.
        if(sender is Control control &&
           control.FindAncestorOfType<ChatWorkspaceView>() is { } chatWorkspace)
            chatWorkspace.OnMessageAvatarPointerPressed(sender, e);
    }

    private void OnMessageAvatarContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if(sender is Control control &&
           control.FindAncestorOfType<ChatWorkspaceView>() is { } chatWorkspace)
            chatWorkspace.OnMessageAvatarContextRequested(sender, e);
    }

    /// <summary>
    /// Walks visual ancestors from nearest outward and returns the DataContext of the first
    /// UserControl holding a ShellViewModel, or null when none does.
    /// </summary>
    private static ShellViewModel? Shell(Control control) =>
        control.GetVisualAncestors().OfType<UserControl>().Select(host => host.DataContext).OfType<ShellViewModel>().FirstOrDefault();

    private void OnPersonalCardClicked(object? sender, RoutedEventArgs e)
    {
        // The command receives the message as its parameter and is skipped when CanExecute rejects
        // it.
        if(sender is not Control control ||
           control.DataContext is not ChatMessageItemViewModel message ||
           Shell(control)?.OpenPersonalCardProfileCommand is not { } command ||
           !command.CanExecute(message))
        {
            return;
        }

        command.Execute(message);
    }

    private void OnMessageSenderClicked(object? sender, RoutedEventArgs e)
    {
        if(sender is not Control control ||
           control.DataContext is not ChatMessageItemViewModel message ||
           Shell(control)?.OpenMessageSenderProfileCommand is not { } command ||
           !command.CanExecute(message))
        {
            return;
        }

        command.Execute(message);
    }
}
