/*
 * Exposes the red packet viewer's claim list, commands and state flags to bindings. Each flag
 * setter notifies through SetProperty and, only when the value actually changes, calls
 * RefreshRedPacketViewerState so the dependent viewer state is updated.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Threading;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Infrastructure.Wallet;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel
{
    public ObservableCollection<RedPacketClaimItemViewModel> RedPacketClaimItems { get; }
        = new();

    public RelayCommand CloseRedPacketCoverCommand { get; private set; } = null!;

    public RelayCommand CloseRedPacketClaimsCommand { get; private set; } = null!;

    public AsyncRelayCommand OpenRedPacketClaimCommand { get; private set; } = null!;

    public AsyncRelayCommand LoadMoreRedPacketClaimsCommand { get; private set; } = null!;

    public bool IsRedPacketCoverVisible
    {
        get => _isRedPacketCoverVisible;
        private set
        {
            if (SetProperty(ref _isRedPacketCoverVisible, value, nameof(IsRedPacketCoverVisible)))
            {
                RefreshRedPacketViewerState();
            }
        }
    }

    public bool IsRedPacketClaimsVisible
    {
        get => _isRedPacketClaimsVisible;
        private set
        {
            if (SetProperty(ref _isRedPacketClaimsVisible, value, nameof(IsRedPacketClaimsVisible)))
            {
                RefreshRedPacketViewerState();
            }
        }
    }

    /// <summary>
    /// True while either the cover or the claims panel is shown; it has no setter, so it changes
    /// only through those two flags.
    /// </summary>
    public bool IsRedPacketViewerOverlayVisible => IsRedPacketCoverVisible || IsRedPacketClaimsVisible;

    public bool IsRedPacketViewerLoading
    {
        get => _isRedPacketViewerLoading;
        private set
        {
            if (SetProperty(ref _isRedPacketViewerLoading, value, nameof(IsRedPacketViewerLoading)))
            {
                RefreshRedPacketViewerState();
            }
        }
    }

    /// <summary>
    /// Setting the same value again makes SetProperty return false, so no refresh runs.
    /// </summary>
    public bool IsRedPacketClaiming
    {
        get => _isRedPacketClaiming;
        private set
        {
            if (SetProperty(ref _isRedPacketClaiming, value, nameof(IsRedPacketClaiming)))
            {
                RefreshRedPacketViewerState();
            }
        }
    }
}
