/*
 * Set stores a value and raises PropertyChanged with the calling property's name only when the
 * value differs under the type's default equality, and it returns whether it changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EvraNix.Observable;

/// <summary>Base for entities and services whose property changes the UI follows.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}
