/*
 * Holds a single dictionary object in an editor view model, together with a toolbar view model
 * that can replace that object and the two property-grid columns that show its fields. Saving goes
 * through Context.Repository.SaveChanges. Closing first checks for unsaved changes and can ask the
 * user to save, discard or stay. After construction, after a successful save and after the toolbar
 * swaps the object, DataSource, Title, CodeText and Description are refreshed together. The
 * hosting window listens to CloseRequested, whose flag says whether the edit was accepted.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix;
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Services;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.Shell;
using Avalonia.Controls;
using static Prisanix.KApp;

namespace Prisanix.UI.Avalonia.Dictionaries;

/// <summary>
/// DefaultDictionaryEditForm - General dictionary/group editor with code+name header and property grid.
/// </summary>
public partial class DefaultDictionaryEditViewModel : ObservableObject
{
    private readonly IDialogService _dialogs;

    public DefaultDictionaryEditViewModel(IDialogService dialogs, DictionaryObject dictionaryObject, bool readOnly, AvaloniaWindowsManager? windows = null, Window? owner = null)
    {
        // Both arguments are checked for null, so Object is non-null once construction finishes.
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        Object = dictionaryObject ?? throw new ArgumentNullException(nameof(dictionaryObject));
        ReadOnly = readOnly;

        // The getter is a lambda, so the toolbar always reads the current Object. Its setter
        // replaces both Object and the grid's DataSource in one step.
        Toolbar = new DictionaryEditToolbarViewModel(
            _dialogs,
            () => Object,
            o =>
            {
                Object = o;
                DataSource = o;
            },
            readOnly,
            OnToolbarObjectChanged,
            windows,
            owner);

        // These read-only field names are computed once, for the current user. They are not
        // recomputed when a save or the toolbar later replaces Object.
        string[] readOnlyFields = Object.MetaData.GetReadOnlyFields(Context.Users.CurrentUser).Select(f => f.FieldName).ToArray();

        NameColumn = new AvaloniaTextColumn("Field", "#Name") { ReadOnly = true, CanSort = false, Width = 240 };
        ValueColumn = new AvaloniaAggregateColumn("Value", "#Value") { ReadOnlyFields = readOnlyFields, CanSort = false };
        
        DataSource = Object;
        UpdateTitle();
        UpdateDescription();
    }

    /// <summary>
    /// DictionaryObject instance being edited.
    /// This is the same object that will be passed to Repository.SaveChanges().
    /// </summary>
    public DictionaryObject Object { get; private set; }

    public DictionaryEditToolbarViewModel Toolbar { get; }

    public bool ReadOnly { get; }

    /// <summary>Property name column.</summary>
    public AvaloniaTextColumn NameColumn { get; }

    /// <summary>Property value column.</summary>
    public AvaloniaAggregateColumn ValueColumn { get; }

    /// <summary>
    /// Both save commands use this as their CanExecute. Because it depends on Object, UpdateTitle
    /// re-raises their CanExecuteChanged.
    /// </summary>
    public bool CanSave => !ReadOnly && Object != null && !Object.IsDeleted;

    /// <summary>
    /// Only a save with close sets this to true. The discard and no-changes paths set it to false.
    /// </summary>
    public bool Accepted { get; private set; }

    public event EventHandler<bool>? CloseRequested;

    [ObservableProperty]
    private object? _dataSource;

    [ObservableProperty]
    private int _selectedIndex = -1;

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _codeText = string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private string _errorText = string.Empty;

    partial void OnSelectedIndexChanged(int value)
    {
        UpdateDescription();
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task Save()
    {
        await TrySaveAsync(false);
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAndClose()
    {
        await TrySaveAsync(true);
    }

    [RelayCommand]
    private async Task Cancel()
    {
        // CloseRequested is raised only when TryCloseAsync allows the close, and it carries the
        // Accepted value set along that path.
        if (await TryCloseAsync())
        {
            CloseRequested?.Invoke(this, Accepted);
        }
    }

    /// <summary>
    /// Returns true when the editor may close and false when it must stay open, either because the
    /// user picked Cancel or because the save failed.
    /// </summary>
    public async Task<bool> TryCloseAsync()
    {
        if (!ShouldPromptSaveChanges())
        {
            Accepted = false;
            return true;
        }

        UiDialogResult result = await _dialogs.ShowAsync(L.Get("#SaveChangesQuestion"), Title, UiDialogButtons.YesNoCancel);
        // A Yes answer saves with close=true, so TrySaveAsync raises CloseRequested itself.
        if (result == UiDialogResult.Yes) return await TrySaveAsync(true);
        if (result == UiDialogResult.No)
        {
            // A No answer discards the edit. For a new object, the system service is asked to
            // cancel the numerator for its table and code.
            CancelNumeratorIfNew();
            Accepted = false;
            return true;
        }

        // Cancel, or any other dialog result, keeps the editor open.
        return false;
    }

    /// <summary>
    /// Makes the current state the baseline for HaveChanges. Objects that are still new are
    /// skipped, so they keep prompting on close.
    /// </summary>
    public void ResetDirtyBaseline()
    {
        if (Object != null && !Object.IsNew)
            Object.AcceptChanges();
    }

    private bool ShouldPromptSaveChanges()
    {
        return CanSave && Object != null && Object.HaveChanges();
    }

    private async Task<bool> TrySaveAsync(bool close)
    {
        ErrorText = string.Empty;

        try
        {
            // A value cell still open (left by a click on OK or Save) is ended by its grid first.
            ValueColumn.DataEditor?.EndEdit();
            // The result may be null. A canceled result shows its CancelReason, or the generic
            // "#Error" text when no reason is given.
            EventResult? result = Context.Repository.SaveChanges(Object);
            if (result is { Canceled: true })
            {
                ErrorText = result.CancelReason ?? L.Get("#Error");
                await _dialogs.ShowErrorAsync(ErrorText);
                return false;
            }

            // When the repository returns a DictionaryObject, the editor switches to it. Otherwise
            // it keeps the instance it already had.
            if (result is ObjectEventResult objectResult && objectResult.Object is DictionaryObject saved)
            {
                Object = saved;
            }

            // DataSource is reassigned so the grid rebinds to the possibly new instance.
            DataSource = Object;
            UpdateTitle();
            UpdateDescription();

            if (close)
            {
                Accepted = true;
                CloseRequested?.Invoke(this, true);
            }

            return true;
        }
        catch (Exception exception)
        {
            // The inner exception's message is preferred over the outer one.
            ErrorText = exception.InnerException?.Message ?? exception.Message;
            await _dialogs.ShowErrorAsync(ErrorText);
            return false;
        }
    }

    private void CancelNumeratorIfNew()
    {
        // Only new objects that have metadata have a numerator to cancel.
        if (Object?.IsNew != true || Object.MetaData == null) return;

        // Failures here are swallowed, so discarding the edit always completes.
        try
        {
            Context.Services.GetService<ISystemService>()?.CancelNumerator(Object.MetaData.TableName, Object.Code);
        }
        catch
        {
        }
    }

    private void UpdateTitle()
    {
        if (Object == null)
        {
            Title = string.Empty;
            CodeText = string.Empty;
            Toolbar?.Refresh();
            return;
        }

        // For example, Name "Steel" with a metadata local name of "Materials" gives "Steel |
        // Materials". An empty name falls back to the "#Dictionary/New" text, and without a
        // metadata name the title is the entity name alone.
        string entityName = string.IsNullOrEmpty(Object.Name) ? L.Get("#Dictionary/New") : Object.Name;
        string metaName = L.Text(Object.MetaData?.LocalName) ?? Object.MetaData?.ObjectName ?? string.Empty;
        Title = string.IsNullOrEmpty(metaName) ? entityName : entityName + " | " + metaName;
        CodeText = Object.Code.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Toolbar?.Refresh();
        SaveCommand.NotifyCanExecuteChanged();
        SaveAndCloseCommand.NotifyCanExecuteChanged();
    }

    private void OnToolbarObjectChanged()
    {
        DataSource = Object;
        UpdateTitle();
        UpdateDescription();
    }

    private void UpdateDescription()
    {
        Description = string.Empty;
        // A SelectedIndex of -1 means no row is selected, so the description stays empty.
        if (Object?.MetaData == null || SelectedIndex < 0) return;

        // The selected row index is treated as a position in the GetVisibleFields sequence. An
        // index past the end finds no field and leaves the description empty.
        Field? field = GetVisibleFields().Skip(SelectedIndex).FirstOrDefault();
        if (field != null)
        {
            Description = L.Text(field.Description) ?? string.Empty;
        }
    }

    /// <summary>
    /// Returns the fields the current user can read, minus the service fields: deleted flag, owner,
    /// group flag, last-update field, code and parent levels. Fields that belong only to the other
    /// kind (group or element) are also removed.
    /// </summary>
    private System.Collections.Generic.IEnumerable<Field> GetVisibleFields()
    {
        DictionaryMetadata metadata = Object!.MetaData!;
        // In the last filter, Name is kept only as a StringField with MaxLength above 1. For any
        // other field type the lifted comparison on null is false, so Name is dropped.
        var fields = metadata.GetReadableFields(Context.Users.CurrentUser)
            .Where(f => !f.LikeIs(DictionaryMetadata.DeletedFieldName))
            .Where(f => !f.LikeIs(DictionaryMetadata.OwnerFieldName))
            .Where(f => !f.LikeIs(DictionaryMetadata.IsGroupFieldName))
            .Where(f => !f.LikeIs(metadata.LastUpdateField))
            .Where(f => !f.LikeIs(DictionaryMetadata.CodeFieldName))
            .Where(f => !f.LikeIs(DictionaryMetadata.NameFieldName) || (f as StringField)?.MaxLength > 1);

        // A group hides the fields meant only for elements, and an element hides the fields meant
        // only for groups.
        fields = Object.IsGroup
            ? fields.Where(f => !metadata.OnlyElementFields.Any(ef => Equals(ef, f)))
            : fields.Where(f => !metadata.OnlyGroupFields.Any(gf => Equals(gf, f)));

        // Removes ParentFieldName followed by each level number; with two levels that is
        // ParentFieldName+"1" and ParentFieldName+"2". parentName is declared inside the loop, so
        // each lazy filter keeps its own name.
        for (int level = 1; level <= metadata.CountOfLevels; level++)
        {
            string parentName = DictionaryMetadata.ParentFieldName + level;
            fields = fields.Where(f => !f.LikeIs(parentName));
        }

        return fields;
    }
}
