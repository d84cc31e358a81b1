/*
 * Base for bindable models: setters go through SetProperty, which compares the old and new value
 * with the type's default equality comparer, and only on a real change stores the value and raises
 * PropertyChanged with the caller's property name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace rallavio;

/// <summary>
/// Raises PropertyChanged only when a setter really changes the value.
/// </summary>
public class BindableBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Public and virtual so code can also raise notices for computed properties that have no
    /// setter of their own.
    /// </summary>
    public virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
    {
        // When the values are equal, as in assigning 3 over 3, it returns false and neither writes
        // storage nor raises the event; setters use the result to send extra notices only on a
        // real change.
        if (EqualityComparer<T>.Default.Equals(storage, value))
            return false;
        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected bool SetBoolProperty(ref bool storage, bool value, [CallerMemberName] string propertyName = null) => SetProperty(ref storage, value, propertyName);

    protected bool SetIntProperty(ref int storage, int value, [CallerMemberName] string propertyName = null) => SetProperty(ref storage, value, propertyName);
}
