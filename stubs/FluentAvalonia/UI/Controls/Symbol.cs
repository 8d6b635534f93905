// Stand-in for FluentAvalonia.UI.Controls.Symbol (FluentAvalonia 2.x): only the values the
// program uses.
namespace FluentAvalonia.UI.Controls;

public enum Symbol
{
    Cancel,
    Comment,
    Dismiss,
    Edit,
    Emoji,
    More,
    Refresh,
    Send,
    VideoPlay
}
