using Avalonia;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace QuadaLio.Localization;

/// <summary>
/// Markup extension for catalog texts: {loc:Tr Key}. Where the target is an Avalonia property it
/// gives a binding that follows language switches; anywhere else it gives the current text.
/// </summary>
public sealed class TrExtension : MarkupExtension
{
    public TrExtension()
    {
    }

    public TrExtension(string key)
    {
        Key = key;
    }

    public string Key { get; set; } = string.Empty;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var target = serviceProvider?.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
        if (target?.TargetProperty is AvaloniaProperty)
        {
            return new TranslationObservable(Key).ToBinding();
        }

        return LocalizedText.T(Key);
    }

    /// <summary>
    /// Gives the key's text at subscription and again after each language switch.
    /// </summary>
    private sealed class TranslationObservable : IObservable<string>
    {
        private readonly string _key;

        public TranslationObservable(string key)
        {
            _key = key;
        }

        public IDisposable Subscribe(IObserver<string> observer)
        {
            void OnLanguageChanged(object? sender, EventArgs e) => observer.OnNext(LocalizedText.T(_key));

            ClientLocalizer.Instance.LanguageChanged += OnLanguageChanged;
            observer.OnNext(LocalizedText.T(_key));
            return new Subscription(() => ClientLocalizer.Instance.LanguageChanged -= OnLanguageChanged);
        }
    }

    private sealed class Subscription : IDisposable
    {
        private Action? _dispose;

        public Subscription(Action dispose)
        {
            _dispose = dispose;
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref _dispose, null)?.Invoke();
        }
    }
}
