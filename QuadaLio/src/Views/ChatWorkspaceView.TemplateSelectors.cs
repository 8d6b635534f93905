/*
 * Builds the chat workspace's Avalonia templates in code: selectors that choose a message-body or
 * expression-section template, a row template that pairs a row layout with a body template, and
 * the control tree for an expression section. Each builder takes the caller's XAML service
 * provider and looks up named templates through StaticResourceExtension, so those keys must
 * resolve from that provider's scope when the builder runs. The expression section is a scroll
 * viewer holding a stack of two localized headers, each followed by an items control. One items
 * control is bound to the section's toolbar items and the other to its expression items, and each
 * has its own panel and item template.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using QuadaLio.Controls;
using QuadaLio.Localization;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

public partial class ChatWorkspaceView : UserControl
{
    private partial class TemplateBuilders
    {
        /// <summary>
        /// Each template slot of the message-body selector is filled by a key lookup when this
        /// builder runs. The cast in FindTemplate throws if a key resolves to a non-null value that
        /// is not an IDataTemplate.
        /// </summary>
        public static object BuildMessageBodyTemplateSelector(IServiceProvider serviceProvider)
        {
            var selector = new ChatMessageBodyTemplateSelector();
            selector.StandardTemplate = FindTemplate(serviceProvider, "StandardMessageBodyTemplate");
            selector.MediaTemplate = FindTemplate(serviceProvider, "MediaMessageBodyTemplate");
            selector.VoiceTemplate = FindTemplate(serviceProvider, "VoiceMessageBodyTemplate");
            selector.FileTemplate = FindTemplate(serviceProvider, "FileMessageBodyTemplate");
            selector.RedPacketTemplate = FindTemplate(serviceProvider, "RedPacketMessageBodyTemplate");
            selector.TransferTemplate = FindTemplate(serviceProvider, "TransferMessageBodyTemplate");
            selector.CardTemplate = FindTemplate(serviceProvider, "CardMessageBodyTemplate");
            selector.CallTemplate = FindTemplate(serviceProvider, "CallMessageBodyTemplate");
            selector.ForwardBundleTemplate = FindTemplate(serviceProvider, "ForwardBundleMessageBodyTemplate");
            selector.GomokuTemplate = FindTemplate(serviceProvider, "GomokuMessageBodyTemplate");
            selector.NoticeCardTemplate = FindTemplate(serviceProvider, "NoticeCardMessageBodyTemplate");
            return selector;
        }

        /// <summary>
        /// The body template is also looked up by key, so whatever is registered as
        /// "ChatMessageBodyTemplateSelector" must implement IDataTemplate.
        /// </summary>
        public static object BuildMessageRowTemplate(IServiceProvider serviceProvider)
        {
            var rowTemplate = new ChatMessageRowTemplate();
            rowTemplate.RowTemplate = FindTemplate(serviceProvider, "ChatMessageRowLayout");
            rowTemplate.BodyTemplate = FindTemplate(serviceProvider, "ChatMessageBodyTemplateSelector");
            return rowTemplate;
        }

        public static object BuildExpressionSectionTemplateSelector(IServiceProvider serviceProvider)
        {
            var selector = new ExpressionSectionTemplateSelector();
            selector.EmptyTemplate = FindTemplate(serviceProvider, "EmptyExpressionSectionTemplate");
            selector.EmojiTemplate = FindTemplate(serviceProvider, "EmojiExpressionSectionTemplate");
            selector.MineTemplate = FindTemplate(serviceProvider, "MineExpressionSectionTemplate");
            selector.StickerPackTemplate = FindTemplate(serviceProvider, "StickerPackExpressionSectionTemplate");
            return selector;
        }

        public static object BuildBlankTemplate(IServiceProvider serviceProvider)
        {
            // The match predicate accepts every data item, null included, and each build returns a
            // fresh empty Panel, so matched content renders as nothing.
            return new FuncDataTemplate(_ => true, (_, _) => (Control)BuildBlankPanel(serviceProvider));
        }

        public static object BuildBlankPanel(IServiceProvider serviceProvider)
        {
            return new Panel();
        }

        public static object BuildExpressionSectionDataTemplate(IServiceProvider serviceProvider)
        {
            // This typed template matches only ExpressionSectionRenderState items. The built
            // control ignores the build arguments and gets its data through DataContext bindings.
            return new FuncDataTemplate<ExpressionSectionRenderState>((_, _) => (Control)BuildExpressionSection(serviceProvider));
        }

        public static object BuildExpressionSection(IServiceProvider serviceProvider)
        {
            var scrollViewer = new ScrollViewer();
            // Auto shows the vertical scroll bar only when the stacked content is taller than the
            // viewport.
            scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

            var stackPanel = new StackPanel();
            stackPanel.Spacing = 8.0;
            scrollViewer.Content = stackPanel;

            var toolbarHeader = new TextBlock();
            SetLocalizedText(toolbarHeader, serviceProvider, "L0093");
            toolbarHeader.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize10p5"));
            toolbarHeader.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedInkBrush"));
            toolbarHeader.Margin = new Thickness(4.0, 0.0, 0.0, 0.0);
            stackPanel.Children.Add(toolbarHeader);

            var toolbarItems = new ItemsControl();
            // The binding path is relative to the DataContext, which the data template sets to the
            // matched ExpressionSectionRenderState.
            toolbarItems.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(ExpressionSectionRenderState.ComposerToolbarItems)));
            // ItemsPanel is a template, so each items control gets its own panel instance from the
            // builder instead of sharing one.
            toolbarItems.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildExpressionToolbarPanel(serviceProvider));
            toolbarItems.ItemTemplate = new FuncDataTemplate<ComposerExpressionItemViewModel>((_, _) => (Control)BuildExpressionToolbarItem(serviceProvider));
            stackPanel.Children.Add(toolbarItems);

            var expressionHeader = new TextBlock();
            SetLocalizedText(expressionHeader, serviceProvider, "L0034");
            expressionHeader.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize10p5"));
            expressionHeader.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedInkBrush"));
            // The extra top margin of 4 is added on top of the stack spacing of 8, which sets this
            // header further from the toolbar items above it.
            expressionHeader.Margin = new Thickness(4.0, 4.0, 0.0, 0.0);
            stackPanel.Children.Add(expressionHeader);

            var expressionItems = new ItemsControl();
            expressionItems.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(ExpressionSectionRenderState.ComposerExpressionItems)));
            expressionItems.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildExpressionWrapPanel(serviceProvider));
            expressionItems.ItemTemplate = new FuncDataTemplate<ComposerExpressionItemViewModel>((_, _) => (Control)BuildExpressionSectionItem(serviceProvider));
            stackPanel.Children.Add(expressionItems);

            return scrollViewer;
        }

        public static object BuildExpressionToolbarPanel(IServiceProvider serviceProvider)
        {
            var wrapPanel = new WrapPanel();
            // The alignment is set at Template priority rather than as a local value, so a local
            // value set later still overrides it.
            wrapPanel.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            return wrapPanel;
        }

        private static IDataTemplate FindTemplate(IServiceProvider serviceProvider, string key)
        {
            // The lookup happens once, at build time, against the caller's provider.
            return (IDataTemplate)new StaticResourceExtension(key).ProvideValue(serviceProvider);
        }

        private static void SetLocalizedText(TextBlock textBlock, IServiceProvider serviceProvider, string key)
        {
            // If the extension returns a binding, the text stays tied to that binding's source.
            // Any other value is stored once as a string, and null leaves Text null.
            object? text = new TrExtension { Key = key }.ProvideValue(serviceProvider);
            if (text is IBinding binding)
            {
                textBlock.Bind(TextBlock.TextProperty, binding);
            }
            else
            {
                textBlock.Text = text?.ToString();
            }
        }
    }
}
