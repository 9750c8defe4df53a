/*
 * Connects this view to whichever DocumentActionsDocumentViewModel is its data context. On each
 * data-context change it detaches the previous view model, then attaches the new one. Attaching
 * hands the view model callbacks that refresh or print through ActionsGrid, and loads the grid's
 * columns from the view model's Columns. The columns are loaded again each time the view model
 * raises GridLayoutChanged.
 */
using System;

using Avalonia.Controls;
using Avalonia.Data;

using Prisanix.UI.Avalonia.Grid;

namespace Prisanix.UI.Avalonia.Documents;

public partial class DocumentActionsView : UserControl {
    public DocumentActionsView() {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Remembers the view model that was last wired, so Unwire can detach it after DataContext has
    /// already changed.
    /// </summary>
    private DocumentActionsDocumentViewModel? _boundVm;

    private void OnDataContextChanged(object? sender, EventArgs e) {
        // Runs before wiring so the old view model drops its handler and delegates into this view;
        // a null old view model is skipped.
        Unwire(_boundVm);
        if (DataContext is DocumentActionsDocumentViewModel vm) Wire(vm);
    }

    private void Wire(DocumentActionsDocumentViewModel vm) {
        _boundVm = vm;
        vm.GridLayoutChanged += OnGridLayoutChanged;
        vm.RefreshGrid = () => ActionsGrid.RefreshStates();
        vm.PrintRequested = () => vm.PrintFromGrid(ActionsGrid);
        ApplyGrid(vm);
    }

    private void Unwire(DocumentActionsDocumentViewModel? vm) {
        if (vm == null) return;
        vm.GridLayoutChanged -= OnGridLayoutChanged;
        vm.RefreshGrid = null;
        vm.PrintRequested = null;
    }

    private void OnGridLayoutChanged(object? sender, EventArgs e) {
        // Reads DataContext rather than the event sender, so the columns come from the current
        // view model.
        if (DataContext is DocumentActionsDocumentViewModel vm) ApplyGrid(vm);
    }

    private void ApplyGrid(DocumentActionsDocumentViewModel vm) {
        ActionsGrid.AllowAutoColumns = false;
        ActionsGrid.ReplaceColumns(vm.Columns);
    }
}
