using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using QuadaLio.Controls;
using QuadaLio.Localization;
using QuadaLio.ViewModels;

namespace QuadaLio.Views
{
    public partial class ConversationListView : UserControl
    {
        /// <summary>
        /// Builds the whole view in code. Every name is registered in one NameScope, which is
        /// attached to the root and completed last.
        /// </summary>
        private static void PopulateLayout(IServiceProvider serviceProvider, ConversationListView root)
        {
            var nameScope = new NameScope();

            root.Name = "ConversationListRoot";
            nameScope.Register("ConversationListRoot", root);
            // The root must be registered too, because the scope is set on the root itself below.
            ChatChromeBackdrop.SetUsePalette(root, true);
            AddViewStyles(root.Styles);

            var surface = new Grid
            {
                Name = "RootSurface",
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
                Margin = new Thickness(14, 14, 8, 12)
            };
            nameScope.Register("RootSurface", surface);

            var frame = new Border
            {
                BorderThickness = new Thickness(0, 0, 1, 0),
                Child = surface
            };
            frame.Bind(Border.BackgroundProperty, new DynamicResourceExtension("ApplicationWallpaperSurfaceBrush"));
            frame.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("ApplicationWallpaperSeparatorBrush"));
            root.Content = frame;

            // Order of children matches rows 0 to 3. Each builder sets its own row, and the header
            // stays in the default row 0.
            surface.Children.Add(BuildHeader(serviceProvider, root, nameScope));
            surface.Children.Add(BuildSearchBox(serviceProvider));
            surface.Children.Add(BuildFilterBar(serviceProvider));
            surface.Children.Add(BuildConversationArea(serviceProvider, root, nameScope));

            // The menu host spans all four rows and sits above them. It is not hit-test visible,
            // so it never blocks input to the list underneath.
            var contextMenuHost = new FloatingContextMenuHost
            {
                Name = "ConversationContextMenuHost",
                IsHitTestVisible = false,
                ZIndex = 40
            };
            nameScope.Register("ConversationContextMenuHost", contextMenuHost);
            Grid.SetRowSpan(contextMenuHost, 4);
            surface.Children.Add(contextMenuHost);

            // Complete is called only after every Register, since a completed NameScope takes no
            // more names.
            NameScope.SetNameScope(root, nameScope);
            nameScope.Complete();
        }

        private static void AddViewStyles(Styles styles)
        {
            // Shared round header button. The centred origin makes the scale transforms shrink it
            // in place.
            styles.Add(new Style(x => x.OfType<Button>().Class("conversation-action"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SoftPanelBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PressedBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.MinWidthProperty, 0d),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    new Setter(Control.FocusAdornerProperty, null),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("BrandBlueBrush")),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(Visual.RenderTransformOriginProperty, new RelativePoint(0.5, 0.5, RelativeUnit.Relative)),
                    new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1)"))
                }
            });

            styles.Add(new Style(x => x.OfType<Button>().Class("conversation-action").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("BrandBlueSoftBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BrandBlueBorderBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("BrandBlueDarkBrush"))
                }
            });

            styles.Add(new Style(x => x.OfType<Button>().Class("conversation-action").Class(":focus-visible"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("BrandBlueSoftBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BrandBlueBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("BrandBlueDarkBrush"))
                }
            });

            // Pressing shrinks the button to 92 % of its size around its centre.
            styles.Add(new Style(x => x.OfType<Button>().Class("conversation-action").Class(":pressed"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PressedBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BrandBlueBorderBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("BrandBlueDarkBrush")),
                    new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.92)"))
                }
            });

            // A disabled button stays visible at 72 % opacity instead of being hidden.
            styles.Add(new Style(x => x.OfType<Button>().Class("conversation-action").Class(":disabled"))
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 0.72)
                }
            });

            styles.Add(new Style(x => x.OfType<Border>().Class("conversation-add-menu"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("PanelBrush")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("PressedBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(14)),
                    new Setter(Decorator.PaddingProperty, new Thickness(6)),
                    new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 14 28 0 #1A0958D9"))
                }
            });

            styles.Add(new Style(x => x.OfType<Button>().Class("conversation-add-menu-item"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 38d),
                    new Setter(Layoutable.MinWidthProperty, 150d),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(11, 0, 11, 0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("InkBrush")),
                    new Setter(Control.FocusAdornerProperty, null)
                }
            });

            styles.Add(new Style(x => x.OfType<Button>().Class("conversation-add-menu-item").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("HoverBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("BrandBlueDarkBrush"))
                }
            });

            // A radius of 999 keeps the chip fully rounded at any height. The brush setters bind
            // to the filter item's own brushes.
            styles.Add(new Style(x => x.OfType<Button>().Class("conversation-filter"))
            {
                Setters =
                {
                    new Setter(Layoutable.MinHeightProperty, 30d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 0, 14, 0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(999)),
                    new Setter(TemplatedControl.BackgroundProperty, new Binding("BackgroundBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new Binding("BorderBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.ForegroundProperty, new Binding("ForegroundBrush")),
                    new Setter(TemplatedControl.FontSizeProperty, new DynamicResourceExtension("AppFontSize12")),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(Control.FocusAdornerProperty, null),
                    new Setter(Visual.RenderTransformOriginProperty, new RelativePoint(0.5, 0.5, RelativeUnit.Relative)),
                    new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1)")),
                    new Setter(Animatable.TransitionsProperty, new Transitions
                    {
                        new BrushTransition { Property = TemplatedControl.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(140) },
                        new BrushTransition { Property = TemplatedControl.BorderBrushProperty, Duration = TimeSpan.FromMilliseconds(140) },
                        new BrushTransition { Property = TemplatedControl.ForegroundProperty, Duration = TimeSpan.FromMilliseconds(140) },
                        new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(120) }
                    })
                }
            });

            styles.Add(new Style(x => x.OfType<Button>().Class("conversation-filter").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1.03)"))
                }
            });

            styles.Add(new Style(x => x.OfType<Button>().Class("conversation-filter").Class(":pressed"))
            {
                Setters =
                {
                    new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.96)"))
                }
            });
        }

        private static Control BuildHeader(IServiceProvider serviceProvider, ConversationListView root, NameScope nameScope)
        {
            // Columns: title, AI assistant button, flexible spacer, then the action buttons at the
            // right edge.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto")
            };

            var titleText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontWeight = FontWeight.Bold
            };
            titleText.Bind(TextBlock.TextProperty, new Binding("ConversationListTitleText"));
            titleText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize18"));
            titleText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight25"));
            titleText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("InkBrush"));

            var subtitleText = new TextBlock();
            ApplyTranslation(serviceProvider, subtitleText, TextBlock.TextProperty, "L0032");
            subtitleText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"));
            subtitleText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight16"));
            subtitleText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedInkBrush"));

            // Capped at 130 px, so a long title is trimmed with an ellipsis instead of pushing the
            // buttons out.
            header.Children.Add(new StackPanel
            {
                Spacing = 1,
                MaxWidth = 130,
                Children = { titleText, subtitleText }
            });

            // A 30 px button with radius 15 and a 26 px image clipped at radius 13 are both drawn
            // as circles.
            var assistantButton = new Button
            {
                Name = "AIAssistantConversationEntry",
                Width = 30,
                Height = 30,
                MinHeight = 30,
                CornerRadius = new CornerRadius(15),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Content = new Border
                {
                    CornerRadius = new CornerRadius(13),
                    ClipToBounds = true,
                    Width = 26,
                    Height = 26,
                    Child = new RemoteImageView
                    {
                        Width = 26,
                        Height = 26,
                        ImageUrl = "avares://QuadaLio.Presentation/Assets/AIAssistant/ai-assistant.png",
                        FallbackImageUrl = "avares://QuadaLio.Presentation/Assets/AIAssistant/ai-assistant.png",
                        ImageStretch = Stretch.UniformToFill,
                        IsHitTestVisible = false
                    }
                }
            };
            nameScope.Register("AIAssistantConversationEntry", assistantButton);
            Grid.SetColumn(assistantButton, 1);
            assistantButton.Classes.Add("conversation-action");
            // The entry shows only while the view model exposes it. Tooltip and automation name
            // share the same title.
            assistantButton.Bind(Visual.IsVisibleProperty, new Binding("IsAIAssistantConversationEntryVisible"));
            assistantButton.Bind(Button.CommandProperty, new Binding("OpenAIAssistantConversationCommand"));
            assistantButton.Bind(ToolTip.TipProperty, new Binding("AIAssistantConversationEntryTitle"));
            assistantButton.Bind(AutomationProperties.NameProperty, new Binding("AIAssistantConversationEntryTitle"));
            header.Children.Add(assistantButton);

            var addButton = new Button
            {
                Name = "ConversationAddButton",
                Width = 30,
                Height = 30,
                MinHeight = 30,
                Padding = new Thickness(0),
                Content = "+"
            };
            nameScope.Register("ConversationAddButton", addButton);
            addButton.Classes.Add("conversation-action");
            addButton.Bind(Button.CommandProperty, new Binding("ContactAddCommand"));
            addButton.Bind(TemplatedControl.FontSizeProperty, new DynamicResourceExtension("AppFontSize15"));

            // The popup opens below the add button, aligned to its right edge, 8 px down.
            var addMenuPopup = new Popup
            {
                PlacementTarget = addButton,
                Placement = PlacementMode.BottomEdgeAlignedRight,
                VerticalOffset = 8,
                IsLightDismissEnabled = true,
                Child = BuildAddMenu(serviceProvider, root)
            };
            // TwoWay, so a light-dismiss click outside writes false back to IsContactAddMenuOpen.
            addMenuPopup.Bind(Popup.IsOpenProperty, new Binding("IsContactAddMenuOpen") { Mode = BindingMode.TwoWay });

            var refreshIcon = new Path
            {
                Name = "RefreshIcon",
                Data = Geometry.Parse("M18.5 7.6 C17.1 6 15 5 12.7 5 C8.6 5 5.3 8.3 5.3 12.4 C5.3 16.5 8.6 19.8 12.7 19.8 C15.6 19.8 18.1 18.1 19.3 15.6 M19.3 5.6 V9.4 H15.5 M5.8 19.4 V15.6 H9.6"),
                StrokeThickness = 1.7,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent,
                Width = 15,
                Height = 15,
                Stretch = Stretch.Uniform
            };
            nameScope.Register("RefreshIcon", refreshIcon);
            // The icon stroke follows the button's Foreground, so hover and press recolour it with
            // the button.
            refreshIcon.Bind(Shape.StrokeProperty, CreateParentButtonForegroundBinding());

            var refreshButton = new Button
            {
                Width = 30,
                Height = 30,
                MinHeight = 30,
                Padding = new Thickness(0),
                Content = refreshIcon
            };
            refreshButton.Classes.Add("conversation-action");
            ApplyTranslation(serviceProvider, refreshButton, ToolTip.TipProperty, "L0044");
            refreshButton.Bind(Button.CommandProperty, new Binding("RefreshConversationsCommand"));

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Top,
                Children = { addButton, addMenuPopup, refreshButton }
            };
            Grid.SetColumn(actions, 3);
            header.Children.Add(actions);

            return header;
        }

        /// <summary>
        /// The add-friend, create-group and create-channel entries. Each command path is resolved
        /// against the view's data context.
        /// </summary>
        private static Control BuildAddMenu(IServiceProvider serviceProvider, ConversationListView root)
        {
            var addFriendLabel = new TextBlock();
            ApplyTranslation(serviceProvider, addFriendLabel, TextBlock.TextProperty, "L0173");
            var addFriendItem = BuildAddMenuItem(
                "OpenAddFriendDialogCommand",
                "M12 12 C14.2 12 16 10.2 16 8 C16 5.8 14.2 4 12 4 C9.8 4 8 5.8 8 8 C8 10.2 9.8 12 12 12 Z M5 21 C5 17.1 8.1 14 12 14 C13.4 14 14.7 14.4 15.8 15.1 M18 14 V20 M15 17 H21",
                addFriendLabel,
                true);

            var createGroupLabel = new TextBlock();
            ApplyTranslation(serviceProvider, createGroupLabel, TextBlock.TextProperty, "L0040");
            var createGroupItem = BuildAddMenuItem(
                "OpenCreateGroupDialogCommand",
                "M8 11 C9.7 11 11 9.7 11 8 C11 6.3 9.7 5 8 5 C6.3 5 5 6.3 5 8 C5 9.7 6.3 11 8 11 Z M16 11 C17.7 11 19 9.7 19 8 C19 6.3 17.7 5 16 5 C14.3 5 13 6.3 13 8 C13 9.7 14.3 11 16 11 Z M3 20 C3 16.7 5.2 14 8 14 C9.2 14 10.3 14.5 11.1 15.3 M13 20 C13 16.7 14.2 14 16 14 C18.8 14 21 16.7 21 20 M16.5 15.5 V20.5 M14 18 H19",
                createGroupLabel,
                true);

            // This entry keeps square stroke ends, its label is set directly rather than
            // translated, and it shows only when ChannelsEnabled.
            var createChannelItem = BuildAddMenuItem(
                "OpenCreateChannelCommand",
                "M4 9 V15 H8 L18 20 V4 L8 9 Z M6 15 V21 H9 V15",
                new TextBlock { Text = "创建频道" },
                false);
            createChannelItem.Bind(Visual.IsVisibleProperty, new Binding("ChannelsEnabled"));

            var menu = new Border
            {
                Child = new StackPanel
                {
                    Spacing = 2,
                    Children = { addFriendItem, createGroupItem, createChannelItem }
                }
            };
            menu.Classes.Add("conversation-add-menu");
            // The menu binds to the view's DataContext explicitly, so its commands resolve there
            // wherever the popup content is hosted.
            menu.Bind(StyledElement.DataContextProperty, new Binding("DataContext") { Source = root });
            return menu;
        }

        /// <summary>
        /// Lays the icon and label side by side in an 18 px icon column. The label the caller
        /// passes is changed in place and placed in column 1.
        /// </summary>
        private static Button BuildAddMenuItem(string commandPath, string iconData, TextBlock label, bool roundedStroke)
        {
            var icon = new Path
            {
                Data = Geometry.Parse(iconData),
                Width = 16,
                Height = 16,
                Stretch = Stretch.Uniform,
                StrokeThickness = 1.7
            };
            icon.Bind(Shape.StrokeProperty, CreateParentButtonForegroundBinding());
            if (roundedStroke)
            {
                icon.StrokeLineCap = PenLineCap.Round;
                icon.StrokeJoin = PenLineJoin.Round;
            }

            Grid.SetColumn(label, 1);
            label.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize12"));
            label.FontWeight = FontWeight.SemiBold;
            label.VerticalAlignment = VerticalAlignment.Center;

            var item = new Button
            {
                Content = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("18,*"),
                    ColumnSpacing = 10,
                    Children = { icon, label }
                }
            };
            item.Classes.Add("conversation-add-menu-item");
            item.Bind(Button.CommandProperty, new Binding(commandPath));
            return item;
        }

        private static Control BuildSearchBox(IServiceProvider serviceProvider)
        {
            var searchBox = new TextBox
            {
                Margin = new Thickness(0, 10, 6, 8),
                MinHeight = 34,
                Padding = new Thickness(10, 6, 10, 6)
            };
            Grid.SetRow(searchBox, 1);
            searchBox.Classes.Add("input");
            searchBox.Bind(TemplatedControl.FontSizeProperty, new DynamicResourceExtension("AppFontSize12"));
            searchBox.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("InkBrush"));
            searchBox.Bind(TextBox.CaretBrushProperty, new DynamicResourceExtension("BrandBlueBrush"));
            // PropertyChanged pushes every keystroke to ConversationSearchText, not only when
            // focus leaves the box.
            searchBox.Bind(TextBox.TextProperty, new Binding("ConversationSearchText")
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
            ApplyTranslation(serviceProvider, searchBox, TextBox.WatermarkProperty, "L0124");
            return searchBox;
        }

        private static Control BuildFilterBar(IServiceProvider serviceProvider)
        {
            var filters = new ItemsControl
            {
                Margin = new Thickness(0, 0, 6, 10),
                ItemsPanel = new FuncTemplate<Panel>(() => BuildConversationFilterItemsPanel(serviceProvider)),
                ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildConversationFilterItem(serviceProvider))
            };
            Grid.SetRow(filters, 2);
            filters.Bind(ItemsControl.ItemsSourceProperty, new Binding("ConversationFilters"));
            return filters;
        }

        private static Control BuildConversationArea(IServiceProvider serviceProvider, ConversationListView root, NameScope nameScope)
        {
            // Row 0 layers the list, the status panel and the jump button over each other. Row 1
            // holds the end-of-list tip.
            var area = new Grid
            {
                RowDefinitions = new RowDefinitions("*,Auto")
            };
            Grid.SetRow(area, 3);

            var listBox = new ListBox
            {
                Name = "ConversationListBox",
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0, 0, 8, 0),
                SelectionMode = SelectionMode.Single,
                ItemsPanel = new FuncTemplate<Panel>(() => BuildConversationItemsPanel(serviceProvider)),
                ItemTemplate = new FuncDataTemplate<ConversationItemViewModel>((_, _) => BuildConversationItem(serviceProvider))
            };
            nameScope.Register("ConversationListBox", listBox);
            Grid.SetRow(listBox, 0);
            listBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("FilteredConversations"));
            // TwoWay keeps the list selection and SelectedConversation in step in both directions.
            listBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedConversation") { Mode = BindingMode.TwoWay });
            listBox.Bind(Visual.IsVisibleProperty, new Binding("HasConversations"));
            // With horizontal scrolling disabled, rows get the list's width and must fit or trim
            // inside it.
            ScrollViewer.SetHorizontalScrollBarVisibility(listBox, ScrollBarVisibility.Disabled);
            ScrollViewer.SetVerticalScrollBarVisibility(listBox, ScrollBarVisibility.Auto);
            AddConversationListStyles(listBox.Styles);
            area.Children.Add(listBox);

            var statusText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            statusText.Bind(TextBlock.TextProperty, new Binding("ConversationEmptyText"));
            statusText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize12"));
            statusText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight18"));
            statusText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedInkBrush"));

            var statusPanel = new Border
            {
                Padding = new Thickness(18),
                CornerRadius = new CornerRadius(16),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Top,
                Child = statusText
            };
            Grid.SetRow(statusPanel, 0);
            // The status panel sits in the same row as the list. Which of the two shows depends on
            // the view model's flags.
            statusPanel.Bind(Visual.IsVisibleProperty, new Binding("IsConversationStatusVisible"));
            statusPanel.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SoftPanelBrush"));
            statusPanel.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("LineBrush"));
            area.Children.Add(statusPanel);

            var jumpTopArrow = new Path
            {
                Data = Geometry.Parse("M6 15 L12 9 L18 15"),
                Width = 18,
                Height = 18,
                Stretch = Stretch.Uniform,
                StrokeThickness = 2.1,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            jumpTopArrow.Bind(Shape.StrokeProperty, new DynamicResourceExtension("BrandBlueBrush"));

            var jumpTopCircle = new Border
            {
                Width = 42,
                Height = 42,
                CornerRadius = new CornerRadius(21),
                BorderThickness = new Thickness(1),
                BoxShadow = BoxShadows.Parse("0 8 22 #1A0958D9"),
                Child = jumpTopArrow
            };
            jumpTopCircle.Bind(Border.BackgroundProperty, new DynamicResourceExtension("PanelBrush"));
            jumpTopCircle.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BrandBlueBorderBrush"));

            // Starts hidden. It sits above the list at the bottom right, 18 px in from each edge.
            var jumpTopButton = new Button
            {
                Name = "ConversationJumpTopButton",
                IsVisible = false,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Width = 42,
                Height = 42,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 18, 18),
                Cursor = new Cursor(StandardCursorType.Hand),
                ZIndex = 35,
                Content = jumpTopCircle
            };
            nameScope.Register("ConversationJumpTopButton", jumpTopButton);
            Grid.SetRow(jumpTopButton, 0);
            // Direct and bubbling Click events both reach the handler.
            jumpTopButton.AddHandler(Button.ClickEvent, root.OnConversationJumpTopClicked, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            ToolTip.SetTip(jumpTopButton, "回到顶部");
            area.Children.Add(jumpTopButton);

            var endTip = new TextBlock
            {
                Margin = new Thickness(0, 8, 8, 2),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
            Grid.SetRow(endTip, 1);
            endTip.Bind(Visual.IsVisibleProperty, new Binding("IsConversationEndTipVisible"));
            // The key here is the text itself. ApplyTranslation works the same for any key.
            ApplyTranslation(serviceProvider, endTip, TextBlock.TextProperty, "已全部加载完成");
            endTip.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize9p5"));
            endTip.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight13"));
            endTip.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedInkBrush"));
            area.Children.Add(endTip);

            return area;
        }

        private static void AddConversationListStyles(Styles styles)
        {
            styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0)),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(Control.FocusAdornerProperty, null),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
                }
            });

            // The hand cursor is set on each layer of the item, from the container down to the
            // content grid.
            styles.Add(new Style(x => x.OfType<ListBoxItem>().Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
                }
            });

            styles.Add(new Style(x => x.OfType<Border>().Class("conversation-item"))
            {
                Setters =
                {
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
                }
            });

            styles.Add(new Style(x => x.OfType<Grid>().Class("conversation-content"))
            {
                Setters =
                {
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
                }
            });

            styles.Add(new Style(x => x.OfType<Border>().Class("conversation-hover-layer"))
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 0d),
                    new Setter(Animatable.TransitionsProperty, new Transitions
                    {
                        new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(120) }
                    })
                }
            });

            styles.Add(new Style(x => x.OfType<Border>().Class("conversation-selection-layer"))
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 0d)
                }
            });

            styles.Add(new Style(x => x.OfType<Border>().Class("conversation-drop-layer"))
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 0d),
                    new Setter(Animatable.TransitionsProperty, new Transitions
                    {
                        new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(100) }
                    })
                }
            });

            // Clearing the presenter background on select, hover and focus leaves only the row's
            // own layers to show state.
            styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)
                }
            });

            styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)
                }
            });

            styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":focus").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                    new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(0))
                }
            });

            styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":focus-visible").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                    new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(0))
                }
            });

            styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":focus-visible").Descendant().OfType<Border>().Class("conversation-item"))
            {
                Setters =
                {
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BrandBlueBorderBrush"))
                }
            });

            // Later matching styles in this collection win. A selected row hides the hover layer
            // even under the pointer, while keyboard focus brings it back to 0.8 opacity, selected
            // or not.
            styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":pointerover").Descendant().OfType<Border>().Class("conversation-hover-layer"))
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 1d)
                }
            });

            styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Descendant().OfType<Border>().Class("conversation-hover-layer"))
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 0d)
                }
            });

            styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":focus-visible").Descendant().OfType<Border>().Class("conversation-hover-layer"))
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 0.8)
                }
            });

            styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Descendant().OfType<Border>().Class("conversation-selection-layer"))
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 1d)
                }
            });

            styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Descendant().OfType<Border>().Class("conversation-item"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("BrandBlueBrush")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BrandBlueBrush"))
                }
            });

            // The selected look is repeated for hover and focus, so those states cannot change a
            // selected row's colours.
            styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Class(":pointerover").Descendant().OfType<Border>().Class("conversation-item"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("BrandBlueBrush")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BrandBlueBrush"))
                }
            });

            styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Class(":focus-visible").Descendant().OfType<Border>().Class("conversation-item"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("BrandBlueBrush")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BrandBlueBrush"))
                }
            });
        }

        private static Binding CreateParentButtonForegroundBinding()
        {
            return new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Button)
                }
            };
        }

        /// <summary>
        /// TrExtension may return a binding, which follows language changes, or a plain value,
        /// which is set once.
        /// </summary>
        private static void ApplyTranslation(IServiceProvider serviceProvider, AvaloniaObject target, AvaloniaProperty property, string key)
        {
            var value = new TrExtension { Key = key }.ProvideValue(serviceProvider);
            if (value is IBinding binding)
            {
                target.Bind(property, binding);
            }
            else
            {
                target.SetValue(property, value);
            }
        }
    }
}
