/*
 * Holds the state of one list-detail section: a column set copied once from the constructor, a
 * bindable data source that is assigned later, and values derived once from the metadata.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Prisanix.UI.Avalonia.Grid;

namespace Prisanix.UI.Avalonia.Dictionaries;

/// <summary>Обзорный раздел: таблица метаданных <c>&lt;dg&gt;</c> + опциональные поля выбранной записи.</summary>
public partial class DictionaryListDetailSectionViewModel : ObservableObject
{
    public ObservableCollection<AvaloniaGridColumn> Columns { get; } = [];

    [ObservableProperty]
    private object? _dataSource;

    public DictionaryListDetailSectionViewModel(
        DictionaryListDetails metadata,
        IEnumerable<AvaloniaGridColumn> columns,
        string? paramForState = null)
    {
        Metadata = metadata;
        // Heights of zero or less, such as 0 or -1, fall back to 50.
        Height = metadata.Height > 0 ? metadata.Height : 50;
        HasFields = metadata.Fields is not null && metadata.Fields.Any();
        ParamForState = paramForState;

        // A null column sequence leaves Columns empty but usable.
        foreach (var column in columns ?? [])
            Columns.Add(column);
    }

    public DictionaryListDetails Metadata { get; }

    public double Height { get; }

    public bool HasFields { get; }

    public string? ParamForState { get; }
}
