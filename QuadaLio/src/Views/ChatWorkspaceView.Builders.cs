using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using QuadaLio.Controls;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

// Item and section builders the expression pickers and the message list template call.
public partial class ChatWorkspaceView
{
    /// <summary>
    /// The emoji a picker cell shows: its text content, or the first text inside it; empty for an
    /// image cell.
    /// </summary>
    private static string ExtractExpressionEmojiText(Button button)
    {
        if (button.Content is string text)
        {
            return text;
        }

        return (button.Content as TextBlock)?.Text
            ?? button.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault()?.Text
            ?? string.Empty;
    }

    /// <summary>Scrolls the list until the message's container is realized.</summary>
    private async System.Threading.Tasks.Task<bool> ScrollMessageIntoViewAsync(string messageId, int requestId)
    {
        if (DataContext is not ShellViewModel viewModel)
        {
            return false;
        }

        var message = viewModel.Messages.FirstOrDefault(item => string.Equals(item.MessageId, messageId, StringComparison.Ordinal));
        if (message is null)
        {
            return false;
        }

        // Rows just merged in above the realized ones leave the panel's start position unknown until
        // a layout pass; scrolling before it arranges at NaN (Avalonia #20085) and the jump is lost.
        // A bottom scroll still settling would pull the list away from the target; it is stopped
        // and the flags it holds are let go here.
        _scrollToBottomRequestId++;
        MessagesListBox.UpdateLayout();
        var found = false;
        for (var attempt = 0; attempt < ScrollTargetMaxAttempts && !found; attempt++)
        {
            if (requestId != _scrollMessageIntoViewRequestId)
            {
                return false;
            }

            MessagesListBox.ScrollIntoView(message);
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Render);
            if (MessagesListBox.ContainerFromItem(message) is ListBoxItem container)
            {
                CenterMessageContainer(container);
                found = true;
            }
        }

        _isRestoringScrollOffset = false;
        _isReloadingViewport = false;
        MessagesListBox.Opacity = 1;
        UpdateChatBottomState();
        return found;
    }

    private Control BuildComposerExpressionItem()
    {
        var button = BuildExpressionCell();
        button.Click += OnComposerExpressionItemClick;
        return button;
    }

    /// <summary>
    /// One section of the picker: the emoji, my expressions or the chosen sticker pack, picked by
    /// the section's name.
    /// </summary>
    private Control CreateExpressionSectionContent()
    {
        var items = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<ComposerExpressionItemViewModel>((_, _) => BuildSectionExpressionItemButton())
        };
        items.DataContextChanged += (_, _) => items.ItemsSource = items.DataContext is ExpressionSectionRenderState state
            ? state.Section switch
            {
                "emoji" => state.BuiltInEmojiItems,
                "mine" => state.MyExpressionItems,
                "pack" => state.SelectedStickerPackItems,
                _ => null
            }
            : null;
        return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = items };
    }

    private Control BuildExpressionSectionContent() => CreateExpressionSectionContent();

    private static Panel BuildExpressionItemsPanel(IServiceProvider serviceProvider) => new WrapPanel();

    private static Control BuildExpressionItem(IServiceProvider serviceProvider)
    {
        var button = BuildExpressionCell();
        if (RootView(serviceProvider) is { } view)
        {
            button.Click += view.OnComposerExpressionItemClick;
        }

        return button;
    }

    /// <summary>Builds one message row from the shared message templates.</summary>
    private static object BuildChatMessageItemContent(IServiceProvider? serviceProvider)
    {
        var presenter = new ContentControl();
        presenter.Bind(ContentControl.ContentProperty, new Binding());
        presenter.ContentTemplate = new ChatMessageTemplates()["ChatMessageRowLayout"] as IDataTemplate;
        return presenter;
    }

    /// <summary>
    /// A picker cell: the title as text, or the image when the item has one; Tag holds the item
    /// for the click handlers.
    /// </summary>
    private static Button BuildExpressionCell()
    {
        var button = new Button { Width = 42, Height = 42, Padding = new Thickness(2) };
        button.Classes.Add("expression-item");
        button.Bind(Control.TagProperty, new Binding());

        var image = new RemoteImageView { Width = 32, Height = 32 };
        image.Bind(RemoteImageView.ImageUrlProperty, new Binding(nameof(ComposerExpressionItemViewModel.ImageUrl)));
        image.Bind(Visual.IsVisibleProperty, new Binding(nameof(ComposerExpressionItemViewModel.HasImage)));

        var title = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        title.Bind(TextBlock.TextProperty, new Binding(nameof(ComposerExpressionItemViewModel.Title)));
        title.Bind(Visual.IsVisibleProperty, new Binding(nameof(ComposerExpressionItemViewModel.HasImage)) { Converter = Avalonia.Data.Converters.BoolConverters.Not });

        var grid = new Grid();
        grid.Children.Add(image);
        grid.Children.Add(title);
        button.Content = grid;
        return button;
    }

    private static ChatWorkspaceView? RootView(IServiceProvider? serviceProvider) =>
        (serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as ChatWorkspaceView;

    private partial class TemplateBuilders
    {
        public static object BuildExpressionToolbarItem(IServiceProvider serviceProvider) => BuildExpressionItem(serviceProvider);

        public static object BuildExpressionWrapPanel(IServiceProvider serviceProvider) => new WrapPanel();

        public static object BuildExpressionSectionItem(IServiceProvider serviceProvider) => BuildExpressionItem(serviceProvider);
    }
}
