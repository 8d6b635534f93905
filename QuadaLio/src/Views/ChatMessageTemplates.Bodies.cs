/*
 * Builds the chat message bodies in code instead of markup: a plain or rich text bubble with an
 * optional quote card and assistant reasoning section, a media surface, a voice bubble, and file
 * and card bodies from shared builders. Every body expects a ChatMessageItemViewModel as its
 * DataContext and binds its properties by name, so a renamed view model property silently stops
 * updating the view. The voice and media bodies are instance methods because they attach this
 * dictionary's pointer handlers. The row layout reaches this dictionary through RootServices, so
 * the row builder can find the root object it needs.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using QuadaLio.Controls;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

// The message bodies and the row layout the constructor registers.
public partial class ChatMessageTemplates
{
    /// <summary>
    /// Direct covers a press raised on the bubble itself, and Bubble covers one raised on a child
    /// such as the progress bar or the caption. Tunnel is left out, so children see the press
    /// first.
    /// </summary>
    private const RoutingStrategies BodyHandlerRoutes = RoutingStrategies.Direct | RoutingStrategies.Bubble;

    /// <summary>
    /// Holds the plain text body under "StandardMessageBodyTemplate", which the selector falls
    /// back to for every message without a layout of its own.
    /// </summary>
    private static ResourceDictionary CreateSharedMessageResources()
    {
        // Each call creates a new dictionary. The template ignores its parameters and builds a
        // fresh body for every realized item, so no controls are shared between rows.
        return new ResourceDictionary
        {
            ["StandardMessageBodyTemplate"] = new FuncDataTemplate<ChatMessageItemViewModel>((_, _) => BuildStandardMessageBody())
        };
    }

    /// <summary>
    /// Stacks the quote card, the reasoning header, hint and text, and then the message text. Only
    /// the parts whose view model flags are true are visible, so a plain message shows just its
    /// text.
    /// </summary>
    private static Control BuildStandardMessageBody()
    {
        var bubble = CreateBubble();
        var text = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 420 };
        text.Bind(TextBlock.TextProperty, new Binding(nameof(ChatMessageItemViewModel.Content)));
        text.Bind(TextBlock.ForegroundProperty, new Binding(nameof(ChatMessageItemViewModel.TextBrush)));
        // The "!" prefix negates the bound value. Together with the binding on rich, this keeps
        // exactly one of the plain and rich text views visible for a given ShowEmojiContent.
        text.Bind(Visual.IsVisibleProperty, new Binding("!" + nameof(ChatMessageItemViewModel.ShowEmojiContent)));
        // Text with emoji tokens, mentions or links: glyphs for the tokens, links that open on click.
        var rich = new EmojiTextView { LinksEnabled = true, MaxWidth = 420 };
        rich.Bind(EmojiTextView.TextProperty, new Binding(nameof(ChatMessageItemViewModel.Content)));
        rich.Bind(TemplatedControl.ForegroundProperty, new Binding(nameof(ChatMessageItemViewModel.TextBrush)));
        rich.Bind(EmojiTextView.LinkBrushProperty, new Binding(nameof(ChatMessageItemViewModel.WebLinkBrush)));
        rich.Bind(EmojiTextView.MentionBrushProperty, new Binding(nameof(ChatMessageItemViewModel.MentionBrush)));
        rich.Bind(EmojiTextView.HighlightedMentionsProperty, new Binding(nameof(ChatMessageItemViewModel.HighlightedMentions)));
        // The rich view takes its font size from the plain text block, even while that block is
        // hidden. A style that changes the TextBlock size therefore resizes both views together.
        rich.Bind(EmojiTextView.TextFontSizeProperty, text.GetObservable(TextBlock.FontSizeProperty));
        rich.Bind(Visual.IsVisibleProperty, new Binding(nameof(ChatMessageItemViewModel.ShowEmojiContent)));
        var quote = new Button { Padding = new Thickness(8, 4), HorizontalAlignment = HorizontalAlignment.Stretch, Cursor = new Cursor(StandardCursorType.Hand) };
        quote.Bind(Visual.IsVisibleProperty, new Binding(nameof(ChatMessageItemViewModel.ShowQuotePreview)));
        quote.Bind(TemplatedControl.BackgroundProperty, new Binding(nameof(ChatMessageItemViewModel.QuoteCardBrush)));
        // The command is taken from the DataContext of the nearest UserControl ancestor, so this
        // body works in any host whose view model exposes OpenQuotedMessageCommand. Where no host
        // has one, the button does nothing.
        quote.Bind(Button.CommandProperty, new Binding("DataContext.OpenQuotedMessageCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) } });
        // An empty Binding passes the message view model itself as the command parameter.
        quote.Bind(Button.CommandParameterProperty, new Binding());
        var quoteText = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 400 };
        // Joins sender and preview with a colon, so a sender name and a preview text become "name:
        // preview". A null part is formatted as empty text.
        quoteText.Bind(TextBlock.TextProperty, new MultiBinding { StringFormat = "{0}: {1}", Bindings = { new Binding(nameof(ChatMessageItemViewModel.QuoteSenderName)), new Binding(nameof(ChatMessageItemViewModel.QuotePreview)) } });
        quoteText.Bind(TextBlock.ForegroundProperty, new Binding(nameof(ChatMessageItemViewModel.QuoteLabelBrush)));
        quoteText.Bind(Visual.IsVisibleProperty, new Binding(nameof(ChatMessageItemViewModel.ShowQuotePlainPreview)));
        // A quoted text with emoji tokens or links draws them as the bubble body does.
        var quoteRich = new EmojiTextView { MaxWidth = 400, [!Visual.IsVisibleProperty] = new Binding(nameof(ChatMessageItemViewModel.ShowQuoteEmojiPreview)) };
        // The rich quote view copies the formatted text and brush from quoteText's observables
        // rather than from the view model. Both quote views therefore always show the same
        // "sender: preview" string.
        quoteRich.Bind(EmojiTextView.TextProperty, quoteText.GetObservable(TextBlock.TextProperty));
        quoteRich.Bind(TemplatedControl.ForegroundProperty, quoteText.GetObservable(TextBlock.ForegroundProperty));
        quoteRich.Bind(EmojiTextView.LinkBrushProperty, new Binding(nameof(ChatMessageItemViewModel.WebLinkBrush)));
        quote.Content = new Panel { Children = { quoteText, quoteRich } };
        // The assistant's reasoning (deep thinking): shown while it runs, then opened with a click on its title.
        var reasoning = new ToggleButton { Padding = new Thickness(8, 4), Cursor = new Cursor(StandardCursorType.Hand) };
        reasoning.Bind(Visual.IsVisibleProperty, new Binding(nameof(ChatMessageItemViewModel.ShowAIAssistantReasoning)));
        // While CanOpenAIAssistantReasoning is false the toggle cannot be checked, so the
        // reasoning text can then only appear through the active flag in the OR binding below.
        reasoning.Bind(InputElement.IsEnabledProperty, new Binding(nameof(ChatMessageItemViewModel.CanOpenAIAssistantReasoning)));
        reasoning.Bind(ToolTip.TipProperty, new Binding(nameof(ChatMessageItemViewModel.AIAssistantReasoningHint)));
        var reasoningTitle = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        reasoningTitle.Bind(TextBlock.TextProperty, new Binding(nameof(ChatMessageItemViewModel.AIAssistantReasoningTitle)));
        // The ring is both shown and spinning only while reasoning is active, because both
        // properties are bound to the same flag.
        var reasoningRing = new LoadingRing
        {
            Width = 12, Height = 12, StrokeThickness = 1.6, VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding(nameof(ChatMessageItemViewModel.IsAIAssistantReasoningActive)),
            [!LoadingRing.IsRunningProperty] = new Binding(nameof(ChatMessageItemViewModel.IsAIAssistantReasoningActive)),
            [!LoadingRing.StrokeProperty] = new DynamicResourceExtension("MutedInkBrush"),
        };
        reasoning.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { reasoningRing, reasoningTitle } };
        var reasoningHint = new TextBlock { [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedInkBrush") };
        reasoningHint.Bind(TextBlock.TextProperty, new Binding(nameof(ChatMessageItemViewModel.AIAssistantReasoningHint)));
        reasoningHint.Bind(Visual.IsVisibleProperty, new Binding(nameof(ChatMessageItemViewModel.ShowAIAssistantReasoningPlaceholder)));
        var reasoningText = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 420, [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedInkBrush") };
        reasoningText.Bind(TextBlock.TextProperty, new Binding(nameof(ChatMessageItemViewModel.AIAssistantReasoning)));
        // The reasoning text shows while reasoning is still running, or afterwards while the title
        // toggle is checked. Active false with the toggle unchecked hides it, so a finished
        // reasoning stays collapsed until clicked.
        reasoningText.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.Or,
            Bindings = { new Binding(nameof(ChatMessageItemViewModel.IsAIAssistantReasoningActive)), new Binding(nameof(ToggleButton.IsChecked)) { Source = reasoning } }
        });
        // The order here is the top-to-bottom order in the bubble: quote first, then reasoning,
        // then the body text.
        bubble.Child = new StackPanel { Spacing = 6, Children = { quote, reasoning, reasoningHint, reasoningText, text, rich } };
        return bubble;
    }

    /// <summary>
    /// Image size, stretch, alignment and cursor all come from the view model. A press on the image
    /// goes to OnMediaPreviewPointerPressed on this dictionary, and the caption shows only when
    /// HasAttachmentCaption is true.
    /// </summary>
    private Control BuildMediaMessageBody()
    {
        var image = new RemoteImageView();
        image.Bind(RemoteImageView.ImageUrlProperty, new Binding(nameof(ChatMessageItemViewModel.PreviewImageUrl)));
        image.Bind(RemoteImageView.ImageStretchProperty, new Binding(nameof(ChatMessageItemViewModel.MediaImageStretch)));
        image.Bind(Layoutable.WidthProperty, new Binding(nameof(ChatMessageItemViewModel.MediaWidth)));
        image.Bind(Layoutable.HeightProperty, new Binding(nameof(ChatMessageItemViewModel.MediaHeight)));
        image.Bind(Layoutable.HorizontalAlignmentProperty, new Binding(nameof(ChatMessageItemViewModel.BubbleAlignment)));
        image.Bind(InputElement.CursorProperty, new Binding(nameof(ChatMessageItemViewModel.MediaCursor)));
        image.AddHandler(InputElement.PointerPressedEvent, OnMediaPreviewPointerPressed, BodyHandlerRoutes);
        var caption = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 6) };
        caption.Bind(TextBlock.TextProperty, new Binding(nameof(ChatMessageItemViewModel.AttachmentCaption)));
        caption.Bind(TextBlock.ForegroundProperty, new Binding(nameof(ChatMessageItemViewModel.TextBrush)));
        caption.Bind(Visual.IsVisibleProperty, new Binding(nameof(ChatMessageItemViewModel.HasAttachmentCaption)));
        // The Border is the surface that carries the brush, the rounded corners and the context
        // class, with the caption stacked under the image.
        var surface = new Border { Child = new StackPanel { Children = { image, caption } } };
        // Right-click on an image or video opens the message menu, as on the other bubbles.
        surface.Classes.Add("message-context-surface");
        surface.Bind(Border.BackgroundProperty, new Binding(nameof(ChatMessageItemViewModel.AttachmentSurfaceBrush)));
        surface.Bind(Border.CornerRadiusProperty, new Binding(nameof(ChatMessageItemViewModel.AttachmentCornerRadius)));
        surface.Bind(Layoutable.HorizontalAlignmentProperty, new Binding(nameof(ChatMessageItemViewModel.BubbleAlignment)));
        return surface;
    }

    /// <summary>
    /// The bubble's width follows VoiceBubbleWidth. A press anywhere on it, including on the
    /// progress bar or the duration text, reaches OnVoiceMessagePointerPressed through
    /// BodyHandlerRoutes.
    /// </summary>
    private Control BuildVoiceMessageBody()
    {
        var bubble = CreateBubble();
        bubble.Cursor = new Cursor(StandardCursorType.Hand);
        bubble.Bind(Layoutable.WidthProperty, new Binding(nameof(ChatMessageItemViewModel.VoiceBubbleWidth)));
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // With a range of 0 to 1, VoiceProgress is read as a fraction: a value of 0.25 fills a
        // quarter of the 60 pixel bar, which is 15 pixels.
        var progress = new ProgressBar { Minimum = 0, Maximum = 1, Width = 60, VerticalAlignment = VerticalAlignment.Center };
        progress.Bind(RangeBase.ValueProperty, new Binding(nameof(ChatMessageItemViewModel.VoiceProgress)));
        var duration = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        duration.Bind(TextBlock.TextProperty, new Binding(nameof(ChatMessageItemViewModel.VoiceDurationText)));
        duration.Bind(TextBlock.ForegroundProperty, new Binding(nameof(ChatMessageItemViewModel.TextBrush)));
        row.Children.Add(progress);
        row.Children.Add(duration);
        bubble.Child = row;
        bubble.AddHandler(InputElement.PointerPressedEvent, OnVoiceMessagePointerPressed, BodyHandlerRoutes);
        return bubble;
    }

    /// <summary>
    /// NoServices answers null for every service request, so the file template is built without a
    /// root object.
    /// </summary>
    private Control BuildFileMessageBody() => BuildFileMessageTemplate(NoServices.Instance);

    private Control BuildCardMessageBody() => BuildPersonalCardMessageTemplate();

    /// <summary>
    /// The row layout builder receives this dictionary as its root object through RootServices.
    /// </summary>
    private Control BuildChatMessageRowLayout() => (Control)TemplateBuilders.BuildMessageRowLayout(new RootServices(this));

    /// <summary>
    /// Shared by the text and voice bodies: fixed padding and corner radius, with the brush and the
    /// left or right alignment taken from the message.
    /// </summary>
    private static Border CreateBubble()
    {
        var bubble = new Border
        {
            Padding = new Thickness(12, 8),
            CornerRadius = new CornerRadius(12)
        };
        // This is the same class the media surface adds, so a right-click here also opens the
        // message menu.
        bubble.Classes.Add("message-context-surface");
        bubble.Bind(Border.BackgroundProperty, new Binding(nameof(ChatMessageItemViewModel.BubbleBrush)));
        bubble.Bind(Layoutable.HorizontalAlignmentProperty, new Binding(nameof(ChatMessageItemViewModel.BubbleAlignment)));
        return bubble;
    }

    /// <summary>Gives the row builder this dictionary as its root object.</summary>
    private sealed class RootServices(ChatMessageTemplates root) : IServiceProvider, IRootObjectProvider
    {
        /// <summary>
        /// RootObject and IntermediateRootObject both return the same dictionary.
        /// </summary>
        public object RootObject => root;
        public object IntermediateRootObject => root;
        /// <summary>
        /// Only IRootObjectProvider is answered, with this object itself; every other service type
        /// returns null.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }

    private sealed class NoServices : IServiceProvider
    {
        /// <summary>
        /// One shared instance is enough, because the provider holds no state.
        /// </summary>
        public static readonly NoServices Instance = new();
        public object? GetService(Type serviceType) => null;
    }
}
