/*
 * Presents one endpoint probe result as a list row that never changes: the six probe values are
 * copied in the constructor, and every text, icon and brush is derived from IsCurrent and
 * IsAvailable. For the state badge, state colour and switch button, being current takes precedence
 * over availability. CanSelect allows switching only to a node that is available and not current.
 */
using Avalonia.Media;
using QuadaLio.Appearance;
using QuadaLio.Infrastructure.Runtime;

namespace QuadaLio.ViewModels;

public sealed class EndpointNodeItemViewModel : ViewModelBase
{
    public EndpointNodeItemViewModel(EndpointNodeProbe node)
    {
        ApiBaseUrl = node.ApiBaseUrl;
        DisplayName = node.DisplayName;
        IsCurrent = node.IsCurrent;
        IsAvailable = node.IsAvailable;
        LatencyMs = node.LatencyMs;
        ErrorMessage = node.ErrorMessage;
    }

    public string ApiBaseUrl { get; }

    public string DisplayName { get; }

    public bool IsCurrent { get; }

    public bool IsAvailable { get; }

    public bool IsUnavailable => !IsAvailable;

    public int? LatencyMs { get; }

    public string ErrorMessage { get; }

    /// <summary>
    /// An available node with no measured latency shows "0 ms". An unavailable node shows the fixed
    /// unavailable text whatever LatencyMs holds.
    /// </summary>
    public string LatencyText => IsAvailable ? $"{LatencyMs ?? 0} ms" : "不可用";

    public string StateText => IsCurrent ? "当前" : (IsAvailable ? "可用" : "不可用");

    public string SwitchButtonText => IsCurrent ? "当前" : "切换";

    /// <summary>
    /// Picks one of two fixed path strings depending only on whether the node is current.
    /// </summary>
    public string SwitchIconData => IsCurrent
        ? "M5 12.5 L10 17.5 L19 7.5"
        : "M18.5 7.6 C17.1 6 15 5 12.7 5 C8.6 5 5.3 8.3 5.3 12.4 C5.3 16.5 8.6 19.8 12.7 19.8 C15.6 19.8 18.1 18.1 19.3 15.6 M19.3 5.6 V9.4 H15.5 M5.8 19.4 V15.6 H9.6";

    public bool CanSelect => IsAvailable && !IsCurrent;

    public IBrush DotBrush => IsAvailable ? AvailableBrush : UnavailableBrush;

    public IBrush LatencyBrush => IsAvailable ? AvailableBrush : UnavailableBrush;

    /// <summary>
    /// A current node gets the brand colour even when it is unavailable; otherwise green or red
    /// follows availability.
    /// </summary>
    public IBrush StateForegroundBrush => IsCurrent ? CurrentBrush : (IsAvailable ? AvailableBrush : UnavailableBrush);

    public IBrush StateBackgroundBrush => IsCurrent ? CurrentBadgeBrush : (IsAvailable ? AvailableBadgeBrush : UnavailableBadgeBrush);

    /// <summary>
    /// The title follows availability alone, so an unavailable current node still gets the muted
    /// title.
    /// </summary>
    public IBrush TitleBrush => IsAvailable ? ChatAppearanceManager.ChromeInk : MutedBrush;

    /// <summary>
    /// Green, red and the badge tints are built from fixed hex values, while the current and muted
    /// brushes come from the two appearance managers; all are read once at type initialization.
    /// </summary>
    private static readonly IBrush AvailableBrush = new SolidColorBrush(Color.Parse("#16A34A"));
    private static readonly IBrush UnavailableBrush = new SolidColorBrush(Color.Parse("#DC2626"));
    private static readonly IBrush CurrentBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");
    private static readonly IBrush MutedBrush = ChatAppearanceManager.ChromeMuted;
    private static readonly IBrush AvailableBadgeBrush = new SolidColorBrush(Color.Parse("#EAFBF1"));
    private static readonly IBrush UnavailableBadgeBrush = new SolidColorBrush(Color.Parse("#FFF1F2"));
    private static readonly IBrush CurrentBadgeBrush = ClientAppearanceManager.GetBrush("BrandBlueSoftBrush", "#EAF4FF");
}
