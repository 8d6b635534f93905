using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AnimatedImage.Avalonia;
using SixLabors.ImageSharp;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Markup.Xaml.MarkupExtensions;
using QuadaLio.ViewModels;
using Application = Avalonia.Application;
using KeyEventArgs = Avalonia.Input.KeyEventArgs;
using Path = System.IO.Path;

namespace QuadaLio.Views
{
    public partial class ChatWorkspaceView : UserControl
    {
        /// <summary>
        /// Records which Gomoku game a message belongs to when the viewer presses on it, storing
        /// its session id on the chat feed for later reads.
        /// </summary>
        private void OnGomokuMessagePointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Presses on anything but a Gomoku message that yields a session id return early and
            // stay unhandled, so they keep bubbling to other handlers.
            if (sender is not Control { DataContext: ChatMessageItemViewModel { IsGomokuMessage: true } message }
                || !message.TryGetGomokuGameSessionId(out var sessionId))
            {
                return;
            }

            // Without a workspace view model the id is not stored, yet the press is still logged
            // and handled.
            if (DataContext is ChatWorkspaceViewModel viewModel)
            {
                viewModel.ChatFeed.LastClickedGomokuGameSessionId = sessionId;
            }

            Debug.WriteLine($"[Gomoku] viewer clicked apply external widget, sessionId={sessionId}");
            // Marking it handled stops further bubbling of this press.
            e.Handled = true;
        }
    }
}
