/*
 * Builds in code the chat bubble for a file message: a file icon with its name and size, an
 * overlay shown during upload with a spinner, progress text and a cancel button, and an optional
 * caption below. Every changing value comes from bindings on the bubble's DataContext, so one
 * built bubble follows its message without further calls. The exception is the cancel command,
 * which is read from the nearest enclosing UserControl's DataContext and receives the message
 * itself as its parameter. Font sizes and line heights are dynamic resources, so they follow
 * app-wide resource changes after the bubble is built.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using QuadaLio.Controls;
using QuadaLio.Localization;

namespace QuadaLio.Views
{
    /// <summary>
    /// 聊天消息模板 - 用于动态加载不同类型的消息模板
    /// </summary>
    public partial class ChatMessageTemplates : ResourceDictionary
    {
        /// <summary>
        /// 文件消息气泡：图标、文件名、大小、上传遮罩与附带文字
        /// </summary>
        private Border BuildFileMessageTemplate(IServiceProvider serviceProvider)
        {
            var bubble = new Border
            {
                MaxWidth = 286,
                MinWidth = 176,
                Padding = new Thickness(12),
                CornerRadius = new CornerRadius(15),
                ClipToBounds = true,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            bubble.Classes.Add("message-context-surface");
            // Layout clamps the bound width into MinWidth 176 and MaxWidth 286, so a
            // FileBubbleWidth of 320 renders at 286 and one of 150 renders at 176.
            bubble.Bind(Layoutable.WidthProperty, new Binding("FileBubbleWidth"));
            bubble.Bind(Border.BackgroundProperty, new Binding("BubbleBrush"));
            bubble.Bind(Layoutable.HorizontalAlignmentProperty, new Binding("BubbleAlignment"));
            // The handler runs for presses on the bubble and for those bubbling up from its
            // children, but not for presses already marked handled, so a child that handles its
            // own press does not reach it.
            bubble.AddHandler(InputElement.PointerPressedEvent, OnFileMessagePointerPressed,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);

            var content = new StackPanel { Spacing = 8 };
            bubble.Child = content;

            // The grid has no rows or columns, so the file row and the upload overlay share one
            // cell, and the overlay, added later, is drawn on top.
            var header = new Grid();
            content.Children.Add(header);

            // The first column is fixed at 42 to match the icon, and the name and size take the
            // remaining width.
            var fileRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("42,*"),
                ColumnSpacing = 11
            };
            header.Children.Add(fileRow);

            var icon = new Image
            {
                Width = 42,
                Height = 42,
                Stretch = Stretch.Uniform
            };
            icon.Bind(Image.SourceProperty, new Binding("FileIconBitmap"));
            // The tooltip shows the whole file name, since the name text below may be trimmed with
            // an ellipsis.
            icon.Bind(ToolTip.TipProperty, new Binding("FileName"));
            fileRow.Children.Add(icon);

            var info = new StackPanel
            {
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(info, 1);
            fileRow.Children.Add(info);

            var fileName = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            fileName.Bind(TextBlock.TextProperty, new Binding("FileName"));
            // The bound MaxWidth caps the name, so a long name is cut with an ellipsis instead of
            // widening the bubble.
            fileName.Bind(Layoutable.MaxWidthProperty, new Binding("FileNameMaxWidth"));
            fileName.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize13"));
            fileName.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight18"));
            fileName.Bind(TextBlock.ForegroundProperty, new Binding("TextBrush"));
            info.Children.Add(fileName);

            var fileSize = new TextBlock { Opacity = 0.62 };
            fileSize.Bind(TextBlock.TextProperty, new Binding("FileSizeText"));
            fileSize.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"));
            fileSize.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight15"));
            fileSize.Bind(TextBlock.ForegroundProperty, new Binding("TextBrush"));
            info.Children.Add(fileSize);

            // The -12 margin cancels the bubble's 12 padding, so the overlay reaches the bubble
            // edges on the top, left and right, and the matching 15 corner radius keeps it flush
            // with the rounded border. Its extra 12 at the bottom reaches past the header, and the
            // bubble's ClipToBounds trims whatever goes beyond the bubble.
            var uploadOverlay = new Border
            {
                Background = new ImmutableSolidColorBrush(Color.Parse("#A60B1220")),
                CornerRadius = new CornerRadius(15),
                Margin = new Thickness(-12),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            uploadOverlay.Bind(Visual.IsVisibleProperty, new Binding("IsUploadOverlayVisible"));
            header.Children.Add(uploadOverlay);

            var uploadPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            uploadOverlay.Child = uploadPanel;

            // The ring is always set running, and whether it is seen depends only on the overlay's
            // visibility.
            var loadingRing = new LoadingRing
            {
                Width = 16,
                Height = 16,
                IsRunning = true,
                Stroke = new ImmutableSolidColorBrush(Colors.White),
                StrokeThickness = 2
            };
            uploadPanel.Children.Add(loadingRing);

            var uploadStatus = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(Colors.White),
                VerticalAlignment = VerticalAlignment.Center
            };
            uploadStatus.Bind(TextBlock.TextProperty, new Binding("UploadProgressText"));
            uploadStatus.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize12"));
            uploadStatus.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight17"));
            uploadPanel.Children.Add(uploadStatus);

            var cancelButton = new Button
            {
                Width = 22,
                Height = 22,
                Padding = new Thickness(0)
            };
            cancelButton.Classes.Add("upload-cancel");
            // The path starts with DataContext, so the command is read from the ancestor
            // UserControl's own DataContext and not from this message's.
            cancelButton.Bind(Button.CommandProperty, new Binding("DataContext.CancelMediaUploadCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // A binding with no path passes this bubble's DataContext, the message, as the
            // parameter, which tells the shared command which upload to cancel.
            cancelButton.Bind(Button.CommandParameterProperty, new Binding());
            cancelButton.Bind(InputElement.IsEnabledProperty, new Binding("CanCancelUpload"));
            // The tooltip text is looked up once at build time by its key through the given
            // service provider. It is not a binding, so it keeps that value afterwards.
            ToolTip.SetTip(cancelButton, new TrExtension { Key = "L0059" }.ProvideValue(serviceProvider));
            uploadPanel.Children.Add(cancelButton);

            var cancelIcon = new Path
            {
                Data = Geometry.Parse("M7 7 L17 17 M17 7 L7 17"),
                StrokeThickness = 1.8,
                StrokeLineCap = PenLineCap.Round,
                Width = 11,
                Height = 11,
                Stretch = Stretch.Uniform
            };
            // The cross's stroke takes the enclosing button's Foreground, so it follows whatever
            // styling applies to the button, including the upload-cancel class.
            cancelIcon.Bind(Shape.StrokeProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Button)
                }
            });
            cancelButton.Content = cancelIcon;

            // The caption is a sibling of the header and not part of it, so the upload overlay
            // never covers it.
            var caption = new EmojiTextView
            {
                InlineFlow = true,
                LinksEnabled = true
            };
            caption.Bind(Visual.IsVisibleProperty, new Binding("HasAttachmentCaption"));
            caption.Bind(EmojiTextView.TextProperty, new Binding("AttachmentCaption"));
            caption.Bind(EmojiTextView.TextFontSizeProperty, new DynamicResourceExtension("AppFontSize13"));
            caption.Bind(EmojiTextView.TextLineHeightProperty, new DynamicResourceExtension("AppLineHeight19"));
            caption.Bind(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, new Binding("TextBrush"));
            caption.Bind(EmojiTextView.LinkBrushProperty, new Binding("WebLinkBrush"));
            content.Children.Add(caption);

            return bubble;
        }
    }
}
