/*
 * Builds, in code, the visual tree for one chat message row. The row is either a centered recall
 * notice or a horizontal line made of a forward-selection check, the sender avatar, a column with
 * header, body and status line, and the row's own avatar. Nearly every value binds to the row's
 * data context. The forward-selection bindings instead reach the DataContext of the nearest
 * enclosing UserControl. The service provider supplies the root ChatMessageTemplates dictionary,
 * which receives avatar and sender-click events, and it also feeds the localized tooltips. Small
 * helpers build the avatars, tooltips and delivery ticks so that their bindings and handlers stay
 * the same everywhere.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using QuadaLio.Behaviors;
using QuadaLio.Controls;
using QuadaLio.Localization;
using QuadaLio.ViewModels;

namespace QuadaLio.Views
{
    public partial class ChatMessageTemplates : global::Avalonia.Controls.ResourceDictionary
    {
        private partial class TemplateBuilders
        {
            /// <summary>
            /// Direct covers events raised on the control itself, and Bubble covers events that
            /// rise from its children. An avatar handler on the sender button therefore also hears
            /// presses on the AvatarView inside it.
            /// </summary>
            private const RoutingStrategies HandlerRoutes = RoutingStrategies.Direct | RoutingStrategies.Bubble;

            /// <summary>
            /// Returns a new Grid on every call, so each row gets its own controls and its own name
            /// scope. The return type is object and the root is a Grid, so callers that need a
            /// Control must cast.
            /// </summary>
            public static object BuildMessageRowLayout(IServiceProvider serviceProvider)
            {
                // The root object is the ChatMessageTemplates dictionary being loaded. If the
                // provider has no IRootObjectProvider, or the root is some other type, this is
                // null. The layout is still built in that case, but no avatar or sender-click
                // handlers are attached.
                var templates = (serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as ChatMessageTemplates;
                // A fresh scope per row keeps the "MessageBody" name unique to this instance, so
                // lookups from inside one row never find another row's body.
                var nameScope = new NameScope();

                var root = new Grid();
                NameScope.SetNameScope(root, nameScope);
                MessageSendMotion.SetIsEnabled(root, true);

                // The recall notice and the message share this one cell of the grid. They are
                // bound to IsTipMessage and IsMessageRow, so only one of them should show at a
                // time.
                var row = new Grid
                {
                    [!Visual.OpacityProperty] = new Binding("ContextFocusOpacity"),
                    Transitions = new Transitions
                    {
                        new DoubleTransition
                        {
                            // Changes to ContextFocusOpacity fade over 120 ms rather than jumping to
                            // the new value.
                            Property = Visual.OpacityProperty,
                            Duration = TimeSpan.FromMilliseconds(120),
                        },
                    },
                };
                // The root holds only this grid. The grid carries the fade bindings, so the recall
                // notice and the message row fade together.
                root.Children.Add(row);

                // Recall notice
                var recalledTip = new Grid
                {
                    [!Visual.IsVisibleProperty] = new Binding("IsTipMessage"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    MaxWidth = 420,
                };
                row.Children.Add(recalledTip);
                recalledTip.Children.Add(new Border
                {
                    Padding = new Thickness(12, 6, 12, 6),
                    CornerRadius = new CornerRadius(12),
                    [!Border.BackgroundProperty] = new DynamicResourceExtension("TipBackgroundBrush"),
                    Child = new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Content"),
                        [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize11"),
                        [!TextBlock.LineHeightProperty] = new DynamicResourceExtension("AppLineHeight17"),
                        TextWrapping = TextWrapping.Wrap,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TipForegroundBrush"),
                    },
                });
                // A tinted overlay drawn over the notice text in the same cell. ZIndex 40 puts it
                // above the text, and Opacity 0.42 leaves the text readable. Because
                // IsHitTestVisible is false, pointer input still reaches the notice beneath it.
                recalledTip.Children.Add(new Border
                {
                    [!Visual.IsVisibleProperty] = new Binding("HasBubbleBackdrop"),
                    CornerRadius = new CornerRadius(12),
                    [!Border.BackgroundProperty] = new Binding("BubbleBackground"),
                    Opacity = 0.42,
                    IsHitTestVisible = false,
                    ZIndex = 40,
                });

                // Message
                var messageRow = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    [!Visual.IsVisibleProperty] = new Binding("IsMessageRow"),
                    [!Layoutable.HorizontalAlignmentProperty] = new Binding("BubbleAlignment"),
                    Spacing = 8,
                };
                // BubbleAlignment moves the whole horizontal line, avatars included, to one side
                // of the row. Its children are laid out in the order they are added below.
                row.Children.Add(messageRow);

                // The host's visibility follows the selection mode, while the button inside it
                // follows IsForwardSelectable. In selection mode, a message that can't be selected
                // still keeps an empty 28×28 slot, so the bubbles of all rows stay in line. The
                // fallback value applies when the ancestor path can't be resolved.
                var forwardSelectHost = new Grid
                {
                    Width = 28,
                    Height = 28,
                    Margin = new Thickness(0, 20, 0, 0),
                    [!Visual.IsVisibleProperty] = new Binding("DataContext.IsForwardSelectionMode")
                    {
                        RelativeSource = UserControlAncestor(),
                        FallbackValue = "False",
                    },
                };
                messageRow.Children.Add(forwardSelectHost);

                // A Binding with no path passes the row's own data context as the command
                // parameter. The toggle command on the ancestor's view model therefore learns
                // which message was clicked.
                var forwardSelectButton = new Button
                {
                    Width = 28,
                    Height = 28,
                    [!Visual.IsVisibleProperty] = new Binding("IsForwardSelectable"),
                    [!Button.CommandProperty] = new Binding("DataContext.ToggleForwardMessageSelectionCommand")
                    {
                        RelativeSource = UserControlAncestor(),
                    },
                    [!Button.CommandParameterProperty] = new Binding(),
                    Content = new Border
                    {
                        Width = 20,
                        Height = 20,
                        CornerRadius = new CornerRadius(10),
                        [!Border.BackgroundProperty] = new Binding("ForwardCheckBackgroundBrush"),
                        [!Border.BorderBrushProperty] = new Binding("ForwardCheckBorderBrush"),
                        BorderThickness = new Thickness(1.6),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new Path
                        {
                            Data = Geometry.Parse("M5 10.5 L8.4 13.8 L15.5 6.4"),
                            Width = 11,
                            Height = 11,
                            Stretch = Stretch.Uniform,
                            Stroke = new ImmutableSolidColorBrush(Colors.White),
                            StrokeThickness = 2,
                            StrokeLineCap = PenLineCap.Round,
                            StrokeJoin = PenLineJoin.Round,
                            [!Visual.IsVisibleProperty] = new Binding("IsForwardCheckVisible"),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    },
                };
                forwardSelectButton.Classes.Add("forward-select-check");
                // The key is passed as it stands, and SetToolTip decides whether the result is
                // bound or set once.
                SetToolTip(forwardSelectButton, new TrExtension { Key = "L0276" }.ProvideValue(serviceProvider));
                forwardSelectHost.Children.Add(forwardSelectButton);

                var senderAvatarButton = new Button
                {
                    Width = 30,
                    Height = 30,
                    Margin = new Thickness(0, 18, 0, 0),
                    [!Visual.IsVisibleProperty] = new Binding("ShowIncomingAvatar"),
                };
                senderAvatarButton.Classes.Add("message-avatar-button");
                // The button gets the avatar handlers here, and CreateAvatarView attaches them
                // again to the AvatarView inside it. A press on the inner avatar reaches both
                // controls as it bubbles. The button's handler runs too, unless the first handler
                // marks the event handled.
                AttachAvatarHandlers(senderAvatarButton, templates);
                if (templates != null)
                {
                    // Only the sender button raises sender clicks. The trailing own-avatar has no
                    // Click handler.
                    senderAvatarButton.AddHandler(Button.ClickEvent, templates.OnMessageSenderClicked, HandlerRoutes);
                }
                senderAvatarButton.Content = CreateAvatarView(templates);
                messageRow.Children.Add(senderAvatarButton);

                // Caps the header, body and status line at 486 units, whatever the width of the
                // surrounding list.
                var messageColumn = new StackPanel
                {
                    MaxWidth = 486,
                    Spacing = 4,
                };
                messageRow.Children.Add(messageColumn);

                // Sender name and label
                var header = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    [!Layoutable.HorizontalAlignmentProperty] = new Binding("BubbleAlignment"),
                    [!Visual.IsVisibleProperty] = new Binding("ShowSenderHeader"),
                };
                messageColumn.Children.Add(header);
                header.Children.Add(new Border
                {
                    [!Visual.IsVisibleProperty] = new Binding("ShowSenderName"),
                    [!Border.BackgroundProperty] = new DynamicResourceExtension("ChatWallpaperLabelBackingBrush"),
                    [!Decorator.PaddingProperty] = new DynamicResourceExtension("ChatWallpaperLabelPadding"),
                    CornerRadius = new CornerRadius(4),
                    Child = new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("SenderName"),
                        [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize11"),
                        [!TextBlock.LineHeightProperty] = new DynamicResourceExtension("AppLineHeight16"),
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ChatWallpaperLabelBrush"),
                    },
                });
                header.Children.Add(new Border
                {
                    [!Visual.IsVisibleProperty] = new Binding("ShowSenderRoleBadge"),
                    Padding = new Thickness(6, 1, 6, 1),
                    CornerRadius = new CornerRadius(8),
                    [!Border.BackgroundProperty] = new Binding("SenderRoleBadgeBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("SenderRoleText"),
                        [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize10"),
                        [!TextBlock.LineHeightProperty] = new DynamicResourceExtension("AppLineHeight13"),
                        FontWeight = FontWeight.SemiBold,
                        [!TextBlock.ForegroundProperty] = new Binding("SenderRoleTextBrush"),
                    },
                });

                // MetaText is bound here and again in the status row. The two copies show at the
                // same time whenever ShowNoticeTimeAbove and ShowMessageMetaBelow are both true.
                messageColumn.Children.Add(new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("MetaText"),
                    [!Visual.IsVisibleProperty] = new Binding("ShowNoticeTimeAbove"),
                    Margin = new Thickness(0, 0, 0, 6),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize10"),
                    [!TextBlock.LineHeightProperty] = new DynamicResourceExtension("AppLineHeight14"),
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedInkBrush"),
                });

                // Body
                var bodyHost = new Grid
                {
                    [!Layoutable.HorizontalAlignmentProperty] = new Binding("BubbleAlignment"),
                };
                messageColumn.Children.Add(bodyHost);

                // The content is the row's data context itself, so whichever data template matches
                // that object draws the bubble. The name is set on the control and also registered
                // in the row's scope, so it can be found by name.
                var messageBody = new ContentControl
                {
                    Name = "MessageBody",
                    [!ContentControl.ContentProperty] = new Binding(),
                    [!Layoutable.HorizontalAlignmentProperty] = new Binding("BubbleAlignment"),
                };
                nameScope.Register("MessageBody", messageBody);
                bodyHost.Children.Add(messageBody);
                // This is the same tinted overlay as on the recall notice, placed over the body.
                // Its corner radius binds to BubbleCornerRadius so that the overlay matches the
                // bubble's shape. Because it is not hit-testable, clicks and selection still reach
                // the body.
                bodyHost.Children.Add(new Border
                {
                    [!Visual.IsVisibleProperty] = new Binding("HasBubbleBackdrop"),
                    [!Border.CornerRadiusProperty] = new Binding("BubbleCornerRadius"),
                    [!Border.BackgroundProperty] = new Binding("BubbleBackground"),
                    Opacity = 0.42,
                    IsHitTestVisible = false,
                    ZIndex = 40,
                });

                // Reactions, time and delivery state
                var statusRow = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    MinHeight = 22,
                    [!Visual.IsVisibleProperty] = new Binding("ShowMessageMetaBelow"),
                    [!Layoutable.HorizontalAlignmentProperty] = new Binding("MessageMetaAlignment"),
                    [!Layoutable.MarginProperty] = new Binding("MessageMetaMargin"),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                messageColumn.Children.Add(statusRow);

                // Each reaction chip is built fresh by BuildReactionChip and gets a ReactionItems
                // entry as its DataContext. The item and scope arguments are not used. The panel
                // comes from BuildReactionItemsPanel, one per ItemsControl. MaxWidth 360 keeps a
                // long reaction list from widening the status line past the column.
                statusRow.Children.Add(new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("ReactionItems"),
                    [!Visual.IsVisibleProperty] = new Binding("HasReactions"),
                    VerticalAlignment = VerticalAlignment.Center,
                    MaxWidth = 360,
                    ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildReactionItemsPanel(serviceProvider)),
                    ItemTemplate = new FuncDataTemplate<ChatMessageReactionItemViewModel>((item, scope) => (Control)BuildReactionChip(serviceProvider)),
                });

                // The converter hides the label when MetaText is null or empty, so no empty
                // backing pill is left in the status line.
                statusRow.Children.Add(new Border
                {
                    [!Visual.IsVisibleProperty] = new Binding("MetaText") { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty },
                    [!Border.BackgroundProperty] = new DynamicResourceExtension("ChatWallpaperLabelBackingBrush"),
                    [!Decorator.PaddingProperty] = new DynamicResourceExtension("ChatWallpaperLabelPadding"),
                    CornerRadius = new CornerRadius(4),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("MetaText"),
                        [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize10"),
                        [!TextBlock.LineHeightProperty] = new DynamicResourceExtension("AppLineHeight14"),
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ChatWallpaperLabelBrush"),
                    },
                });

                // The mark uses a fixed brush rather than a theme resource, so it keeps the same
                // color in every theme.
                var failedMark = new TextBlock
                {
                    Text = "!",
                    FontWeight = FontWeight.Bold,
                    Foreground = new ImmutableSolidColorBrush(0xFFDC3545),
                    [!Visual.IsVisibleProperty] = new Binding("IsDeliveryTextLimitBlocked"),
                };
                // The tooltip text goes through TrExtension as the key, just as "L0276" does for
                // the forward check.
                SetToolTip(failedMark, new TrExtension { Key = "文字消息最多5000字，请缩短后重试，输入内容已保留" }.ProvideValue(serviceProvider));
                statusRow.Children.Add(failedMark);

                // IsRunning is bound to IsDeliverySending together with visibility, so the ring stops
                // animating while it is hidden.
                statusRow.Children.Add(new LoadingRing
                {
                    [!Visual.IsVisibleProperty] = new Binding("IsDeliverySending"),
                    [!LoadingRing.IsRunningProperty] = new Binding("IsDeliverySending"),
                    Width = 12,
                    Height = 12,
                    [!LoadingRing.StrokeProperty] = new DynamicResourceExtension("MutedInkBrush"),
                    StrokeThickness = 1.6,
                    VerticalAlignment = VerticalAlignment.Center,
                });

                // The canvas is 13×10, and the single path ends at x=12 and reaches y=8.6, so it
                // fits inside. The Viewbox is also 13×10, so the scale is 1 and the tick draws at
                // its path coordinates.
                var sentCanvas = new Canvas { Width = 13, Height = 10 };
                sentCanvas.Children.Add(CreateStatusCheck("M1 5.4 L4.5 8.6 L12 1.4"));
                statusRow.Children.Add(new Viewbox
                {
                    [!Visual.IsVisibleProperty] = new Binding("IsDeliveryUnread"),
                    Width = 13,
                    Height = 10,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = sentCanvas,
                });

                // Two copies of the tick, the second shifted 5 units right: x runs 1→12 and then
                // 6→17. The canvas and the Viewbox are widened to 18 to hold the second stroke.
                var deliveredCanvas = new Canvas { Width = 18, Height = 10 };
                deliveredCanvas.Children.Add(CreateStatusCheck("M1 5.4 L4.5 8.6 L12 1.4"));
                deliveredCanvas.Children.Add(CreateStatusCheck("M6 5.4 L9.5 8.6 L17 1.4"));
                statusRow.Children.Add(new Viewbox
                {
                    [!Visual.IsVisibleProperty] = new Binding("IsDeliveryRead"),
                    Width = 18,
                    Height = 10,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = deliveredCanvas,
                });

                // The row's own avatar goes last in the horizontal row, on the opposite side from
                // the sender avatar button. It binds to the same avatar fields and shows when
                // ShowOutgoingAvatar is true.
                var ownAvatar = CreateAvatarView(templates);
                // A top margin of 18, the same as the sender button, keeps both avatars level with
                // the bubble under the header.
                ownAvatar.Margin = new Thickness(0, 18, 0, 0);
                // The view is created before its visibility is set, so Bind is used here instead
                // of the indexer syntax used elsewhere.
                ownAvatar.Bind(Visual.IsVisibleProperty, new Binding("ShowOutgoingAvatar"));
                messageRow.Children.Add(ownAvatar);

                // Called once every named control is registered. In this method "MessageBody" is
                // the only one.
                nameScope.Complete();
                return root;
            }

            /// <summary>
            /// Returns a new RelativeSource on each call. It finds the nearest UserControl above
            /// the row, whose DataContext holds the selection mode and the toggle command.
            /// </summary>
            private static RelativeSource UserControlAncestor()
            {
                return new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl),
                };
            }

            /// <summary>
            /// If the localization extension returns an IBinding, the tooltip is bound and follows
            /// that binding's value. Any other result is stored as a fixed tip, and that includes
            /// null.
            /// </summary>
            private static void SetToolTip(Control control, object? tip)
            {
                if (tip is IBinding binding)
                {
                    control.Bind(ToolTip.TipProperty, binding);
                }
                else
                {
                    ToolTip.SetTip(control, tip);
                }
            }

            /// <summary>
            /// Every avatar binds to the Avatar* fields of the row's data context, so any two
            /// avatars in a row show the same person.
            /// </summary>
            private static AvatarView CreateAvatarView(ChatMessageTemplates? templates)
            {
                // All four avatar properties bind by path, so the image URL and the fallback text
                // and colors come from whichever data context the avatar inherits.
                var avatar = new AvatarView
                {
                    Width = 30,
                    Height = 30,
                    [!AvatarView.ImageUrlProperty] = new Binding("AvatarUrl"),
                    [!AvatarView.FallbackTextProperty] = new Binding("AvatarText"),
                    [!AvatarView.FallbackBackgroundProperty] = new Binding("AvatarBackgroundBrush"),
                    [!AvatarView.FallbackForegroundProperty] = new Binding("AvatarForegroundBrush"),
                };
                avatar.Classes.Add("message-avatar-view");
                // Every avatar built here gets the pointer and context-menu handlers, provided the
                // templates dictionary was resolved.
                AttachAvatarHandlers(avatar, templates);
                return avatar;
            }

            private static void AttachAvatarHandlers(Control control, ChatMessageTemplates? templates)
            {
                // With no root dictionary there is nothing to route to, so the control is left
                // without handlers rather than failing.
                if (templates == null)
                {
                    return;
                }

                control.AddHandler(InputElement.PointerPressedEvent, templates.OnMessageAvatarPointerPressed, HandlerRoutes);
                control.AddHandler(Control.ContextRequestedEvent, templates.OnMessageAvatarContextRequested, HandlerRoutes);
            }

            /// <summary>
            /// The stroke is bound to DeliveryStatusBrush, so the ticks follow the meta text color.
            /// The path is not stretched, so it draws at its own coordinates on the canvas.
            /// </summary>
            private static Path CreateStatusCheck(string data)
            {
                // Each call parses its own geometry, so the ticks on one canvas never share a
                // Geometry instance. The path has no Fill, so only its stroke is drawn.
                return new Path
                {
                    Data = Geometry.Parse(data),
                    [!Shape.StrokeProperty] = new Binding("DeliveryStatusBrush"),
                    StrokeThickness = 1.6,
                    StrokeLineCap = PenLineCap.Round,
                };
            }
        }
    }
}
