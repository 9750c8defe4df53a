/*
 * Lets the user pick one Excel file through the window's storage provider, copies it to a uniquely
 * named temporary file, and parses it with CellReportExcelImporter into a CellManager. It returns
 * null when there is no owner or storage provider, when the picker is cancelled, or when reading
 * fails; a failure is shown in an error dialog first. The temporary file is deleted in finally on
 * every path once it has been named. ConfigureAwait(true) resumes on the calling context, which
 * the error dialog relies on.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CellReport.Core;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.ExcelImport;

/// <summary>
///     Вибір Excel-файлу через системний діалог і завантаження через CellReport.
/// </summary>
internal static class ExcelImportFilePicker
{
    // Відкриває діалог вибору Excel-файлу, копіює до тимчасового файла й імпортує аркуші через CellReport.
    // Повертає CellManager або null (скасовано / помилка читання, що показується в діалозі).
    public static async Task<CellManager> SelectAndImportAsync(Window owner)
    {
        if (owner?.StorageProvider == null)
            return null;

        IStorageProvider storage = owner.StorageProvider;
        IReadOnlyList<IStorageFile> files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = L.Get("#ExcelImport/SelectFile"), AllowMultiple = false, FileTypeFilter = new[]
            {
                new FilePickerFileType("Excel") { Patterns = new[] { "*.xlsx", "*.xls" } },
                FilePickerFileTypes.All
            }
        }).ConfigureAwait(true);

        if (files == null || files.Count == 0)
            return null;

        string tempPath = null;
        try
        {
            await using System.IO.Stream stream = await files[0].OpenReadAsync().ConfigureAwait(true);
            // The copy is always given the .xlsx extension, and a fresh Guid keeps parallel
            // imports from sharing a path.
            tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "prisanix-excel-import-" + Guid.NewGuid().ToString("N") + ".xlsx");
            await using (System.IO.FileStream fs = System.IO.File.Create(tempPath))
                await stream.CopyToAsync(fs).ConfigureAwait(true);

            return CellReportExcelImporter.Import(tempPath);
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred when one exists; otherwise the outer
            // message is shown.
            await new AvaloniaDialogService(owner).ShowErrorAsync(ex.InnerException?.Message ?? ex.Message).ConfigureAwait(true);
            return null;
        }
        finally
        {
            // Errors during deletion are swallowed so that cleanup cannot replace the method's
            // result or the exception already handled.
            if (tempPath != null)
                try { System.IO.File.Delete(tempPath); } catch { }
        }
    }
}
