/*
 * Code-behind for the shell view. It follows the bound ShellViewModel's property changes to move
 * keyboard focus into each dialog's first text box as the dialog opens, and to spin the
 * endpoint-switch icon while an endpoint switch is running. Pointer handlers on dialog backdrops
 * close the matching dialog, and presses on dialog surfaces are marked handled. A fast run of left
 * presses on a status element opens a support debug dialog through the app host view model.
 * Leaving the visual tree stops the animation, clears the click run and drops the view-model
 * subscription.
 */
using System;
using System.ComponentModel;
using QuadaLio.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using QuadaLio.Media;

namespace QuadaLio.Views;

public partial class ShellView : UserControl
{
    /// <summary>
    /// A click run counts only if all presses land within 4 seconds of its first press and each
    /// comes within 750 ms of the one before. For example, eight presses 500 ms apart end at 3.5 s
    /// and open the dialog.
    /// </summary>
    private static readonly TimeSpan HiddenSupportDebugSequenceTimeout = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan HiddenSupportDebugClickGap = TimeSpan.FromMilliseconds(750);
    private const int HiddenSupportDebugClickCount = 8;
    /// <summary>
    /// A single transform instance stays on the icon, and the timer only changes its Angle.
    /// </summary>
    private readonly RotateTransform _switchEndpointIconRotateTransform = new();
    private DispatcherTimer? _switchEndpointIconTimer;
    /// <summary>
    /// Degrees, kept in the range 0 to 351 by steps of 9.
    /// </summary>
    private double _switchEndpointIconAngle;
    private ShellViewModel? _viewModel;
    private int _hiddenSupportDebugClicks;
    private DateTimeOffset _hiddenSupportDebugSequenceStartedAt;
    private DateTimeOffset _hiddenSupportDebugLastClickAt;

    public ShellView()
    {
        InitializeComponent();
        // Relative 0.5, 0.5 makes the icon spin about its own center and not its top-left corner.
        SwitchEndpointIcon.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
        SwitchEndpointIcon.RenderTransform = _switchEndpointIconRotateTransform;
        DataContextChanged += OnDataContextChanged;
        DetachedFromVisualTree += (_, _) =>
        {
            StopSwitchEndpointIconAnimation();
            ResetHiddenSupportDebugClickSequence();
            DetachViewModel();
        };
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unsubscribing from the old view model first keeps exactly one subscription, even when
        // the new DataContext is the same object or isn't a ShellViewModel.
        DetachViewModel();
        _viewModel = DataContext as ShellViewModel;
        if (_viewModel != null)
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    /// <summary>
    /// Previous open state of the reset-pay-password dialog, used to spot the closed-to-open
    /// transition.
    /// </summary>
    private bool _walletResetPayPasswordDialogWasOpen;

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Each dialog check reacts only when its flag reads true, so a dialog closing never moves
        // focus.
        if (e.PropertyName == nameof(ShellViewModel.IsAddFriendDialogOpen) && _viewModel?.IsAddFriendDialogOpen == true)
            FocusDialogTextBox(AddFriendSearchBox);
        if (e.PropertyName == nameof(ShellViewModel.IsFriendGreetingDialogOpen) && _viewModel?.IsFriendGreetingDialogOpen == true)
            FocusDialogTextBox(FriendApplyMessageBox);
        if (e.PropertyName == nameof(ShellViewModel.IsCreateGroupDialogOpen) && _viewModel?.IsCreateGroupDialogOpen == true)
            FocusDialogTextBox(CreateGroupNameBox);
        if (e.PropertyName == nameof(ShellViewModel.IsChangeLoginPasswordDialogOpen) && _viewModel?.IsChangeLoginPasswordDialogOpen == true)
            FocusDialogTextBox(ChangeLoginPasswordOldBox);
        if (e.PropertyName == nameof(ShellViewModel.IsEndpointSettingsOpen) && _viewModel?.IsEndpointSettingsOpen == true)
            FocusDialogTextBox(EndpointDialogUrlBox);
        if (e.PropertyName == nameof(ShellViewModel.IsRedPacketDialogOpen) && _viewModel?.IsRedPacketDialogOpen == true)
            FocusDialogTextBox(RedPacketAmountBox);
        if (e.PropertyName == nameof(ShellViewModel.IsTransferDialogOpen) && _viewModel?.IsTransferDialogOpen == true)
            FocusDialogTextBox(TransferAmountBox);
        if (e.PropertyName == nameof(ShellViewModel.IsWalletResetPayPasswordDialogOpen))
        {
            // Each refresh of the reset form raises its open flag again (every keystroke and
            // countdown tick); only the opening moves focus, so typing stays in the field.
            var opened = _viewModel?.IsWalletResetPayPasswordDialogOpen == true && !_walletResetPayPasswordDialogWasOpen;
            // Updated after `opened` is computed, so the comparison sees the value from the
            // previous notification.
            _walletResetPayPasswordDialogWasOpen = _viewModel?.IsWalletResetPayPasswordDialogOpen == true;
            if (opened)
                FocusDialogTextBox(WalletResetPayPasswordCodeBox);
        }
        if (e.PropertyName == nameof(ShellViewModel.IsSwitchingEndpoint))
            UpdateSwitchEndpointIconAnimation();
    }

    private void UpdateSwitchEndpointIconAnimation()
    {
        if (_viewModel?.IsSwitchingEndpoint == true)
        {
            // The timer is created lazily on the first switch and reused afterwards. At 9 degrees
            // every 16 ms, one full turn takes 40 ticks, about 640 ms.
            _switchEndpointIconTimer ??= new DispatcherTimer(
                TimeSpan.FromMilliseconds(16),
                DispatcherPriority.Render,
                (_, _) =>
                {
                    // The modulo wraps 360 back to 0 so the angle never grows without bound.
                    _switchEndpointIconAngle = (_switchEndpointIconAngle + 9) % 360;
                    _switchEndpointIconRotateTransform.Angle = _switchEndpointIconAngle;
                });
            _switchEndpointIconTimer.Start();
            return;
        }

        // Reached both when switching ends and when no view model is bound.
        StopSwitchEndpointIconAnimation();
    }

    /// <summary>
    /// The timer is stopped but kept for reuse. Resetting the angle leaves the icon upright at
    /// rest, and the next spin starts from 0.
    /// </summary>
    private void StopSwitchEndpointIconAnimation()
    {
        _switchEndpointIconTimer?.Stop();
        _switchEndpointIconAngle = 0;
        _switchEndpointIconRotateTransform.Angle = 0;
    }

    private static void FocusDialogTextBox(TextBox textBox)
    {
        // Posting at Loaded priority lets the open flag's bindings and layout settle first. The
        // guard then skips a box that is still hidden, disabled or not attached to a window.
        Dispatcher.UIThread.Post(() =>
        {
            if (!textBox.IsEffectivelyVisible ||
                !textBox.IsEnabled ||
                TopLevel.GetTopLevel(textBox) is null)
            {
                return;
            }

            textBox.Focus(NavigationMethod.Unspecified);
            // The caret moves to the end of any existing text with nothing selected, so typing
            // appends instead of replacing.
            var end = textBox.Text?.Length ?? 0;
            textBox.SelectionStart = end;
            textBox.SelectionEnd = end;
            textBox.CaretIndex = end;
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Opens the avatar preview only for a left press with a non-blank avatar URL. Otherwise the
    /// event stays unhandled.
    /// </summary>
    private void OnShellTopAvatarPreviewPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control control || DataContext is not ShellViewModel vm ||
            string.IsNullOrWhiteSpace(vm.UserAvatarUrl))
            return;
        var point = e.GetCurrentPoint(control);
        if (!point.Properties.IsLeftButtonPressed)
            return;
        MediaPreviewService.OpenImage(control, vm.UserAvatarUrl);
        e.Handled = true;
    }

    private void OnHiddenSupportDebugStatusPressed(object? sender, PointerPressedEventArgs e)
    {
        // Without a Control sender, the button state is read relative to the view itself.
        if (sender is not Control control)
            control = this;

        var point = e.GetCurrentPoint(control);
        if (!point.Properties.IsLeftButtonPressed)
            return;

        var now = DateTimeOffset.UtcNow;
        // A new run starts on the first press, after the 4-second window, or after a pause longer
        // than 750 ms. For example, presses at 0, 0.5 and 1.4 s leave the count at 1 after the
        // third, because its gap is 900 ms.
        if (_hiddenSupportDebugClicks == 0 ||
            now - _hiddenSupportDebugSequenceStartedAt > HiddenSupportDebugSequenceTimeout ||
            now - _hiddenSupportDebugLastClickAt > HiddenSupportDebugClickGap)
        {
            _hiddenSupportDebugClicks = 1;
            _hiddenSupportDebugSequenceStartedAt = now;
        }
        else
        {
            _hiddenSupportDebugClicks++;
        }

        _hiddenSupportDebugLastClickAt = now;
        if (_hiddenSupportDebugClicks < HiddenSupportDebugClickCount)
            return;

        // The count resets before the dialog opens, so the next press starts a fresh run. If the
        // top level's DataContext isn't an AppHostViewModel, the run is still consumed and the
        // event stays unhandled.
        ResetHiddenSupportDebugClickSequence();
        if (TopLevel.GetTopLevel(this)?.DataContext is AppHostViewModel appHost)
        {
            appHost.OpenSupportDebugDialog();
            e.Handled = true;
        }
    }

    private void ResetHiddenSupportDebugClickSequence()
    {
        _hiddenSupportDebugClicks = 0;
        _hiddenSupportDebugSequenceStartedAt = default;
        _hiddenSupportDebugLastClickAt = default;
    }

    private void OnEndpointNodeSwitchClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The node comes from the clicked control's own DataContext and runs only if the command
        // allows it. The click is marked handled either way.
        if (DataContext is ShellViewModel vm && sender is Control control &&
            control.DataContext is EndpointNodeItemViewModel item &&
            vm.SelectEndpointNodeCommand.CanExecute(item))
            vm.SelectEndpointNodeCommand.Execute(item);
        e.Handled = true;
    }

    /// <summary>
    /// Each backdrop handler below closes its own dialog and marks the press handled, even when no
    /// view model is bound.
    /// </summary>
    private void OnAddFriendOverlayPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (DataContext is ShellViewModel vm)
            vm.CloseAddFriendDialog();
        e.Handled = true;
    }

    private void OnFriendGreetingOverlayPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // This dialog is dismissed by running the cancel-application command and not through a
        // close method.
        if (DataContext is ShellViewModel vm)
            vm.CancelFriendApplicationCommand.Execute(null);
        e.Handled = true;
    }

    private void OnCreateGroupOverlayPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (DataContext is ShellViewModel vm)
            vm.CloseCreateGroupDialog();
        e.Handled = true;
    }

    private void OnChangeLoginPasswordOverlayPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (DataContext is ShellViewModel vm)
            vm.CloseChangeLoginPasswordDialog();
        e.Handled = true;
    }

    private void OnEndpointSettingsOverlayPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (DataContext is ShellViewModel vm)
            vm.CloseEndpointSettingsCommand.Execute(null);
        e.Handled = true;
    }

    private void OnWalletPayPasswordOverlayPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (DataContext is ShellViewModel vm)
            vm.CloseWalletPayPasswordDialog();
        e.Handled = true;
    }

    private void OnWalletResetPayPasswordOverlayPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (DataContext is ShellViewModel vm)
            vm.CloseWalletResetPayPasswordDialog();
        e.Handled = true;
    }

    private void OnRedPacketOverlayPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (DataContext is ShellViewModel vm)
            vm.CloseRedPacketDialog();
        e.Handled = true;
    }

    private void OnTransferOverlayPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (DataContext is ShellViewModel vm)
            vm.CloseTransferDialog();
        e.Handled = true;
    }

    private void OnRedPacketViewerOverlayPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (DataContext is ShellViewModel vm)
            vm.CloseRedPacketViewer();
        e.Handled = true;
    }

    private void OnTransferDetailOverlayPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (DataContext is ShellViewModel vm)
            vm.CloseTransferDetail();
        e.Handled = true;
    }

    /// <summary>
    /// Only one drawer closes per press, and the AI assistant drawer is checked first when both are
    /// visible.
    /// </summary>
    private void OnChatDrawerModalBackdropPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (DataContext is ShellViewModel vm)
        {
            if (vm.IsAIAssistantDrawerVisible)
                vm.CloseAIAssistantDrawerCommand.Execute(null);
            else if (vm.IsPeerDetailOverlayVisible)
                vm.ClosePeerDetailDrawerCommand.Execute(null);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Marking presses on the dialog body handled keeps them from bubbling up to backdrop handlers
    /// that skip handled events, so clicking inside a dialog doesn't close it.
    /// </summary>
    private void OnDialogSurfacePressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        e.Handled = true;
    }

    /// <summary>
    /// Safe to call repeatedly, since it does nothing once the view model has been cleared.
    /// </summary>
    private void DetachViewModel()
    {
        if (_viewModel != null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel = null;
        }
    }
}
