/*
 * Chooses a web view backend for the current OS at run time. It loads the platform assembly by
 * name and calls the matching extension method on it through reflection. On any other OS, or when
 * the assembly, type or method is missing, or any step throws, the builder comes back unchanged,
 * so startup does not fail here.
 */
using System.Reflection;
using Avalonia;

namespace QuadaLio;

internal static class WebViewAppBuilder
{
    public static AppBuilder UsePlatformWebView(this AppBuilder builder)
    {
        if (OperatingSystem.IsWindows())
        {
            return InvokePlatformWebView(builder, "Avalonia.WebView.Windows", "UseWindowWebView");
        }

        if (OperatingSystem.IsMacOS())
        {
            return InvokePlatformWebView(builder, "Avalonia.WebView.MacCatalyst", "UseMacCatalystWebView");
        }

        return builder;
    }

    private static AppBuilder InvokePlatformWebView(
        AppBuilder builder,
        string assemblyName,
        string methodName)
    {
        try
        {
            var assembly = Assembly.Load(new AssemblyName(assemblyName));
            var extensions = assembly.GetType("Avalonia.WebView.Desktop.AppBuilderExtensions", false);
            // Takes the first public static method with that name and assumes it takes the builder
            // as its only argument; a mismatch throws and is caught below.
            var method = extensions?.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(method => method.Name == methodName);
            // A null method, or a result that is not an AppBuilder, falls back to the original
            // builder.
            return method?.Invoke(null, new object[] { builder }) as AppBuilder ?? builder;
        }
        catch
        {
            return builder;
        }
    }
}
