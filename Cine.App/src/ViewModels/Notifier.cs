/*
 * Base for view models. Set writes a field and raises PropertyChanged under the caller's member
 * name only when the default equality comparer sees a change, and returns whether it changed so
 * callers can raise dependent properties.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Cine.App.ViewModels;

/// <summary>
/// PropertyChanged を流す共通部品です。
/// </summary>
public abstract class Notifier : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}
