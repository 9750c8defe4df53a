/*
 * Code-behind that keeps a two-column name/value grid in step with whatever edit view model is the
 * DataContext, rebuilding its columns on attach, on DataContext change and when the view model's
 * DataSource changes, then selecting, focusing and resetting the dirty baseline in a deferred
 * step.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Threading;
using Prisanix.UI.Avalonia.Grid;

namespace Prisanix.UI.Avalonia.Dictionaries;

public partial class DefaultDictionaryEditView : UserControl
{
    private DefaultDictionaryEditViewModel? _viewModel;

    public DefaultDictionaryEditView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => WireViewModel();
        AttachedToVisualTree += (_, _) => this.EnsureGridColumns(focusValue: true);
    }

    private void WireViewModel()
    {
        // Detach from the previous view model so a replaced DataContext stops driving this view.
        if (_viewModel is not null) _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _viewModel = DataContext as DefaultDictionaryEditViewModel;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            this.EnsureGridColumns(focusValue: !_viewModel.ReadOnly);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A new data source rebuilds the columns without moving focus.
        if (e.PropertyName == nameof(DefaultDictionaryEditViewModel.DataSource)) this.EnsureGridColumns();
    }

    public void EnsureGridColumns(bool focusValue = false)
    {
        if (_viewModel is null) return;
        DictionaryGrid.ReplaceColumns(new AvaloniaGridColumn[] { _viewModel.NameColumn, _viewModel.ValueColumn });
        // Deferred to Loaded priority so selection, focus and the dirty baseline reset apply after
        // the grid has processed the new columns.
        Dispatcher.UIThread.Post(() =>
        {
            if (DictionaryGrid.GetCount() > 0 && DictionaryGrid.SelectedRow < 0)
                DictionaryGrid.SelectedRow = 0;
            if (focusValue && !_viewModel.ReadOnly)
                DictionaryGrid.FocusPreferredColumn("Value");
            _viewModel.ResetDirtyBaseline();
        }, DispatcherPriority.Loaded);
    }
}
