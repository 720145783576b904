/*
 * Base class for bindable models: setters call Set, which stores a changed value and raises
 * PropertyChanged under the name of the property that called it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrinoVia.Core;

/// <summary>Basisklasse für INotifyPropertyChanged.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An equal value returns false and raises no event, so callers can announce dependent
        // properties only when the value really changes.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
