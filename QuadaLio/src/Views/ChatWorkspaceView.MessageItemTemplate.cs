/*
 * Builds a data template that matches chat message view models and creates their controls through
 * the BuildChatMessageItemContent factory.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Templates;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

public partial class ChatWorkspaceView : UserControl
{
    private static DataTemplate CreateChatMessageItemTemplate()
    {
        // DataType limits the template to ChatMessageItemViewModel items.
        return new DataTemplate
        {
            DataType = typeof(ChatMessageItemViewModel),
            Content = new Func<IServiceProvider?, object>(BuildChatMessageItemContent)
        };
    }
}
