/*
 * Applies the configured language: resolves it to a .NET culture, sets it for the current and
 * future threads, and passes the raw setting to the localizer that Translate reads from.
 */
using System.Globalization;
using QuadaLio.Infrastructure.Settings;
using QuadaLio.Localization;

namespace QuadaLio.Appearance;

public static class ClientLanguageManager
{
    public static void Apply(ClientNotificationSettings settings)
    {
        var culture = ResolveCulture(settings.Language);

        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        // The localizer receives the setting string, not the resolved culture name.
        ClientLocalizer.Instance.SetLanguage(settings.Language);
    }

    public static string Translate(string key)
    {
        return ClientLocalizationCatalog.Translate(key, ClientLocalizer.Instance.Language);
    }

    private static CultureInfo ResolveCulture(string? language)
    {
        // Matching is exact and case-sensitive; null or any other value gives Simplified Chinese.
        var cultureName = language switch
        {
            "zh-Hant" => "zh-Hant",
            "en" => "en-US",
            _ => "zh-Hans",
        };

        try
        {
            return CultureInfo.GetCultureInfo(cultureName);
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.GetCultureInfo("zh-Hans");
        }
    }
}
