/*
 * Builds a moment card entirely in code for one feed item: avatar, nickname and time, optional
 * text, an image grid, a video cover, preview comments, a stats line and the like, comment and
 * delete buttons. The optional sections use IsVisible bindings to the item's Has* flags, so one
 * tree serves every kind of moment. Pointer and click handlers go to the MomentsView found as the
 * root object. The comment and delete commands come from the nearest UserControl's DataContext,
 * with the item itself as parameter. The video border and like button are built first as locals so
 * handlers can be attached before they are placed in the card.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using QuadaLio.ViewModels;
using System;
using System.Net.Http;
using System.Security.Cryptography;

namespace QuadaLio.Views;

public partial class MomentsView : UserControl
{
    private partial class TemplateBuilders
    {
        /// <summary>
        /// Builds the visual tree of one moment card. Its data context is a single moment item, and
        /// the same serviceProvider is handed to BuildImageGridPanel, BuildMomentImage and BuildMomentText for the image panel,
        /// the image cells and the preview comment rows.
        /// </summary>
        public static object BuildMomentCard(IServiceProvider serviceProvider)
        {
            // The root object must be a MomentsView, otherwise the cast throws
            // InvalidCastException. If no IRootObjectProvider is registered, the null-forgiving
            // operator only silences the warning and the member access throws
            // NullReferenceException. Every handler below is a method on this one view instance,
            // so all cards built from the same provider report to the same view.
            var view = (MomentsView)((IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!).RootObject;

            // The border's IsVisible binding still resolves against the moment item, because the
            // border itself keeps that data context. The inner Grid rebinds its DataContext to
            // Video, so CoverUrl and DurationText below are read from the video object and not
            // from the moment. The size is fixed at 220 by 128 regardless of the cover's own
            // aspect ratio.
            var videoBorder = new Border
            {
                Classes = { "moment-media" },
                [!Visual.IsVisibleProperty] = new Binding("HasVideo"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 220.0,
                Height = 128.0,
                Child = new Grid
                {
                    [!StyledElement.DataContextProperty] = new Binding("Video"),
                    Children =
                    {
                        new QuadaLio.Controls.RemoteImageView
                        {
                            // UniformToFill scales the cover to fill the 220 by 128 box and crops
                            // the overflow. The two borders after it have no row or column set, so
                            // the Grid draws all three children in the same cell in declaration
                            // order. That places the round badge at the centre and the duration
                            // pill at the bottom-right corner, both on top of the cover.
                            [!QuadaLio.Controls.RemoteImageView.ImageUrlProperty] = new Binding("CoverUrl"),
                            ImageStretch = Stretch.UniformToFill
                        },
                        new Border
                        {
                            Width = 46.0,
                            Height = 46.0,
                            CornerRadius = new CornerRadius(23.0),
                            Background = new ImmutableSolidColorBrush(3423541034u),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            Child = new PathIcon
                            {
                                Width = 20.0,
                                Height = 20.0,
                                Foreground = Brushes.White,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center,
                                Data = Geometry.Parse("M8 5 V19 L19 12 Z")
                            }
                        },
                        new Border
                        {
                            Background = new ImmutableSolidColorBrush(2853115690u),
                            CornerRadius = new CornerRadius(9.0),
                            Padding = new Thickness(8.0, 3.0),
                            HorizontalAlignment = HorizontalAlignment.Right,
                            VerticalAlignment = VerticalAlignment.Bottom,
                            Margin = new Thickness(8.0),
                            Child = new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("DurationText"),
                                [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize11"),
                                Foreground = Brushes.White
                            }
                        }
                    }
                }
            };
            // With Direct | Bubble, the handler fires for a press on the border itself and for
            // presses that bubble up from the cover, badge or duration pill. The same press keeps
            // bubbling to the card's own handler at the end of this method unless a handler marks
            // it handled.
            videoBorder.AddHandler(InputElement.PointerPressedEvent, view.OnMomentVideoPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // The like button is kept in a local so its liked class and click handler can be set
            // up after construction. The button is then placed in the footer row further down.
            var likeButton = new Button
            {
                Classes = { "moment-text-button" },
                Content = new StackPanel
                {
                    Classes = { "moment-action-content" },
                    Children =
                    {
                        new PathIcon
                        {
                            // The icon and the text both bind Foreground to the nearest ancestor
                            // Button. Whatever Foreground the button's styles give it, in any
                            // state, is therefore reused by both parts without separate styling.
                            Width = 14.0,
                            Height = 14.0,
                            [!TemplatedControl.ForegroundProperty] = new Binding("Foreground")
                            {
                                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                                {
                                    AncestorType = typeof(Button)
                                }
                            },
                            Data = Geometry.Parse("M12 21.2 L10.6 19.9 C5.6 15.4 2.5 12.6 2.5 8.8 C2.5 5.7 4.9 3.5 7.9 3.5 C9.6 3.5 11.1 4.3 12 5.5 C12.9 4.3 14.4 3.5 16.1 3.5 C19.1 3.5 21.5 5.7 21.5 8.8 C21.5 12.6 18.4 15.4 13.4 19.9 Z")
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("LikeButtonText"),
                            [!TextBlock.ForegroundProperty] = new Binding("Foreground")
                            {
                                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                                {
                                    AncestorType = typeof(Button)
                                }
                            }
                        }
                    }
                }
            };
            // BindClass adds the liked class while IsLiked is true and removes it when the binding
            // turns false, so selectors on that class can restyle the button live. The null
            // argument means no anchor is used for the binding.
            likeButton.BindClass("liked", new Binding("IsLiked"), null);
            // Button.ClickEvent is routed, so registering through AddHandler with Direct | Bubble
            // sends each click on this card's like button to the view's handler.
            likeButton.AddHandler(Button.ClickEvent, view.OnMomentLikeButtonClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // The card uses two columns. A fixed 44-pixel column holds the 42-pixel avatar, and a
            // star column takes the rest of the width. ColumnSpacing adds 12 pixels between them.
            var card = new Border
            {
                Classes = { "moment-card" },
                Child = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(new GridLength(44.0, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(1.0, GridUnitType.Star))
                    },
                    ColumnSpacing = 12.0,
                    Children =
                    {
                        new QuadaLio.Controls.AvatarView
                        {
                            // AvatarView receives both the image URL and a fallback text from the
                            // item. Top alignment keeps the avatar beside the nickname when the
                            // content column grows taller than 42 pixels.
                            [!QuadaLio.Controls.AvatarView.ImageUrlProperty] = new Binding("AvatarUrl"),
                            [!QuadaLio.Controls.AvatarView.FallbackTextProperty] = new Binding("AvatarText"),
                            VerticalAlignment = VerticalAlignment.Top,
                            Width = 42.0,
                            Height = 42.0
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Spacing = 10.0,
                            Children =
                            {
                                new Grid
                                {
                                    // The content column stacks, 10 pixels apart: header, body
                                    // text, image grid, video, preview comments and footer. A
                                    // child bound to a false Has* flag is invisible and takes no
                                    // space in the StackPanel. The image grid's FuncTemplate
                                    // builds its panel through BuildImageGridPanel. The item
                                    // templates ignore both arguments and build a fresh cell per
                                    // item, which then takes its data from the container's
                                    // DataContext.
                                    ColumnDefinitions =
                                    {
                                        new ColumnDefinition(new GridLength(1.0, GridUnitType.Star))
                                    },
                                    Children =
                                    {
                                        new StackPanel
                                        {
                                            // Nickname sits above the time text with a 2-pixel
                                            // gap. This Grid's single star column gives the stack
                                            // the full width of the content column.
                                            Spacing = 2.0,
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    // Font sizes, line heights and brushes are
                                                    // DynamicResource lookups rather than fixed values.
                                                    // Changing those resources at runtime therefore
                                                    // restyles existing cards without rebuilding them.
                                                    [!TextBlock.TextProperty] = new Binding("Nickname"),
                                                    [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize15"),
                                                    [!TextBlock.LineHeightProperty] = new DynamicResourceExtension("AppLineHeight22"),
                                                    FontWeight = FontWeight.SemiBold,
                                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("InkBrush")
                                                },
                                                new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = new Binding("TimeText"),
                                                    [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize12"),
                                                    [!TextBlock.LineHeightProperty] = new DynamicResourceExtension("AppLineHeight18"),
                                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedInkBrush")
                                                }
                                            }
                                        }
                                    }
                                },
                                new TextBlock
                                {
                                    TextWrapping = TextWrapping.Wrap,
                                    [!TextBlock.TextProperty] = new Binding("Text"),
                                    [!Visual.IsVisibleProperty] = new Binding("HasText"),
                                    [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize14"),
                                    [!TextBlock.LineHeightProperty] = new DynamicResourceExtension("AppLineHeight22"),
                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("InkBrush")
                                },
                                new ItemsControl
                                {
                                    Classes = { "moment-image-grid" },
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("Images"),
                                    [!Visual.IsVisibleProperty] = new Binding("HasImages"),
                                    ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildImageGridPanel(serviceProvider)),
                                    ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildMomentImage(serviceProvider))
                                },
                                videoBorder,
                                new Border
                                {
                                    [!Visual.IsVisibleProperty] = new Binding("HasPreviewComments"),
                                    [!Border.BackgroundProperty] = new DynamicResourceExtension("SoftPanelBrush"),
                                    CornerRadius = new CornerRadius(14.0),
                                    Padding = new Thickness(10.0),
                                    Child = new ItemsControl
                                    {
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("PreviewComments"),
                                        ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildMomentText(serviceProvider))
                                    }
                                },
                                new Grid
                                {
                                    Margin = new Thickness(0.0, 2.0, 0.0, 0.0),
                                    ColumnDefinitions =
                                    {
                                        new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                                        new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
                                    },
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // The footer gives the stats text the star column and
                                            // the buttons an Auto column sized to their content,
                                            // so the buttons stay right-aligned. The comment and
                                            // delete buttons find their command on the DataContext
                                            // of the nearest UserControl ancestor. An empty
                                            // Binding() passes the moment item itself as
                                            // CommandParameter. The delete button is shown only
                                            // while IsMine is true.
                                            [!TextBlock.TextProperty] = new Binding("StatsText"),
                                            [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize12"),
                                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedInkBrush"),
                                            VerticalAlignment = VerticalAlignment.Center
                                        },
                                        new StackPanel
                                        {
                                            [Grid.ColumnProperty] = 1,
                                            Orientation = Orientation.Horizontal,
                                            Spacing = 4.0,
                                            Children =
                                            {
                                                likeButton,
                                                new Button
                                                {
                                                    Classes = { "moment-text-button" },
                                                    [!Button.CommandProperty] = new Binding("DataContext.OpenMomentDetailCommand")
                                                    {
                                                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                                                        {
                                                            AncestorType = typeof(UserControl)
                                                        }
                                                    },
                                                    [!Button.CommandParameterProperty] = new Binding(),
                                                    Content = new StackPanel
                                                    {
                                                        Classes = { "moment-action-content" },
                                                        Children =
                                                        {
                                                            new PathIcon
                                                            {
                                                                // This icon copies the like button's pattern: icon
                                                                // and label both take the Foreground of the
                                                                // enclosing Button.
                                                                Width = 14.0,
                                                                Height = 14.0,
                                                                [!TemplatedControl.ForegroundProperty] = new Binding("Foreground")
                                                                {
                                                                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                                                                    {
                                                                        AncestorType = typeof(Button)
                                                                    }
                                                                },
                                                                Data = Geometry.Parse("M4 5 C4 3.9 4.9 3 6 3 H18 C19.1 3 20 3.9 20 5 V14 C20 15.1 19.1 16 18 16 H9 L4 20 V5 Z")
                                                            },
                                                            new TextBlock
                                                            {
                                                                Text = "评论",
                                                                [!TextBlock.ForegroundProperty] = new Binding("Foreground")
                                                                {
                                                                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                                                                    {
                                                                        AncestorType = typeof(Button)
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                },
                                                new Button
                                                {
                                                    Classes = { "moment-text-button" },
                                                    [!Visual.IsVisibleProperty] = new Binding("IsMine"),
                                                    [!Button.CommandProperty] = new Binding("DataContext.DeleteMomentCommand")
                                                    {
                                                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                                                        {
                                                            AncestorType = typeof(UserControl)
                                                        }
                                                    },
                                                    [!Button.CommandParameterProperty] = new Binding(),
                                                    Content = "删除"
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            };
            // Registered last and on the outermost element, so presses from anywhere inside the
            // card can reach it by bubbling. Because handledEventsToo is left at its default of
            // false, a press that an inner control marks handled, as a Button does for its own
            // press, never reaches this handler.
            card.AddHandler(InputElement.PointerPressedEvent, view.OnMomentCardPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // Each call builds a new, independent tree with nothing cached. The result is typed as
            // object, and callers cast it to Control, as the item templates above do for the
            // helper builders.
            return card;
        }
    }
}
