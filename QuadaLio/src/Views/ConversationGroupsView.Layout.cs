/*
 * Builds the whole session-group view in code rather than markup: scoped styles for the action,
 * row, primary and dialog-card button classes, then a two-column grid with a sidebar, a
 * `ChatWorkspaceView` and a dialog overlay stacked above both. Every piece of state comes from
 * bindings against the inherited DataContext or from dynamic resource lookups, so the view holds
 * no data of its own. The constructor fixes the order: styles are added first, then the tree is
 * built while the scroll viewer is registered in a fresh name scope, and only then is that scope
 * attached to the view and completed. Text comes from `TrExtension`, applied as a binding or as a
 * plain value depending on what it returns.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using QuadaLio.Behaviors;
using QuadaLio.Controls;
using QuadaLio.Localization;
using Path = Avalonia.Controls.Shapes.Path;

namespace QuadaLio.Views;

public partial class ConversationGroupsView : UserControl
{
    /// <summary>
    /// Builds the full tree during construction, so the content exists before any DataContext
    /// arrives; all bindings made here resolve once it is set.
    /// </summary>
    public ConversationGroupsView()
    {
        // Layout is built before the lifecycle handlers are subscribed, so they only ever see a
        // fully constructed tree.
        BuildLayout();
        Loaded += OnLoaded;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    private void BuildLayout()
    {
        // Sets the behavior's attached flag on the view itself; the dialog overlay sets the same
        // flag on itself separately in `BuildDialogOverlay`.
        PageMotion.SetIsEnabled(this, true);
        // Styles added to this control's own `Styles` apply to it and its descendants, so these
        // class selectors affect only controls inside this view.
        AddStyles();

        // The scroll viewer is registered in this scope while `BuildRoot` runs; attaching the
        // scope afterwards lets name lookups on the view find it.
        var nameScope = new NameScope();
        Content = BuildRoot(nameScope);
        NameScope.SetNameScope(this, nameScope);
        // `Complete` marks the scope as finished, so every name registration has to happen inside
        // `BuildRoot`, before this call.
        nameScope.Complete();
    }

    private void AddStyles()
    {
        // Base look for the small square action buttons. The transitions make the hover and
        // pressed selectors below fade brushes over 120 ms and scale over 100 ms instead of
        // switching at once.
        Styles.Add(new Style(x => x.OfType<Button>().Class("group-action"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("SoftPanelBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("PressedBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(Control.FocusAdornerProperty, null),
                new Setter(TemplatedControl.ForegroundProperty, Resource("BrandBlueBrush")),
                new Setter(Visual.RenderTransformOriginProperty, RelativePoint.Center),
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1)")),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new BrushTransition { Property = TemplatedControl.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(120) },
                    new BrushTransition { Property = TemplatedControl.BorderBrushProperty, Duration = TimeSpan.FromMilliseconds(120) },
                    new BrushTransition { Property = TemplatedControl.ForegroundProperty, Duration = TimeSpan.FromMilliseconds(120) },
                    new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(100) }
                })
            }
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("group-action").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("BrandBlueSoftBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("BrandBlueBorderBrush")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("BrandBlueDarkBrush"))
            }
        });

        // Pressing shrinks the button around its centre; a 30-pixel action button scales to about
        // 27.9 pixels, animated by the 100 ms transform transition.
        Styles.Add(new Style(x => x.OfType<Button>().Class("group-action").Class(":pressed"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("PressedBrush")),
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.93)"))
            }
        });

        // Both this and the plain hover style match a hovered danger button; since this one is
        // added later, its fixed red-toned background and foreground win. The border brush from
        // the plain hover style still applies. Because it is added after the pressed style, its
        // background also wins while a hovered danger button is pressed, while the pressed scale
        // still applies.
        Styles.Add(new Style(x => x.OfType<Button>().Class("group-action").Class("danger").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFFFF1F2)),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFDC2626))
            }
        });

        // Conversation rows are stripped to a transparent, padding-free, borderless button that
        // stretches its content. Hover and pressed feedback therefore has to come from an inner
        // surface border rather than from the button itself.
        Styles.Add(new Style(x => x.OfType<Button>().Class("group-conversation-row"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(Control.FocusAdornerProperty, null),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });

        // Colours any descendant `Border` that carries the `group-conversation-surface` class
        // while its row is hovered; the pressed rule below is added later, so it wins when both
        // states are active.
        Styles.Add(new Style(x => x.OfType<Button>().Class("group-conversation-row").Class(":pointerover")
            .Descendant().OfType<Border>().Class("group-conversation-surface"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("HoverBrush"))
            }
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("group-conversation-row").Class(":pressed")
            .Descendant().OfType<Border>().Class("group-conversation-surface"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("PressedBrush"))
            }
        });

        // The primary button style declares no transitions, so its colour and scale changes happen
        // instantly, unlike the action buttons.
        Styles.Add(new Style(x => x.OfType<Button>().Class("group-primary"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 40d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(15, 0, 15, 0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(13)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.BackgroundProperty, Resource("BrandBlueBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("BrandBlueBrush")),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
                new Setter(TemplatedControl.FontSizeProperty, Resource("AppFontSize12")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(Control.FocusAdornerProperty, null),
                new Setter(Visual.RenderTransformOriginProperty, RelativePoint.Center),
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1)"))
            }
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("group-primary").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("BrandBlueDarkBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("BrandBlueDarkBrush"))
            }
        });

        // Shrinks less than the action buttons (0.97 against 0.93), because this button is wider.
        Styles.Add(new Style(x => x.OfType<Button>().Class("group-primary").Class(":pressed"))
        {
            Setters =
            {
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.97)"))
            }
        });

        // Fixes the dialog card at 360 pixels wide regardless of window size; the card's height
        // follows its content.
        Styles.Add(new Style(x => x.OfType<Border>().Class("group-dialog-card"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 360d),
                new Setter(Border.BackgroundProperty, Resource("PanelBrush")),
                new Setter(Border.BorderBrushProperty, Resource("PressedBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(22)),
                new Setter(Decorator.PaddingProperty, new Thickness(22)),
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 24 60 0 #260958D9"))
            }
        });
    }

    private Control BuildRoot(NameScope nameScope)
    {
        // The sidebar column is a fixed 304 pixels and the workspace takes all the remaining
        // width.
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("304,*")
        };
        BindResource(root, Panel.BackgroundProperty, "ApplicationWallpaperSurfaceBrush");

        var sidebar = new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 0)
        };
        Grid.SetColumn(sidebar, 0);
        BindResource(sidebar, Border.BackgroundProperty, "ApplicationWallpaperSurfaceBrush");
        BindResource(sidebar, Border.BorderBrushProperty, "LineBrush");
        // The sidebar's 1-pixel right border draws the divider between the two columns.
        root.Children.Add(sidebar);

        var sidebarGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        sidebar.Child = sidebarGrid;
        // The header stays in row 0 by default; `BuildConversationArea` places its own grid in row
        // 1, the star row, so the list fills the remaining height.
        sidebarGrid.Children.Add(BuildSidebarHeader());
        sidebarGrid.Children.Add(BuildConversationArea(nameScope));

        // The workspace is flagged as hosting session groups.
        var workspace = new ChatWorkspaceView
        {
            IsSessionGroupsWorkspace = true
        };
        Grid.SetColumn(workspace, 1);
        root.Children.Add(workspace);

        // Added last so it is the topmost child of the same grid; together with its ZIndex of 10
        // it covers both the sidebar and the workspace while visible.
        root.Children.Add(BuildDialogOverlay());
        return root;
    }

    /// <summary>
    /// The header's star column holds the titles and its auto column holds the action buttons. Long
    /// titles are therefore cut off with an ellipsis instead of pushing the buttons out.
    /// </summary>
    private Control BuildSidebarHeader()
    {
        var header = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 14, 14, 12)
        };
        BindResource(header, Border.BorderBrushProperty, "LineBrush");

        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        header.Child = headerGrid;

        var titles = new StackPanel { Spacing = 1 };
        headerGrid.Children.Add(titles);

        var title = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        BindPath(title, TextBlock.TextProperty, "SelectedSessionGroupTitle");
        BindResource(title, TextBlock.FontSizeProperty, "AppFontSize18");
        BindResource(title, TextBlock.LineHeightProperty, "AppLineHeight25");
        BindResource(title, TextBlock.ForegroundProperty, "InkBrush");
        titles.Children.Add(title);

        var subtitle = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        BindPath(subtitle, TextBlock.TextProperty, "SelectedSessionGroupSubtitle");
        BindResource(subtitle, TextBlock.FontSizeProperty, "AppFontSize11");
        BindResource(subtitle, TextBlock.LineHeightProperty, "AppLineHeight16");
        BindResource(subtitle, TextBlock.ForegroundProperty, "MutedInkBrush");
        titles.Children.Add(subtitle);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(actions, 1);
        headerGrid.Children.Add(actions);

        // Uses the text "+" as content instead of a path icon, so its glyph takes the button
        // foreground directly and is sized by the bound font size.
        var createButton = CreateActionButton();
        createButton.Content = "+";
        BindResource(createButton, TemplatedControl.FontSizeProperty, "AppFontSize15");
        Translate(createButton, ToolTip.TipProperty, "新建分组");
        BindPath(createButton, Button.CommandProperty, "OpenCreateSessionGroupDialogCommand");
        actions.Children.Add(createButton);

        var renameButton = CreateActionButton();
        // Rename and delete share one visibility flag, so they appear and disappear together while
        // create and refresh always stay visible.
        BindPath(renameButton, Visual.IsVisibleProperty, "IsSessionGroupManageActionsVisible");
        Translate(renameButton, ToolTip.TipProperty, "重命名");
        BindPath(renameButton, Button.CommandProperty, "OpenRenameSessionGroupDialogCommand");
        renameButton.Content = CreateButtonIcon(
            "M5 16.5 V19 H7.5 L17.8 8.7 C18.5 8 18.5 6.9 17.8 6.2 C17.1 5.5 16 5.5 15.3 6.2 L5 16.5 Z M13.8 7.7 L16.3 10.2",
            14, 1.6, true);
        actions.Children.Add(renameButton);

        var deleteButton = CreateActionButton();
        // The extra `danger` class brings in the red hover style declared in `AddStyles`.
        deleteButton.Classes.Add("danger");
        BindPath(deleteButton, Visual.IsVisibleProperty, "IsSessionGroupManageActionsVisible");
        Translate(deleteButton, ToolTip.TipProperty, "L0041");
        BindPath(deleteButton, Button.CommandProperty, "DeleteSessionGroupCommand");
        deleteButton.Content = CreateButtonIcon(
            "M7 6 H17 M9 6 V4 H15 V6 M8 9 V19 M12 9 V19 M16 9 V19 M6 6 L7 21 H17 L18 6",
            14, 1.55, true);
        actions.Children.Add(deleteButton);

        var refreshButton = CreateActionButton();
        Translate(refreshButton, ToolTip.TipProperty, "L0043");
        BindPath(refreshButton, Button.CommandProperty, "RefreshSessionGroupsCommand");
        refreshButton.Content = CreateButtonIcon(
            "M18.5 7.6 C17.1 6 15 5 12.7 5 C8.6 5 5.3 8.3 5.3 12.4 C5.3 16.5 8.6 19.8 12.7 19.8 C15.6 19.8 18.1 18.1 19.3 15.6 M19.3 5.6 V9.4 H15.5 M5.8 19.4 V15.6 H9.6",
            15, 1.7, true);
        actions.Children.Add(refreshButton);

        return header;
    }

    /// <summary>
    /// The scroll viewer and the loading, welcome, empty-group and empty-list panels all share one
    /// grid cell. Which of them shows depends only on each one's bound visibility flag.
    /// </summary>
    private Control BuildConversationArea(NameScope nameScope)
    {
        var area = new Grid
        {
            Margin = new Thickness(14, 14, 8, 12)
        };
        Grid.SetRow(area, 1);

        // Horizontal scrolling is disabled, so items are measured to the viewport width. The right
        // padding of 8 keeps rows clear of the vertical scroll bar.
        var scrollViewer = new ScrollViewer
        {
            Name = "SessionGroupScrollViewer",
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 8, 0)
        };
        // Registered in the scope passed from `BuildLayout`, so the scroll viewer can be looked up
        // by this name once that scope is attached to the view.
        nameScope.Register("SessionGroupScrollViewer", scrollViewer);
        area.Children.Add(scrollViewer);

        // The template lambda ignores both the data item and the name scope it is given, so every
        // container gets a freshly built control. Bindings in that control resolve against the
        // item set as its DataContext.
        var conversations = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildConversationItemsPanel),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildConversationItem())
        };
        // The nested path follows whichever group is currently selected, so the list re-populates
        // when `SelectedSessionGroup` changes or its `Conversations` value is replaced.
        BindPath(conversations, ItemsControl.ItemsSourceProperty, "SelectedSessionGroup.Conversations");
        BindPath(conversations, Visual.IsVisibleProperty, "HasSessionGroupConversations");
        scrollViewer.Content = conversations;

        var loading = new StackPanel
        {
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindPath(loading, Visual.IsVisibleProperty, "IsSessionGroupsLoading");
        area.Children.Add(loading);

        // The ring is left running permanently; it only shows or hides through the `loading`
        // panel's bound visibility.
        var ring = new LoadingRing
        {
            Width = 28,
            Height = 28,
            IsRunning = true
        };
        BindResource(ring, LoadingRing.StrokeProperty, "BrandBlueBrush");
        loading.Children.Add(ring);

        var loadingText = new TextBlock();
        // The same status text is bound here and in the empty-list panel below, so one view-model
        // string serves both the loading state and the empty-list state.
        BindPath(loadingText, TextBlock.TextProperty, "SessionGroupStatusText");
        BindResource(loadingText, TextBlock.FontSizeProperty, "AppFontSize12");
        BindResource(loadingText, TextBlock.ForegroundProperty, "MutedInkBrush");
        loading.Children.Add(loadingText);

        var welcome = new StackPanel
        {
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 230
        };
        BindPath(welcome, Visual.IsVisibleProperty, "IsSessionGroupWelcomeVisible");
        area.Children.Add(welcome);

        // A 64-pixel badge with a corner radius of 24 holds a 28-pixel icon; `Stretch.Uniform`
        // scales the path data to fit that box while keeping its aspect ratio.
        var folderBadge = new Border
        {
            Width = 64,
            Height = 64,
            CornerRadius = new CornerRadius(24)
        };
        BindResource(folderBadge, Border.BackgroundProperty, "BrandBlueSoftBrush");
        welcome.Children.Add(folderBadge);

        var folderIcon = new Path
        {
            Data = Geometry.Parse("M4 7.5 C4 6.7 4.7 6 5.5 6 H10 L12 8 H18.5 C19.3 8 20 8.7 20 9.5 V17.5 C20 18.3 19.3 19 18.5 19 H5.5 C4.7 19 4 18.3 4 17.5 V7.5 Z"),
            Width = 28,
            Height = 28,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(folderIcon, Shape.FillProperty, "BrandBlueBrush");
        folderBadge.Child = folderIcon;

        var welcomeText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        Translate(welcomeText, TextBlock.TextProperty, "请从最左侧选择一个会话分组");
        BindResource(welcomeText, TextBlock.FontSizeProperty, "AppFontSize12");
        BindResource(welcomeText, TextBlock.LineHeightProperty, "AppLineHeight18");
        BindResource(welcomeText, TextBlock.ForegroundProperty, "MutedInkBrush");
        welcome.Children.Add(welcomeText);

        // Unlike the other state panels, this message is aligned to the top with an 18-pixel
        // margin, so it sits near the header rather than in the middle of the area.
        var emptyConversations = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 18, 0, 18)
        };
        BindPath(emptyConversations, Visual.IsVisibleProperty, "IsSessionGroupConversationEmptyVisible");
        Translate(emptyConversations, TextBlock.TextProperty, "这个分组里还没有会话");
        BindResource(emptyConversations, TextBlock.FontSizeProperty, "AppFontSize12");
        BindResource(emptyConversations, TextBlock.ForegroundProperty, "MutedInkBrush");
        area.Children.Add(emptyConversations);

        var emptyList = new StackPanel
        {
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 230
        };
        BindPath(emptyList, Visual.IsVisibleProperty, "IsSessionGroupListEmptyVisible");
        area.Children.Add(emptyList);

        var emptyListText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        BindPath(emptyListText, TextBlock.TextProperty, "SessionGroupStatusText");
        BindResource(emptyListText, TextBlock.FontSizeProperty, "AppFontSize12");
        BindResource(emptyListText, TextBlock.LineHeightProperty, "AppLineHeight18");
        BindResource(emptyListText, TextBlock.ForegroundProperty, "MutedInkBrush");
        emptyList.Children.Add(emptyListText);

        return area;
    }

    /// <summary>
    /// The overlay spans both root columns and dims everything behind the centred card while the
    /// dialog-open flag is true.
    /// </summary>
    private Control BuildDialogOverlay()
    {
        var overlay = new Grid
        {
            Background = new ImmutableSolidColorBrush(0x420F172A),
            ZIndex = 10
        };
        PageMotion.SetIsEnabled(overlay, true);
        Grid.SetColumnSpan(overlay, 2);
        BindPath(overlay, Visual.IsVisibleProperty, "IsSessionGroupDialogOpen");
        // Handles presses that start on the overlay itself and those that bubble up from inside
        // it.
        overlay.AddHandler(PointerPressedEvent, OnSessionGroupDialogOverlayPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var card = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        card.Classes.Add("group-dialog-card");
        // Presses inside the card reach the card's handler before bubbling to the overlay's.
        // Because these handlers are added without `handledEventsToo`, the overlay handler is
        // skipped for any press the card marks handled.
        card.AddHandler(PointerPressedEvent, OnSessionGroupDialogCardPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        overlay.Children.Add(card);

        // There are four auto rows for the header, the input, the hint and the submit button, with
        // 16 pixels between each.
        var cardGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            RowSpacing = 16
        };
        card.Child = cardGrid;

        var dialogHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        cardGrid.Children.Add(dialogHeader);

        var dialogTitles = new StackPanel { Spacing = 4 };
        dialogHeader.Children.Add(dialogTitles);

        var dialogTitle = new TextBlock
        {
            FontWeight = FontWeight.Bold
        };
        BindPath(dialogTitle, TextBlock.TextProperty, "SessionGroupDialogTitle");
        BindResource(dialogTitle, TextBlock.FontSizeProperty, "AppFontSize18");
        BindResource(dialogTitle, TextBlock.LineHeightProperty, "AppLineHeight26");
        BindResource(dialogTitle, TextBlock.ForegroundProperty, "InkBrush");
        dialogTitles.Children.Add(dialogTitle);

        var dialogSubtitle = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        BindPath(dialogSubtitle, TextBlock.TextProperty, "SessionGroupDialogSubtitle");
        BindResource(dialogSubtitle, TextBlock.FontSizeProperty, "AppFontSize12");
        BindResource(dialogSubtitle, TextBlock.LineHeightProperty, "AppLineHeight18");
        BindResource(dialogSubtitle, TextBlock.ForegroundProperty, "MutedInkBrush");
        dialogTitles.Children.Add(dialogSubtitle);

        var closeButton = CreateActionButton();
        Grid.SetColumn(closeButton, 1);
        BindPath(closeButton, Button.CommandProperty, "CloseSessionGroupDialogCommand");
        // Passing `false` leaves the icon's `Fill` unset and its line joins at their default, so
        // only the rounded-cap stroke draws.
        closeButton.Content = CreateButtonIcon("M7 7 L17 17 M17 7 L7 17", 13, 1.8, false);
        dialogHeader.Children.Add(closeButton);

        var inputBorder = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(15),
            Padding = new Thickness(14, 4, 14, 4)
        };
        Grid.SetRow(inputBorder, 1);
        BindResource(inputBorder, Border.BackgroundProperty, "SoftPanelBrush");
        BindResource(inputBorder, Border.BorderBrushProperty, "LineBrush");
        cardGrid.Children.Add(inputBorder);

        // `MaxLength` 32 stops typing beyond 32 characters, the same limit the hint text below
        // states to the user.
        var nameInput = new TextBox
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            MaxLength = 32
        };
        nameInput.Classes.Add("input");
        Translate(nameInput, TextBox.WatermarkProperty, "输入分组名称");
        // A two-way binding with the `PropertyChanged` trigger pushes every keystroke to
        // `SessionGroupDialogName`, rather than waiting for focus to leave the box.
        nameInput.Bind(TextBox.TextProperty, new Binding("SessionGroupDialogName")
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        inputBorder.Child = nameInput;

        var hint = new TextBlock();
        Grid.SetRow(hint, 2);
        Translate(hint, TextBlock.TextProperty, "最多32个字符，同名分组不会重复创建");
        BindResource(hint, TextBlock.FontSizeProperty, "AppFontSize11");
        BindResource(hint, TextBlock.LineHeightProperty, "AppLineHeight16");
        BindResource(hint, TextBlock.ForegroundProperty, "MutedInkBrush");
        cardGrid.Children.Add(hint);

        var submitButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        Grid.SetRow(submitButton, 3);
        submitButton.Classes.Add("group-primary");
        BindPath(submitButton, Button.CommandProperty, "SubmitSessionGroupDialogCommand");
        // The label is a separate `TextBlock` so that the translated text can be bound to its
        // `Text` property.
        var submitText = new TextBlock();
        Translate(submitText, TextBlock.TextProperty, "L0018");
        submitButton.Content = submitText;
        cardGrid.Children.Add(submitButton);

        return overlay;
    }

    /// <summary>
    /// Local values take precedence over style setters, so the `MinHeight` of 30 set here overrides
    /// the `group-action` style's 0. The fixed 30 by 30 size gives a square button whose 10-pixel
    /// corner radius comes from that style.
    /// </summary>
    private static Button CreateActionButton()
    {
        var button = new Button
        {
            Width = 30,
            Height = 30,
            MinHeight = 30
        };
        button.Classes.Add("group-action");
        return button;
    }

    /// <summary>
    /// Scales the path geometry uniformly into a `size` by `size` box; for example, a size of 14
    /// fits the geometry into 14 by 14 pixels. The stroke is bound to the nearest ancestor
    /// `Button`'s `Foreground`, so the icon follows the hover, pressed and danger colours and their
    /// brush transitions.
    /// </summary>
    private static Path CreateButtonIcon(string data, double size, double strokeThickness, bool roundedOutline)
    {
        var icon = new Path
        {
            Data = Geometry.Parse(data),
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            StrokeThickness = strokeThickness,
            StrokeLineCap = PenLineCap.Round
        };
        // When this is false, `Fill` stays unset and joins keep their default, so the icon draws
        // only its stroke with round caps.
        if (roundedOutline)
        {
            icon.StrokeJoin = PenLineJoin.Round;
            icon.Fill = Brushes.Transparent;
        }

        icon.Bind(Shape.StrokeProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Button)
            }
        });
        return icon;
    }

    /// <summary>
    /// A dynamic resource reference is re-resolved whenever the resource for that key changes, so
    /// brushes and font sizes follow resource swaps at runtime. The same helper feeds both the
    /// style setters and `BindResource`.
    /// </summary>
    private static DynamicResourceExtension Resource(string key) => new DynamicResourceExtension(key);

    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target.Bind(property, Resource(key));

    /// <summary>
    /// A `Binding` with only a path and no explicit source resolves against the target's
    /// DataContext, which is inherited from this view.
    /// </summary>
    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path) =>
        target.Bind(property, new Binding(path));

    /// <summary>
    /// Applies localized text under the given key, either as a live binding or as a one-off value.
    /// </summary>
    private static void Translate(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The extension is evaluated outside XAML loading, so it receives a provider that returns
        // no service for any type requested.
        var value = new TrExtension { Key = key }.ProvideValue(NoServices.Instance);
        // When the extension yields an `IBinding`, the target is bound so that the text can update
        // later. Any other result is stored once as a fixed value.
        if (value is IBinding binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }

    /// <summary>
    /// Service provider that answers `null` for every requested type; one shared instance is enough
    /// because it holds no state.
    /// </summary>
    private sealed class NoServices : IServiceProvider
    {
        public static readonly NoServices Instance = new NoServices();

        public object? GetService(Type serviceType) => null;
    }
}
