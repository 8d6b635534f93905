// Stand-in for WebViewCore.Enums.UrlRequestStrategy (WebView.Avalonia is not served here).
namespace WebViewCore.Enums;

public enum UrlRequestStrategy
{
    CancelLoad
}
