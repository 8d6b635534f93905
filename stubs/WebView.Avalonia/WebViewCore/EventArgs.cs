// Stand-ins for the WebViewCore.Events argument types (WebView.Avalonia is not served here).
using WebViewCore.Enums;

namespace WebViewCore.Events;

public class WebViewCreatedEventArgs : EventArgs
{
    public bool IsSucceed { get; init; }
}

public class WebViewUrlLoadingEventArg : EventArgs
{
    public Uri? Url { get; init; }
    public bool Cancel { get; set; }
    // The engine's own navigation arguments; null without an engine.
    public object? RawArgs { get; init; }
}

public class WebViewUrlLoadedEventArg : EventArgs
{
    public bool IsSuccess { get; init; }
}

public class WebViewMessageReceivedEventArgs : EventArgs
{
    public string Message { get; init; } = string.Empty;
    public Uri? Source { get; init; }
}

public class WebViewNewWindowEventArgs : EventArgs
{
    public Uri? Url { get; init; }
    public UrlRequestStrategy UrlLoadingStrategy { get; set; }
}
