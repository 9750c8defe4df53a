/*
 * Modal row picker: ShowAsync builds a view model from the columns and rows, shows the window, and
 * returns the chosen row index or -1. Grid columns are rebuilt from the view model whenever
 * DataContext changes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Prisanix.UI.Avalonia.Grid;

namespace Prisanix.UI.Avalonia.Dialogs;

/// <summary>
/// Dialog that lets the user pick a row from a table.
/// </summary>
public partial class SelectFromTableWindow : Window
{
    public SelectFromTableWindow()
    {
        InitializeComponent();
        // Rebuilding here also covers the first assignment of DataContext in ShowAsync.
        DataContextChanged += (_, _) => BuildColumns();
    }

    public static async Task<int> ShowAsync(Window? owner, string title,
        IReadOnlyList<SelectFromTableColumn> columns, IReadOnlyList<object?> rows, int startIndex = 0)
    {
        var vm = new SelectFromTableViewModel(title, columns, rows, startIndex);
        var window = new SelectFromTableWindow
        {
            DataContext = vm,
        };
        // The view model closes the window through this callback and passes Accepted as the dialog
        // result.
        vm.Close = () => window.Close(vm.Accepted);
        await window.ShowDialog<bool>(owner);
        return vm.Accepted ? vm.SelectedIndex : -1;
    }

    private void BuildColumns()
    {
        if (DataContext is not SelectFromTableViewModel vm)
            return;
        TableGrid.Columns.Clear();
        foreach (var c in vm.Columns)
        {
            var col = new AvaloniaTextColumn
            {
                FieldName = c.FieldName,
                HeaderText = c.HeaderText,
                CanSort = true,
                ReadOnly = true,
            };
            // A width of zero or less keeps the grid's default sizing.
            if (c.Width > 0)
            {
                col.CustomWidth = true;
                col.ActualWidth = (float)c.Width;
                col.Width = (float)c.Width;
            }
            TableGrid.Columns.Add(col);
        }
    }

    private void TableGrid_OnDoubleTapped(object? sender, global::Avalonia.Input.TappedEventArgs e)
    {
        // Routing the double-tap through OkCommand applies the same CanExecute rule.
        if (DataContext is SelectFromTableViewModel vm && vm.OkCommand is { } ok && ok.CanExecute(null))
            ok.Execute(null);
    }
}
