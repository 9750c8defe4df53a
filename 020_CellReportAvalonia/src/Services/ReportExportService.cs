/*
 * Shows a save-file dialog and writes the report through the Excel, HTML, PNG or PDF exporter, or
 * saves it as a CellReport template. Each of the four public Export methods passes ExportAsync a
 * factory, a title, a suggested name and one file type. SaveAsync instead offers every format in
 * one dialog and picks the writer from the chosen extension. Both paths hand the exporter to
 * ExportToFileAsync, which writes on a worker thread and can open the result with the shell. I/O
 * and launch failures come back as exceptions and are turned into localized messages through
 * ShowMessageAsync.
 */
using System.ComponentModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CellReport.Core;
using CellReport.Export;
using CellReport.Export.Excel;
using CellReport.Export.Html;
using CellReport.Export.Image;
using CellReport.Export.Pdf;
using CellReport.Presenters;

namespace CellReport.Avalonia.Services;

/// <summary>
/// Обработчики диалогов экспорта отчета.
/// </summary>
public static class ReportExportService
{
    /// <summary>
    /// Экспортирует отчет в Excel.
    /// </summary>
    public static Task ExportExcelAsync(Visual host, BaseDisplayPresenter presenter, bool openAfterExport) =>
        ExportAsync(
            host,
            presenter,
            () => new ExcelExporter(presenter.Manager, presenter.Renderer),
            ReportLocalization.Get("Report/ExportToExcel"),
            $"{presenter.Manager.Properties.DocumentName}.xlsx",
            [new FilePickerFileType("Excel") { Patterns = ["*.xlsx"] }],
            openAfterExport);

    /// <summary>
    /// Экспортирует отчет в HTML.
    /// </summary>
    public static Task ExportHtmlAsync(Visual host, BaseDisplayPresenter presenter, bool openAfterExport) =>
        ExportAsync(
            host,
            presenter,
            () => new HtmlExporter(presenter.Manager, presenter.Renderer),
            ReportLocalization.Get("Report/ExportToHtml"),
            $"{presenter.Manager.Properties.DocumentName}.html",
            [new FilePickerFileType("HTML") { Patterns = ["*.html"] }],
            openAfterExport);

    /// <summary>
    /// Экспортирует отчет в PNG.
    /// </summary>
    public static Task ExportImageAsync(Visual host, BaseDisplayPresenter presenter, bool openAfterExport) =>
        ExportAsync(
            host,
            presenter,
            () => new ImageExporter(presenter.Manager, presenter.Renderer),
            ReportLocalization.Get("Report/ExportToImage"),
            $"{presenter.Manager.Properties.DocumentName}.png",
            [new FilePickerFileType("PNG") { Patterns = ["*.png"] }],
            openAfterExport);

    /// <summary>
    /// Экспортирует отчет в PDF.
    /// </summary>
    public static Task ExportPdfAsync(Visual host, BasePresenter presenter, bool openAfterExport) =>
        ExportAsync(
            host,
            presenter,
            () => new PdfExporter(presenter.Manager, presenter.Renderer, AvaloniaRenderer.GetTextSize),
            ReportLocalization.Get("Report/ExportToPdf"),
            $"{presenter.Manager.Properties.DocumentName}.pdf",
            [new FilePickerFileType("PDF") { Patterns = ["*.pdf"] }],
            openAfterExport);

    /// <summary>
    /// Сохраняет отчет в файл, тип определяется расширением: xlsx, html, png, pdf или шаблон CellReport.
    /// </summary>
    public static async Task SaveAsync(Visual host, BaseDisplayPresenter presenter)
    {
        // Without a renderer there is nothing to export, so the call returns quietly and no dialog
        // appears.
        if (presenter?.Renderer is null)
            return;

        // The storage provider belongs to the top level that hosts the visual. If the visual is
        // not attached to one, no dialog can be shown and the method ends.
        var top = TopLevel.GetTopLevel(host);
        if (top?.StorageProvider is null)
            return;

        // The suggested name uses the Excel extension, but all six types are offered and the user
        // may type any extension.
        var result = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = ReportLocalization.Get("Report/Save"),
            SuggestedFileName = $"{presenter.Manager.Properties.DocumentName}.xlsx",
            FileTypeChoices =
            [
                new FilePickerFileType("Excel") { Patterns = ["*.xlsx"] },
                new FilePickerFileType("HTML") { Patterns = ["*.html"] },
                new FilePickerFileType("PNG") { Patterns = ["*.png"] },
                new FilePickerFileType("PDF") { Patterns = ["*.pdf"] },
                new FilePickerFileType("CellReport template") { Patterns = ["*.tcr"] },
                new FilePickerFileType("CellReport package") { Patterns = ["*.tcrp"] }
            ]
        });

        // Null means the user cancelled the dialog.
        if (result is null)
            return;

        string path = result.Path.LocalPath;
        try
        {
            // The writer is chosen from the path's extension, ignoring case, not from the selected
            // filter. Any other extension falls through to the template branch: .tcrp gives a
            // package, and everything else, for example report.tcr or report.txt, gives an XML
            // template.
            if (path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                await ExportToFileAsync(new ExcelExporter(presenter.Manager, presenter.Renderer), path, false);
            else if (path.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                await ExportToFileAsync(new HtmlExporter(presenter.Manager, presenter.Renderer), path, false);
            else if (path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                await ExportToFileAsync(new ImageExporter(presenter.Manager, presenter.Renderer), path, false);
            else if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                await ExportToFileAsync(new PdfExporter(presenter.Manager, presenter.Renderer, AvaloniaRenderer.GetTextSize), path, false);
            else
                new CellTemplate(presenter.Manager).Save(path, path.EndsWith(".tcrp", StringComparison.OrdinalIgnoreCase) ? TemplateType.Package : TemplateType.Xml);
        }
        catch (IOException)
        {
            // IOException covers failures such as the target file being locked by another process
            // while it is created or written.
            await ShowMessageAsync(host, ReportLocalization.Get("Report/Export/Error"));
        }
        catch (Win32Exception)
        {
            // Win32Exception is mapped to the open-error text, the same way ExportAsync maps it.
            await ShowMessageAsync(host, ReportLocalization.Get("Report/Export/OpenError"));
        }
    }

    /// <summary>
    /// Holds the shared flow of the four format-specific methods: check the presenter, get the
    /// storage provider, ask for a path, then export. The exporter is built through the factory
    /// only after a path is chosen, so cancelling the dialog creates nothing.
    /// </summary>
    private static async Task ExportAsync(Visual host, BasePresenter presenter, Func<BaseExporter> createExporter, string title,
        string suggestedFileName, FilePickerFileType[] fileTypes, bool openAfterExport)
    {
        if (presenter?.Renderer is null)
            return;

        var top = TopLevel.GetTopLevel(host);
        if (top?.StorageProvider is null)
            return;

        var result = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedFileName,
            FileTypeChoices = fileTypes
        });

        if (result is null)
            return;

        try
        {
            // A Win32Exception here is the launch failure rethrown by ExportToFileAsync.
            // Exceptions other than the two caught below propagate to whoever awaits this method.
            await ExportToFileAsync(createExporter(), result.Path.LocalPath, openAfterExport);
        }
        catch (IOException)
        {
            await ShowMessageAsync(host, ReportLocalization.Get("Report/Export/Error"));
        }
        catch (Win32Exception)
        {
            await ShowMessageAsync(host, ReportLocalization.Get("Report/Export/OpenError"));
        }
    }

    /// <summary>
    /// Runs the write and the optional launch on a thread-pool thread through Task.Run, which keeps
    /// the UI thread free. Any exception surfaces when the returned task is awaited.
    /// </summary>
    private static Task ExportToFileAsync(BaseExporter exporter, string path, bool openAfterExport)
        => Task.Run(() =>
        {
            // File.Create truncates an existing file; the stream is disposed before the optional
            // launch.
            using (var stream = File.Create(path))
                exporter.ExportTo(stream);

            if (!openAfterExport)
                return;

            try
            {
                // UseShellExecute makes the OS open the file with the application associated with
                // its extension, instead of running the path as an executable.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Win32Exception)
            {
                // Win32Exception is rethrown so the caller can show the open-error message. Every
                // other launch failure is swallowed by the next catch.
                throw;
            }
            catch
            {
                // Экспорт успешен, даже если ОС не может открыть файл ассоциированным приложением.
            }
        });

    /// <summary>
    /// Shows a small modal message box with an OK button, owned by the host's window, and completes
    /// when the box is closed.
    /// </summary>
    public static async Task ShowMessageAsync(Visual host, string message)
    {
        // Nothing is shown when the host's top level is not a Window, because ShowDialog needs a
        // Window owner.
        if (TopLevel.GetTopLevel(host) is not Window owner)
            return;

        var dialog = new Window
        {
            Title = "CellReport",
            Width = 360,
            Height = 140,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                    new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right, Command = new CommunityToolkit.Mvvm.Input.RelayCommand(() => { }) }
                }
            }
        };

        // The closing command is attached after construction because a lambda cannot use dialog
        // inside the initializer of that same variable. This replaces the no-op placeholder
        // command set above.
        if (dialog.Content is StackPanel panel && panel.Children[1] is Button okButton)
            okButton.Command = new CommunityToolkit.Mvvm.Input.RelayCommand(() => dialog.Close());

        // Awaiting ShowDialog keeps the caller waiting until the user closes the message.
        await dialog.ShowDialog(owner);
    }
}
