/*
 * Binds one table of the form's current document, chosen by the metadata's TableIndex, to an
 * Avalonia grid, and offers add, delete, clear and move commands, add sequences, extra tool
 * buttons and fast selectors for it. The constructor builds the columns and item lists and binds
 * the document; AttachGrid may come before or after, and BindDocument runs again on every
 * DocumentObjectChanged. Table events named in the metadata run through the runtime's actions and
 * can veto a step by returning false. The grid's selection is mapped to table rows and pushed into
 * the form context, and a column total can be written back to the document. The
 * _suppressSelectionEvents flag stops the grid and SelectedRow from echoing changes into each
 * other while a data source is rebound.
 */
using System.Collections.ObjectModel;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.UI.Abstractions.Grid;
using Prisanix.UI.Avalonia.Builder.Form;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.ExcelImport;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.Helpers;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.Ribbon;
using L = Prisanix.UI.Avalonia.Localization.L;

namespace Prisanix.UI.Avalonia.Documents;

public partial class DocTablePartViewModel : ObservableObject
{
    /// <summary>
    /// Runtime of the owning form: it supplies the document object, the form context, the read-only
    /// flag and the action runner used for every table event.
    /// </summary>
    private readonly AvaloniaFormRuntime _runtime;
    private readonly DocTablePartMetadata _metadata;
    /// <summary>
    /// Optional: when null, Delete and Clear run without asking, and the Excel and clipboard paths
    /// find no owner window and return.
    /// </summary>
    private readonly IDialogService? _dialogs;
    /// <summary>
    /// Set while the grid's data source or selection is rebound, so OnSelectedRowChanged and
    /// OnGridSelectedRowChanged ignore the selection changes that the rebinding raises.
    /// </summary>
    private bool _suppressSelectionEvents;
    /// <summary>
    /// Null until AttachGrid runs; every grid call below is guarded or null-conditional, so the
    /// model also works without a grid.
    /// </summary>
    private AvaloniaGridView? _grid;

    [ObservableProperty]
    private object _tableDataSource;

    [ObservableProperty]
    private int _selectedRow = -1;

    [ObservableProperty]
    private bool _canAdd;

    [ObservableProperty]
    private bool _canDelete;

    [ObservableProperty]
    private bool _canClear;

    [ObservableProperty]
    private bool _canMoveUp;

    [ObservableProperty]
    private bool _canMoveDown;

    [ObservableProperty]
    private bool _isReadOnly;

    public ObservableCollection<DocTableAddSequenceItem> AddSequences { get; } = [];
    public ObservableCollection<DocTableToolItemViewModel> ExtraToolItems { get; } = [];
    public ObservableCollection<DocTableFastSelectorItem> FastSelectors { get; } = [];

    /// <summary>
    /// runtime and metadata are required and throw ArgumentNullException when null; dialogs may be
    /// null.
    /// </summary>
    public DocTablePartViewModel(AvaloniaFormRuntime runtime, DocTablePartMetadata metadata, IDialogService? dialogs)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        _dialogs = dialogs;

        var document = ResolveDocumentMetadata();
        Columns = DocTablePartColumnBuilder.Build(_metadata, document);
        // The footer is shown when at least one column has footer text or a footer type other than
        // None.
        ShowFooter = Columns.Any(c => c.FooterText != null || c.FooterType != GridFooterType.None);

        BuildAddSequences();
        BuildExtraToolItems();
        BuildFastSelectors();

        // The handler is added before the first bind, so a document swapped in later rebinds the
        // table without further calls.
        _runtime.DocumentObjectChanged += (_, _) => BindDocument();
        BindDocument();
    }

    public DocTablePartMetadata Metadata => _metadata;
    public IList<AvaloniaGridColumn> Columns { get; }
    public bool ShowFooter { get; }
    public bool HasAddSequences => AddSequences.Count > 0;
    /// <summary>
    /// Key under which the grid keeps its layout state, e.g. TableIndex 2 gives "Table2".
    /// </summary>
    public string ParamForState => $"Table{_metadata.TableIndex}";
    public string? RowBackgroundColorField => _metadata.RowBackgroundColorField;

    partial void OnSelectedRowChanged(int value)
    {
        // Selection set while rebinding, or before a grid is attached, is kept only in the
        // property.
        if (_suppressSelectionEvents || _grid == null)
        {
            return;
        }

        // Writing only on a difference keeps the grid's own SelectedRowChanged from looping back
        // through this property.
        if (_grid.SelectedRow != value)
        {
            _grid.SelectedRow = value;
        }
    }

    public void AttachGrid(AvaloniaGridView grid)
    {
        if (grid == null)
        {
            return;
        }

        // Attaching the same grid again only rebinds its data when the grid shows a different
        // object than TableDataSource.
        if (ReferenceEquals(_grid, grid))
        {
            if (TableDataSource != null && !ReferenceEquals(_grid.DataSource, TableDataSource))
            {
                ApplyGridDataSource(TableDataSource, SelectedRow);
            }

            return;
        }

        // Handlers come off the previous grid so it no longer drives this model's table or
        // selection.
        if (_grid != null)
        {
            _grid.EditEnded -= OnGridEditEnded;
            _grid.BeforeRowEdit -= OnBeforeRowEdit;
            _grid.SelectedRowChanged -= OnGridSelectedRowChanged;
            _grid.Sorted -= OnGridSelectedRowChanged;
        }

        _grid = grid;
        _grid.AllowAutoColumns = false;
        _grid.AllowMultiSelect = true;
        _grid.AllowColumnsHide = true;
        _grid.ShowFooter = ShowFooter;
        _grid.ParamForState = ParamForState;
        _grid.StateFormName = _runtime.FormMetadata?.Name;
        _grid.RowBackgroundColorField = RowBackgroundColorField;
        _grid.ReplaceColumns(Columns.ToArray());
        _grid.EditEnded += OnGridEditEnded;
        _grid.BeforeRowEdit += OnBeforeRowEdit;
        _grid.SelectedRowChanged += OnGridSelectedRowChanged;
        // Sorting reuses the selection handler, because after a sort the same shown row maps to a
        // different table row.
        _grid.Sorted += OnGridSelectedRowChanged;
        _grid.ReadOnly = IsReadOnly;

        if (TableDataSource != null)
        {
            ApplyGridDataSource(TableDataSource, SelectedRow);
        }
    }

    private void ApplyGridDataSource(object table, int selected)
    {
        if (_grid == null)
        {
            return;
        }

        // The suppression flag is cleared in finally, so an exception thrown by the grid cannot
        // leave selection events off.
        _suppressSelectionEvents = true;
        try
        {
            _grid.DataSource = table;
            _grid.SetRawSelectedRow(selected);
        }
        finally
        {
            _suppressSelectionEvents = false;
        }
    }

    public void BindDocument()
    {
        var document = _runtime.DocumentObject;
        // The table is read-only when the form is, when there is no document, or when the document
        // is marked Deleted.
        IsReadOnly = _runtime.ReadOnly || document == null || document.Status == DocumentStatus.Deleted;
        if (_grid != null)
        {
            _grid.ReadOnly = IsReadOnly;
        }

        // A TableIndex outside the document's tables is treated like no document: the data source
        // is cleared and the commands are disabled.
        if (document == null || _metadata.TableIndex < 0 || _metadata.TableIndex >= document.Tables.Count)
        {
            TableDataSource = null;
            UpdateCommandStates();
            return;
        }

        var table = document.Tables[_metadata.TableIndex];
        var selected = table.SelectedIndex;
        _suppressSelectionEvents = true;
        try
        {
            // When both this model and the grid already hold this table instance, only the
            // selection is restored, which saves a full rebind.
            var bound = ReferenceEquals(TableDataSource, table) &&
                        _grid != null &&
                        ReferenceEquals(_grid.DataSource, table);
            TableDataSource = table;
            if (_grid != null)
            {
                if (!bound)
                {
                    ApplyGridDataSource(table, selected);
                }
                else
                {
                    _grid.SetRawSelectedRow(selected);
                }
            }

            // The grid's value is read back, since it is what the grid actually shows after the
            // rebind; without a grid the table's own index is used.
            SelectedRow = _grid?.SelectedRow ?? selected;
        }
        finally
        {
            _suppressSelectionEvents = false;
        }

        RecalcAmount();
        UpdateCommandStates();
    }

    [RelayCommand]
    private async Task AddDefaultAsync()
    {
        // A sequence flagged as default wins; otherwise the first one is used, and when there are
        // none the command does nothing.
        var sequence = AddSequences.FirstOrDefault(s => s.IsDefault)?.Sequence
                       ?? AddSequences.FirstOrDefault()?.Sequence;
        if (sequence != null)
        {
            await ProcessSequenceAsync(sequence).ConfigureAwait(true);
        }
    }

    [RelayCommand]
    private async Task RunSequenceAsync(AddSequenceMetadata sequence)
    {
        if (sequence != null)
        {
            await ProcessSequenceAsync(sequence).ConfigureAwait(true);
        }
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        var table = GetTable();
        // An empty or missing table returns before the BeforeRowDelete event runs.
        if (table == null || table.Count == 0)
        {
            return;
        }

        if (!await TryDoTableEventAsync("BeforeRowDelete").ConfigureAwait(true))
        {
            return;
        }

        _grid?.CancelEdit();
        // Shown rows are mapped to table rows and sorted in descending order, so removing one row
        // does not shift the rest still waiting; e.g. table rows 1 and 4 are removed as 4, then 1.
        var rows = _grid?.SelectedRows?.Select(DataRow).OrderByDescending(i => i).ToArray();

        if (rows == null || rows.Length == 0)
        {
            // With no grid selection the table's current row is deleted without a confirmation;
            // only a grid selection is confirmed.
            rows = [table.SelectedIndex];
        }
        else if (_dialogs != null && !await _dialogs.ConfirmAsync(L.Get("#Document/Table/DeleteSelectedRowsQuestion"), L.Get("#Delete")).ConfigureAwait(true))
        {
            return;
        }

        foreach (var row in rows)
        {
            // Indexes outside the table, such as -1 from an unset SelectedIndex, are skipped, but
            // the after-delete events still run for them.
            if (row >= 0 && row < table.Count)
            {
                table.Remove(row);
            }

            // AfterRowDelete and TableDelete run once for each row, and their results are ignored,
            // so they cannot stop the loop.
            await TryDoTableEventAsync("AfterRowDelete").ConfigureAwait(true);
            await TryDoTableEventAsync("TableDelete").ConfigureAwait(true);
        }
        _grid?.ClearSelectedRows();
        RefreshGrid();
        RecalcAmount();
        UpdateCommandStates();
    }

    [RelayCommand]
    private async Task ClearAsync()
    {
        var table = GetTable();
        if (table == null || table.Count == 0)
        {
            return;
        }

        // BeforeClear may veto the clear before the user is asked, so a vetoed clear shows no
        // question.
        if (!await TryDoTableEventAsync("BeforeClear").ConfigureAwait(true))
        {
            return;
        }

        if (_dialogs != null && !await _dialogs.ConfirmAsync(L.Get("#Document/Table/ClearQuestion"), L.Get("#Clear")).ConfigureAwait(true))
        {
            return;
        }

        _grid?.CancelEdit();
        // CancelEdit runs first so that an open cell editor does not write into a row that no
        // longer exists.
        table.Clear();
        await TryDoTableEventAsync("AfterClear").ConfigureAwait(true);
        await TryDoTableEventAsync("TableDelete").ConfigureAwait(true);
        _grid?.ClearSelectedRows();
        RefreshGrid();
        RecalcAmount();
        UpdateCommandStates();
    }

    /// <summary>Перемещение строки вверх.</summary>
    [RelayCommand]
    private void MoveUp()
    {
        var table = GetTable();
        // Nothing happens at the first row or when no row is selected.
        if (table == null || table.SelectedIndex <= 0)
        {
            return;
        }

        _grid?.CancelEdit();
        var md = table.MetaData;
        // The line-number and owner fields are left out, so each position keeps its own number and
        // its link to the document while all other values trade places.
        var fields = md.Fields.Where(f =>
            f.DbFieldName != md.DocTableNumberField && f.FieldName != md.DocTableOwnerField).ToList();
        var currentIdx = table.SelectedIndex;
        var prevIdx = currentIdx - 1;
        // Both rows are cloned before any write, because the first loop overwrites the current row
        // and its old values are still needed for the neighbour.
        var currentRow = (KDataRow)table.GetRawData(currentIdx).Clone();
        var prevRow = (KDataRow)table.GetRawData(prevIdx).Clone();
        // The writes go through the table's indexer, which this swap relies on addressing the row
        // at SelectedIndex. E.g. at index 3, row 3 takes row 2's values, the selection moves to 2,
        // and row 2 then takes row 3's old values.
        foreach (var field in fields)
        {
            table[field.FieldName].SetValue(prevRow[field.DbFieldName]);
        }

        if (_grid != null)
        {
            _grid.SetRawSelectedRow(currentIdx - 1);
        }

        SelectedRow = _grid?.SelectedRow ?? currentIdx - 1;
        // The table's index must move before the second loop, or those writes would land on the
        // original row again.
        table.SelectedIndex = currentIdx - 1;
        foreach (var field in fields)
        {
            table[field.FieldName].SetValue(currentRow[field.DbFieldName]);
        }

        // The grid's multi-selection is cleared because it still names the old positions.
        _grid?.ClearSelectedRows();
        _grid?.RefreshStates();
        UpdateCommandStates();
    }

    /// <summary>Перемещение строки вниз.</summary>
    [RelayCommand]
    private void MoveDown()
    {
        var table = GetTable();
        // Nothing happens at the last row or when no row is selected; e.g. with 5 rows, index 4
        // returns.
        if (table == null || table.SelectedIndex < 0 || table.SelectedIndex >= table.Count - 1)
        {
            return;
        }

        // Same swap as MoveUp, done with the next row: the current row takes the next row's
        // values, the selection moves down one, and that row takes the saved current values.
        _grid?.CancelEdit();
        var md = table.MetaData;
        var fields = md.Fields.Where(f =>
            f.DbFieldName != md.DocTableNumberField && f.FieldName != md.DocTableOwnerField).ToList();
        var currentIdx = table.SelectedIndex;
        var nextIdx = currentIdx + 1;
        var currentRow = (KDataRow)table.GetRawData(currentIdx).Clone();
        var nextRow = (KDataRow)table.GetRawData(nextIdx).Clone();
        foreach (var field in fields)
        {
            table[field.FieldName].SetValue(nextRow[field.DbFieldName]);
        }

        if (_grid != null)
        {
            _grid.SetRawSelectedRow(currentIdx + 1);
        }

        SelectedRow = _grid?.SelectedRow ?? currentIdx + 1;
        table.SelectedIndex = currentIdx + 1;
        foreach (var field in fields)
        {
            table[field.FieldName].SetValue(currentRow[field.DbFieldName]);
        }

        _grid?.ClearSelectedRows();
        _grid?.RefreshStates();
        UpdateCommandStates();
    }

    /// <summary>Обработка команды "Добавить".</summary>
    public async Task ProcessSequenceAsync(AddSequenceMetadata sequence, object? excelOrClipboardParam = null)
    {
        // A read-only table ignores every sequence, including those started from the clipboard or
        // a fast selector.
        if (sequence == null || IsReadOnly)
        {
            return;
        }

        if (sequence.FromExcel)
        {
            // The Excel wizard needs an owner window, so without a dialog service the import does
            // nothing.
            var owner = _dialogs?.Owner;
            var table = GetTable();
            if (owner == null || table == null)
            {
                return;
            }

            var docName = _runtime.DocumentObject?.ObjectName
                          ?? ResolveDocumentMetadata()?.ObjectName ?? string.Empty;
            // A cancelled or failed import stops here: TableInsert does not run and the grid is
            // not refreshed.
            var ok = await ExcelImportWizard.RunAsync(owner, table, _metadata, docName).ConfigureAwait(true);
            if (!ok)
            {
                return;
            }

            await TryDoTableEventAsync("TableInsert").ConfigureAwait(true);
            RefreshGrid();
            RecalcAmount();
            UpdateCommandStates();
            return;
        }

        // Ordinary sequences are lists of runtime actions; a false result skips the TableInsert
        // event and the refresh.
        var sequenceOk = await _runtime.DoActionsAsync(sequence.Actions).ConfigureAwait(true);
        if (!sequenceOk)
        {
            return;
        }

        await TryDoTableEventAsync("TableInsert").ConfigureAwait(true);
        RefreshGrid();
        RecalcAmount();
        UpdateCommandStates();
    }

    public async Task ProcessClipboardAsync()
    {
        if (IsReadOnly)
        {
            return;
        }

        // Only the first sequence flagged IsClipboard is used; with none, pasting does nothing.
        var sequence = _metadata.Sequences.FirstOrDefault(s => s.IsClipboard);
        if (sequence == null)
        {
            return;
        }

        if (string.IsNullOrEmpty(sequence.DictionaryName))
        {
            await (_dialogs?.ShowErrorAsync("DictionaryName not selected.") ?? Task.CompletedTask).ConfigureAwait(true);
            return;
        }

        var text = _dialogs?.Owner?.Clipboard != null
            ? await _dialogs.Owner.Clipboard.TryGetTextAsync().ConfigureAwait(true)
            : null;
        var codes = AvaloniaExcelHelper.ParseClipboardCodes(text);
        if (codes.Length == 0)
        {
            return;
        }

        // Only codes that the repository resolves as items of the sequence's dictionary are kept;
        // e.g. three pasted codes with one unknown leave two. If none is left, nothing runs.
        var validated = codes.Where(code =>
                KApp.Context?.Repository?.GetDictionaryItem(sequence.DictionaryName, code) != null)
            .ToArray();
        if (validated.Length == 0)
        {
            return;
        }

        // The validated codes go into the form context under the sequence's Param as an array, and
        // the sequence then runs its actions.
        var param = AvaloniaFormRuntime.NormalizeParamName(sequence.Param);
        EnsureContextProperty(param);
        _runtime.FormContext[param].SetValue(validated);
        await ProcessSequenceAsync(sequence).ConfigureAwait(true);
    }

    public void OnFastSelected(AddSequenceMetadata sequence, int dictCode)
    {
        // Codes of zero or below count as no selection and are ignored.
        if (sequence == null || dictCode <= 0 || IsReadOnly)
        {
            return;
        }

        if (AvaloniaFormRuntime.DataIsParameter(sequence.Param))
        {
            var param = AvaloniaFormRuntime.NormalizeParamName(sequence.Param);
            // The parameter is created as a dictionary field for the sequence's dictionary when it
            // does not exist yet, so the stored code belongs to that dictionary.
            EnsureDictionaryContextProperty(param, sequence.DictionaryName);
            _runtime.FormContext[param].SetValue(dictCode);
        }

        // The sequence runs without being awaited, so this method returns before the rows are
        // added.
        _ = ProcessSequenceAsync(sequence);
    }

    private void BuildAddSequences()
    {
        // Unnamed, clipboard and fast sequences are left out; those have their own entry points.
        var sequences = _metadata.Sequences
            .Where(s => !string.IsNullOrEmpty(s.Name) && !s.IsClipboard && !s.IsFast)
            .ToList();
        foreach (var sequence in sequences)
        {
            AddSequences.Add(new DocTableAddSequenceItem
            {
                Sequence = sequence,
                Label = L.Text(sequence.Name) ?? sequence.Name,
                IsDefault = sequence.IsDefault || sequences.Count == 1,
                FromExcel = sequence.FromExcel,
                Image = ResolveSequenceImage(sequence),
                IconKind = ResolveSequenceIconKind(sequence)
            });
        }

        CanAdd = AddSequences.Count > 0;
        // HasAddSequences is computed from the collection, so its change is raised by hand.
        OnPropertyChanged(nameof(HasAddSequences));
    }

    private static Bitmap? ResolveSequenceImage(AddSequenceMetadata? sequence)
    {
        if (sequence == null)
        {
            return null;
        }

        if (!string.IsNullOrEmpty(sequence.Image))
        {
            return RibbonIconLoader.LoadResourceImage(sequence.Image);
        }

        return null;
    }

    private static Material.Icons.MaterialIconKind? ResolveSequenceIconKind(AddSequenceMetadata? sequence)
    {
        if (sequence == null)
        {
            return null;
        }

        // An icon kind is given only when the sequence has no image of its own; of the rest, only
        // Excel sequences get the standard Excel icon.
        if (!string.IsNullOrEmpty(sequence.Image))
        {
            return null;
        }

        if (sequence.FromExcel)
        {
            return AvaloniaToolbarIcons.TryGetStandardKind("FromExcel");
        }

        return null;
    }

    private void BuildExtraToolItems()
    {
        foreach (var tool in _metadata.ToolItems)
        {
            // A separator gets no runtime and no checked field; metadata items that are neither
            // separators nor buttons are skipped.
            if (tool is ToolSeparatorMetadata)
            {
                ExtraToolItems.Add(new DocTableToolItemViewModel(null, null) { IsSeparator = true });
                continue;
            }

            if (tool is not ToolButtonMetadata button)
            {
                continue;
            }

            AvaloniaToolbarIcons.Resolve(button.Image, out var image, out var kind);
            var checkedParam = button.HaveParam("Checked") ? button.GetParam<string>("Checked") : null;
            // A Checked value makes the button checkable only when it names a form parameter; any
            // other value leaves the button plain.
            var checkedField = AvaloniaFormRuntime.DataIsParameter(checkedParam)
                ? AvaloniaFormRuntime.NormalizeParamName(checkedParam)
                : null;
            var toolItem = new DocTableToolItemViewModel(_runtime, checkedField)
            {
                Label = AvaloniaMetadataLocalizer.Caption(button),
                Image = image,
                IconKind = kind,
                ShowImage = button.ShowImage,
                ShowText = button.ShowText,
                IsCheckable = checkedField != null
            };
            toolItem.Command = new AsyncRelayCommand(async () =>
            {
                // The button's Click actions run in order; a false result skips the refresh.
                if (!await _runtime.DoActionsAsync(button.Events.Where(e => e.EventType == "Click")
                            .SelectMany(e => e.Actions)).ConfigureAwait(true))
                {
                    return;
                }

                RefreshGrid();
                RecalcAmount();
                UpdateCommandStates();
            });

            // Parameter names that should resync this button, compared without regard to case.
            var watched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(checkedField))
            {
                watched.Add(checkedField);
            }

            if (button.HaveParam(nameof(button.Enabled)))
            {
                var enabledExpr = button.Enabled;
                if (AvaloniaFormRuntime.DataIsParameter(enabledExpr))
                {
                    watched.Add(AvaloniaFormRuntime.NormalizeParamName(enabledExpr));
                }
            }

            if (watched.Count > 0)
            {
                _runtime.RegisterParamChangedHandler(() =>
                {
                    // A null LastChangedParam lets the sync run, so a change that names no
                    // parameter refreshes every watched button.
                    if (_runtime.LastChangedParam != null && !watched.Contains(_runtime.LastChangedParam))
                    {
                        return;
                    }

                    toolItem.SyncCheckedFromContext();
                    if (button.HaveParam(nameof(button.Enabled)))
                    {
                        toolItem.IsEnabled = Prisanix.Database.DataConverter.ToBoolean(
                            _runtime.GetValueOrRunExpression(button.Enabled));
                    }
                });
            }

            // The first sync runs at once, so the button starts with the current checked and
            // enabled values before any parameter changes.
            toolItem.SyncCheckedFromContext();
            if (button.HaveParam(nameof(button.Enabled)))
            {
                toolItem.IsEnabled = Prisanix.Database.DataConverter.ToBoolean(_runtime.GetValueOrRunExpression(button.Enabled));
            }

            ExtraToolItems.Add(toolItem);
        }
    }

    private void BuildFastSelectors()
    {
        // Fast selectors need a dictionary; a fast sequence without a DictionaryName gets no
        // selector and no add entry.
        foreach (var sequence in _metadata.Sequences.Where(s => s.IsFast && !string.IsNullOrEmpty(s.DictionaryName)))
        {
            FastSelectors.Add(new DocTableFastSelectorItem
            {
                Sequence = sequence,
                Placeholder = L.Text(sequence.Name) ?? sequence.Name,
                DictionaryName = sequence.DictionaryName!,
                DictionaryType = sequence.DictionaryType,
                ServiceName = sequence.ServiceName,
                MethodName = sequence.MethodName,
                ListFields = sequence.GetChildren<DictionaryListField>().ToArray()
            });
        }
    }

    private DocumentTableObject? GetTable()
    {
        var document = _runtime.DocumentObject;
        // Same range check as in BindDocument: a missing document or an index outside its tables
        // gives null.
        if (document == null || _metadata.TableIndex < 0 || _metadata.TableIndex >= document.Tables.Count)
        {
            return null;
        }

        return document.Tables[_metadata.TableIndex];
    }

    private void RecalcAmount()
    {
        // Without a ColumnForAmount no total is kept.
        if (string.IsNullOrEmpty(_metadata.ColumnForAmount))
        {
            return;
        }

        var document = _runtime.DocumentObject;
        var table = GetTable();
        if (document?.MetaData?.CommonMetaData == null || table == null)
        {
            return;
        }

        // Sums the column over all rows, casting each value to decimal; an empty table gives 0.
        var sum = table.CreateIterator().AsEnumerable().Sum(t => (decimal)t[_metadata.ColumnForAmount]);
        // The amount field is looked up among the common fields by matching the common metadata's
        // AmountField; when it is not found, the total is dropped.
        var amountField = document.MetaData.CommonMetaData.Fields.FirstOrDefault(f =>
            f.LikeIs(document.MetaData.CommonMetaData.AmountField));
        if (amountField == null)
        {
            return;
        }

        // The total is written into the document, which is what Save stores: the form context hands
        // it on only outside a batch update, and a service's result rebinds the table inside one.
        // It is also written under both the field name and the DB field name, so either name in the
        // form context sees it.
        document[amountField.FieldName] = sum;
        EnsureContextProperty(amountField.FieldName);
        EnsureContextProperty(amountField.DbFieldName);
        _runtime.FormContext[amountField.FieldName].SetValue(sum);
        _runtime.FormContext[amountField.DbFieldName].SetValue(sum);
    }

    private void RefreshGrid()
    {
        if (_grid == null)
        {
            return;
        }

        var table = GetTable();
        var selected = table?.SelectedIndex ?? -1;
        // Clearing the source first forces a full rebind even when the table instance has not
        // changed.
        _grid.DataSource = null;
        _grid.DataSource = table;
        // The table's own SelectedIndex is restored after the rebind, since the new source resets
        // the grid's selection.
        _grid.SetRawSelectedRow(selected);
        _grid.RefreshStates();
    }

    private void UpdateCommandStates()
    {
        var table = GetTable();
        var count = table?.Count ?? 0;
        var selected = table?.SelectedIndex ?? -1;
        // Each command is off while read-only. E.g. with 5 rows and index 4 selected, MoveUp is on
        // and MoveDown off, because 4 is not below 4.
        CanAdd = !IsReadOnly && AddSequences.Count > 0;
        CanDelete = !IsReadOnly && count > 0;
        CanClear = !IsReadOnly && count > 0;
        CanMoveUp = !IsReadOnly && count > 0 && selected > 0;
        CanMoveDown = !IsReadOnly && count > 0 && selected >= 0 && selected < count - 1;
    }

    /// <summary>
    /// The edited column's field goes into the CurrentColumnName parameter, as the desktop's table part hands it,
    /// and the edited line is the table's current one for the services (a line shown selected from the start is not yet).
    /// </summary>
    private void PushEditedCell()
    {
        // ElementAtOrDefault gives null when SelectedColumn is out of range, e.g. -1, and then the
        // column parameter is left unchanged.
        var column = _grid?.VisibleColumns.ElementAtOrDefault(_grid.SelectedColumn);
        if (!string.IsNullOrEmpty(_metadata.CurrentColumnName) && column != null)
        {
            var currentColumnParam = AvaloniaFormRuntime.NormalizeParamName(_metadata.CurrentColumnName);
            EnsureContextProperty(currentColumnParam);
            _runtime.FormContext[currentColumnParam] = column.FieldName;
        }

        if (GetTable() is { } table && _grid != null)
        {
            // The shown row is mapped through DataRow, so a sorted grid still marks the right
            // table row.
            table.SelectedIndex = DataRow(_grid.SelectedRow);
        }
    }

    /// <summary>
    /// The edited cell is pushed before the events, so EndEdit and TableEndEdit see the line and
    /// column just edited; the total is then recomputed.
    /// </summary>
    private async void OnGridEditEnded(object? sender, EventArgs e)
    {
        PushEditedCell();
        await TryDoTableEventAsync("EndEdit").ConfigureAwait(true);
        await TryDoTableEventAsync("TableEndEdit").ConfigureAwait(true);
        RecalcAmount();
        UpdateCommandStates();
    }

    private bool OnBeforeRowEdit(IGridView grid)
    {
        if (IsReadOnly)
        {
            return false;
        }

        // An edit begun again once the table event allowed it goes ahead; one asked for again while
        // the event still runs (the second click of a double click) waits for that answer.
        if (_rowEditAllowed || _rowEditBegin is { IsCompleted: false })
        {
            // While the restart is pending and the flag is off, further requests are refused until
            // the event answers.
            return _rowEditAllowed;
        }

        // The grid expects a synchronous answer, but the table event's service call finishes on
        // this (UI) thread: unless the event has answered at once, the edit is cancelled and begun
        // again when the event allows it. The event sees the cell to edit. A false result, or a
        // read-only form, cancels the edit.
        PushEditedCell();
        var allowed = TryDoTableEventAsync("BeforeRowEdit");
        if (allowed.IsCompleted)
        {
            return allowed.GetAwaiter().GetResult();
        }

        // The row and column are captured now, so the restart opens the cell asked for even if the
        // selection moves meanwhile.
        _rowEditBegin = BeginEditWhenAllowedAsync(allowed, grid.SelectedRow, grid.SelectedColumn);
        return false;
    }

    /// <summary>
    /// True only inside the dispatched StartEdit call, so the BeforeRowEdit that the restart raises
    /// passes without running the event again.
    /// </summary>
    private bool _rowEditAllowed;
    /// <summary>
    /// Pending restart of an edit whose BeforeRowEdit event had not finished; it is replaced on the
    /// next request once complete.
    /// </summary>
    private Task? _rowEditBegin;

    private async Task BeginEditWhenAllowedAsync(Task<bool> allowed, int row, int column)
    {
        // A false event result leaves the edit cancelled.
        if (!await allowed.ConfigureAwait(true))
        {
            return;
        }

        // The event's refresh rebinds the grid, whose scroll to the selected row (posted at
        // ContextIdle) would end an edit begun before it: the edit is begun after it.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _rowEditAllowed = true;
            try
            {
                _grid?.StartEdit(row, column);
            }
            finally
            {
                _rowEditAllowed = false;
            }
        }, DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Last shown row that was handled, so SelectedRowChanged runs only when the row actually
    /// differs.
    /// </summary>
    private int _lastSelectedRow = -1;

    /// <summary>The table's row shown at a grid row: a sorted grid shows the table's rows in another order.</summary>
    private int DataRow(int shownRow) => shownRow < 0 || shownRow >= _grid!.GetCount() ? shownRow : ((DocumentTableIterator)_grid.Data!.GetRow(shownRow)!).Position;
    
    /// <summary>
    /// Grid selection flows into the table's SelectedIndex, SelectedRow, the per-field current
    /// parameters and the selected-rows parameter, in that order.
    /// </summary>
    private void OnGridSelectedRowChanged(object? sender, EventArgs e)
    {
        if (_suppressSelectionEvents || _grid == null)
        {
            return;
        }

        var table = GetTable();
        if (table == null)
        {
            return;
        }

        table.SelectedIndex = DataRow(_grid.SelectedRow);
        SelectedRow = _grid.SelectedRow;

        // Each field with a CurrentName copies the selected row's value into that form parameter;
        // the property is created even when no valid row is selected.
        foreach (var field in _metadata.Fields.Where(f => !string.IsNullOrEmpty(f.CurrentName)))
        {
            var currentParam = AvaloniaFormRuntime.NormalizeParamName(field.CurrentName);
            EnsureContextProperty(currentParam);
            if (table.SelectedIndex >= 0 && table.SelectedIndex < table.Count)
            {
                _runtime.FormContext[currentParam] = table[field.Name];
            }
        }

        if (!string.IsNullOrEmpty(_metadata.SelectedRowsParamName))
        {
            var selectedRowsParam = AvaloniaFormRuntime.NormalizeParamName(_metadata.SelectedRowsParamName);
            EnsureContextProperty(selectedRowsParam);
            // The selected rows are stored as table row indexes, not shown positions, or an empty
            // array when the grid reports none.
            _runtime.FormContext[selectedRowsParam].SetValue(_grid.SelectedRows?.Select(DataRow).ToArray() ?? Array.Empty<int>());
        }

        if (_lastSelectedRow != _grid.SelectedRow && table.Count > 0)
        {
            // The event is not awaited, so its actions may still run after the handler returns.
            TryDoTableEventAsync("SelectedRowChanged");
        }

        _lastSelectedRow = _grid.SelectedRow;
        UpdateCommandStates();
    }

    private async Task<bool> TryDoTableEventAsync(string eventType)
    {
        // Matching events run in metadata order and stop at the first false; with no matching
        // event the result is true.
        foreach (var ev in _metadata.Events.Where(e => e.EventType == eventType))
        {
            if (!await _runtime.DoActionsAsync(ev.Actions).ConfigureAwait(true))
            {
                return false;
            }
        }

        return true;
    }

    private DocumentMetadata? ResolveDocumentMetadata()
    {
        // Only document forms that name a document resolve metadata; all other forms give null,
        // and the columns are built without it.
        if (_runtime.FormMetadata is not DocumentFormMetadata form || string.IsNullOrEmpty(form.DocumentName))
        {
            return null;
        }

        var app = KApp.Context;
        var md = app?.Metadata;
        return md?.Documents.FirstOrDefault(d => d.ObjectName == form.DocumentName);
    }

    private void EnsureContextProperty(string name)
    {
        // Existing properties are kept unchanged, and empty names are ignored.
        if (string.IsNullOrEmpty(name) || _runtime.FormContext.HaveProperty(name))
        {
            return;
        }

        _runtime.FormContext.AddProperty(new ObjectField(name, name));
    }

    private void EnsureDictionaryContextProperty(string name, string dictionaryName)
    {
        if (string.IsNullOrEmpty(name) || _runtime.FormContext.HaveProperty(name))
        {
            return;
        }

        // Without a dictionary name or an application context, a plain object property is created
        // instead.
        if (!string.IsNullOrEmpty(dictionaryName) && KApp.Context != null)
        {
            _runtime.FormContext.AddProperty(new DictionaryField(name, name, string.Empty,
                dictionaryName, KApp.Context.Name, false));
            return;
        }

        EnsureContextProperty(name);
    }
}
