// Stand-in for WebViewCore.Configurations.WebViewCreationProperties (WebView.Avalonia is not
// served here): the options App.RegisterServices sets.
namespace WebViewCore.Configurations;

public class WebViewCreationProperties
{
    public bool AreDefaultContextMenusEnabled { get; set; }
    public bool AreDevToolEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
    public string? UserDataFolder { get; set; }
    public string? AdditionalBrowserArguments { get; set; }
}
