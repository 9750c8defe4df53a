/*
 * Backs a filter dialog for a dictionary list. The constructor builds the pickable fields from
 * list metadata and rebuilds condition rows from an existing template. The add and remove commands
 * edit those rows, and BuildTemplate turns them back into a template. Apply, Cancel and
 * DeleteCurrentTemplate set Accepted and DeleteTemplate before raising CloseRequested, so a
 * handler sees the final flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix;
using Prisanix.Core;
using Prisanix.UI;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.Filters;

public partial class DictionaryFilterViewModel : ObservableObject
{
    public ObservableCollection<FilterFieldItem> AvailableFields { get; } = new();
    public ObservableCollection<FilterConditionRow> Conditions { get; } = new();

    [ObservableProperty]
    private FilterFieldItem? _selectedAvailableField;

    [ObservableProperty]
    private FilterConditionRow? _selectedCondition;

    [ObservableProperty]
    private string _templateName = string.Empty;

    public bool Accepted { get; private set; }
    public bool DeleteTemplate { get; private set; }

    public DictionaryFilterViewModel(DictionaryListControlMetadata listMetadata, DictionaryFilterTemplate? currentTemplate)
    {
        if (listMetadata is null)
        {
            throw new ArgumentNullException(nameof(listMetadata));
        }

        // Status fields are skipped even when filterable, as are fields whose resolved label is
        // null or empty.
        foreach (var field in listMetadata.Fields.Where(f => f.CanFilterDialog))
        {
            if (field is StatusDictionaryListField)
            {
                continue;
            }

            var label = L.Text(field.Label) ?? field.Name;
            if (string.IsNullOrEmpty(label))
            {
                continue;
            }

            AvailableFields.Add(new FilterFieldItem(field.Name, label, field.Type, field.ObjectName, field.Scale, false));
        }

        if (AvailableFields.Count > 0)
        {
            SelectedAvailableField = AvailableFields[0];
        }

        if (currentTemplate is not null)
        {
            TemplateName = currentTemplate.Name ?? string.Empty;
            // Conditions on fields not in AvailableFields are dropped, so a reopened template can
            // come back with fewer rows.
            foreach (var filterField in currentTemplate.Fields)
            {
                var item = AvailableFields.FirstOrDefault(f => f.FieldName == filterField.FieldName);
                if (item is null)
                {
                    continue;
                }

                var row = new FilterConditionRow(item, filterField.Operation, filterField.Value);
                Conditions.Add(row);
            }

            if (Conditions.Count > 0)
            {
                SelectedCondition = Conditions[0];
            }
        }
    }

    public DictionaryFilterTemplate BuildTemplate()
    {
        var template = new DictionaryFilterTemplate
        {
            Name = TemplateName ?? string.Empty
        };

        // Rows are copied in list order, so the template keeps the order the user sees.
        foreach (var row in Conditions)
        {
            var field = new DictionaryListFilterField
            {
                FieldName = row.FieldName,
                Operation = row.Operation,
                Value = row.Value
            };
            template.ChildObjects.Add(field);
        }

        return template;
    }

    [RelayCommand]
    private void AddField()
    {
        if (SelectedAvailableField is null)
        {
            return;
        }

        var item = SelectedAvailableField;
        // A new row starts with its type's default operation and value, and the same field can be
        // added more than once.
        var defaultOperation = FilterDialogHelpers.GetDefaultOperation(item.Type);
        var defaultValue = FilterDialogHelpers.GetDefaultValue(item.Type);
        var row = new FilterConditionRow(item, defaultOperation, defaultValue);
        Conditions.Add(row);
        SelectedCondition = row;
    }

    [RelayCommand]
    private void RemoveField()
    {
        if (SelectedCondition is null)
        {
            return;
        }

        // The index is taken before removal so the selection moves to the row that slides into its
        // place. For example, removing index 2 of 3 rows leaves 2, so the index is clamped to 1,
        // the new last row.
        var index = Conditions.IndexOf(SelectedCondition);
        Conditions.Remove(SelectedCondition);
        if (Conditions.Count == 0)
        {
            SelectedCondition = null;
        }
        else
        {
            if (index >= Conditions.Count)
            {
                index = Conditions.Count - 1;
            }

            SelectedCondition = Conditions[index];
        }
    }

    [RelayCommand]
    private void Apply()
    {
        Accepted = true;
        DeleteTemplate = false;
        // True tells the handler the dialog closed with a result, and Cancel passes false.
        CloseRequested?.Invoke(this, true);
    }

    [RelayCommand]
    private void Cancel()
    {
        Accepted = false;
        DeleteTemplate = false;
        CloseRequested?.Invoke(this, false);
    }

    [RelayCommand]
    private void DeleteCurrentTemplate()
    {
        // Deletion also counts as accepted, so only DeleteTemplate tells it apart from Apply.
        Accepted = true;
        DeleteTemplate = true;
        CloseRequested?.Invoke(this, true);
    }

    /// <summary>
    /// With no handler attached, the closing commands still set the flags, but nothing receives the
    /// close request.
    /// </summary>
    public event EventHandler<bool>? CloseRequested;
}
