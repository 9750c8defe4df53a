/*
 * Connects a journal grid view to its JournalControlViewModel. It hands the view model delegates
 * for grid search, search-box focus and print-report export, and subscribes to its filter-template
 * changes. Whenever the DataContext changes or the control attaches to the visual tree, the
 * previous view model is unwired and the current one wired. Wiring sets the owner window, pushes
 * the view model's columns into the grid and rebuilds the filter-template menu. A bare Enter or a
 * double-tap on the grid selects the current document when ForSelect is set, and otherwise opens
 * it for editing.
 */
using System;
using System.Linq;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Abstractions.Grid;
using Prisanix.UI.Avalonia.Reports;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using MenuItem = Avalonia.Controls.MenuItem;

namespace Prisanix.UI.Avalonia.Journals;

public partial class JournalControlView : UserControl
{
    /// <summary>
    /// Last wired view model, kept so its delegates and event subscription can be cleared before
    /// another one is wired.
    /// </summary>
    private JournalControlViewModel? _boundVm;

    public JournalControlView()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;

        // The top-level window can only be found once the control is attached, so OwnerWindow is
        // set again here. Unwiring first stops a second FilterTemplatesChanged subscription when
        // the same view model was already wired on DataContextChanged.
        AttachedToVisualTree += (_, _) =>
        {
            if (DataContext is JournalControlViewModel va)
            {
                va.OwnerWindow = TopLevel.GetTopLevel(this) as Window;
                Unwire(_boundVm);
                Wire(va);
            }
        };
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Runs even when the new context is not a journal view model, so a replaced view model no
        // longer calls into this grid.
        Unwire(_boundVm);
        if (DataContext is JournalControlViewModel vm)
        {
            vm.OwnerWindow = TopLevel.GetTopLevel(this) as Window;
            Wire(vm);
        }
    }

    private void Wire(JournalControlViewModel vm)
    {
        _boundVm = vm;
        vm.SearchInGrid = text => JournalGrid.SearchAuto(text);
        vm.FocusSearchField = FocusSearchBox;
        vm.CreatePrintReport = (title, lines) => GridViewReportExporter.ExportToReport(JournalGrid, title, lines);
        vm.FilterTemplatesChanged += OnFilterTemplatesChanged;
        ApplyColumns(vm);
        RebuildFilterTemplatesFlyout(vm);
        // Anchors the last-date popup to the interval button so the popup opens next to it.
        if (LastDatePopup is not null && IntervalButton is not null)
            LastDatePopup.PlacementTarget = IntervalButton;
    }

    private void Unwire(JournalControlViewModel? vm)
    {
        if (vm is null) return;
        vm.SearchInGrid = null;
        vm.FocusSearchField = null;
        vm.CreatePrintReport = null;
        vm.FilterTemplatesChanged -= OnFilterTemplatesChanged;
    }

    private void FocusSearchBox()
    {
        SearchTextBox?.Focus();
        SearchTextBox?.SelectAll();
    }

    private void SearchTextBox_OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Enter with no modifiers triggers search; Shift+Enter or Ctrl+Enter pass through to
        // the text box.
        if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None)
            return;
        if (DataContext is not JournalControlViewModel vm)
            return;
        e.Handled = true;
        if (vm.SearchCommand.CanExecute(null))
            vm.SearchCommand.Execute(null);
    }

    private void SplitButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Clicking the divider/primary segment opens the menu too — friendlier than requiring
        // the small chevron target that SplitButton exposes by default.
        if (sender is SplitButton split && split.Flyout is { IsOpen: false } flyout)
            flyout.ShowAt(split);
    }

    private void OnFilterTemplatesChanged(object? sender, EventArgs e)
    {
        if (DataContext is JournalControlViewModel vm)
            RebuildFilterTemplatesFlyout(vm);
    }

    private void RebuildFilterTemplatesFlyout(JournalControlViewModel vm)
    {
        if (FilterSplitButton is null || vm is null)
            return;

        // Reuses an existing MenuFlyout or replaces any other flyout with a new one; clearing the
        // items makes each rebuild show exactly the current template list.
        if (FilterSplitButton.Flyout is not MenuFlyout menu)
        {
            menu = new MenuFlyout();
            FilterSplitButton.Flyout = menu;
        }
        menu.Items.Clear();

        foreach (var t in vm.FilterTemplates)
        {
            // Unnamed templates are skipped because they would have no header.
            if (string.IsNullOrEmpty(t.Name))
                continue;
            // A template counts as current by reference or, failing that, by equal name, so an
            // equal-named copy still shows checked; two templates sharing that name would both be
            // checked.
            var mi = new MenuItem
            {
                Header = t.Name,
                Command = vm.ApplyFilterTemplateCommand,
                CommandParameter = t,
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = ReferenceEquals(t, vm.CurrentFilterTemplate)
                            || (vm.CurrentFilterTemplate is not null
                                && t.Name == vm.CurrentFilterTemplate.Name),
            };
            menu.Items.Add(mi);
        }
    }

    private void ApplyColumns(JournalControlViewModel vm)
    {
        JournalGrid.AllowAutoColumns = false;
        JournalGrid.AllowColumnsHide = true;
        JournalGrid.ParamForState = "Journal";
        JournalGrid.StateFormName = vm.StateFormName;
        // The footer shows only if some column has footer text or a footer type other than None.
        // If every column has empty text and None, it stays hidden.
        JournalGrid.ShowFooter = vm.Columns.Any(c => !string.IsNullOrEmpty(c.FooterText)
                                                     || c.FooterType != GridFooterType.None);
        JournalGrid.ReplaceColumns(vm.Columns);
    }

    private void JournalGrid_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not JournalControlViewModel vm)
            return;

        // Selects the tapped row before acting, so the command works on the row under the pointer
        // rather than the previous selection.
        var idx = ResolveTappedRowIndex(e);
        if (idx >= 0)
        {
            JournalGrid.SelectedRow = idx;
            vm.SelectedIndex = idx;
        }
        if (vm.ForSelect)
        {
            if (vm.SelectDocumentCommand.CanExecute(null))
                vm.SelectDocumentCommand.Execute(null);
        }
        else
        {
            // Started without awaiting, so the handler returns while editing continues.
            vm.EditCurrentAsync();
        }
    }

    private void JournalGrid_OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None)
            return;
        if (DataContext is not JournalControlViewModel vm)
            return;
        // Enter is consumed even when the select command cannot execute.
        e.Handled = true;
        if (vm.ForSelect)
        {
            if (vm.SelectDocumentCommand.CanExecute(null))
                vm.SelectDocumentCommand.Execute(null);
        }
        else
        {
            vm.EditCurrentAsync();
        }
    }

    /// <summary>
    /// Uses the row presentation that holds the tapped visual. When the tap hit no row, it falls
    /// back to the grid's current selection.
    /// </summary>
    private int ResolveTappedRowIndex(TappedEventArgs e)
    {
        var rowPresentation = AvaloniaGridViewStyler.FindRowPresentation(e.Source as Visual);
        if (rowPresentation is not null)
            return rowPresentation.Index;
        return JournalGrid.SelectedRow;
    }
}
