/*
 * Implements a single-choice picker for dictionary items. It is a text box whose typed text starts
 * a background two-step search, with the matches shown in a grid inside a popup, plus buttons that
 * open a full selection dialog or clear the choice. Typing flows through OnTextChanged into
 * SearchAutocompleteAsync, which runs LoadAutocompleteResult off the UI thread and tags each
 * request with a Guid so only the newest answer reaches ShowSuggestions. Enter, the arrow keys,
 * double-tap, the buttons and focus loss all end in ApplySelection, which stores the choice, drops
 * cached results and raises the change events. Grid columns come from explicit fields, dictionary
 * metadata or a Code/Name default, and the same field list drives the data query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Prisanix;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.UI.Avalonia.Controls.Dictionary;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Dictionaries;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;

namespace Prisanix.UI.Avalonia.Controls.Dictionary;

/// <summary>
/// Single-select dictionary control with AutoComplete-style suggestions (AvaloniaGridView popup).
/// </summary>
public partial class DictionarySingleSelector : UserControl
{
    /// <summary>
    /// Current selection; null means empty, which SelectedCode reports as 0. ApplySelection stores
    /// null for an object whose Code is 0.
    /// </summary>
    private DictionaryObject? _selectedObject;
    /// <summary>
    /// Rows of the latest suggestion search. Enter and focus loss commit from it without an
    /// explicit row choice, so its cursor position is moved there. ApplySelection clears it on
    /// every selection.
    /// </summary>
    private QueryResult? _lastResult;
    private bool _showOpenButton;
    private bool _selectMode;
    /// <summary>
    /// Set while the selection dialog is open, so a second F4 or button click returns at once
    /// instead of opening another dialog.
    /// </summary>
    private bool _selecting;
    /// <summary>
    /// Set by SetDisplayText around programmatic writes, so OnTextChanged does not start a search
    /// for text the control wrote itself.
    /// </summary>
    private bool _suppressTextChanged;
    /// <summary>
    /// Set for the whole of ApplySelectedSuggestionRow, so nothing done while applying a row can
    /// start a new search.
    /// </summary>
    private bool _applyingSuggestion;
    /// <summary>
    /// Fields sent to the data service as visible columns in LoadAutocompleteResult. They are
    /// rebuilt together with the grid columns, except in custom mode.
    /// </summary>
    private DictionaryListField[] _fields;
    /// <summary>
    /// Dictionary name the grid columns were last built for, with an empty string standing for no
    /// name. Null never matches, so setting it to null forces the next build.
    /// </summary>
    private string _columnsBuiltFor;
    /// <summary>
    /// Becomes true on the first SetColumns call and is never reset. From then on, both
    /// metadata-based builders defer to the custom fields.
    /// </summary>
    private bool _useCustomColumns;

    /// <summary>
    /// Parameterless form for XAML; the control starts with no dictionary name.
    /// </summary>
    public DictionarySingleSelector() : this(null) { }
    /// <summary>
    /// Id of the newest pending search; Guid.Empty means none. ApplySelection resets it, so a
    /// search that finishes after a selection is discarded.
    /// </summary>
    private Guid _requestId = Guid.Empty;
    private bool _showSelectButton = true;
    private bool _showClearButton = true;
    private bool _changeTextOnSelect = true;
    /// <summary>
    /// Minimum popup width. ShowSuggestions uses the larger of this value and the text box width.
    /// </summary>
    private int _dropDownWidth = 700;
    /// <summary>
    /// Grid column selected when the popup opens. Each column build sets it again to match its own
    /// layout.
    /// </summary>
    private int _startColumnIndex = 1;

    public DictionarySingleSelector(string? dictionaryName)
    {
        // Must run first, because ApplyButtonVisibility and the later calls reach the named child
        // controls.
        InitializeComponent();
        DictionaryName = dictionaryName;
        DictionaryStatus = DictionaryStatusFilter.NotDeleted;
        DictionaryType = DictionaryTypeFilter.All;
        // With the default of 3, typed text of one or two characters starts no search unless it is
        // all digits and at least two characters long.
        CompleteLength = 3;
        // With the defaults, the select and clear buttons show and the open button is hidden. The
        // text box stays editable because the select button is shown.
        ApplyButtonVisibility();
        // Fills only the field list; grid columns are built later by EnsureColumnsReady.
        InitDefaultFields();
    }

    /// <summary>Focus the inner text box and select all text for editing.</summary>
    public new bool Focus(NavigationMethod method = NavigationMethod.Unspecified, KeyModifiers keyModifiers = KeyModifiers.None)
    {
        // If focusing fails now, the same focus and select-all are tried once more from the
        // dispatcher at Input priority. The returned value reports only the first attempt.
        if (DisplayTextBox == null) return false;
        var result = DisplayTextBox.Focus(method, keyModifiers);
        if (result)
        {
            SelectAllText();
            return result;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (DisplayTextBox == null) return;
            if (DisplayTextBox.Focus())
                SelectAllText();
        }, DispatcherPriority.Input);

        return result;
    }

    private void SelectAllText()
    {
        DisplayTextBox?.SelectAll();
        // The repeated SelectAll at Loaded priority selects the text again after pending
        // dispatcher work of higher priority has run.
        Dispatcher.UIThread.Post(() => DisplayTextBox?.SelectAll(), DispatcherPriority.Loaded);
    }

    /// <summary>Dictionary metadata name.</summary>
    public string? DictionaryName { get; set; }

    /// <summary>Custom list form name.</summary>
    public string? DictionaryFormName { get; set; }

    /// <summary>Status filter in selection list.</summary>
    public DictionaryStatusFilter DictionaryStatus { get; set; }

    /// <summary>Type filter in selection list (folders / elements / all).</summary>
    public DictionaryTypeFilter DictionaryType { get; set; }

    /// <summary>Additional filters for selection dialog and server-side suggestions.</summary>
    public IEnumerable<DictionaryListFilterField>? CustomFilter { get; set; }

    /// <summary>Owner code passed to the selection dialog.</summary>
    public int OwnerCode { get; set; }

    /// <summary>Minimum characters before autocomplete search.</summary>
    public int CompleteLength { get; set; }

    /// <summary>
    /// ServiceName and MethodName replace the second, row-loading step of LoadAutocompleteResult;
    /// empty values fall back to System and GetDictionaryListData. AddSearchFilter runs on the
    /// first-step search context after the standard entries are set, so it can add to them or
    /// overwrite them.
    /// </summary>
    public string? ServiceName { get; set; }
    public string? MethodName { get; set; }
    public Action<MethodContext>? AddSearchFilter { get; set; }
    /// <summary>
    /// When true, losing focus only hides the popup. Typed text is neither committed nor replaced
    /// with the current display text.
    /// </summary>
    public bool SkipLostFocusSelection { get; set; }

    /// <summary>
    /// Consulted after the popup navigation keys but before F4, Delete and Enter. Returning true
    /// marks the key handled and stops further processing.
    /// </summary>
    public Func<KeyEventArgs, bool>? CustomProcessKey { get; set; }

    /// <summary>
    /// In the shown code its only effect is through ApplyButtonVisibility: the text box stays
    /// editable if either SelectMode or ShowSelectButton is true.
    /// </summary>
    public bool SelectMode
    {
        get => _selectMode;
        set
        {
            _selectMode = value;
            ApplyButtonVisibility();
        }
    }

    /// <summary>
    /// When false, the text box is emptied after a selection, and after a vetoed change, instead of
    /// showing DisplayText.
    /// </summary>
    public bool ChangeTextOnSelect
    {
        get => _changeTextOnSelect;
        set => _changeTextOnSelect = value;
    }

    public void SetPlaceHolder(string text)
    {
        if (DisplayTextBox != null)
            DisplayTextBox.PlaceholderText = text ?? string.Empty;
    }

    /// <summary>
    /// Reports true when there is no grid; the setter does nothing in that case.
    /// </summary>
    public bool ShowHeadersInAutoComplete
    {
        get => SuggestionsGrid?.ShowHeader ?? true;
        set
        {
            if (SuggestionsGrid != null)
                SuggestionsGrid.ShowHeader = value;
        }
    }

    public int DropDownWidth
    {
        get => _dropDownWidth;
        // Zero or negative values become 320, not the initial 700. For example, setting 0 stores
        // 320.
        set => _dropDownWidth = value > 0 ? value : 320;
    }

    public bool ShowSelectButton
    {
        get => _showSelectButton;
        // Hiding the select button also makes the text box read-only unless SelectMode is on. That
        // stops typed searches and lets Delete clear the selection.
        set
        {
            _showSelectButton = value;
            ApplyButtonVisibility();
        }
    }

    public bool ShowClearButton
    {
        get => _showClearButton;
        set
        {
            _showClearButton = value;
            ApplyButtonVisibility();
        }
    }

    public bool ShowOpenButton
    {
        get => _showOpenButton;
        set
        {
            _showOpenButton = value;
            ApplyButtonVisibility();
        }
    }

    /// <summary>Selected dictionary code (0 when empty).</summary>
    public int SelectedCode
    {
        get => _selectedObject?.Code ?? 0;
        // Setting the current code does nothing. A nonzero code is looked up in the repository; if
        // that lookup finds nothing, or DictionaryName is empty, the selection is cleared.
        // checkStatus is false, so a deleted item or any type can be set this way, but
        // BeforeSelectedCodeChanged can still veto.
        set
        {
            var current = _selectedObject?.Code ?? 0;
            if (current == value)
                return;

            DictionaryObject? dict = null;
            if (value != 0 && !string.IsNullOrEmpty(DictionaryName))
                dict = KApp.Context?.Repository?.GetDictionaryItem(DictionaryName, value);

            ApplySelection(dict, raiseChanged: true, checkStatus: false);
        }
    }

    /// <summary>Display text via <see cref="object.ToString"/> on selected dictionary object.</summary>
    public string DisplayText => _selectedObject?.ToString() ?? string.Empty;

    /// <summary>Edit state text (autocomplete filter while typing).</summary>
    public string Text
    {
        // Returns the raw text box content, which may differ from DisplayText while the user is
        // typing. The setter goes through SetDisplayText, so it starts no search.
        get => DisplayTextBox?.Text ?? string.Empty;
        set => SetDisplayText(value);
    }

    /// <summary>
    /// Raised by ApplySelection after the new value is stored, including when it is cleared. It is
    /// not raised when a veto or the status and type check rejects the change.
    /// </summary>
    public event EventHandler? SelectedCodeChanged;

    /// <summary>Called before selection changes; return false to cancel.</summary>
    public event Func<int, bool>? BeforeSelectedCodeChanged;

    /// <summary>Raised before opening the dictionary list dialog.</summary>
    public event EventHandler? BeforeSelect;

    /// <summary>Opens the selection dialog.</summary>
    public Task StartEditAsync() => SelectElementAsync();

    /// <summary>Builds suggestions columns from metadata if not set yet.</summary>
    public void EnsureColumnsReady()
    {
        // Custom columns always win. Otherwise columns are rebuilt only when the grid is empty or
        // was built for another name; switching DictionaryName from A to B makes the stored name
        // mismatch and triggers a rebuild.
        if (_useCustomColumns)
        {
            ApplyCustomColumnsToGrid();
            return;
        }

        if (SuggestionsGrid != null && SuggestionsGrid.Columns.Count > 0
            && string.Equals(_columnsBuiltFor, DictionaryName ?? string.Empty, StringComparison.Ordinal))
            return;

        if (!string.IsNullOrEmpty(DictionaryName))
            SetColumnsFromMetadata();
        else
            EnsureDefaultColumns();
    }

    /// <summary>Forces next EnsureColumnsReady to rebuild suggestion columns from metadata.</summary>
    public void InvalidateSearchColumns()
    {
        _columnsBuiltFor = null;
    }

    /// <summary>Sets explicit columns for suggestions grid.</summary>
    public void SetColumns(DictionaryListField[]? columns)
    {
        // A null argument becomes an empty field list. Clearing _columnsBuiltFor makes the cache
        // check in ApplyCustomColumnsToGrid fail, so the grid is rebuilt now.
        _fields = columns ?? Array.Empty<DictionaryListField>();
        _useCustomColumns = true;
        _columnsBuiltFor = null;
        ApplyCustomColumnsToGrid();
    }

    private void ApplyCustomColumnsToGrid()
    {
        if (SuggestionsGrid != null && SuggestionsGrid.Columns.Count > 0
            && string.Equals(_columnsBuiltFor, DictionaryName ?? string.Empty, StringComparison.Ordinal))
            return;

        var fields = _fields ?? Array.Empty<DictionaryListField>();
        var gridColumns = DictionaryListColumnBuilder.BuildFields(fields, DictionaryName).ToList();
        // The start column is found by field name in the built grid columns, because a field's
        // index and its grid column's index need not line up.
        _startColumnIndex = ResolveStartColumnIndex(fields, gridColumns);
        _columnsBuiltFor = DictionaryName ?? string.Empty;

        SuggestionsGrid?.ReplaceColumns(gridColumns);
    }

    /// <summary>
    /// Chooses the column selected when suggestions open, in this order. First, a non-status field
    /// that HaveParam reports as having StartColumn, with StartColumn true, matched by exact or
    /// suffix field name. Next, a column named like the metadata name field or the second literal
    /// name. Otherwise index 1, or 0 when there is only one column.
    /// </summary>
    private static int ResolveStartColumnIndex(IReadOnlyList<DictionaryListField> fields, IReadOnlyList<AvaloniaGridColumn> gridColumns)
    {
        if (fields == null || gridColumns == null || gridColumns.Count == 0)
            return 0;

        var startField = fields.FirstOrDefault(f =>
            f != null
            && f is not StatusDictionaryListField
            && f.HaveParam<DictionaryListField, bool>(x => x.StartColumn)
            && f.StartColumn);

        if (startField != null)
        {
            for (var i = 0; i < gridColumns.Count; i++)
            {
                // Names compare case-insensitively, either equal or as a suffix. For example, a
                // grid field "ItemName" matches a start field named "Name".
                if (string.Equals(gridColumns[i].FieldName, startField.Name, StringComparison.OrdinalIgnoreCase)
                    || gridColumns[i].FieldName != null
                    && startField.Name != null
                    && gridColumns[i].FieldName.EndsWith(startField.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
        }

        for (var i = 0; i < gridColumns.Count; i++)
        {
            if (string.Equals(gridColumns[i].FieldName, DictionaryMetadata.NameFieldName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(gridColumns[i].FieldName, "Наименование", StringComparison.OrdinalIgnoreCase))
                return i;
        }

        // With three unmatched columns this gives Min(1, 2) = 1; with a single column it gives
        // Min(1, 0) = 0.
        return Math.Min(1, gridColumns.Count - 1);
    }

    /// <summary>Loads columns from <see cref="DictionaryMetadata"/>.</summary>
    public void SetColumnsFromMetadata()
    {
        if (_useCustomColumns)
        {
            ApplyCustomColumnsToGrid();
            return;
        }

        if (SuggestionsGrid != null && SuggestionsGrid.Columns.Count > 0
            && string.Equals(_columnsBuiltFor, DictionaryName ?? string.Empty, StringComparison.Ordinal))
            return;

        // The metadata is found by exact ObjectName match. If none is found, the plain Code/Name
        // default is used instead.
        var dictMetadata = KApp.Context?.Metadata?.Dictionaries
            .FirstOrDefault(m => m.ObjectName == DictionaryName);
        if (dictMetadata == null)
        {
            EnsureDefaultColumns();
            return;
        }

        // The field list carries the metadata's own code and name field names for the query. The
        // grid columns bind to the fixed CodeFieldName and NameFieldName, with a status column in
        // front.
        var fields = new List<DictionaryListField>();
        fields.Add(new DictionaryListField
        {
            Name = dictMetadata.CodeField,
            Label = Localization.L.Get("#SystemFields/Code"),
            Width = 70,
            Type = FieldTypeId.Int32
        });
        fields.Add(new DictionaryListField
        {
            Name = dictMetadata.NameField,
            Label = Localization.L.Get("#SystemFields/Name"),
            StartColumn = true
        });

        var gridColumns = new List<AvaloniaGridColumn>
        {
            new AvaloniaDictionaryStatusColumn { FieldName = "Status", Width = 30, CustomWidth = true, ActualWidth = 30 },
            new AvaloniaDecimalColumn(DictionaryMetadata.CodeFieldName, Localization.L.Get("#SystemFields/Code"))
            {
                DecimalScale = 0,
                Width = 70,
                CustomWidth = true,
                ActualWidth = 70,
                ReadOnly = true
            },
            new AvaloniaTextColumn(DictionaryMetadata.NameFieldName, Localization.L.Get("#SystemFields/Name"))
            {
                ReadOnly = true
            }
        };

        // Fixed at 2, because the status and code columns come before the name column;
        // ResolveStartColumnIndex is not used here.
        _startColumnIndex = 2;

        // Each search result field adds a requested field and a typed grid column, so both follow
        // the three fixed columns in the same order.
        foreach (var field in dictMetadata.SearchResultFields)
        {
            fields.Add(new DictionaryListField { Name = field.DbFieldName });
            gridColumns.Add(CreateSearchResultColumn(field));
        }

        _fields = fields.ToArray();
        _columnsBuiltFor = DictionaryName ?? string.Empty;
        SuggestionsGrid?.ReplaceColumns(gridColumns);
    }

    private static AvaloniaGridColumn CreateSearchResultColumn(Field field)
    {
        // The localized caption falls back to FieldName. The casts below throw
        // InvalidCastException if a field's runtime class does not match its TypeId.
        var caption = Localization.L.Text(field.LocalName) ?? field.FieldName;
        switch (field.TypeId)
        {
            case FieldTypeId.Boolean:
                return new AvaloniaCheckBoxColumn(field.DbFieldName, caption)
                {
                    Width = 30,
                    CustomWidth = true,
                    ActualWidth = 30,
                    ReadOnly = true
                };
            case FieldTypeId.LinkToDictionary:
                var dictField = (DictionaryField)field;
                return new AvaloniaLinkToDictionaryColumn(field.DbFieldName, caption)
                {
                    DictionaryName = dictField.DictionaryName,
                    Width = 100,
                    CustomWidth = true,
                    ActualWidth = 100,
                    ReadOnly = true,
                    ShowSelectButton = false,
                    ShowClearButton = false
                };
            // All integer types share a decimal column with scale 0; the Decimal case uses the
            // field's own scale.
            case FieldTypeId.Int32:
            case FieldTypeId.Int64:
            case FieldTypeId.Int16:
            case FieldTypeId.Byte:
                return new AvaloniaDecimalColumn(field.DbFieldName, caption)
                {
                    DecimalScale = 0,
                    Width = 70,
                    CustomWidth = true,
                    ActualWidth = 70,
                    ReadOnly = true
                };
            case FieldTypeId.Decimal:
                var decimalField = (DecimalField)field;
                return new AvaloniaDecimalColumn(field.DbFieldName, caption)
                {
                    DecimalScale = decimalField.Scale,
                    Width = 70,
                    CustomWidth = true,
                    ActualWidth = 70,
                    ReadOnly = true
                };
            case FieldTypeId.String:
            case FieldTypeId.Attachment:
            case FieldTypeId.DateTime:
            case FieldTypeId.Image:
            case FieldTypeId.Text:
            default:
                return new AvaloniaTextColumn(field.DbFieldName, caption)
                {
                    Width = 100,
                    CustomWidth = true,
                    ActualWidth = 100,
                    ReadOnly = true
                };
        }
    }

    private void InitDefaultFields()
    {
        // Fallback fields using the literal names Code and Name, with Name marked as the start
        // column.
        _fields = new[]
        {
            new DictionaryListField
            {
                Name = "Code",
                Label = Localization.L.Get("#SystemFields/Code"),
                Width = 70,
                Type = FieldTypeId.Int32
            },
            new DictionaryListField
            {
                Name = "Name",
                Label = Localization.L.Get("#SystemFields/Name"),
                StartColumn = true
            }
        };
    }

    private void EnsureDefaultColumns()
    {
        // Unlike the metadata layout there is no status column, so index 1 is the name column. The
        // field list and build marker are reset even when the grid does not exist yet.
        if (SuggestionsGrid != null
            && SuggestionsGrid.Columns.Count > 0
            && string.Equals(_columnsBuiltFor, DictionaryName ?? string.Empty, StringComparison.Ordinal))
            return;

        InitDefaultFields();
        _startColumnIndex = 1;
        _columnsBuiltFor = DictionaryName ?? string.Empty;

        if (SuggestionsGrid == null)
            return;

        SuggestionsGrid.ReplaceColumns(new AvaloniaGridColumn[]
        {
            new AvaloniaDecimalColumn(DictionaryMetadata.CodeFieldName, Localization.L.Get("#SystemFields/Code"))
            {
                DecimalScale = 0,
                Width = 70,
                CustomWidth = true,
                ActualWidth = 70,
                ReadOnly = true
            },
            new AvaloniaTextColumn(DictionaryMetadata.NameFieldName, Localization.L.Get("#SystemFields/Name"))
            {
                ReadOnly = true
            }
        });
    }

    private void ApplyButtonVisibility()
    {
        if (SelectButton != null)
            SelectButton.IsVisible = _showSelectButton;

        if (ClearButton != null)
            ClearButton.IsVisible = _showClearButton;

        if (OpenButton != null)
            OpenButton.IsVisible = _showOpenButton;

        if (DisplayTextBox != null)
            DisplayTextBox.IsReadOnly = !_selectMode && !_showSelectButton;
    }

    private async void OnSelectClick(object? sender, RoutedEventArgs e)
    {
        // The popup is closed before the modal dialog opens.
        HideDropDown();
        await SelectElementAsync();
    }

    private void OnClearClick(object? sender, RoutedEventArgs e)
    {
        HideDropDown();
        // Clearing goes through ApplySelection with null, so BeforeSelectedCodeChanged can veto it
        // and SelectedCodeChanged fires.
        ApplySelection(null);
    }

    private void OnOpenClick(object? sender, RoutedEventArgs e)
    {
    }

    private async void OnTextKeyDown(object? sender, KeyEventArgs e)
    {
        // This block runs only while the popup is open and has rows. It consumes Escape, plain Up
        // or Down, and plain Enter, so those keys never reach the text box.
        if (SuggestionsPopup?.IsOpen == true && SuggestionsGrid != null && SuggestionsGrid.GetCount() > 0)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                HideDropDown();
                return;
            }

            if (e.KeyModifiers == KeyModifiers.None
                && (e.Key == Key.Down || e.Key == Key.Up))
            {
                e.Handled = true;
                MoveSuggestionSelection(e.Key == Key.Down ? 1 : -1);
                return;
            }

            if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
            {
                e.Handled = true;
                ApplySelectedSuggestionRow();
                return;
            }
        }

        if (CustomProcessKey != null && CustomProcessKey(e))
        {
            e.Handled = true;
            return;
        }

        // Keys pressed with any modifier stop here, with Down as the only exception. F4, Delete
        // and Enter below therefore act only without modifiers.
        if (e.KeyModifiers != KeyModifiers.None
            && e.Key != Key.Down)
            return;

        if (e.Key == Key.F4 && ShowSelectButton)
        {
            e.Handled = true;
            HideDropDown();
            await SelectElementAsync();
            return;
        }

        // In an editable text box Delete keeps its normal editing meaning; it clears the selection
        // only when the box is read-only.
        if (e.Key == Key.Delete && ShowClearButton && DisplayTextBox.IsReadOnly)
        {
            e.Handled = true;
            ApplySelection(null);
            return;
        }

        // If nothing can be committed, Enter stays unhandled and can reach other handlers.
        if (e.Key == Key.Enter && TryCommitFromTextOrSuggestions())
        {
            e.Handled = true;
        }
    }

    private void MoveSuggestionSelection(int delta)
    {
        if (SuggestionsGrid == null)
            return;

        var count = SuggestionsGrid.GetCount();
        if (count <= 0)
            return;

        // The row is clamped with no wrapping. With 5 rows and row 4 selected, Down gives 5,
        // clamped to 4; with row -1 and Up, it gives -2, clamped to 0.
        var row = SuggestionsGrid.SelectedRow + delta;
        if (row < 0)
            row = 0;
        else if (row >= count)
            row = count - 1;

        SuggestionsGrid.SelectedRow = row;
    }

    private void OnSuggestionsKeyDown(object? sender, KeyEventArgs e)
    {
        // These keys apply while the grid itself has focus. Escape also returns focus to the text
        // box so typing can go on.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            ApplySelectedSuggestionRow();
            return;
        }

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            HideDropDown();
            DisplayTextBox?.Focus();
        }
    }

    private void OnSuggestionsDoubleTapped(object? sender, TappedEventArgs e)
    {
        ApplySelectedSuggestionRow();
    }

    private void OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Programmatic writes and suggestion application never search. Emptying the text hides the
        // popup but keeps the current selection.
        if (_suppressTextChanged || _applyingSuggestion)
            return;
        if (DisplayTextBox.IsReadOnly)
            return;

        var text = DisplayTextBox.Text ?? string.Empty;
        if (string.IsNullOrEmpty(text))
        {
            HideDropDown();
            return;
        }
        
        // Не запускаем поиск, если TextBox не имеет фокуса
        if (!DisplayTextBox.IsFocused)
            return;

        // Fire-and-forget: load failures are caught inside, and stale results are dropped by the
        // request id.
        _ = SearchAutocompleteAsync(text);
    }

    private void OnTextLostFocus(object? sender, RoutedEventArgs e)
    {
        // Deferred so focus has reached its new target before the grid and popup are checked.
        // Clicking a suggestion must not close the popup first.
        Dispatcher.UIThread.Post(OnTextLostFocusDeferred, DispatcherPriority.Input);
    }

    private void OnTextLostFocusDeferred()
    {
        var gridFocused = SuggestionsGrid?.IsFocused == true;
        var popupFocused = SuggestionsPopup?.IsFocused == true;
        if (gridFocused || popupFocused)
            return;

        HideDropDown();

        if (SkipLostFocusSelection)
            return;

        var text = DisplayTextBox?.Text ?? string.Empty;
        // An automatic pick is made only when the text is non-empty and differs from both the Name
        // and the ToString of the current selection. A single cached row is taken. With several
        // rows, all-digit text takes the first row, which is the search service's first match
        // after the $SortIndex sort.
        if (!string.IsNullOrEmpty(text)
            && !string.Equals(_selectedObject?.Name, text, StringComparison.Ordinal)
            && !string.Equals(_selectedObject?.ToString(), text, StringComparison.Ordinal))
        {
            if (_lastResult?.Count == 1)
            {
                _lastResult.Position = 0;
                var dict = ResolveDictFromResultRow(_lastResult);
                if (dict != null)
                    ApplySelection(dict);
            }
            else if (text.Length > 0 && text.All(char.IsDigit) && _lastResult?.Count > 0)
            {
                _lastResult.ToBegin();
                var dict = ResolveDictFromResultRow(_lastResult);
                if (dict != null)
                    ApplySelection(dict);
            }
        }

        // When no new item was picked, any typed text that did not match is replaced by the
        // current selection's text.
        SetDisplayText(DisplayText);
    }

    private async Task SelectElementAsync()
    {
        // The order of steps matters: the re-entrance check, then an error box when no dictionary
        // is set, then BeforeSelect, then the owner window. Without an owner window the method
        // returns silently.
        if (_selecting)
            return;

        if (string.IsNullOrEmpty(DictionaryName))
        {
            var ownerForError = GetOwnerWindow();
            if (ownerForError != null)
                await new AvaloniaDialogService(ownerForError).ShowErrorAsync("Dictionary not selected.");
            return;
        }

        // Raised before CustomFilter and OwnerCode are read below, so handlers can still change
        // them for this dialog.
        BeforeSelect?.Invoke(this, EventArgs.Empty);

        var owner = GetOwnerWindow();
        if (owner == null)
            return;

        _selecting = true;
        try
        {
            var dialogs = new AvaloniaDialogService(owner);
            
            // The current SelectedCode is passed as the preselection. A null result means the
            // dialog was cancelled, and the selection is left unchanged.
            var dictionary = await dialogs.SelectDictionaryAsync(
                DictionaryName,
                DictionaryFormName,
                SelectedCode,
                OwnerCode,
                CustomFilter);

            if (dictionary != null)
                ApplySelection(dictionary);
        }
        finally
        {
            // Reset in finally, so an exception from the dialog does not lock the button.
            _selecting = false;
        }
    }

    private async Task SearchAutocompleteAsync(string text)
    {
        text ??= string.Empty;
        text = text.Trim();

        var alreadyShown = string.Equals(_selectedObject?.Name, text, StringComparison.Ordinal)
            || string.Equals(_selectedObject?.ToString(), text, StringComparison.Ordinal);
        // && binds tighter than ||. With CompleteLength 3, "ab" does not search, and "abc"
        // searches unless it equals the current selection's text. "12" always searches, even when
        // it matches the selection, because the digit branch ignores alreadyShown.
        var canSearch = text.Length >= CompleteLength && !alreadyShown
            || text.Length >= 2 && text.All(char.IsDigit);
        if (!canSearch)
            return;

        if (string.IsNullOrEmpty(DictionaryName) || KApp.Context == null)
            return;

        // Columns are ensured before the background work, so _fields matches the current
        // dictionary when LoadAutocompleteResult reads it.
        EnsureColumnsReady();
        // The id is checked after the await and again on the UI thread, so only the newest request
        // can replace _lastResult or open the popup.
        var requestId = Guid.NewGuid();
        _requestId = requestId;
        QueryResult? result = null;
        try
        {
            // Any load error is swallowed. The result stays null and is handled as "no matches",
            // which hides the popup.
            result = await Task.Run(() => LoadAutocompleteResult(text));
        }
        catch (Exception)
        {
        }

        if (_requestId != requestId)
            return;

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (_requestId != requestId)
                return;

            // Stored even when null, so Enter or focus loss cannot commit rows from an older
            // search.
            _lastResult = result;
            if (result == null || result.Count == 0)
            {
                HideDropDown();
                return;
            }

            ShowSuggestions(result);
        });
    }

    private void ShowSuggestions(QueryResult result)
    {
        if (SuggestionsGrid == null || SuggestionsPopup == null)
            return;

        EnsureColumnsReady();
        var searchStr = DisplayTextBox?.Text?.Trim() ?? string.Empty;
        // The popup is never narrower than the text box or DropDownWidth.
        SuggestionsGrid.Width = Math.Max(DisplayTextBox?.Bounds.Width ?? 0, DropDownWidth);
        SuggestionsPopup.Width = SuggestionsGrid.Width;
        SuggestionsGrid.HighLightSearchStr = string.Empty;
        SuggestionsGrid.DataSource = result;
        // Row 0 is preselected, so Enter commits the first match and the arrow keys start from the
        // top.
        SuggestionsGrid.SelectedRow = 0;
        SuggestionsGrid.SelectedColumn = _startColumnIndex;
        SuggestionsGrid.HighLightSearchStr = searchStr;
        SuggestionsPopup.IsOpen = true;
    }

    /// <summary>
    /// Runs on a worker thread in two steps. The search service returns matching codes in its
    /// ranked order; the data service then loads full rows for those codes with the configured
    /// fields and filters. KApp.Context is used without a null check because the caller has already
    /// checked it.
    /// </summary>
    private QueryResult? LoadAutocompleteResult(string text)
    {
        var dictMetadata = KApp.Context.Metadata.Dictionaries
            .FirstOrDefault(m => m.ObjectName == DictionaryName);
        if (dictMetadata == null)
            return null;

        // A new list, so the filters added below do not change the caller's CustomFilter sequence.
        var filter = (CustomFilter ?? Array.Empty<DictionaryListFilterField>()).ToList();

        if (DictionaryType == DictionaryTypeFilter.Groups)
        {
            filter.Add(new DictionaryListFilterField
            {
                FieldName = DictionaryMetadata.IsGroupFieldName,
                Operation = WhereOperation.Equal,
                Value = false
            });
        }
        else if (DictionaryType == DictionaryTypeFilter.Elements)
        {
            filter.Add(new DictionaryListFilterField
            {
                FieldName = DictionaryMetadata.IsGroupFieldName,
                Operation = WhereOperation.Equal,
                Value = true
            });
        }

        // NotDeleted adds Deleted = false and Deleted adds Deleted = true; any other status value
        // adds no condition.
        if (DictionaryStatus == DictionaryStatusFilter.Deleted)
        {
            filter.Add(new DictionaryListFilterField
            {
                FieldName = DictionaryMetadata.DeletedFieldName,
                Operation = WhereOperation.Equal,
                Value = true
            });
        }
        else if (DictionaryStatus == DictionaryStatusFilter.NotDeleted)
        {
            filter.Add(new DictionaryListFilterField
            {
                FieldName = DictionaryMetadata.DeletedFieldName,
                Operation = WhereOperation.Equal,
                Value = false
            });
        }

        var searchService = string.IsNullOrEmpty(dictMetadata.SearchService) ? "System" : dictMetadata.SearchService;
        var searchMethod = string.IsNullOrEmpty(dictMetadata.SearchMethod) ? "SearchInDictionaryList" : dictMetadata.SearchMethod;

        var svc = KApp.Context.Services.GetService(searchService);
        if (svc == null)
            return null;

        var context = svc.CreateContext(searchMethod);
        context["SearchString"] = text;
        context["DictionaryName"] = DictionaryName;
        context["HideDeleted"] = DictionaryStatus == DictionaryStatusFilter.NotDeleted;
        AddSearchFilter?.Invoke(context);

        // Each row's code is cast directly to int, so a differently typed code throws, and the
        // caller's catch turns that into no result.
        var searchResult = svc.Invoke(context)?["Result"].GetValue() as QueryResult;
        var codes = new List<int>();
        while (searchResult != null && searchResult.Read())
            codes.Add((int)searchResult[DictionaryMetadata.CodeFieldName]);

        // No matches ends the load here without calling the data service.
        if (codes.Count == 0)
            return null;

        var serviceName = string.IsNullOrEmpty(ServiceName) ? "System" : ServiceName;
        var methodName = string.IsNullOrEmpty(MethodName) ? "GetDictionaryListData" : MethodName;
        var dataService = KApp.Context.Services.GetService(serviceName);
        if (dataService == null)
            return null;

        var fields = _fields ?? Array.Empty<DictionaryListField>();
        var dataContext = dataService.CreateContext(methodName);
        // The field list is passed both as the list control's children and as the visible column
        // names. The Name sort requested here is replaced later by the $SortIndex sort.
        var control = new DictionaryListControlMetadata { DictionaryName = DictionaryName };
        foreach (var field in fields)
            control.ChildObjects.Add(field);
        dataContext["DictionaryListControl"].SetValue(control);
        dataContext["NoTree"] = true;
        dataContext["UseGrouping"] = false;
        dataContext["SortBy"] = "Name";
        dataContext["SortAsc"] = true;
        dataContext["VisibleColumns"].SetValue(fields.Select(c => c.Name).ToArray());

        // The In filter limits rows to the found codes. Together with the other filters, fewer
        // rows than codes can come back.
        filter.Add(new DictionaryListFilterField
        {
            Operation = WhereOperation.In,
            Value = codes.ToArray(),
            FieldName = DictionaryMetadata.CodeFieldName
        });

        dataContext["Filter"].SetValue(filter);
        var result = dataService.Invoke(dataContext)?["Result"].GetValue() as QueryResult;
        if (result == null)
            return null;

        // Both helper fields are added when the data service did not return them, so the loop
        // below can write to them.
        if (!result.HaveProperty("ImageIndex"))
            result.AddField(new IntField("ImageIndex", "ImageIndex"));

        if (!result.HaveProperty("$SortIndex"))
            result.AddField(new IntField("$SortIndex", "$SortIndex"));

        result.ToBegin();
        while (result.Read())
        {
            var deleted = DataConverter.ToBoolean(result[DictionaryMetadata.DeletedFieldName]);
            var isGroup = result.HaveProperty(DictionaryMetadata.IsGroupFieldName)
                && DataConverter.ToBoolean(result[DictionaryMetadata.IsGroupFieldName]);
            // ImageIndex is 0 for a normal element, 1 for a deleted element, 2 for a group and 3
            // for a deleted group. A missing IsGroup field counts as not a group.
            var imageIndex = 0;
            if (deleted && !isGroup)
                imageIndex = 1;
            else if (!deleted && isGroup)
                imageIndex = 2;
            else if (deleted && isGroup)
                imageIndex = 3;

            result["ImageIndex"] = imageIndex;
            // The position in the search order. With codes [42, 7, 13], the row with code 7 gets
            // 1, and the ascending sort restores the order 42, 7, 13. IndexOf finds the first
            // occurrence when a code is repeated.
            result["$SortIndex"] = codes.IndexOf(DataConverter.ToInt32(result[DictionaryMetadata.CodeFieldName]));
        }

        result.SortBy("$SortIndex", true, false);
        return result;
    }

    /// <summary>
    /// Tries in this order: the selected row of an open popup with rows, then a direct lookup when
    /// the text is an integer and there are no cached results, then the first cached row for
    /// non-empty text. For example, typing "15" and pressing Enter before any search returns looks
    /// up code 15 directly.
    /// </summary>
    private bool TryCommitFromTextOrSuggestions()
    {
        if (SuggestionsPopup.IsOpen && SuggestionsGrid != null && SuggestionsGrid.GetCount() > 0)
        {
            ApplySelectedSuggestionRow();
            return true;
        }

        var text = DisplayTextBox?.Text ?? string.Empty;
        if (int.TryParse(text, out var code) && (_lastResult == null || _lastResult.Count == 0))
        {
            var dict = KApp.Context?.Repository?.GetDictionaryItem(DictionaryName, code);
            if (dict != null)
            {
                ApplySelection(dict);
                return true;
            }
        }

        if (_lastResult?.Count > 0 && !string.IsNullOrEmpty(text))
        {
            _lastResult.Position = 0;
            var dict = ResolveDictFromResultRow(_lastResult);
            if (dict != null)
            {
                ApplySelection(dict);
                return true;
            }
        }

        return false;
    }

    private void ApplySelectedSuggestionRow()
    {
        if (SuggestionsGrid == null || _lastResult == null)
            return;

        var row = SuggestionsGrid.SelectedRow;
        // The selected row is checked against _lastResult, the set of rows the grid shows.
        if (row < 0 || row >= _lastResult.Count)
            return;

        _applyingSuggestion = true;
        try
        {
            HideDropDown();
            _lastResult.Position = row;
            var dict = ResolveDictFromResultRow(_lastResult);
            ApplySelection(dict);
        }
        finally
        {
            _applyingSuggestion = false;
        }
    }

    /// <summary>
    /// Reads the result's current row. The code column may hold the DictionaryObject itself or a
    /// number, which is then looked up in the repository. Any exception yields null.
    /// </summary>
    private DictionaryObject? ResolveDictFromResultRow(QueryResult result)
    {
        if (result == null)
            return null;

        try
        {
            var obj = result[DictionaryMetadata.CodeFieldName].GetValue() as DictionaryObject;
            if (obj != null)
                return obj;

            var code = DataConverter.ToInt32(result[DictionaryMetadata.CodeFieldName]);
            return KApp.Context?.Repository?.GetDictionaryItem(DictionaryName, code);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Order: the veto event, then the status and type check unless checkStatus is false, then
    /// storing the value, then clearing the cache and the pending search, then the text and the
    /// event. A veto with ChangeTextOnSelect true leaves the typed text as it is. A failed
    /// IsAllowed check returns silently, with no event and the text untouched.
    /// </summary>
    private void ApplySelection(DictionaryObject? dict, bool raiseChanged = true, bool checkStatus = true)
    {
        if (BeforeSelectedCodeChanged != null)
        {
            if (!BeforeSelectedCodeChanged(dict?.Code ?? 0))
            {
                if (!_changeTextOnSelect)
                    SetDisplayText(string.Empty);
                return;
            }
        }

        if (dict != null && checkStatus && !IsAllowed(dict))
            return;

        _selectedObject = dict != null && dict.Code != 0 ? dict : null;
        _lastResult = null;
        // Invalidates any search still running, so its result cannot reopen the popup over the new
        // selection.
        _requestId = Guid.Empty;
        HideDropDown();
        SetDisplayText(_changeTextOnSelect ? DisplayText : string.Empty);

        if (raiseChanged)
            SelectedCodeChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SetDisplayText(string text)
    {
        if (DisplayTextBox == null)
            return;

        // Reset in finally, so a throwing text write cannot leave OnTextChanged disabled for good.
        _suppressTextChanged = true;
        try
        {
            DisplayTextBox.Text = text ?? string.Empty;
        }
        finally
        {
            _suppressTextChanged = false;
        }
    }

    private void HideDropDown()
    {
        // The highlight is cleared together with closing the popup, so the next ShowSuggestions
        // starts without an old highlight.
        if (SuggestionsGrid != null)
            SuggestionsGrid.HighLightSearchStr = string.Empty;

        if (SuggestionsPopup != null)
            SuggestionsPopup.IsOpen = false;
    }

    /// <summary>
    /// Applies the same status and type rules as the filters in LoadAutocompleteResult, so items
    /// from the dialog or code lookups meet them too. The All type and any other status value pass.
    /// </summary>
    private bool IsAllowed(DictionaryObject dict)
    {
        if (dict == null)
            return false;

        if (DictionaryStatus == DictionaryStatusFilter.NotDeleted && dict.IsDeleted)
            return false;

        if (DictionaryStatus == DictionaryStatusFilter.Deleted && !dict.IsDeleted)
            return false;

        if (DictionaryType == DictionaryTypeFilter.Groups && dict.IsGroup)
            return false;

        if (DictionaryType == DictionaryTypeFilter.Elements && !dict.IsGroup)
            return false;

        return true;
    }

    private Window? GetOwnerWindow()
    {
        // Tries the nearest Window ancestor first, then the top level if it is a Window, then the
        // desktop main window. The result is null when none of them exists.
        return this.FindAncestorOfType<Window>()
               ?? TopLevel.GetTopLevel(this) as Window
               ?? (Application.Current?.ApplicationLifetime as global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
    }
}
