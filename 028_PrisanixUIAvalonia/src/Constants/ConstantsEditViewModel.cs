/*
 * Backs a modal editor for the application's constants object, shown as a grid of field names and
 * values. The constructor loads the constants and the fields the current user may not edit.
 * Changing the selected row refreshes the description text. Save passes the object to the
 * repository and raises CloseRequested with true on success; Cancel raises it with false.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.Constants;

public partial class ConstantsEditViewModel : ObservableObject
{
    private readonly IDialogService _dialogs;
    private readonly ConstantsObject _constants;

    public ConstantsEditViewModel(IDialogService dialogs)
    {
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        // Construction fails if there is no context, repository or constants object, so the editor
        // never opens without data.
        _constants = KApp.Context?.Repository?.GetConstants()
                     ?? throw new InvalidOperationException("Constants are not available.");

        // Context is non-null here, because the line above would otherwise have thrown.
        string[] readOnlyFields = KApp.Context!.Metadata.Constants
            .GetReadOnlyFields(KApp.Context.Users.CurrentUser)
            .Select(f => f.FieldName)
            .ToArray();

        NameColumn = new AvaloniaTextColumn("Field", "#Name") { ReadOnly = true, CanSort = false, Width = 240 };
        ValueColumn = new AvaloniaAggregateColumn("Value", "#Value")
        {
            ReadOnlyFields = readOnlyFields,
            CanSort = false
        };

        DataSource = _constants;
        UpdateDescription();
    }

    public AvaloniaTextColumn NameColumn { get; }
    public AvaloniaAggregateColumn ValueColumn { get; }
    public object DataSource { get; }
    public event EventHandler<bool>? CloseRequested;

    [ObservableProperty]
    private int _selectedIndex = -1;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private string _errorText = string.Empty;

    partial void OnSelectedIndexChanged(int value)
    {
        UpdateDescription();
    }

    [RelayCommand]
    private async Task Save()
    {
        ErrorText = string.Empty;

        try
        {
            var result = KApp.Context!.Repository.SaveChanges(_constants);
            // A null result counts as success. Only an explicit cancellation keeps the window open
            // and shows the reason, falling back to the localized #Error text.
            if (result != null && result.Canceled)
            {
                ErrorText = result.CancelReason ?? L.Get("#Error");
                if (_dialogs != null)
                    await _dialogs.ShowErrorAsync(ErrorText, null);
                return;
            }

            CloseRequested?.Invoke(this, true);
        }
        catch (Exception ex)
        {
            // Uses the inner exception's message when there is one; the window stays open.
            ErrorText = ex.InnerException?.Message ?? ex.Message;
            if (_dialogs != null)
                await _dialogs.ShowErrorAsync(ErrorText, null);
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        CloseRequested?.Invoke(this, false);
    }

    private void UpdateDescription()
    {
        Description = string.Empty;

        if (SelectedIndex < 0 || KApp.Context?.Metadata?.Constants == null)
            return;

        // Maps the row index by position onto the readable fields that have a field name or local
        // name. For example, index 2 takes the third such field, and an index past the end gives
        // null, leaving the description empty.
        var field = KApp.Context.Metadata.Constants
            .GetReadableFields(KApp.Context.Users.CurrentUser)
            .Where(f => !string.IsNullOrEmpty(f.FieldName) || !string.IsNullOrEmpty(f.LocalName))
            .Skip(SelectedIndex)
            .FirstOrDefault();

        if (field != null)
            Description = L.Text(field.Description) ?? string.Empty;
    }
}
