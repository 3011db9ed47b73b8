/*
 * Gives view models change notification: SetField stores a value and raises PropertyChanged under
 * the calling property's name, doing neither when the value is equal.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TerminalTags.ViewModels;

/// <summary>
/// Minimal <see cref="INotifyPropertyChanged"/> base for view models.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // An equal value returns false and raises nothing.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        // The field is assigned before the event is raised, so handlers that read the property see
        // the new value.
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
