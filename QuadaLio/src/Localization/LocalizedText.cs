namespace QuadaLio.Localization;

/// <summary>
/// Code-side lookup of a catalog text (a code such as "L0006" or the simplified text itself) in
/// the current language.
/// </summary>
public static class LocalizedText
{
    public static string T(string key) => ClientLocalizer.Instance[key];
}
