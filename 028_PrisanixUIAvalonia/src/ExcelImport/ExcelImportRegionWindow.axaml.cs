using Avalonia.Controls;
using CellReport.Core;

namespace Prisanix.UI.Avalonia.ExcelImport;

/// <summary>Excel import, step 1: the sheet, where the user selects the region to import.</summary>
public partial class ExcelImportRegionWindow : Window
{
    public ExcelImportRegionWindow()
    {
        InitializeComponent();
    }

    /// <summary>Shows the sheet and returns the selected region, or null when cancelled.</summary>
    public static async Task<ExcelDataRegion?> ShowAsync(Window? owner, CellManager manager)
    {
        var window = new ExcelImportRegionWindow();
        var accepted = false;
        var vm = new ExcelImportRegionViewModel(manager, ok =>
        {
            accepted = ok;
            window.Close(ok);
        });
        window.DataContext = vm;
        // Next reads the selection from the control that shows the sheet.
        vm.AttachPresentControl(window.SheetView);
        await window.ShowDialog<bool>(owner!).ConfigureAwait(true);
        return accepted ? vm.Result : null;
    }
}
