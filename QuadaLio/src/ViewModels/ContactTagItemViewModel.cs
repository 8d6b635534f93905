/*
 * Holds one friend tag for the contacts list. The constructor copies the id, puts a placeholder in
 * place of a blank name and clamps a negative friend count to zero, and the count text is rebuilt
 * on every read. IsActive is the only mutable state. Changing it re-announces the three brushes,
 * which are picked from a static set shared by all tags.
 */
using Avalonia.Media;
using QuadaLio.Appearance;
using QuadaLio.Infrastructure.Friends;

namespace QuadaLio.ViewModels;

public sealed class ContactTagItemViewModel : ViewModelBase
{
    private static readonly IBrush SelectedBackgroundBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    private static readonly IBrush DefaultBackgroundBrush = Brushes.Transparent;
    private static readonly IBrush SelectedTitleBrush = Brushes.White;
    private static readonly IBrush DefaultTitleBrush = ClientAppearanceManager.GetBrush("InkBrush", "#111827");
    private static readonly IBrush SelectedMetaBrush = ClientAppearanceManager.GetBrush("BrandBlueSoftBrush", "#EAF4FF");
    private static readonly IBrush DefaultMetaBrush = ClientAppearanceManager.GetBrush("MutedInkBrush", "#64748B");
    private bool _isActive;

    public ContactTagItemViewModel(FriendTagSummary item)
    {
        TagId = item.Id;
        Name = string.IsNullOrWhiteSpace(item.Name) ? L("未命名标签") : item.Name.Trim();
        // Clamping keeps CountText from ever showing a negative number; for example, -3 becomes 0.
        FriendCount = item.FriendCount < 0 ? 0 : item.FriendCount;
    }

    public string TagId { get; }

    public string Name { get; }

    public int FriendCount { get; }

    public string CountText => $"{FriendCount} {L("位好友")}";

    public bool IsActive
    {
        get => _isActive;
        set
        {
            // The brush properties are computed and hold no value, so they are re-announced here,
            // and only when SetProperty reports a real change.
            if (SetProperty(ref _isActive, value))
            {
                OnPropertyChanged(nameof(BackgroundBrush));
                OnPropertyChanged(nameof(TitleBrush));
                OnPropertyChanged(nameof(MetaBrush));
            }
        }
    }

    public IBrush BackgroundBrush => IsActive ? SelectedBackgroundBrush : DefaultBackgroundBrush;

    public IBrush TitleBrush => IsActive ? SelectedTitleBrush : DefaultTitleBrush;

    public IBrush MetaBrush => IsActive ? SelectedMetaBrush : DefaultMetaBrush;
}
