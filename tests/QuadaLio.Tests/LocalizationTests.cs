using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Markup.Xaml;
using QuadaLio.Appearance;
using QuadaLio.Infrastructure.Settings;
using QuadaLio.Localization;

namespace QuadaLio.Tests;

public class LocalizationTests
{
    /// <summary>
    /// The language setting goes through ClientLanguageManager; texts bound through {loc:Tr} follow
    /// it, and code lookups answer in it.
    /// </summary>
    [AvaloniaFact]
    public void Switching_the_language_updates_bound_and_looked_up_texts()
    {
        var block = new TextBlock();
        // The markup extension is given its target by hand and must return a binding for that
        // target.
        var value = new TrExtension("L0006").ProvideValue(new Target(block, TextBlock.TextProperty));
        block.Bind(TextBlock.TextProperty, Assert.IsAssignableFrom<IBinding>(value));
        try
        {
            ClientLanguageManager.Apply(new ClientNotificationSettings { Language = "en" });
            Assert.Equal("Download", block.Text);
            // Code lookups are keyed by the Simplified Chinese text.
            Assert.Equal("Download", LocalizedText.T("下载"));

            ClientLanguageManager.Apply(new ClientNotificationSettings { Language = "zh-Hant" });
            Assert.Equal("下載", block.Text);
        }
        finally
        {
            // Simplified Chinese is restored even when an assertion fails, so other tests do not
            // run in a changed language.
            ClientLanguageManager.Apply(new ClientNotificationSettings { Language = "zh-Hans" });
        }

        Assert.Equal("下载", block.Text);
    }

    private sealed class Target(object targetObject, object targetProperty) : IServiceProvider, IProvideValueTarget
    {
        public object TargetObject { get; } = targetObject;
        public object TargetProperty { get; } = targetProperty;
        public object? GetService(Type serviceType) => serviceType == typeof(IProvideValueTarget) ? this : null;
    }
}
