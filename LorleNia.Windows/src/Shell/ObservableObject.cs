/*
 * Supplies property-change notification for view models: SetProperty writes a backing field and
 * raises PropertyChanged only when the new value differs under the type's default equality, and
 * reports whether it did.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LorleNia.Windows.Shell;

/// <summary>
/// Minimal INotifyPropertyChanged base for the Windows ViewModels.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returning false lets callers skip raising their dependent properties, as the derived
        // view models do.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
