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
    /// Gives the key's text at subscription and again after each language switch. Subscribers are
    /// held weakly, so a control dropped with its bindings still attached can be collected.
    /// </summary>
    private sealed class TranslationObservable : IObservable<string>
    {
        private static readonly List<(WeakReference<IObserver<string>> Observer, string Key)> Listeners = new();
        private static bool s_hooked;

        private readonly string _key;

        public TranslationObservable(string key)
        {
            _key = key;
        }

        public IDisposable Subscribe(IObserver<string> observer)
        {
            var entry = (new WeakReference<IObserver<string>>(observer), _key);
            lock (Listeners)
            {
                if (!s_hooked)
                {
                    ClientLocalizer.Instance.LanguageChanged += OnLanguageChanged;
                    s_hooked = true;
                }

                Listeners.Add(entry);
            }

            observer.OnNext(LocalizedText.T(_key));
            return new Subscription(() =>
            {
                lock (Listeners)
                {
                    Listeners.Remove(entry);
                }
            });
        }

        private static void OnLanguageChanged(object? sender, EventArgs e)
        {
            var live = new List<(IObserver<string> Observer, string Key)>();
            lock (Listeners)
            {
                Listeners.RemoveAll(item => !item.Observer.TryGetTarget(out _));
                foreach (var item in Listeners)
                {
                    if (item.Observer.TryGetTarget(out var observer))
                    {
                        live.Add((observer, item.Key));
                    }
                }
            }

            foreach (var (observer, key) in live)
            {
                observer.OnNext(LocalizedText.T(key));
            }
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
