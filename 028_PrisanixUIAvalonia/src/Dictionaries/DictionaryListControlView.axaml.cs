/*
 * Code-behind for a dictionary list view that connects a DictionaryListControlViewModel to the
 * grid, the search selector, the split-button flyouts, the context menu and the key bindings. When
 * the DataContext changes, it detaches everything from the previous view model and attaches to the
 * new one, giving it delegates that reach into the grid for selection, focus, scrolling and print
 * reports. Initialization runs both on DataContext change and on attachment to the visual tree: it
 * applies columns, wires search, loads data only if none is loaded yet, and then focuses a
 * preferred column. Menus are rebuilt from the view model's observable menu collections whenever
 * they change. Async work is wrapped so that exceptions go to ReportError.
 */
using CellReport;
using CellReport.Avalonia;
using Prisanix;
using Prisanix.Metadata;
using Prisanix.Services;
using Prisanix.UI.Avalonia.Controls;
using Prisanix.UI.Avalonia.Controls.Dictionary;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.Reports;
using Material.Icons;
using Material.Icons.Avalonia;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ICommand = System.Windows.Input.ICommand;
using FocusKey = Avalonia.Input.Key;

namespace Prisanix.UI.Avalonia.Dictionaries;

public partial class DictionaryListControlView : UserControl
{
    /// <summary>
    /// Key bindings this view added from tool gestures, kept apart so removal touches only these
    /// and leaves other entries in KeyBindings alone.
    /// </summary>
    private readonly List<KeyBinding> _toolKeyBindings = new();
    /// <summary>
    /// View model whose collections and events this view is subscribed to. It is kept so that
    /// handlers can be detached after DataContext has already moved on.
    /// </summary>
    private DictionaryListControlViewModel? _boundVm;
    /// <summary>
    /// View model the search selector is currently wired to. It also stops WireSearch from
    /// re-wiring the same instance on repeated initialization.
    /// </summary>
    private DictionaryListControlViewModel? _searchVm;

    public DictionaryListControlView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // OwnerWindow is set again here because the control may not have been in a visual tree
        // when DataContext changed, in which case GetTopLevel gave no window.
        AttachedToVisualTree += (_, _) =>
        {
            // Текущее окно — для модальных диалогов списка.
            if (DataContext is DictionaryListControlViewModel vm)
                vm.OwnerWindow = TopLevel.GetTopLevel(this) as Window;

            // Fire-and-forget; the Safe wrapper catches and reports failures. Repeated calls are
            // harmless because of the guards inside EnsureInitializedAsync.
            _ = EnsureInitializedSafeAsync();
        };
    }

    /// <summary>
    /// Detaches from the previous view model and attaches to the new one. Both phases run even when
    /// the new DataContext is not a DictionaryListControlViewModel, so the view is then left
    /// unbound.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Captured before UnbindMenus, which sets _boundVm to null; without this,
        // UnbindFilterTemplates would get null and the old FilterTemplatesChanged handler would
        // stay attached.
        var previousVm = _boundVm;
        UnbindMenus();
        UnbindFilterTemplates(previousVm);
        UnwireSearch();
        // Clearing these callbacks stops the old view model from driving this view's grid and
        // search field after it is no longer the DataContext.
        if (previousVm != null)
        {
            previousVm.RequestScrollIntoView = null;
            previousVm.GetSelectedRowIndexes = null;
            previousVm.ClearGridSelection = null;
            previousVm.FocusSearchField = null;
            previousVm.CreatePrintReport = null;
        }
        // Not awaited, so BindMenus and the callback setup below run before data loading finishes.
        _ = EnsureInitializedSafeAsync();
        BindMenus();
        if (DataContext is DictionaryListControlViewModel vm)
        {
            _boundVm = vm;
            vm.OwnerWindow = TopLevel.GetTopLevel(this) as Window;
            // Lets the view model move keyboard focus to the search selector without holding a
            // reference to the control.
            vm.FocusSearchField = () =>
            {
                SearchSelector?.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
            };
            // Focus is queued on the UI thread at Loaded priority rather than run inline. The
            // candidate column names cover both the localized name and the metadata name field.
            vm.RequestScrollIntoView = () =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    DictionaryGrid.FocusPreferredColumn(new[] { "Наименование", DictionaryMetadata.NameFieldName, "Name" });
                }, DispatcherPriority.Loaded);
            };
            // Returns an empty array rather than null when the grid reports no selection.
            vm.GetSelectedRowIndexes = () => DictionaryGrid.SelectedRows?.ToArray() ?? Array.Empty<int>();
            vm.ClearGridSelection = () => DictionaryGrid.ClearSelectedRows();
            // The print report is built from the grid as currently displayed, with the title and
            // lines supplied by the view model.
            vm.CreatePrintReport = (title, lines) => GridViewReportExporter.ExportToReport(DictionaryGrid, title, lines);
            BindFilterTemplates(vm);
        }
    }

    #region Шаблоны фильтров ретроспективы

    /// <summary>
    /// Subscribes and builds the filter flyout once right away, so the menu is filled before the
    /// first change event.
    /// </summary>
    private void BindFilterTemplates(DictionaryListControlViewModel? vm)
    {
        if (vm == null) return;
        vm.FilterTemplatesChanged += OnFilterTemplatesChanged;
        RebuildFilterTemplatesFlyout(vm);
    }

    private void UnbindFilterTemplates(DictionaryListControlViewModel? vm)
    {
        if (vm == null) return;
        vm.FilterTemplatesChanged -= OnFilterTemplatesChanged;
    }

    /// <summary>
    /// Uses the current DataContext rather than sender, so an event from a view model that is no
    /// longer bound rebuilds from the current one.
    /// </summary>
    private void OnFilterTemplatesChanged(object? sender, EventArgs e)
    {
        if (DataContext is DictionaryListControlViewModel vm)
            RebuildFilterTemplatesFlyout(vm);
    }

    /// <summary>
    /// Флайаут кнопки «Фильтр»: радио-команды выбора шаблона.
    /// Меню перестраивается по событию FilterTemplatesChanged.
    /// </summary>
    private void RebuildFilterTemplatesFlyout(DictionaryListControlViewModel vm)
    {
        // Reuses an existing MenuFlyout; any other kind of flyout, or none, is replaced with a new
        // MenuFlyout.
        if (FilterSplitButton == null || vm == null) return;
        if (FilterSplitButton.Flyout is not MenuFlyout flyout)
        {
            flyout = new MenuFlyout();
            FilterSplitButton.Flyout = flyout;
        }

        flyout.Items.Clear();
        foreach (var template in vm.FilterTemplates)
        {
            // Templates without a name get no menu item, so they cannot be chosen from this
            // flyout.
            if (string.IsNullOrEmpty(template.Name))
                continue;
            // The item is checked if it is the current template instance or has the same name. For
            // example, a different instance named "A" while the current template is named "A"
            // still shows as checked.
            var item = new MenuItem
            {
                Header = template.Name,
                Command = vm.ApplyFilterTemplateCommand,
                CommandParameter = template,
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = ReferenceEquals(template, vm.CurrentFilterTemplate)
                            || (vm.CurrentFilterTemplate != null
                                && template.Name == vm.CurrentFilterTemplate.Name),
            };
            flyout.Items.Add(item);
        }
    }

    #endregion

    /// <summary>
    /// Turns any exception from initialization into a ReportError call on the current view model
    /// instead of letting it escape a discarded task.
    /// </summary>
    private async Task EnsureInitializedSafeAsync()
    {
        try
        {
            await EnsureInitializedAsync();
        }
        catch (Exception exc)
        {
            (DataContext as DictionaryListControlViewModel)?.ReportError(exc);
        }
    }

    /// <summary>
    /// Runs on every DataContext change and every attachment. Columns are reapplied each time,
    /// while search wiring and data loading are guarded against repeats.
    /// </summary>
    private async Task EnsureInitializedAsync()
    {
        if (DataContext is not DictionaryListControlViewModel vm)
            return;

        ApplyColumns(vm);
        WireSearch(vm);

        // Loads only when there is no data source and no load is in progress, so overlapping calls
        // from attach and DataContext change start at most one InitializeAsync.
        if (vm.DataSource == null && !vm.IsBusy)
            await vm.InitializeAsync();

        FocusGridPreferredColumn();
    }

    /// <summary>
    /// Always posts the focus request at Loaded priority, whichever thread calls it.
    /// </summary>
    internal void FocusGridPreferredColumn()
    {
        void Focus()
        {
            DictionaryGrid.FocusPreferredColumn(new[] { "Наименование", DictionaryMetadata.NameFieldName, "Name" });
        }

        if (Dispatcher.UIThread.CheckAccess())
            Dispatcher.UIThread.Post(Focus, DispatcherPriority.Loaded);
        else
            Dispatcher.UIThread.Post(Focus, DispatcherPriority.Loaded);
    }

    #region Колонки/поиск

    /// <summary>
    /// Grid state keys are set before ReplaceColumns so the column layout is tied to this view
    /// model's state name and parameter. Failures are reported, not thrown.
    /// </summary>
    private void ApplyColumns(DictionaryListControlViewModel vm)
    {
        try
        {
            DictionaryGrid.AllowColumnsHide = true;
            DictionaryGrid.ParamForState = vm.GridParamForState;
            DictionaryGrid.StateFormName = vm.StateFormName;
            DictionaryGrid.ReplaceColumns(vm.Columns);
        }
        catch (Exception exc)
        {
            vm.ReportError(exc);
        }
    }

    private void WireSearch(DictionaryListControlViewModel vm)
    {
        // Skips the work when the same view model is already wired; otherwise drops the old wiring
        // before setting up the new one.
        if (SearchSelector == null || vm == null || ReferenceEquals(_searchVm, vm))
            return;

        UnwireSearch();
        _searchVm = vm;

        // Configures the selector as a pure search box: picking an entry does not change its text
        // and no select or clear buttons are shown. Only entries not marked deleted are listed,
        // and loss of focus does not trigger a selection.
        SearchSelector.DictionaryName = vm.DictionaryName;
        SearchSelector.SelectMode = true;
        SearchSelector.ShowSelectButton = false;
        SearchSelector.ShowClearButton = false;
        SearchSelector.ChangeTextOnSelect = false;
        SearchSelector.ShowHeadersInAutoComplete = true;
        SearchSelector.SkipLostFocusSelection = true;
        SearchSelector.DictionaryType = DictionaryTypeFilter.All;
        SearchSelector.DictionaryStatus = DictionaryStatusFilter.NotDeleted;
        SearchSelector.DropDownWidth = 700;
        SearchSelector.SetColumnsFromMetadata();
        SearchSelector.SetPlaceHolder(L("#Search"));
        // The view model adds its own conditions to each search query through this callback.
        SearchSelector.AddSearchFilter = vm.FillSearchFilter;
        // Clearing the text first means assigning a value equal to the current text still goes
        // through as a change.
        vm.SetSearchSelectorText = text =>
        {
            SearchSelector.Text = string.Empty;
            SearchSelector.Text = text ?? string.Empty;
        };
        // Lets the grid's key handling process keys pressed in the search field.
        SearchSelector.CustomProcessKey = HandleGridFocusKey;
        SearchSelector.BeforeSelectedCodeChanged += OnSearchBeforeSelectedCodeChanged;
    }

    /// <summary>
    /// Detaches only what WireSearch attached on the selector. The SetSearchSelectorText delegate
    /// on the view model is left as it is.
    /// </summary>
    private void UnwireSearch()
    {
        if (SearchSelector != null)
        {
            SearchSelector.BeforeSelectedCodeChanged -= OnSearchBeforeSelectedCodeChanged;
            SearchSelector.AddSearchFilter = null;
            SearchSelector.CustomProcessKey = null;
        }
        _searchVm = null;
    }

    /// <summary>
    /// A nonzero code starts navigation to that row without awaiting it and moves focus to the
    /// grid; code 0 is ignored. The method returns false in every case.
    /// </summary>
    private bool OnSearchBeforeSelectedCodeChanged(int code)
    {
        if (code != 0 && _searchVm != null)
        {
            _ = NavigateFromSearchAsync(_searchVm, code);
            DictionaryGrid.Focus();
        }
        return false;
    }

    /// <summary>
    /// Awaits navigation and reports any exception to the same view model that started it.
    /// </summary>
    private static async Task NavigateFromSearchAsync(DictionaryListControlViewModel vm, int code)
    {
        try { await vm.NavigateToSearchResultAsync(code); }
        catch (Exception exc) { vm.ReportError(exc); }
    }

    #endregion

    #region Меню

    /// <summary>
    /// Subscribes to the view model's menu collections and group tree, then builds every menu once
    /// so they are filled before any change event arrives.
    /// </summary>
    private void BindMenus()
    {
        if (DataContext is not DictionaryListControlViewModel vm)
            return;

        _boundVm = vm;

        vm.ToolsMenuItems.CollectionChanged += ToolsMenuItemsOnCollectionChanged;
        vm.ReportsMenuItems.CollectionChanged += ReportsMenuItemsOnCollectionChanged;
        vm.GroupsTreeChanged += OnGroupsTreeChanged;

        RebuildOptionsFlyout();
        RebuildReportsFlyout();
        RebuildMoveToGroupFlyout();
        RebuildContextMenu();
        RebuildToolKeyBindings();
    }

    /// <summary>
    /// Reverses BindMenus and also removes the tool key bindings this view added.
    /// </summary>
    private void UnbindMenus()
    {
        if (_boundVm == null)
            return;
        _boundVm.ToolsMenuItems.CollectionChanged -= ToolsMenuItemsOnCollectionChanged;
        _boundVm.ReportsMenuItems.CollectionChanged -= ReportsMenuItemsOnCollectionChanged;
        _boundVm.GroupsTreeChanged -= OnGroupsTreeChanged;
        _boundVm = null;

        foreach (var binding in _toolKeyBindings)
            KeyBindings.Remove(binding);
        _toolKeyBindings.Clear();
    }

    /// <summary>
    /// Tool items appear in the Options flyout, in the context menu's Options submenu, and as key
    /// gestures, so all three are rebuilt.
    /// </summary>
    private void ToolsMenuItemsOnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        RebuildOptionsFlyout();
        RebuildContextMenu();
        RebuildToolKeyBindings();
    }

    /// <summary>
    /// Report items feed the Reports flyout and the context menu. Key bindings are rebuilt too,
    /// because gestures come from the view model's ToolItemGestures.
    /// </summary>
    private void ReportsMenuItemsOnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        RebuildReportsFlyout();
        RebuildContextMenu();
        RebuildToolKeyBindings();
    }

    /// <summary>
    /// Only fills an existing MenuFlyout; if the button has a different flyout, nothing happens.
    /// </summary>
    private void RebuildOptionsFlyout()
    {
        if (DataContext is not DictionaryListControlViewModel vm)
            return;
        if (OptionsSplitButton.Flyout is MenuFlyout flyout)
            PopulateMenu(flyout.Items, vm.ToolsMenuItems);
    }

    private void RebuildReportsFlyout()
    {
        if (DataContext is not DictionaryListControlViewModel vm)
            return;
        if (ReportsSplitButton.Flyout is MenuFlyout flyout)
            PopulateMenu(flyout.Items, vm.ReportsMenuItems);
    }

    /// <summary>
    /// Rebuilt from scratch on every opening and on every menu collection change, so the items
    /// reflect the view model's current commands and lists.
    /// </summary>
    private void RebuildContextMenu()
    {
        if (DataContext is not DictionaryListControlViewModel vm)
            return;

        var items = DictionaryContextMenu.Items;
        items.Clear();
        items.Add(CreateBoundMenuItem(L("#Add"), vm.AddCommand, MaterialIconKind.FolderPlusOutline, "Insert"));
        var addGroupItem = CreateBoundMenuItem(L("#AddGroup"), vm.AddGroupCommand, MaterialIconKind.FolderSearchOutline, "Shift+Insert");
        // Visibility and enabled state come from bindings to view model properties, so those parts
        // of the menu update without a rebuild.
        addGroupItem.Bind(IsVisibleProperty, new global::Avalonia.Data.Binding("ShowAddGroup") { Source = vm });
        items.Add(addGroupItem);
        var moveSubmenu = new MenuItem
        {
            Header = L("#Dictionary/List/MoveToGroup"),
            Icon = CreateIcon(MaterialIconKind.FolderMultiple),
        };
        moveSubmenu.Bind(IsVisibleProperty, new global::Avalonia.Data.Binding("ShowMoveToGroup") { Source = vm });
        moveSubmenu.Bind(IsEnabledProperty, new global::Avalonia.Data.Binding("CanMoveItems") { Source = vm });
        // Uses the same builder as the move-to-group button flyout, so both offer the same
        // targets.
        PopulateMoveToGroupItems(moveSubmenu.Items, vm);
        items.Add(moveSubmenu);
        items.Add(CreateBoundMenuItem(L("#Copy"), vm.CopyCommand, MaterialIconKind.FileDocumentMultipleOutline, "F5"));
        items.Add(new Separator());
        items.Add(CreateBoundMenuItem(L("#Edit"), vm.EditCommand, MaterialIconKind.RenameBoxOutline, "F2"));
        items.Add(new Separator());
        items.Add(CreateBoundMenuItem(L("#MarkForDelete"), vm.DeleteCommand, MaterialIconKind.DeleteOutline, "Delete"));
        items.Add(new Separator());
        var filterItem = CreateBoundMenuItem(L("#Filter"), vm.FilterCommand, MaterialIconKind.FilterCog, "F7");
        filterItem.Bind(IsVisibleProperty, new global::Avalonia.Data.Binding("CanFilter") { Source = vm });
        items.Add(filterItem);
        var clearItem = CreateBoundMenuItem(L("#Clear"), vm.ClearFilterCommand, MaterialIconKind.FilterOff, "Shift+F7");
        clearItem.Bind(IsVisibleProperty, new global::Avalonia.Data.Binding("CanFilter") { Source = vm });
        items.Add(clearItem);
        items.Add(CreateBoundMenuItem(L("#Refresh"), vm.RefreshCommand, MaterialIconKind.Refresh, "Ctrl+F5"));
        items.Add(new Separator());

        var contextOptions = new MenuItem
        {
            Header = L("#Dictionary/List/Options"),
            Icon = CreateIcon(MaterialIconKind.CogOutline),
        };
        PopulateMenu(contextOptions.Items, vm.ToolsMenuItems);
        items.Add(contextOptions);

        var contextReports = new MenuItem
        {
            Header = L("#Dictionary/List/Reports"),
            Icon = CreateIcon(MaterialIconKind.ChartLine),
        };
        PopulateMenu(contextReports.Items, vm.ReportsMenuItems);
        items.Add(contextReports);
    }

    /// <summary>
    /// Removes the previously added bindings first, so a rebuild never adds duplicate gestures.
    /// </summary>
    private void RebuildToolKeyBindings()
    {
        foreach (var binding in _toolKeyBindings)
            KeyBindings.Remove(binding);
        _toolKeyBindings.Clear();

        if (DataContext is not DictionaryListControlViewModel vm)
            return;

        foreach (var (gesture, command) in vm.ToolItemGestures)
        {
            // Entries with an empty gesture or no command are skipped.
            if (string.IsNullOrEmpty(gesture) || command == null)
                continue;
            try
            {
                var keyBinding = new KeyBinding
                {
                    Gesture = KeyGesture.Parse(gesture),
                    Command = command,
                };
                KeyBindings.Add(keyBinding);
                _toolKeyBindings.Add(keyBinding);
            }
            catch
            {
                // Неизвестный жест пропускаем — пункт тулбара всё равно доступен через меню.
            }
        }
    }

    /// <summary>
    /// Clears the target and rebuilds it in source order; model items marked IsSeparator become
    /// Separator controls.
    /// </summary>
    private static void PopulateMenu(ItemCollection target, IEnumerable<DictionaryListMenuItem> source)
    {
        target.Clear();
        foreach (var model in source)
        {
            if (model.IsSeparator)
                target.Add(new Separator());
            else
                target.Add(CreateMenuItemFromModel(model));
        }
    }

    /// <summary>
    /// Header and command are copied once, while visibility, enabled state and check state stay
    /// bound to the model item. The check state is two-way, so toggling in the menu writes back to
    /// the model.
    /// </summary>
    private static MenuItem CreateMenuItemFromModel(DictionaryListMenuItem item)
    {
        var menuItem = new MenuItem
        {
            Header = item.Header,
            Command = item.Command,
            Icon = CreateMenuIcon(item),
        };
        menuItem.Bind(IsVisibleProperty, new global::Avalonia.Data.Binding("IsVisible") { Source = item });
        menuItem.Bind(IsEnabledProperty, new global::Avalonia.Data.Binding("IsEnabled") { Source = item });
        if (item.IsCheckable)
        {
            menuItem.ToggleType = MenuItemToggleType.CheckBox;
            menuItem.Bind(
                MenuItem.IsCheckedProperty,
                new global::Avalonia.Data.Binding("IsChecked") { Source = item, Mode = global::Avalonia.Data.BindingMode.TwoWay });
        }

        // The gesture is only shown as a hint on the item; actual key handling comes from
        // RebuildToolKeyBindings.
        if (!string.IsNullOrEmpty(item.InputGesture))
        {
            try
            {
                menuItem.InputGesture = KeyGesture.Parse(item.InputGesture);
            }
            catch
            {
                // Жест не парсится — меню работает без подсказки клавиатуры.
            }
        }
        return menuItem;
    }

    /// <summary>
    /// Builds a fixed context-menu item. An unparseable gesture is dropped and the item is kept.
    /// </summary>
    private static MenuItem CreateBoundMenuItem(string header, ICommand command, MaterialIconKind icon, string? gesture)
    {
        var menuItem = new MenuItem
        {
            Header = header,
            Command = command,
            Icon = CreateIcon(icon),
        };
        if (!string.IsNullOrEmpty(gesture))
        {
            try
            {
                menuItem.InputGesture = KeyGesture.Parse(gesture);
            }
            catch
            {
                // см. CreateMenuItemFromModel
            }
        }
        return menuItem;
    }

    /// <summary>
    /// Иконка пункта: свой AvaloniaBitmap побеждает Material-иконку; иначе Material-kind.
    /// </summary>
    private static Control? CreateMenuIcon(DictionaryListMenuItem item)
    {
        // A 16×16 bitmap wins over IconKind; with neither set, the item has no icon.
        if (item?.IconImage != null)
        {
            return new Image
            {
                Source = item.IconImage,
                Width = 16,
                Height = 16,
                Stretch = Stretch.Uniform,
            };
        }

        if (item == null || item.IconKind == null)
            return null;
        return CreateIcon(item.IconKind.Value);
    }

    /// <summary>
    /// All icons share the same size and style classes, so menu and toolbar icons match.
    /// </summary>
    private static MaterialIcon CreateIcon(MaterialIconKind kind)
    {
        var icon = new MaterialIcon { Kind = kind, Width = 16, Height = 16 };
        icon.Classes.Add("toolbar-icon");
        icon.Classes.Add("icon-muted");
        return icon;
    }

    /// <summary>
    /// Shortcut to the localization lookup for resource keys such as "#Add".
    /// </summary>
    private static string L(string key) => Localization.L.Get(key);

    #endregion

    #region Поведение

    /// <summary>
    /// async void event handler; the try/catch keeps exceptions from leaving the handler and
    /// reports them to the view model instead.
    /// </summary>
    private async void DictionaryGrid_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        try
        {
            // Marked handled before any await so the grid does not also process the double tap.
            e.Handled = true;
            if (DataContext is not DictionaryListControlViewModel vm)
                return;

            // Only a non-negative index is pushed to both the grid and the view model before the
            // view model handles the double tap.
            var index = ResolveTappedRowIndex(e);
            if (index >= 0)
            {
                DictionaryGrid.SelectedRow = index;
                vm.SelectedIndex = index;
            }
            await vm.OnRowDoubleTappedAsync();
        }
        catch (Exception exc)
        {
            (DataContext as DictionaryListControlViewModel)?.ReportError(exc);
        }
    }

    /// <summary>
    /// Only plain Enter is handled, and only in selection mode when SelectElementCommand can run.
    /// In every other case the event is left for the grid.
    /// </summary>
    private void DictionaryGrid_OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != FocusKey.Enter || e.KeyModifiers != KeyModifiers.None)
            return;
        if (DataContext is not DictionaryListControlViewModel vm || !vm.ForSelect)
            return;
        if (!vm.SelectElementCommand.CanExecute(null))
            return;

        e.Handled = true;
        vm.SelectElementCommand.Execute(null);
    }

    /// <summary>
    /// Индекс строки, по которой был клик; если строку определить не удалось —
    /// текущая выбранная строка грида.
    /// </summary>
    private int ResolveTappedRowIndex(TappedEventArgs e)
    {
        // Walks from the tapped visual to its row presentation; when none is found, falls back to
        // the grid's selected row.
        var presentation = AvaloniaGridViewStyler.FindRowPresentation(e.Source as Visual);
        return presentation?.Index ?? DictionaryGrid.SelectedRow;
    }

    /// <summary>
    /// Clicking the main part of a split button opens its flyout unless it is already open.
    /// </summary>
    private void SplitButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is SplitButton button && button.Flyout is { IsOpen: false } flyout)
            flyout.ShowAt(button);
    }

    private void MoveToGroupSplitButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // A flyout holding at most one item is refilled from the view model before it is shown.
        if (MoveToGroupSplitButton.Flyout is MenuFlyout flyout && flyout.Items.Count <= 1)
            RebuildMoveToGroupFlyout();

        if (sender is SplitButton button && button.Flyout is { IsOpen: false } flyoutBase)
            flyoutBase.ShowAt(button);
    }

    #endregion

    #region Перенос в группу

    /// <summary>
    /// Изменилось дерево групп — перестраиваем подменю переноса, если оно уже сконструировано.
    /// </summary>
    private void OnGroupsTreeChanged(object? sender, EventArgs e)
    {
        // Keeps the button flyout in step with the group tree; the context menu copy is refreshed
        // on its next opening.
        RebuildMoveToGroupFlyout();
    }

    /// <summary>
    /// Подменю переноса в группу у кнопки переноса; те же пункты строятся и в
    /// контекстном меню.
    /// </summary>
    private void RebuildMoveToGroupFlyout()
    {
        // Does nothing if the button has no MenuFlyout or there is no suitable DataContext.
        if (MoveToGroupSplitButton.Flyout is MenuFlyout flyout
            && DataContext is DictionaryListControlViewModel vm)
        {
            PopulateMoveToGroupItems(flyout.Items, vm);
        }
    }

    /// <summary>
    /// Rebuilding on each opening makes the menu reflect the current groups and commands at the
    /// moment it is shown.
    /// </summary>
    private void DictionaryContextMenu_OnOpening(object? sender, CancelEventArgs e)
    {
        RebuildContextMenu();
    }

    #endregion
}
