using System.ComponentModel;

namespace QuadaLio.Localization;

/// <summary>
/// Holds the current display language for the whole process and answers texts from
/// ClientLocalizationCatalog in that language. Bound texts follow a language switch through
/// PropertyChanged and LanguageChanged.
/// </summary>
public sealed class ClientLocalizer : INotifyPropertyChanged
{
    public static ClientLocalizer Instance { get; } = new();

    private ClientLocalizer()
    {
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler? LanguageChanged;

    public string Language { get; private set; } = "zh-Hans";

    public string this[string key] => ClientLocalizationCatalog.Translate(key, Language);

    public void SetLanguage(string? language)
    {
        var value = language ?? string.Empty;
        if (string.Equals(Language, value, StringComparison.Ordinal))
        {
            return;
        }

        Language = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }
}
