// Stand-in for AvaloniaWebView.AvaloniaWebViewBuilder (WebView.Avalonia is not served here): runs
// the program's option setup; there is no engine to hand the options to.
using WebViewCore.Configurations;

namespace AvaloniaWebView;

public static class AvaloniaWebViewBuilder
{
    public static void Initialize(Action<WebViewCreationProperties> configure)
    {
        configure(new WebViewCreationProperties());
    }
}
