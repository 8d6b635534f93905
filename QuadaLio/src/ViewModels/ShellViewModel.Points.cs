using System.Collections.ObjectModel;

namespace QuadaLio.ViewModels;

/// <summary>
/// Points page state: the loading, signing and converting flags, the month calendar, the recent
/// logs and the page's commands.
/// </summary>
public sealed partial class ShellViewModel
{
    public ObservableCollection<PointsCalendarCellViewModel> PointsCalendarCells { get; } = [];

    public ObservableCollection<PointsRecentLogViewModel> PointsRecentLogs { get; } = [];

    public AsyncRelayCommand RefreshPointsCommand { get; }

    public AsyncRelayCommand PointsSignInCommand { get; }

    public RelayCommand PointsPreviousMonthCommand { get; }

    public RelayCommand PointsNextMonthCommand { get; }

    public RelayCommand OpenPointsConvertDialogCommand { get; }

    public RelayCommand ClosePointsConvertDialogCommand { get; }

    public RelayCommand OpenPointsRecentLogsCommand { get; }

    public AsyncRelayCommand SubmitPointsConvertCommand { get; }

    public bool IsPointsPageVisible => SelectedMenuItem?.Id == "points";

    public bool IsPointsLoading
    {
        get => _isPointsLoading;
        private set
        {
            if (SetProperty(ref _isPointsLoading, value))
            {
                RefreshPointsCommand?.NotifyCanExecuteChanged();
                RefreshPointsVisualState();
            }
        }
    }

    public bool IsPointsSigning
    {
        get => _isPointsSigning;
        private set
        {
            if (SetProperty(ref _isPointsSigning, value))
            {
                RefreshPointsVisualState();
            }
        }
    }

    public bool IsPointsConverting
    {
        get => _isPointsConverting;
        private set
        {
            if (SetProperty(ref _isPointsConverting, value))
            {
                OnPropertyChanged(nameof(CanSubmitPointsConvert));
                OnPropertyChanged(nameof(PointsConvertSubmitText));
                OnPropertyChanged(nameof(IsPointsConvertInputEnabled));
                SubmitPointsConvertCommand?.NotifyCanExecuteChanged();
                ClosePointsConvertDialogCommand?.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsPointsConvertDialogOpen
    {
        get => _isPointsConvertDialogOpen;
        private set
        {
            if (SetProperty(ref _isPointsConvertDialogOpen, value))
            {
                OnPropertyChanged(nameof(CanSubmitPointsConvert));
                SubmitPointsConvertCommand?.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsPointsRecentDetailVisible
    {
        get => _isPointsRecentDetailVisible;
        set
        {
            if (SetProperty(ref _isPointsRecentDetailVisible, value))
            {
                OnPropertyChanged(nameof(IsPointsRecentPlaceholderVisible));
            }
        }
    }
}
