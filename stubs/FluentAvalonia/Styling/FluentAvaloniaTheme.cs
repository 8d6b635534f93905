// Stand-in for FluentAvalonia.Styling.FluentAvaloniaTheme (FluentAvalonia 2.x is not served for
// Avalonia 11): Avalonia's own Fluent theme under the name App.axaml uses.
using Avalonia.Themes.Fluent;

namespace FluentAvalonia.Styling;

public class FluentAvaloniaTheme : FluentTheme
{
    public FluentAvaloniaTheme(IServiceProvider? serviceProvider = null)
        : base(serviceProvider)
    {
    }
}
