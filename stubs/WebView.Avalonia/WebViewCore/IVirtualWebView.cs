// Stand-in for WebViewCore.IVirtualWebView (WebView.Avalonia is not served here).
namespace WebViewCore;

public interface IVirtualWebView
{
    // The native browser object; null when no engine is present.
    object? PlatformView { get; }
}
