using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using QuadaLio.ViewModels;
using System;

namespace QuadaLio.Views
{
    public partial class ChatWorkspaceView : UserControl
    {
        public ChatWorkspaceView()
        {
            // Builds the controls declared in this view's paired XAML markup. It runs in the
            // constructor so they exist before the view is shown.
            AvaloniaXamlLoader.Load(this);
        }

        private static DataTemplate CreateChatMessageItemTemplate()
        {
            // Setting DataType means this template only matches ChatMessageItemViewModel items.
            // The delegate in Content is called to create the controls for each matched item.
            var template = new DataTemplate
            {
                DataType = typeof(ChatMessageItemViewModel),
                Content = (Func<IServiceProvider, object>)BuildChatMessageItemContent
            };
            return template;
        }
    }
}
