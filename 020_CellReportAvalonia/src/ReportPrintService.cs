/*
 * Opens the report's print preview, page setup and print-options dialogs. It also starts printing.
 * Each dialog is owned by the window that contains the host visual. The preview and the custom
 * print path first build pages on an AvaloniaPrintPresenter, because the preview shows those pages
 * and the options dialog needs their count. Errors raised while printing are shown to the user as
 * messages instead of being thrown to the caller.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using CellReport.Avalonia.Services;
using CellReport.Avalonia.Views;
using CellReport.Core;

namespace CellReport.Avalonia;

public static class ReportPrintService
{
    public static async Task ShowPreviewAsync(global::Avalonia.Visual host, CellManager manager)
    {
        var owner = TopLevel.GetTopLevel(host) as Window;
        // If the host is not inside a Window, nothing is shown and the call simply completes.
        if (owner == null)
        {
            return;
        }

        var presenter = new AvaloniaPrintPresenter(manager);
        presenter.BuildPages();
        await new PrintPreviewWindow(presenter).ShowDialog(owner);
    }

    public static async Task<bool> ShowPageSetupAsync(global::Avalonia.Visual host, CellManager manager)
    {
        var owner = TopLevel.GetTopLevel(host) as Window;
        if (owner == null)
        {
            return false;
        }

        var dialog = new PageSetupDialog(manager.PrintSettings);
        // The dialog result is nullable, so a dialog closed without an explicit true result counts
        // as false.
        return await dialog.ShowDialog<bool?>(owner) == true;
    }

    public static async Task PrintAsync(global::Avalonia.Visual host, CellManager manager, bool custom, string printerName = null)
    {
        try
        {
            var presenter = new AvaloniaPrintPresenter(manager);
            if (custom)
            {
                // Pages are built before the options dialog is created so that PageCount is known
                // for the page-range limits.
                presenter.BuildPages();
                var owner = TopLevel.GetTopLevel(host) as Window;
                if (owner == null)
                {
                    return;
                }

                var options = new PrintOptionsDialog(presenter.PageCount, manager.PrintSettings);
                if (await options.ShowDialog<bool?>(owner) != true)
                {
                    return;
                }

                // The chosen page range, printer name and copy count go straight to the presenter,
                // with the copy count narrowed to short.
                presenter.PrintPages(options.FromPage, options.ToPage, options.PrinterName, (short)options.Copies);
            }
            else
            {
                presenter.Print(printerName);
            }
        }
        catch (PlatformNotSupportedException)
        {
            // This catch must come before the general Exception catch, or the localized
            // not-supported text would never be shown.
            await ReportExportService.ShowMessageAsync(host, ReportLocalization.Get("Report/Print/NotSupported"));
        }
        catch (Exception ex)
        {
            await ReportExportService.ShowMessageAsync(host, ex.Message);
        }
    }
}
