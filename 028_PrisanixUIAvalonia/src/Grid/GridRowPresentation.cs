using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Prisanix.UI.Avalonia.Grid;

/// <summary>
/// Row wrapper for Avalonia grid presentation mode. DataGrid binds columns to the string dictionary
/// <c>Item[]</c> path while keeping Index first; do not replace this with an expando object.
/// </summary>
internal sealed class GridRowPresentation : Dictionary<string, string>, INotifyPropertyChanged
{
    public int Index { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public new string? this[string key]
    {
        // A missing key returns null instead of throwing KeyNotFoundException.
        get => TryGetValue(key, out var value) ? value : null;
        set
        {
            // Adding a new key counts as a change. Writing back an equal value raises no event.
            var changed = !TryGetValue(key, out var current) || current != value;
            base[key] = value!;
            if (!changed)
                return;

            // Both indexer path spellings are raised, so bindings written as either "Item[key]" or
            // "[key]" refresh.
            OnPropertyChanged("Item[" + key + "]");
            OnPropertyChanged("[" + key + "]");
        }
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
