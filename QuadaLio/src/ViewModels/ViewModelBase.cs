/*
 * Base for view models. SetProperty stores a value and raises PropertyChanged only when the value
 * differs. OnPropertyChanged delivers the event on the Avalonia UI thread, posting it there when
 * called from another thread.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Threading;
using QuadaLio.Localization;

namespace QuadaLio.ViewModels;

public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // The handler is copied once, so a later unsubscribe cannot null it between the check and
        // the call.
        PropertyChangedEventHandler? handler = PropertyChanged;
        if (handler is null)
        {
            return;
        }

        var args = new PropertyChangedEventArgs(propertyName);
        if (Dispatcher.UIThread.CheckAccess())
        {
            handler(this, args);
        }
        else
        {
            // A posted notification runs later, after the caller has already moved on.
            Dispatcher.UIThread.Post(() => handler(this, args));
        }
    }

    protected static string L(string key) => LocalizedText.T(key);
}
