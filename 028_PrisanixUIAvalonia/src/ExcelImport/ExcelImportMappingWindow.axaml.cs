/*
 * Lets the user map columns of an Excel data region to table part fields and returns the confirmed
 * mappings, or null on cancel. The view model's callback records the choice and closes the window.
 */
using Avalonia.Controls;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.ExcelImport;

public partial class ExcelImportMappingWindow : Window
{
    public ExcelImportMappingWindow()
    {
        InitializeComponent();
    }

    /// <summary>Показать и вернуть подтверждённые сопоставления или null при отмене.</summary>
    public static async Task<IReadOnlyList<ExcelColumnMapping>?> ShowAsync(
        Window? owner,
        ExcelDataRegion region,
        IEnumerable<DocTablePartField> fields)
    {
        var window = new ExcelImportMappingWindow();
        var accepted = false;
        var vm = new ExcelImportMappingViewModel(region, fields, ok =>
        {
            accepted = ok;
            window.Close(ok);
        });
        window.DataContext = vm;
        if (owner is null)
        {
            // With no owner the window is shown modeless, and this task completes when it closes.
            var closed = new TaskCompletionSource<bool>();
            window.Closed += (_, _) => closed.TrySetResult(true);
            window.Show();
            await closed.Task.ConfigureAwait(true);
        }
        else
        {
            await window.ShowDialog<bool>(owner).ConfigureAwait(true);
        }
        // Closing the window any other way than through the callback leaves accepted false, so
        // null is returned.
        return accepted ? vm.ResultMappings : null;
    }
}
