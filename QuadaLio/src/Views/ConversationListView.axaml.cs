/*
 * Implements the code-behind for the conversation list: loading conversations, paging, a
 * jump-to-top button, a spinning refresh icon, a floating per-conversation context menu, and
 * dropping local files onto a conversation. The constructor builds the layout, creates two
 * dispatcher timers and wires list events. OnLoaded then finds the list's ScrollViewer, and
 * OnDataContextChanged binds to the ShellViewModel that receives every user action. Context-menu
 * state is kept in two flags, a pointer-suppression deadline and one highlighted item, so that a
 * left press near a menu open or close only dismisses the menu. Drag feedback highlights one item
 * at a time, and a watchdog timer clears that highlight when drag events stop arriving.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Avalonia.Threading;
using Avalonia.Media;
using QuadaLio.ViewModels;
using QuadaLio.Controls;

namespace QuadaLio.Views
{
    public partial class ConversationListView : UserControl
    {
        /// <summary>
        /// Scroll offset in pixels that must be exceeded before the jump-to-top button appears.
        /// </summary>
        private const double ConversationJumpTopThreshold = 120;
        /// <summary>
        /// Icon path geometries are parsed once and shared by every instance; pin and bell are
        /// internal so other types in the assembly can use them too.
        /// </summary>
        internal static readonly Geometry PinIcon = Geometry.Parse("M7 3 H17 L15.4 10.2 L18 13.2 V15 H13.1 V21 H10.9 V15 H6 V13.2 L8.6 10.2 Z");
        internal static readonly Geometry BellIcon = Geometry.Parse("M5 10 C5 7.8 6.2 6 8 5.3 V4.6 C8 3.7 8.7 3 9.6 3 C10.5 3 11.2 3.7 11.2 4.6 V5.3 C13 6 14.2 7.8 14.2 10 V12.5 L16 14.3 H3.2 L5 12.5 V10 Z M7.4 16 C7.8 16.9 8.6 17.5 9.6 17.5 C10.6 17.5 11.4 16.9 11.8 16");
        private static readonly Geometry FolderIcon = Geometry.Parse("M4 7.5 C4 6.7 4.7 6 5.5 6 H10 L12 8 H18.5 C19.3 8 20 8.7 20 9.5 V17.5 C20 18.3 19.3 19 18.5 19 H5.5 C4.7 19 4 18.3 4 17.5 V7.5 Z");
        private static readonly Geometry CheckIcon = Geometry.Parse("M5 12.5 L9.5 17 L19 7");
        private static readonly Geometry DeleteIcon = Geometry.Parse("M7 6 H17 M9 6 V4 H15 V6 M8 9 V19 M12 9 V19 M16 9 V19 M6 6 L7 21 H17 L18 6");
        /// <summary>
        /// Drives the refresh icon rotation while the view model reports IsConversationLoading.
        /// </summary>
        private readonly DispatcherTimer _refreshRotationTimer;
        /// <summary>
        /// Polls drop-highlight state so that a drag which leaves without a DragLeave or Drop does
        /// not leave an item highlighted.
        /// </summary>
        private readonly DispatcherTimer _conversationDropWatchdogTimer;
        /// <summary>
        /// The one transform assigned to the refresh icon; rotating means changing its Angle, not
        /// replacing it.
        /// </summary>
        private readonly RotateTransform _refreshIconRotateTransform = new();
        private ScrollViewer? _conversationScrollViewer;
        private double _refreshIconAngle;
        private ShellViewModel? _viewModel;
        /// <summary>
        /// Re-entrancy guard so that scroll events fired during an await start no second page load.
        /// </summary>
        private bool _isPagingFromScroll;
        private DateTimeOffset _lastConversationContextMenuOpenedAt;
        /// <summary>
        /// Until this time, left presses on the list only dismiss the context menu and are marked
        /// handled.
        /// </summary>
        private DateTimeOffset _suppressConversationListPointerUntil;
        /// <summary>
        /// The item currently flagged IsContextMenuTarget; at most one item carries the flag
        /// through this field.
        /// </summary>
        private ConversationItemViewModel? _contextMenuConversation;
        /// <summary>
        /// The item currently flagged IsDragDropTarget, kept so the flag can be cleared when the
        /// pointer moves to another item.
        /// </summary>
        private ConversationItemViewModel? _dragDropConversation;
        private bool _isConversationContextMenuOpen;
        /// <summary>
        /// Set for the span between starting to show a menu and finishing, which includes the await
        /// for group choices.
        /// </summary>
        private bool _isConversationContextMenuOpening;
        private bool _isConversationDropActive;
        /// <summary>
        /// Time of the last drag feedback; the watchdog compares it against a 900 ms limit.
        /// </summary>
        private DateTimeOffset _lastConversationDropFeedbackAt;

        public ConversationListView()
        {
            // A 16 ms tick is about 60 frames per second for the spinner.
            _refreshRotationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _refreshRotationTimer.Tick += OnRefreshRotationTick;
            _conversationDropWatchdogTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _conversationDropWatchdogTimer.Tick += OnConversationDropWatchdogTimerTick;
            // The layout is built in code; the named controls are then looked up from its name scope.
            PopulateLayout(new RootObjectServiceProvider(this), this);
            InitializeComponent(loadXaml: false);
            // The transform is attached only if a control named RefreshIcon exists; otherwise
            // rotation still updates the transform but nothing shows it.
            if (this.FindControl<Control>("RefreshIcon") is { } refreshIcon)
            {
                refreshIcon.RenderTransform = _refreshIconRotateTransform;
            }
            ConversationContextMenuHost.MenuClosed += OnConversationContextMenuClosed;
            // Registered for the tunnel phase, so this handler sees a press before handlers on the
            // items inside the list.
            ConversationListBox.AddHandler(PointerPressedEvent, OnConversationListPreviewPointerPressed, RoutingStrategies.Tunnel);
            // Without AllowDrop the list raises none of the drag events registered below.
            DragDrop.SetAllowDrop(ConversationListBox, true);
            ConversationListBox.AddHandler(DragDrop.DragEnterEvent, OnConversationListDragEnter);
            ConversationListBox.AddHandler(DragDrop.DragOverEvent, OnConversationListDragOver);
            ConversationListBox.AddHandler(DragDrop.DragLeaveEvent, OnConversationListDragLeave);
            ConversationListBox.AddHandler(DragDrop.DropEvent, OnConversationListDrop);
            // Loaded, not the constructor, is where the list template exists and its ScrollViewer
            // can be found.
            Loaded += OnLoaded;
            DataContextChanged += OnDataContextChanged;
            DetachedFromVisualTree += OnViewDetachedFromVisualTree;
        }

        /// <summary>
        /// Minimal service provider for PopulateLayout that answers only IRootObjectProvider, with
        /// this view as both root objects; any other service request gets null.
        /// </summary>
        private sealed class RootObjectServiceProvider(object root) : IServiceProvider, Avalonia.Markup.Xaml.IRootObjectProvider
        {
            public object RootObject => root;
            public object IntermediateRootObject => root;
            public object? GetService(Type serviceType) => serviceType == typeof(Avalonia.Markup.Xaml.IRootObjectProvider) ? this : null;
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // Takes the first ScrollViewer in the list's visual tree, which exists only after the
            // template is applied.
            var scrollViewer = ConversationListBox.GetVisualDescendants()
                .OfType<ScrollViewer>()
                .FirstOrDefault();
            // A repeated Loaded with the same ScrollViewer returns early, which avoids subscribing
            // ScrollChanged twice.
            if (ReferenceEquals(scrollViewer, _conversationScrollViewer))
            {
                return;
            }
            DetachScrollViewer();
            _conversationScrollViewer = scrollViewer;
            if (_conversationScrollViewer is not null)
            {
                _conversationScrollViewer.ScrollChanged += OnConversationScrollChanged;
            }
            UpdateConversationJumpTopButton();
        }

        /// <summary>
        /// Loads another page when the user scrolls within 96 pixels of the bottom, using search
        /// paging while a search is active.
        /// </summary>
        private async void OnConversationScrollChanged(object? sender, ScrollChangedEventArgs e)
        {
            if (sender is not ScrollViewer scrollViewer || DataContext is not ShellViewModel viewModel)
            {
                return;
            }

            UpdateConversationJumpTopButton(scrollViewer);
            // Remaining distance to the bottom is Extent minus Viewport minus Offset; with extent
            // 2000, viewport 600 and offset 1310 it is 90, so a page loads, while offset 1300
            // gives 100 and returns.
            if (scrollViewer.Extent.Height - scrollViewer.Viewport.Height - scrollViewer.Offset.Y > 96)
            {
                return;
            }
            if (_isPagingFromScroll)
            {
                return;
            }

            try
            {
                // The flag is set before the await and cleared in finally, so a failed load still
                // allows later paging.
                _isPagingFromScroll = true;
                if (viewModel.IsConversationSearchActive)
                {
                    await viewModel.LoadMoreConversationSearchAsync();
                }
                else
                {
                    await viewModel.LoadMoreConversationsAsync();
                }
            }
            finally
            {
                _isPagingFromScroll = false;
            }
        }

        private void OnConversationJumpTopClicked(object? sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_conversationScrollViewer is null)
            {
                return;
            }
            // Only the vertical offset is reset; the horizontal offset is kept.
            _conversationScrollViewer.Offset = new Avalonia.Vector(
                _conversationScrollViewer.Offset.X,
                0);
            // Refreshed at once rather than waiting for the resulting scroll event.
            UpdateConversationJumpTopButton(_conversationScrollViewer);
        }

        private void UpdateConversationJumpTopButton(ScrollViewer? scrollViewer = null)
        {
            scrollViewer ??= _conversationScrollViewer;
            if (ConversationJumpTopButton is null)
            {
                return;
            }
            // Visible only when there is a scroll viewer, it is scrolled more than 120 pixels, and
            // the content is taller than the viewport.
            ConversationJumpTopButton.IsVisible = scrollViewer is not null
                && scrollViewer.Offset.Y > ConversationJumpTopThreshold
                && scrollViewer.Extent.Height > scrollViewer.Viewport.Height;
        }

        private void DetachScrollViewer()
        {
            if (_conversationScrollViewer is not null)
            {
                _conversationScrollViewer.ScrollChanged -= OnConversationScrollChanged;
                _conversationScrollViewer = null;
            }
            UpdateConversationJumpTopButton();
        }

        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            // Unsubscribing the old view model first stops its property changes from driving this
            // view's spinner.
            DetachViewModel();
            _viewModel = DataContext as ShellViewModel;
            if (_viewModel is not null)
            {
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            }
            // Brings the spinner in line with the new view model; a null or non-shell DataContext
            // stops it.
            UpdateRefreshAnimation();
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ShellViewModel.IsConversationLoading))
            {
                UpdateRefreshAnimation();
            }
        }

        private void OnRefreshRotationTick(object? sender, EventArgs e)
        {
            // Adds 7.5 degrees per tick, so one turn takes 48 ticks (about 768 ms at 16 ms), and
            // the modulo keeps the angle in 0 to 360.
            _refreshIconAngle = (_refreshIconAngle + 7.5) % 360;
            _refreshIconRotateTransform.Angle = _refreshIconAngle;
        }

        private void UpdateRefreshAnimation()
        {
            if (_viewModel?.IsConversationLoading == true)
            {
                // Checking IsEnabled keeps repeated loading notifications from restarting the
                // timer.
                if (!_refreshRotationTimer.IsEnabled)
                {
                    _refreshRotationTimer.Start();
                }
                return;
            }

            // When loading stops, the icon snaps back to 0 degrees instead of keeping a partial
            // rotation.
            _refreshRotationTimer.Stop();
            _refreshIconAngle = 0;
            _refreshIconRotateTransform.Angle = 0;
        }

        private void DetachViewModel()
        {
            if (_viewModel is not null)
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _viewModel = null;
            }
        }

        /// <summary>
        /// Opens the pressed conversation; the item's DataContext identifies which one.
        /// </summary>
        private async void OnConversationItemPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (DataContext is not ShellViewModel viewModel ||
                sender is not Control control ||
                control.DataContext is not ConversationItemViewModel conversation)
            {
                return;
            }

            // Right-button presses are left to the context-menu path and do not load the
            // conversation.
            if (e.GetCurrentPoint(control).Properties.IsRightButtonPressed)
            {
                return;
            }

            await viewModel.LoadConversationAsync(conversation);
        }

        private async void OnConversationItemContextRequested(object? sender, ContextRequestedEventArgs e)
        {
            if (DataContext is not ShellViewModel ||
                sender is not Control control ||
                control.DataContext is not ConversationItemViewModel conversation)
            {
                return;
            }
            // System notices get no menu: any open menu is hidden, state reset, and the request
            // marked handled so nothing else opens one.
            if (conversation.IsSystemNotice)
            {
                ConversationContextMenuHost.Hide();
                _isConversationContextMenuOpen = false;
                _isConversationContextMenuOpening = false;
                ClearConversationContextTarget();
                e.Handled = true;
                return;
            }

            // Without a pointer position (for example a keyboard request) the menu is placed 12
            // pixels inside the item's right edge, 4 pixels below it; with right 300 and menu
            // width 180, x is 108.
            var menuPoint = e.TryGetPosition(this, out var position)
                ? position
                : new Point(control.Bounds.Right - ConversationContextMenuHost.Bounds.Width - 12, control.Bounds.Bottom + 4);
            await ShowConversationContextMenuAsync(conversation, menuPoint);
            e.Handled = true;
        }

        /// <summary>
        /// List-level fallback for context requests whose source has no conversation DataContext,
        /// or that come from the list itself.
        /// </summary>
        private async void OnConversationListContextRequested(object? sender, ContextRequestedEventArgs e)
        {
            if (e.Source is Control sourceControl &&
                sourceControl.DataContext is ConversationItemViewModel conversation)
            {
                if (conversation.IsSystemNotice)
                {
                    ConversationContextMenuHost.Hide();
                    _isConversationContextMenuOpen = false;
                    _isConversationContextMenuOpening = false;
                    ClearConversationContextTarget();
                    e.Handled = true;
                    return;
                }
                // The fallback here uses the list's bounds instead of an item's, because no item
                // control is at hand.
                var menuPoint = e.TryGetPosition(this, out var position)
                    ? position
                    : new Point(ConversationListBox.Bounds.Right - ConversationContextMenuHost.Bounds.Width - 12, ConversationListBox.Bounds.Bottom + 4);
                await ShowConversationContextMenuAsync(conversation, menuPoint);
                e.Handled = true;
                return;
            }

            // Otherwise the conversation is found by its position in list coordinates, and the
            // point is translated to this view for placement, keeping the list point if
            // translation returns null.
            if (e.TryGetPosition(ConversationListBox, out var point) &&
                TryResolveConversationAtPointerPoint(point, out var resolvedConversation) &&
                !resolvedConversation.IsSystemNotice)
            {
                await ShowConversationContextMenuAsync(resolvedConversation, ConversationListBox.TranslatePoint(point, this) ?? point);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Shows the floating menu for one conversation at a point in this view's coordinates; the
        /// menu items call the view model directly.
        /// </summary>
        private async Task ShowConversationContextMenuAsync(ConversationItemViewModel conversation, Point menuPoint)
        {
            if ((DataContext as ShellViewModel) is not { } viewModel)
            {
                return;
            }
            if (conversation.IsSystemNotice)
            {
                ConversationContextMenuHost.Hide();
                _isConversationContextMenuOpen = false;
                _isConversationContextMenuOpening = false;
                ClearConversationContextTarget();
                return;
            }
            _lastConversationContextMenuOpenedAt = DateTimeOffset.UtcNow;
            // Any previous menu is hidden and the new target highlighted before the possible
            // await, so an old menu is not left up while group choices load.
            ConversationContextMenuHost.Hide();
            SetConversationContextTarget(conversation);
            // Marks the open as in progress so that a left press during the await is treated as a
            // dismissal.
            _isConversationContextMenuOpening = true;
            try
            {
                // Conversations with ChatType 3 get only pin and mute items and skip the
                // group-choice lookup.
                if (conversation.ChatType == 3)
                {
                    ConversationContextMenuHost.ShowAt(
                        menuPoint,
                        new[]
                        {
                            new FloatingContextMenuItem(
                                conversation.IsPinned ? "取消置顶" : "置顶会话",
                                PinIcon,
                                () => { _ = viewModel.ToggleConversationPinnedAsync(conversation); }),
                            new FloatingContextMenuItem(
                                conversation.IsMuted ? "取消免打扰" : "消息免打扰",
                                BellIcon,
                                () => { _ = viewModel.ToggleConversationMutedAsync(conversation); })
                        });
                    _isConversationContextMenuOpen = true;
                    return;
                }
                // Group choices come from the view model each time the menu opens, so the check
                // mark reflects the current grouping.
                var groupChoices = await viewModel.GetConversationGroupChoicesAsync(conversation);
                var menuItems = BuildConversationContextMenuItems(viewModel, conversation, groupChoices);
                ConversationContextMenuHost.ShowAt(menuPoint, menuItems);
                _isConversationContextMenuOpen = true;
            }
            finally
            {
                // Cleared in finally so a failed group lookup does not leave the opening flag set.
                _isConversationContextMenuOpening = false;
            }
        }

        /// <summary>
        /// Builds pin, mute, a group submenu and delete, in that order; pin and mute labels depend
        /// on the conversation's current state.
        /// </summary>
        private static IReadOnlyList<FloatingContextMenuItem> BuildConversationContextMenuItems(
            ShellViewModel viewModel,
            ConversationItemViewModel conversation,
            IReadOnlyList<ConversationGroupChoiceViewModel> groupChoices)
        {
            var groupMenuItems = new List<FloatingContextMenuItem>();
            foreach (var choice in groupChoices)
            {
                groupMenuItems.Add(new FloatingContextMenuItem(
                    choice.Name,
                    choice.IsCurrent ? CheckIcon : FolderIcon,
                    () => { _ = viewModel.MoveConversationToSessionGroupAsync(conversation, choice.GroupId); }));
            }
            // With no groups, the submenu holds a single placeholder whose action does nothing, so
            // it is never empty.
            if (groupMenuItems.Count == 0)
            {
                groupMenuItems.Add(new FloatingContextMenuItem("暂无分组", FolderIcon, () => { }));
            }

            return
            [
                new FloatingContextMenuItem(
                    conversation.IsPinned ? "取消置顶" : "置顶会话",
                    PinIcon,
                    () => { _ = viewModel.ToggleConversationPinnedAsync(conversation); }),
                new FloatingContextMenuItem(
                    conversation.IsMuted ? "取消免打扰" : "消息免打扰",
                    BellIcon,
                    () => { _ = viewModel.ToggleConversationMutedAsync(conversation); }),
                new FloatingContextMenuItem("会话分组", FolderIcon, (IReadOnlyList<FloatingContextMenuItem>)groupMenuItems),
                new FloatingContextMenuItem("删除会话", DeleteIcon, () => viewModel.RequestDeleteConversation(conversation))
            ];
        }

        /// <summary>
        /// Moves the highlight to this conversation; the same conversation is only re-flagged,
        /// while a different one clears the previous highlight first.
        /// </summary>
        private void SetConversationContextTarget(ConversationItemViewModel conversation)
        {
            if (ReferenceEquals(_contextMenuConversation, conversation))
            {
                conversation.IsContextMenuTarget = true;
                return;
            }

            ClearConversationContextTarget();
            _contextMenuConversation = conversation;
            conversation.IsContextMenuTarget = true;
        }

        private void OnConversationContextMenuClosed(object? sender, EventArgs e)
        {
            _isConversationContextMenuOpen = false;
            _isConversationContextMenuOpening = false;
            // Opens a 220 ms window in which a left press on the list only dismisses, so the click
            // that closed the menu does not also act on an item.
            _suppressConversationListPointerUntil = DateTimeOffset.UtcNow.AddMilliseconds(220);
            ClearConversationContextTarget();
        }

        /// <summary>
        /// Left presses that arrive while a menu is open, opening, or inside the suppression window
        /// close the menu and are swallowed; other presses pass through.
        /// </summary>
        private void OnConversationListPreviewPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            var point = e.GetCurrentPoint(ConversationListBox);
            var pointerUpdateKind = point.Properties.PointerUpdateKind;
            // Checks both the pressed state and the update kind, so the initial left-button press
            // is counted whichever one reports it.
            var isPrimaryInteraction = point.Properties.IsLeftButtonPressed ||
                                       pointerUpdateKind == PointerUpdateKind.LeftButtonPressed;
            if (!isPrimaryInteraction)
            {
                return;
            }

            var shouldDismissContextMenu = _isConversationContextMenuOpen ||
                                           _isConversationContextMenuOpening ||
                                           DateTimeOffset.UtcNow <= _suppressConversationListPointerUntil;
            if (!shouldDismissContextMenu)
            {
                return;
            }

            ConversationContextMenuHost.Hide();
            _isConversationContextMenuOpen = false;
            _isConversationContextMenuOpening = false;
            // A shorter 160 ms window covers the closing event and any press that follows at once.
            _suppressConversationListPointerUntil = DateTimeOffset.UtcNow.AddMilliseconds(160);
            ClearConversationContextTarget();
            // Handled in the tunnel phase, so handlers that skip handled events do not treat this
            // press as a selection.
            e.Handled = true;
        }

        private void OnConversationListDragEnter(object? sender, DragEventArgs e)
        {
            HandleConversationListDragFeedback(e);
        }

        private void OnConversationListDragOver(object? sender, DragEventArgs e)
        {
            HandleConversationListDragFeedback(e);
        }

        private void OnConversationListDragLeave(object? sender, DragEventArgs e)
        {
            // DragLeave can fire while the pointer is still over the list (for example when moving
            // between children), so the highlight is cleared only if no files are dragged or the
            // point lies outside the list.
            if (!TryGetDraggedFilePaths(e, out _) ||
                !IsPointInside(ConversationListBox, e.GetPosition(ConversationListBox)))
            {
                ClearConversationDropTarget();
            }
        }

        private async void OnConversationListDrop(object? sender, DragEventArgs e)
        {
            // Both the target and the file list are read before the highlight is cleared.
            var hasConversationDropTarget = TryResolveConversationAtPoint(e, out var conversation);
            var hasDraggedFilePaths = TryGetDraggedFilePaths(e, out var filePaths);
            ClearConversationDropTarget();
            // A drop without a conversation or without existing local files is refused with no
            // effect.
            if (!hasConversationDropTarget || !hasDraggedFilePaths)
            {
                e.DragEffects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            e.DragEffects = DragDropEffects.Copy;
            e.Handled = true;
            if (DataContext is ShellViewModel viewModel)
            {
                await viewModel.RequestSendDroppedMediaToConversationAsync(conversation, filePaths);
            }
        }

        /// <summary>
        /// Shared by DragEnter and DragOver: accepts a copy and highlights the item under the
        /// pointer only if both files and a conversation are found.
        /// </summary>
        private void HandleConversationListDragFeedback(DragEventArgs e)
        {
            if (!TryGetDraggedFilePaths(e, out _) ||
                !TryResolveConversationAtPoint(e, out var conversation))
            {
                e.DragEffects = DragDropEffects.None;
                ClearConversationDropTarget();
                e.Handled = true;
                return;
            }

            e.DragEffects = DragDropEffects.Copy;
            SetConversationDropTarget(conversation);
            e.Handled = true;
        }

        private void SetConversationDropTarget(ConversationItemViewModel conversation)
        {
            _isConversationDropActive = true;
            // Each feedback event refreshes the timestamp that the watchdog measures.
            _lastConversationDropFeedbackAt = DateTimeOffset.UtcNow;
            if (!_conversationDropWatchdogTimer.IsEnabled)
            {
                _conversationDropWatchdogTimer.Start();
            }

            if (ReferenceEquals(_dragDropConversation, conversation))
            {
                conversation.IsDragDropTarget = true;
                return;
            }

            // Passes false so that moving to another item does not stop the watchdog.
            ClearConversationDropTarget(false);
            _dragDropConversation = conversation;
            conversation.IsDragDropTarget = true;
        }

        /// <summary>
        /// Removes the drop highlight and marks drop as inactive; by default it also stops the
        /// watchdog.
        /// </summary>
        private void ClearConversationDropTarget(bool stopWatchdog = true)
        {
            if (_dragDropConversation is not null)
            {
                _dragDropConversation.IsDragDropTarget = false;
                _dragDropConversation = null;
            }

            _isConversationDropActive = false;
            if (stopWatchdog)
            {
                _conversationDropWatchdogTimer.Stop();
            }
        }

        /// <summary>
        /// Runs every 250 ms; with the last feedback at 0 ms, the tick near 1000 ms is the first to
        /// see more than 900 ms and clears the highlight.
        /// </summary>
        private void OnConversationDropWatchdogTimerTick(object? sender, EventArgs e)
        {
            // The timer stops itself once drop is no longer active.
            if (!_isConversationDropActive)
            {
                _conversationDropWatchdogTimer.Stop();
                return;
            }

            if (DateTimeOffset.UtcNow - _lastConversationDropFeedbackAt > TimeSpan.FromMilliseconds(900))
            {
                ClearConversationDropTarget();
            }
        }

        /// <summary>
        /// Resolves the conversation under a drag, first through the event source's ancestors, then
        /// by hit-testing item containers.
        /// </summary>
        private bool TryResolveConversationAtPoint(DragEventArgs e, out ConversationItemViewModel conversation)
        {
            if (TryResolveConversationFromSource(e.Source, out conversation))
            {
                return true;
            }

            // Each container is tested with the drag position in its own coordinates; the first
            // one that contains it wins.
            foreach (var itemContainer in ConversationListBox.GetVisualDescendants().OfType<ListBoxItem>())
            {
                if (itemContainer.DataContext is not ConversationItemViewModel candidate)
                {
                    continue;
                }
                // Only containers that exist in the visual tree are checked.
                if (!IsPointInside(itemContainer, e.GetPosition(itemContainer)))
                {
                    continue;
                }

                conversation = candidate;
                return true;
            }

            conversation = null!;
            return false;
        }

        /// <summary>
        /// The control's size placed at the origin, so the point must be in that control's own
        /// coordinates.
        /// </summary>
        private static bool IsPointInside(Control control, Point point)
        {
            return new Avalonia.Rect(control.Bounds.Size).Contains(point);
        }

        /// <summary>
        /// Collects local paths of dragged files that still exist on disk; non-local items, blank
        /// paths and missing files are skipped, and an empty result returns false.
        /// </summary>
        private static bool TryGetDraggedFilePaths(DragEventArgs e, out IReadOnlyList<string> filePaths)
        {
            var paths = new List<string>();
            var files = e.DataTransfer.TryGetFiles();
            if (files is not null)
            {
                foreach (var file in files)
                {
                    var path = file.TryGetLocalPath();
                    if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    {
                        paths.Add(path);
                    }
                }
            }

            filePaths = paths;
            return paths.Count > 0;
        }

        private void ClearConversationContextTarget()
        {
            if (_contextMenuConversation is null)
            {
                return;
            }

            _contextMenuConversation.IsContextMenuTarget = false;
            _contextMenuConversation = null;
        }

        private static bool TryResolveConversationFromSource(object? source, out ConversationItemViewModel conversation)
        {
            conversation = null!;
            if (source is Control sourceControl && sourceControl.DataContext is ConversationItemViewModel sourceConversation)
            {
                conversation = sourceConversation;
                return true;
            }

            if (source is not Visual visual)
            {
                return false;
            }

            // Walks up from the nearest Control, itself included, to the first one whose
            // DataContext is a conversation.
            Control? current = visual.FindAncestorOfType<Control>(includeSelf: true);
            while (current is not null)
            {
                if (current.DataContext is ConversationItemViewModel currentConversation)
                {
                    conversation = currentConversation;
                    return true;
                }
                current = current.FindAncestorOfType<Control>();
            }

            return false;
        }

        /// <summary>
        /// Undoes the constructor and OnLoaded wiring and clears both highlights, so stopped timers
        /// and handlers do not act on a detached view.
        /// </summary>
        private void OnViewDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            ConversationContextMenuHost.MenuClosed -= OnConversationContextMenuClosed;
            ClearConversationContextTarget();
            ClearConversationDropTarget();
            DetachScrollViewer();
            DetachViewModel();
            _refreshRotationTimer.Stop();
            _conversationDropWatchdogTimer.Stop();
        }
    }
}
