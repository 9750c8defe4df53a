/*
 * Shows an import result as a modal dialog over its owner, with a view model that can close that
 * window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Prisanix.UI.Avalonia.ExcelImport;

public partial class ExcelImportSummaryWindow : Window
{
    public ExcelImportSummaryWindow()
        => InitializeComponent();

    public static async Task ShowAsync(Window owner, ExcelImportApplyResult result)
    {
        var window = new ExcelImportSummaryWindow();
        // The callback captures this window, so the view model can end the dialog and let the
        // await below return.
        window.DataContext = new ExcelImportSummaryViewModel(result, () => window.Close());

        await window.ShowDialog(owner);
    }
}
