using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CellReport.Avalonia.Services;

namespace CellReport.Avalonia.ViewModels;

public partial class GoToRowDialogViewModel : ObservableObject
{
    /// <summary>
    /// currentRow is zero-based and the shown row is one-based, e.g. current row 4 shows 5.
    /// A maxRow below 1 is treated as 1 when clamping.
    /// </summary>
    public GoToRowDialogViewModel(int currentRow, int maxRow)
    {
        SelectedRow = Math.Clamp(currentRow + 1, 1, Math.Max(1, maxRow));
        MaxRow = maxRow;
    }

    public string Title => ReportLocalization.Get("Report/GoToRow/Title");
    public string RowNumberLabel => ReportLocalization.Get("Report/GoToRow/RowNumber");
    public string OkLabel => ReportLocalization.Get("Report/GoToRow/Ok");
    public string CancelLabel => ReportLocalization.Get("Report/GoToRow/Cancel");

    [ObservableProperty]
    private int _selectedRow;

    public int MaxRow { get; }
    public bool DialogResult { get; private set; }

    [RelayCommand]
    private void Confirm()
    {
        // Only records the choice; closing the dialog and reading SelectedRow are left to the
        // caller.
        DialogResult = true;
    }

    [RelayCommand]
    private void Cancel()
    {
        DialogResult = false;
    }
}
