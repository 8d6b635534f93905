/*
 * Builds the group notice overlay in code: a Grid holding two 420-wide cards, each shown or hidden
 * by its own boolean binding. Texts, images, cursors, glyphs and visibility come from Binding
 * paths resolved against the inherited DataContext. Font sizes, line heights and brushes are tied
 * to resource keys through GetResourceObservable, so they follow resource changes after the tree
 * is built. Presses on the cards, the action row and the cover go to handlers on the
 * ChatWorkspaceView taken from the service provider. Small local helpers at the end of the method
 * keep every binding, text, separator and chevron built the same way.
 */
#pragma warning disable CS0105
#pragma warning disable CS0618
#pragma warning disable CS0169
#pragma warning disable CS0649
#pragma warning disable CS1591
#pragma warning disable IDE0007
#pragma warning disable IDE1006
namespace QuadaLio.Views {
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Shapes;
    using Avalonia.Data;
    using Avalonia.Input;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    using QuadaLio.Controls;
    using Path = Avalonia.Controls.Shapes.Path;

    public partial class ChatWorkspaceView : Avalonia.Controls.UserControl {
        private partial class TemplateBuilders {
            /// <summary>
            /// Returns the finished Grid as an object; the caller supplies an IServiceProvider
            /// whose IRootObjectProvider exposes the owning view.
            /// </summary>
            public static object BuildGroupNoticeCards(System.IServiceProvider i) {
                // The provider must supply an IRootObjectProvider and its RootObject must be a
                // ChatWorkspaceView: a null service fails at the RootObject access, and another
                // root type fails at the cast.
                var rootProvider = (IRootObjectProvider)i.GetService(typeof(IRootObjectProvider));
                var view = (ChatWorkspaceView)rootProvider.RootObject;

                // The Grid has no rows or columns, so both cards sit in the same cell and overlap;
                // if both visibility flags are true, the creator card, added second, draws on top.
                var root = new Grid();

                // Opening notice card
                var openingCard = new Border {
                    Width = 420D,
                    Margin = new Thickness(8D, 0D, 8D, 0D),
                    CornerRadius = new CornerRadius(8D),
                    BorderThickness = new Thickness(1D),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    ClipToBounds = true,
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                // The class name lets style selectors target this card.
                openingCard.Classes.Add("message-context-surface");
                BindData(openingCard, Visual.IsVisibleProperty, "IsOpeningNoticeVisible");
                // The host argument is the element whose place in the tree decides where the
                // resource lookup starts.
                BindResource(openingCard, openingCard, Border.BackgroundProperty, "IncomingBubbleBrush");
                // The whole card takes presses, and its hand cursor is fixed, unlike the creator
                // card's bound cursor.
                openingCard.PointerPressed += view.OnNoticeActionPointerPressed;
                // The border uses its own brush so a color resource can be shown at a fixed 45%
                // opacity; the brush is not a control, so the card hosts the lookup.
                var openingBorderBrush = new SolidColorBrush { Opacity = 0.45 };
                BindResource(openingCard, openingBorderBrush, SolidColorBrush.ColorProperty, "IncomingBubbleBorderColor");
                openingCard.BorderBrush = openingBorderBrush;

                var openingBody = new StackPanel();
                openingCard.Child = openingBody;

                // The Auto column fits the 34-wide avatar and the star column gives the name a
                // bounded width, which is what lets its ellipsis trimming take effect.
                var openingHeader = new Grid {
                    Height = 58D,
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    Margin = new Thickness(16D, 0D, 16D, 0D)
                };
                var creatorAvatar = new AvatarView {
                    Width = 34D,
                    Height = 34D,
                    FallbackBackground = new ImmutableSolidColorBrush(4279477608u),
                    FallbackForeground = new ImmutableSolidColorBrush(uint.MaxValue),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The avatar shows the creator's image when the URL resolves, otherwise fallback
                // text bound to the creator's name.
                BindData(creatorAvatar, AvatarView.ImageUrlProperty, "NoticeCreatorAvatarUrl");
                BindData(creatorAvatar, AvatarView.FallbackTextProperty, "NoticeCreatorName");
                openingHeader.Children.Add(creatorAvatar);

                // Reads CommentName even though the header pairs it with the creator avatar.
                var commentName = CreateText("CommentName", "AppFontSize14", "AppLineHeight20", "InkBrush");
                Grid.SetColumn(commentName, 1);
                commentName.Margin = new Thickness(10D, 0D, 0D, 0D);
                commentName.FontWeight = FontWeight.SemiBold;
                commentName.VerticalAlignment = VerticalAlignment.Center;
                commentName.TextTrimming = TextTrimming.CharacterEllipsis;
                openingHeader.Children.Add(commentName);
                openingBody.Children.Add(openingHeader);

                openingBody.Children.Add(CreateSeparator());

                var openingContent = new StackPanel {
                    Margin = new Thickness(16D, 18D, 16D, 19D),
                    Spacing = 7D,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                var openingCaption = CreateText("OpeningCaption", "AppFontSize13", "AppLineHeight18", "MutedInkBrush");
                openingCaption.HorizontalAlignment = HorizontalAlignment.Center;
                openingContent.Children.Add(openingCaption);

                // Unlike the other texts, the headline's size and line height are fixed numbers;
                // only its foreground follows a resource.
                var openingHeadline = new TextBlock {
                    FontSize = 28D,
                    LineHeight = 36D,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                BindData(openingHeadline, TextBlock.TextProperty, "OpeningHeadline");
                BindResource(openingHeadline, openingHeadline, TextBlock.ForegroundProperty, "InkBrush");
                openingContent.Children.Add(openingHeadline);
                openingBody.Children.Add(openingContent);

                openingBody.Children.Add(CreateSeparator());

                // The star column pushes the action text and chevron to the right edge, and the
                // badge takes whatever width is left.
                var openingFooter = new Grid {
                    Height = 42D,
                    ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                    Margin = new Thickness(14D, 0D, 14D, 0D)
                };
                var openingBadge = CreateText("OpeningBadgeText", "AppFontSize12", "AppLineHeight17", "MutedInkBrush");
                openingBadge.VerticalAlignment = VerticalAlignment.Center;
                openingFooter.Children.Add(openingBadge);

                var openingAction = CreateText("NoticeActionText", "AppFontSize12", "AppLineHeight17", "MutedInkBrush");
                Grid.SetColumn(openingAction, 1);
                // The right margin leaves 5 pixels between the action text and the chevron.
                openingAction.Margin = new Thickness(0D, 0D, 5D, 0D);
                openingAction.VerticalAlignment = VerticalAlignment.Center;
                openingFooter.Children.Add(openingAction);

                var openingChevron = CreateChevron();
                Grid.SetColumn(openingChevron, 2);
                openingFooter.Children.Add(openingChevron);
                openingBody.Children.Add(openingFooter);

                root.Children.Add(openingCard);

                // Creator notice card
                var creatorCard = new Border {
                    Width = 420D,
                    Margin = new Thickness(8D, 0D, 8D, 0D),
                    CornerRadius = new CornerRadius(8D),
                    BorderThickness = new Thickness(1D),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    ClipToBounds = true
                };
                creatorCard.Classes.Add("message-context-surface");
                BindData(creatorCard, Visual.IsVisibleProperty, "IsNoticeCreatorOverlayVisible");
                BindResource(creatorCard, creatorCard, Border.BackgroundProperty, "IncomingBubbleBrush");
                // Here the border brush comes straight from LineBrush at full opacity, not from a
                // translucent color brush.
                BindResource(creatorCard, creatorCard, Border.BorderBrushProperty, "LineBrush");
                BindData(creatorCard, InputElement.CursorProperty, "NoticeActionCursor");
                // The action row inside this card has the same handler, so a press on the row
                // bubbles up and reaches this handler too unless the first call marks the event
                // handled.
                creatorCard.PointerPressed += view.OnNoticeActionPointerPressed;

                var creatorBody = new StackPanel();
                creatorCard.Child = creatorBody;

                var progressHeader = new Grid {
                    Height = 50D,
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    Margin = new Thickness(14D, 0D, 14D, 0D)
                };
                // A 15 radius on a 30 by 30 border makes the badge a circle.
                var progressBadge = new Border {
                    Width = 30D,
                    Height = 30D,
                    CornerRadius = new CornerRadius(15D),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The badge fill and its glyph geometry both come from the DataContext, so
                // progress states change by data, not by resources.
                BindData(progressBadge, Border.BackgroundProperty, "NoticeActionProgressBackground");
                var progressGlyph = new Path {
                    Fill = new ImmutableSolidColorBrush(uint.MaxValue),
                    Width = 16D,
                    Height = 16D,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                BindData(progressGlyph, Path.DataProperty, "NoticeActionProgressGlyph");
                progressBadge.Child = progressGlyph;
                progressHeader.Children.Add(progressBadge);

                // Binds the same OpeningBadgeText path as the opening card's footer, so both cards
                // show one value in different styles.
                var progressText = CreateText("OpeningBadgeText", "AppFontSize13", "AppLineHeight18", "InkBrush");
                Grid.SetColumn(progressText, 1);
                progressText.Margin = new Thickness(9D, 0D, 0D, 0D);
                progressText.FontWeight = FontWeight.SemiBold;
                progressText.VerticalAlignment = VerticalAlignment.Center;
                progressHeader.Children.Add(progressText);
                creatorBody.Children.Add(progressHeader);

                creatorBody.Children.Add(CreateSeparator());

                var noticeContent = new StackPanel {
                    Margin = new Thickness(14D, 13D, 14D, 12D),
                    Spacing = 8D
                };
                var noticeTitle = CreateText("NoticeTitle", "AppFontSize16", "AppLineHeight22", "InkBrush");
                noticeTitle.FontWeight = FontWeight.SemiBold;
                // Title and summary wrap instead of trimming, so long notices make the card
                // taller.
                noticeTitle.TextWrapping = TextWrapping.Wrap;
                noticeContent.Children.Add(noticeTitle);

                var noticeSummary = CreateText("NoticeSummary", "AppFontSize13", "AppLineHeight19", "MutedInkBrush");
                noticeSummary.TextWrapping = TextWrapping.Wrap;
                noticeContent.Children.Add(noticeSummary);

                // The cover has a fixed 150 height and clips, so images of any shape take the same
                // space.
                var noticeCover = new Grid {
                    Height = 150D,
                    Margin = new Thickness(0D, 4D, 0D, 0D),
                    ClipToBounds = true
                };
                BindData(noticeCover, Visual.IsVisibleProperty, "HasNoticeCover");
                BindData(noticeCover, InputElement.CursorProperty, "NoticeCoverCursor");
                // Cover presses go to a separate handler, and then bubble on to the card's handler
                // unless marked handled.
                noticeCover.PointerPressed += view.OnNoticeCoverPointerPressed;

                // Clipping the rounded frame also rounds the corners of the image inside it.
                var coverFrame = new Border {
                    CornerRadius = new CornerRadius(6D),
                    ClipToBounds = true
                };
                // The soft panel background shows through whenever the image is hidden because
                // HasNoticeCoverImage is false.
                BindResource(coverFrame, coverFrame, Border.BackgroundProperty, "SoftPanelBrush");
                // UniformToFill fills the 150-high frame and crops any overflow rather than
                // leaving bars.
                var coverImage = new RemoteImageView {
                    ImageStretch = Stretch.UniformToFill
                };
                BindData(coverImage, Visual.IsVisibleProperty, "HasNoticeCoverImage");
                BindData(coverImage, RemoteImageView.ImageUrlProperty, "NoticeCoverImageUrl");
                coverFrame.Child = coverImage;
                noticeCover.Children.Add(coverFrame);

                // Radius 23 on a 46 by 46 border gives a circle; added after the frame, it draws
                // centred over the image.
                var playOverlay = new Border {
                    Width = 46D,
                    Height = 46D,
                    CornerRadius = new CornerRadius(23D),
                    Background = new ImmutableSolidColorBrush(3422552064u),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                BindData(playOverlay, Visual.IsVisibleProperty, "IsNoticeCoverPlayOverlayVisible");
                // The glyph geometry is fixed here, and the 3-pixel left margin nudges it right
                // inside the circle.
                playOverlay.Child = new Path {
                    Data = Geometry.Parse("M18 13 L34 23 L18 33 Z"),
                    Fill = new ImmutableSolidColorBrush(uint.MaxValue),
                    Width = 20D,
                    Height = 20D,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(3D, 0D, 0D, 0D)
                };
                noticeCover.Children.Add(playOverlay);
                noticeContent.Children.Add(noticeCover);
                creatorBody.Children.Add(noticeContent);

                var actionSeparator = CreateSeparator();
                // The separator and the action row bind the same flag, so they always hide and
                // show together.
                BindData(actionSeparator, Visual.IsVisibleProperty, "IsNoticeActionVisible");
                creatorBody.Children.Add(actionSeparator);

                var actionRow = new Grid {
                    Height = 42D,
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Margin = new Thickness(14D, 0D, 14D, 0D),
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                BindData(actionRow, Visual.IsVisibleProperty, "IsNoticeActionVisible");
                // Row presses use the same handler as the cards.
                actionRow.PointerPressed += view.OnNoticeActionPointerPressed;

                var actionText = CreateText("NoticeActionText", "AppFontSize12", "AppLineHeight17", "MutedInkBrush");
                actionText.FontWeight = FontWeight.SemiBold;
                actionText.HorizontalAlignment = HorizontalAlignment.Left;
                actionText.VerticalAlignment = VerticalAlignment.Center;
                actionRow.Children.Add(actionText);

                var actionChevron = CreateChevron();
                Grid.SetColumn(actionChevron, 1);
                // Right alignment pins the chevron to the Auto column's right edge.
                actionChevron.HorizontalAlignment = HorizontalAlignment.Right;
                actionRow.Children.Add(actionChevron);
                creatorBody.Children.Add(actionRow);

                root.Children.Add(creatorCard);

                return root;

                // A Binding with only a path and no source resolves against the target's
                // DataContext, inherited here from the view.
                void BindData(AvaloniaObject target, AvaloniaProperty property, string path) =>
                    target.Bind(property, new Binding(path));

                // The host is passed apart from the target because a brush cannot search for
                // resources itself; its host control does the lookup.
                void BindResource(Control host, AvaloniaObject target, AvaloniaProperty property, string key) =>
                    target.Bind(property, host.GetResourceObservable(key));

                // Each text gets its content from a data path and its size, line height and color
                // from three resource keys; callers then set weight, alignment, margins and
                // trimming.
                TextBlock CreateText(string textPath, string fontSizeKey, string lineHeightKey, string foregroundKey) {
                    var text = new TextBlock();
                    BindData(text, TextBlock.TextProperty, textPath);
                    BindResource(text, text, TextBlock.FontSizeProperty, fontSizeKey);
                    BindResource(text, text, TextBlock.LineHeightProperty, lineHeightKey);
                    BindResource(text, text, TextBlock.ForegroundProperty, foregroundKey);
                    return text;
                }

                Border CreateSeparator() {
                    // A 1-pixel-high border stretches across the parent StackPanel's width to draw
                    // a divider.
                    var line = new Border { Height = 1D };
                    BindResource(line, line, Border.BackgroundProperty, "LineBrush");
                    return line;
                }

                Path CreateChevron() {
                    // The open path is only stroked, never filled, and Uniform stretch scales it
                    // into 12 by 12 while keeping its proportions.
                    var chevron = new Path {
                        Data = Geometry.Parse("M9 6 L15 12 L9 18"),
                        StrokeThickness = 1.8D,
                        StrokeLineCap = PenLineCap.Round,
                        StrokeJoin = PenLineJoin.Round,
                        Width = 12D,
                        Height = 12D,
                        Stretch = Stretch.Uniform,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    // The stroke follows MutedInkBrush, the same key as the action text beside it.
                    BindResource(chevron, chevron, Shape.StrokeProperty, "MutedInkBrush");
                    return chevron;
                }
            }
        }
    }
}
