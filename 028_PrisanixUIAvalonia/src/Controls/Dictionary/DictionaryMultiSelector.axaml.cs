/*
 * Keeps an ordered, duplicate-free list of dictionary entries chosen by code, shows them in a
 * read-only grid and reports each change through SelectedCodesChanged. Entries come from an
 * embedded search selector, a modal dictionary list window, an Excel file or clipboard text. Every
 * path ends in AddElementInternal, which loads the entry from the repository, applies the status
 * and type filters, and returns the index of an entry already present instead of adding it twice.
 * The search selector gets the control's dictionary settings at construction, again when the
 * control is attached, and again before the list window opens, so settings assigned after
 * construction still reach it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Dictionaries;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.Helpers;
using Prisanix.UI.Avalonia.Localization;
using System.Collections.ObjectModel;

namespace Prisanix.UI.Avalonia.Controls.Dictionary
{
    public partial class DictionaryMultiSelector : UserControl
    {
        /// <summary>
        /// Set while the Codes setter rebuilds the list, so the adds inside it stay silent and the
        /// setter raises a single event itself.
        /// </summary>
        private bool _suppressCodesChanged;
        /// <summary>
        /// Blocks a second list window while one is already open, for example when Insert is
        /// pressed again during the awaits.
        /// </summary>
        private bool _adding;
        /// <summary>
        /// Dictionary name last pushed to the search selector; SyncSearchSelectorProps compares it
        /// to decide whether search columns must be rebuilt.
        /// </summary>
        private string _searchDictionaryName;

        /// <summary>
        /// Grid data source in insertion order; ListItem equality by Code lets IndexOf detect
        /// duplicates.
        /// </summary>
        private readonly ObservableCollection<ListItem> _items = new();

        /// <summary>
        /// With a null dictionary name nothing can be added until DictionaryName is set:
        /// AddElementInternal returns -1 and AddFromListAsync shows an error.
        /// </summary>
        public DictionaryMultiSelector() : this(null)
        {
        }

        public DictionaryMultiSelector(string dictionaryName,
            DictionaryStatusFilter statusFilter = DictionaryStatusFilter.NotDeleted,
            DictionaryTypeFilter typeFilter = DictionaryTypeFilter.All)
        {
            // Must run first, because ConfigureGrid and ConfigureSearchSelector use the ItemsGrid
            // and SearchSelector it creates.
            InitializeComponent();
            DictionaryName = dictionaryName;
            DictionaryStatus = statusFilter;
            DictionaryType = typeFilter;
            ConfigureGrid();
            ConfigureSearchSelector();
        }

        public string DictionaryName { get; set; }

        public string DictionaryFormName { get; set; }

        public DictionaryStatusFilter DictionaryStatus { get; set; }

        public DictionaryTypeFilter DictionaryType { get; set; }

        public IEnumerable<DictionaryListFilterField> CustomFilter { get; set; }

        public IEnumerable<int> Codes
        {
            // Returns a new list, so callers get a snapshot that later edits do not change.
            get => _items.Select(i => i.Code).ToList();
            set
            {
                // An int[] is used as is, other sequences are materialised, and null is treated as
                // empty.
                var codes = value as int[] ?? value?.ToArray() ?? Array.Empty<int>();

                // Clearing a list that is already empty does nothing and raises no event.
                if (_items.Count == 0 && codes.Length == 0)
                    return;

                _suppressCodesChanged = true;
                try
                {
                    _items.Clear();

                    if (codes.Length > 0)
                        AddElementsInternal(codes, raise: false);
                    else
                        RefreshItemsGrid();
                }
                finally
                {
                    _suppressCodesChanged = false;
                }

                // Raised after the flag is reset, so each assignment raises exactly one event. For
                // example, assigning [5, 5, 0] adds one row and raises once.
                RaiseSelectedCodesChanged();
            }
        }

        public bool HaveElements => _items.Count > 0;

        public event EventHandler SelectedCodesChanged;

        public override string ToString()
        {
            // Joins the display names, for example "Alpha, Beta".
            return string.Join(", ", _items.Select(i => i.Name));
        }

        /// <summary>
        /// Column field names match ListItem properties; a decimal scale of 0 shows codes as whole
        /// numbers.
        /// </summary>
        private void ConfigureGrid()
        {
            ItemsGrid.AllowAutoColumns = false;
            ItemsGrid.ReplaceColumns(
            [
                new AvaloniaDictionaryStatusColumn {IsGroupFieldName = "IsGroup", DeletedFieldName = "Deleted", Width = 30, CustomWidth = true, ActualWidth = 30},
                new AvaloniaDecimalColumn("Code", L.Get("#SystemFields/Code")) {DecimalScale = 0, Width = 70, CustomWidth = true, ActualWidth = 70, ReadOnly = true},
                new AvaloniaTextColumn("Name", L.Get("#SystemFields/Name")) {ReadOnly = true}
            ]);
            // The grid is bound to the same collection, so every change to _items is followed by
            // RefreshItemsGrid to show it.
            ItemsGrid.DataSource = _items;
        }

        /// <summary>
        /// Turns the selector into a pick-and-reset input: picked text is not kept, and its own
        /// select, clear and open buttons are hidden.
        /// </summary>
        private void ConfigureSearchSelector()
        {
            if (SearchSelector == null)
                return;

            SearchSelector.DictionaryName = this.DictionaryName;
            SearchSelector.DictionaryFormName = this.DictionaryFormName;
            SearchSelector.DictionaryStatus = this.DictionaryStatus;
            SearchSelector.DictionaryType = this.DictionaryType;
            SearchSelector.CustomFilter = this.CustomFilter;
            SearchSelector.SelectMode = true;
            SearchSelector.ShowSelectButton = false;
            SearchSelector.ShowClearButton = false;
            SearchSelector.ShowOpenButton = false;
            SearchSelector.ChangeTextOnSelect = false;
            SearchSelector.ShowHeadersInAutoComplete = true;
            SearchSelector.SkipLostFocusSelection = true;
            SearchSelector.DropDownWidth = 700;
            SearchSelector.SetPlaceHolder(L.Get("#Search"));
            this._searchDictionaryName = this.DictionaryName;
            // Escape and Tab move focus back to the grid; returning true marks the key as
            // consumed.
            SearchSelector.CustomProcessKey = (e) =>
            {
                if (e.Key == Key.Escape || e.Key == Key.Tab)
                {
                    this.ItemsGrid?.Focus();
                    return true;
                }
                return false;
            };

            SearchSelector.BeforeSelectedCodeChanged += OnSearchBeforeSelected;
        }

        /// <summary>
        /// Adds the picked code and resets the selector to 0 so the next search starts blank; the
        /// code != 0 guard makes a call with 0 do nothing. Always returns false.
        /// </summary>
        private bool OnSearchBeforeSelected(int code)
        {
            if (code != 0)
            {
                AddElementAndRefresh(code);
                SearchSelector.SelectedCode = 0;
            }
            return false;
        }

        /// <summary>
        /// Re-syncs settings that may have been assigned after the constructor ran, and mirrors the
        /// enabled state onto the selector.
        /// </summary>
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            SyncSearchSelectorProps();
            if (SearchSelector != null)
                SearchSelector.IsEnabled = IsEnabled;
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == IsEnabledProperty && SearchSelector != null)
                SearchSelector.IsEnabled = IsEnabled;
        }

        /// <summary>
        /// While focus is in the search field, only F3 is handled here; other keys stay with the
        /// text input.
        /// </summary>
        private void OnControlKeyDown(object sender, KeyEventArgs e)
        {
            HandleHotKeys(e, fromSearch: IsSearchFocused());
        }

        private void OnGridKeyDown(object sender, KeyEventArgs e)
        {
            HandleHotKeys(e, fromSearch: false);
        }

        private async void OnAddClick(object sender, RoutedEventArgs e)
        {
            await AddFromListAsync();
        }

        private async void OnAddFromExcelClick(object sender, RoutedEventArgs e)
        {
            await AddFromFileAsync();
        }

        /// <summary>
        /// Not awaited; the paste runs in the background and the handler returns at once.
        /// </summary>
        private void OnPasteClick(object sender, RoutedEventArgs e)
        {
            _ = PasteFromClipboardAsync();
        }

        private void OnSearchMenuClick(object sender, RoutedEventArgs e)
        {
            FocusSearch();
        }

        private void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            DeleteSelected();
        }

        /// <summary>
        /// Skips the refresh and the event when the list is already empty.
        /// </summary>
        private void OnClearClick(object sender, RoutedEventArgs e)
        {
            if (_items.Count == 0)
                return;

            _items.Clear();
            RefreshItemsGrid();
            RaiseSelectedCodesChanged();
        }

        private void OnAddSplitButtonClick(object sender, RoutedEventArgs e)
        {
            // Clicking the main part of the split button opens its flyout as well, unless it is
            // already open.
            if (sender is SplitButton sb && sb.Flyout is FlyoutBase flyout && !flyout.IsOpen)
                flyout.ShowAt(sb);
        }

        private void FocusSearch()
        {
            SearchSelector?.Focus(NavigationMethod.Unspecified);
        }

        private bool IsSearchFocused()
        {
            if (SearchSelector == null)
                return false;

            // True when the focused element is the selector or lies inside its visual tree.
            var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Visual;
            return focused != null && (focused == SearchSelector || SearchSelector.IsVisualAncestorOf(focused));
        }

        private async void OnGridDoubleTapped(object sender, TappedEventArgs e)
        {
            // с модификатором Ctrl - переход в справочник. Без модификатора - ничего.
            if (!e.KeyModifiers.HasFlag(KeyModifiers.Control))
                return;

            // Needs a selected row with a positive code, a dictionary name and a Window host;
            // otherwise the double tap is ignored.
            var code = GetFocusedCode();
            if (code <= 0 || string.IsNullOrEmpty(DictionaryName))
                return;

            if (TopLevel.GetTopLevel(this) is not Window window)
                return;

            await AvaloniaDictionaryUtils.OpenAsync(window, DictionaryName, code, false, true, null, null, new AvaloniaDialogService(window));
        }

        /// <summary>
        /// Keys are checked in order: F3 first, so it works from anywhere, then the fromSearch
        /// gate, then the grid-only keys. Plain Delete removes selected rows, Shift+Delete clears
        /// everything, plain Insert opens the list, and Ctrl+V without Alt or Shift+Insert pastes.
        /// Shift+Insert reaches the paste branch only because the Insert check above requires no
        /// modifiers.
        /// </summary>
        private void HandleHotKeys(KeyEventArgs e, bool fromSearch)
        {
            if (e.Handled)
                return;

            // F3 - фокус в селектор (универсально, в том числе из грида)
            if (e.Key == Key.F3 && e.KeyModifiers == KeyModifiers.None)
            {
                FocusSearch();
                e.Handled = true;
                return;
            }

            // Из поля поиска остальные хоткеи не перехватываем
            if (fromSearch)
                return;

            if (e.Key == Key.Delete && e.KeyModifiers == KeyModifiers.None)
            {
                DeleteSelected();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Delete && e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                _items.Clear();
                RefreshItemsGrid();
                RaiseSelectedCodesChanged();
                e.Handled = true;
                return;
            }

            // Ins - добавление из списка
            if (e.Key == Key.Insert && e.KeyModifiers == KeyModifiers.None)
            {
                _ = AddFromListAsync();
                e.Handled = true;
                return;
            }

            // Вставка - Ctrl+V или Shift+Ins
            if ((e.Key == Key.V && e.KeyModifiers.HasFlag(KeyModifiers.Control) && !e.KeyModifiers.HasFlag(KeyModifiers.Alt))
                || (e.Key == Key.Insert && e.KeyModifiers.HasFlag(KeyModifiers.Shift)))
            {
                _ = PasteFromClipboardAsync();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Opens the dictionary list window in selection mode and adds every entry the user picks
        /// there.
        /// </summary>
        private async Task AddFromListAsync()
        {
            if (_adding)
                return;
            if (string.IsNullOrEmpty(this.DictionaryName))
            {
                if (TopLevel.GetTopLevel(this) is Window errWindow)
                    await new AvaloniaDialogService(errWindow).ShowErrorAsync("Dictionary not selected.", null);
                return;
            }

            if (TopLevel.GetTopLevel(this) is not Window owner)
                return;

            _adding = true;
            try
            {
                SyncSearchSelectorProps();
                // The list window opens positioned on the code in the grid's selected row, or on
                // no entry when that code is 0.
                var startCode = GetFocusedCode();

                // The status and type filters are combined with any CustomFilter, so the list
                // offers only entries that AddElement would accept.
                var combinedFilter = BuildStatusTypeFilter().Concat(CustomFilter ?? []).ToList();

                var dialogService = new AvaloniaDialogService(owner);
                var document = AvaloniaDictionaryUtils.CreateDocument(DictionaryName,
                    DictionaryFormName, dialogService, null);

                if (document == null)
                    return;

                var control = document.ListControl;
                control.HostIsModal = true;
                control.HostDocument = document;
                control.ForSelect = true;
                control.CustomFilter = combinedFilter;
                control.StartCode = startCode;
                // Adds each returned item; duplicates and filtered-out entries are skipped by
                // AddElement. Returns true after handling.
                control.ItemSelected = (items) =>
                {
                    if (items != null)
                    {
                        foreach (var item in items)
                            AddElementAndRefresh(item.Code);
                    }

                    return true;
                };

                var window = new DictionaryListFormWindow(document);
                control.OwnerWindow = window;
                control.RequestClose = () => window.Close();

                // Positions the list after the window has opened, and only when a start code
                // exists.
                window.Opened += async (_, _) =>
                {
                    if (startCode > 0)
                        await control.SetToElementAsync(startCode);
                };

                // The list control is initialised before the modal window is shown; the grid is
                // refreshed once the dialog closes.
                await control.InitializeAsync();
                await window.ShowDialog(owner);
                RefreshItemsGrid();
            }
            finally
            {
                // Reset in finally, so an exception does not keep the list window blocked.
                _adding = false;
            }
        }

        private async Task AddFromFileAsync()
        {
            if (TopLevel.GetTopLevel(this) is not Window owner)
                return;

            // ConfigureAwait(true) keeps the continuation on the UI thread, which the grid update
            // needs.
            var table = await AvaloniaExcelHelper.SelectAndReadExcelAsync(owner).ConfigureAwait(true);
            if (table == null)
                return;

            // Reads the first column of each row; rows with no columns or non-positive codes are
            // dropped. For example, rows 12, 0 and 12 give [12, 12], and the second 12 only
            // matches the existing row.
            var codes = table.Rows.Cast<System.Data.DataRow>()
                .Select(row => row.ItemArray.Length > 0 ? row[0].ToInt32() : 0)
                .Where(code => code > 0)
                .ToArray();

            AddElementsAndRefresh(codes);
        }

        private async Task PasteFromClipboardAsync()
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard == null)
                return;

            // Text that yields no codes ends the paste without changing anything.
            var text = await clipboard.TryGetTextAsync();
            var codes = AvaloniaExcelHelper.ParseClipboardCodes(text);
            if (codes.Length == 0)
                return;

            AddElementsAndRefresh(codes);
        }

        private void DeleteSelected()
        {
            // Indices are removed from highest to lowest so earlier removals do not shift later
            // ones. For selected rows 1 and 3, removing 3 first keeps 1 pointing at the same item.
            var rows = ItemsGrid.SelectedRows?.OrderByDescending(i => i).ToList();
            if (rows == null || rows.Count == 0)
            {
                // With no multi-selection, falls back to the single selected row when it is in
                // range.
                if (ItemsGrid.SelectedRow >= 0 && ItemsGrid.SelectedRow < _items.Count)
                    rows = [ItemsGrid.SelectedRow];
                else
                    return;
            }

            foreach (var row in rows)
            {
                if (row < 0 || row >= _items.Count)
                    continue;
                _items.RemoveAt(row);
            }

            ItemsGrid.ClearSelectedRows();
            RefreshItemsGrid();
            RaiseSelectedCodesChanged();
        }

        /// <summary>
        /// Selects the new or existing row and raises the event; the event is raised even when the
        /// code was already in the list.
        /// </summary>
        public void AddElementAndRefresh(int code)
        {
            var index = AddElementInternal(code);
            if (index < 0)
                return;

            RefreshItemsGrid();
            ItemsGrid.SelectedRow = index;
            RaiseSelectedCodesChanged();
        }

        public void AddElementsAndRefresh(int[] codes)
        {
            AddElementsInternal(codes, raise: true);
        }

        /// <summary>
        /// Selects the row of the last accepted code, new or existing. Nothing is refreshed or
        /// raised when every code is rejected.
        /// </summary>
        private void AddElementsInternal(int[] codes, bool raise)
        {
            var lastAddedIndex = -1;
            var anyAdded = false;
            foreach (var code in codes ?? [])
            {
                var index = AddElementInternal(code);
                if (index < 0)
                    continue;
                lastAddedIndex = index;
                anyAdded = true;
            }

            if (!anyAdded)
                return;

            RefreshItemsGrid();
            if (lastAddedIndex >= 0)
                ItemsGrid.SelectedRow = lastAddedIndex;
            if (raise)
                RaiseSelectedCodesChanged();
        }

        private int AddElementInternal(int code)
        {
            // Returns -1 for a non-positive code, no dictionary name, no repository, or a code the
            // repository does not know.
            if (code <= 0 || string.IsNullOrEmpty(DictionaryName) || KApp.Context?.Repository == null)
                return -1;

            var dict = KApp.Context.Repository.GetDictionaryItem(DictionaryName, code);
            if (dict == null)
                return -1;

            return AddElement(dict);
        }

        /// <summary>
        /// These checks match BuildStatusTypeFilter, so codes from files or the clipboard follow
        /// the same rules as picks from the list.
        /// </summary>
        private int AddElement(DictionaryObject dict)
        {
            if (dict == null)
                return -1;

            if (DictionaryType == DictionaryTypeFilter.Groups && !dict.IsGroup)
                return -1;
            if (DictionaryType == DictionaryTypeFilter.Elements && dict.IsGroup)
                return -1;

            if (DictionaryStatus == DictionaryStatusFilter.Deleted && !dict.IsDeleted)
                return -1;
            if (DictionaryStatus == DictionaryStatusFilter.NotDeleted && dict.IsDeleted)
                return -1;

            // IndexOf uses ListItem.Equals, so a new item holding only the code finds an existing
            // row with that code.
            var existingIndex = _items.IndexOf(new ListItem(dict.Code));
            if (existingIndex >= 0)
                return existingIndex;

            _items.Add(new ListItem(dict.Code)
            {
                Name = dict.ToString(),
                IsGroup = dict.IsGroup,
                Deleted = dict.IsDeleted
            });

            return _items.Count - 1;
        }

        /// <summary>
        /// Yields zero, one or two filter fields; status and type values other than those tested
        /// add no field. The deleted flag is compared as a bool, while the group flag is compared
        /// as 1 or 0.
        /// </summary>
        private IEnumerable<DictionaryListFilterField> BuildStatusTypeFilter()
        {
            if (DictionaryStatus == DictionaryStatusFilter.Deleted
                || DictionaryStatus == DictionaryStatusFilter.NotDeleted)
            {
                yield return new DictionaryListFilterField
                {
                    Operation = WhereOperation.Equal,
                    Value = DictionaryStatus == DictionaryStatusFilter.Deleted,
                    FieldName = DictionaryMetadata.DeletedFieldName
                };
            }

            if (DictionaryType == DictionaryTypeFilter.Groups || DictionaryType == DictionaryTypeFilter.Elements)
            {
                yield return new DictionaryListFilterField
                {
                    Operation = WhereOperation.Equal,
                    Value = DictionaryType == DictionaryTypeFilter.Groups ? 1 : 0,
                    FieldName = DictionaryMetadata.IsGroupFieldName
                };
            }
        }

        private void SyncSearchSelectorProps()
        {
            if (SearchSelector == null)
                return;
            // Ordinal comparison; search columns are rebuilt only when the dictionary name has
            // actually changed.
            var nameChanged = !string.Equals(_searchDictionaryName, DictionaryName, StringComparison.Ordinal);

            SearchSelector.DictionaryName = this.DictionaryName;
            SearchSelector.DictionaryFormName = DictionaryFormName;
            SearchSelector.DictionaryStatus = DictionaryStatus;
            SearchSelector.DictionaryType = DictionaryType;
            SearchSelector.CustomFilter = CustomFilter;
            SearchSelector.SetPlaceHolder(L.Get("#Search"));

            if (nameChanged)
            {
                SearchSelector.InvalidateSearchColumns();
                this._searchDictionaryName = this.DictionaryName;
            }
        }

        /// <summary>
        /// Returns 0 when no valid row is selected; callers treat 0 as no entry.
        /// </summary>
        private int GetFocusedCode()
        {
            if (ItemsGrid.SelectedRow < 0 || ItemsGrid.SelectedRow >= _items.Count)
                return 0;
            return _items[ItemsGrid.SelectedRow].Code;
        }

        private void RefreshGridSelection()
        {
            RefreshItemsGrid();
        }

        private void RefreshItemsGrid()
        {
            if (ItemsGrid == null)
                return;

            ItemsGrid.RefreshStates();
        }

        private void RaiseSelectedCodesChanged()
        {
            // Does nothing while the Codes setter is rebuilding the list.
            if (!_suppressCodesChanged)
                SelectedCodesChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Equality and the hash code depend only on Code, so two items with the same code count as
        /// the same entry.
        /// </summary>
        private sealed class ListItem
        {
            public ListItem(int code) => Code = code;

            public int Code { get; }
            public string Name { get; set; }
            public bool IsGroup { get; set; }
            public bool Deleted { get; set; }

            public override bool Equals(object obj)
            {
                return obj is ListItem other && other.Code == Code;
            }

            public override int GetHashCode() => Code;

            /// <summary>
            /// Falls back to the code when no name has been set.
            /// </summary>
            public override string ToString() => Name ?? Code.ToString();
        }
    }
}
