namespace QuadaLio.ViewModels;

/// <summary>
/// Moments page modes: the friends' feed or the user's own moments.
/// </summary>
internal static class MomentModes
{
    public const string Friends = "feed";
}
