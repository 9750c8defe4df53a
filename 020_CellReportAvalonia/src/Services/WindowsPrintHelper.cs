/*
 * Prints a list of encoded page images on Windows through System.Drawing's PrintDocument. Print
 * stores the manager, a copy of the pages and the clamped page range in static fields, builds a
 * document from the manager's print settings, then calls PrintDocument.Print, which raises
 * OnPrintPage once per sheet. OnPrintPage reads and advances the shared page index, so Print must
 * reset that state before each job.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;

namespace CellReport.Avalonia.Services;

/// <summary>
/// Windows-only print using PrintDocument. One page per PrintPage call for multi-page support.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsPrintHelper
{
    private static IList<byte[]> _pages = Array.Empty<byte[]>();
    private static Core.CellManager _manager = null!;
    private static int _pageIndex;
    private static int _fromPage = 1;
    private static int _toPage = int.MaxValue;

    /// <summary>Print report pages. Prints one page per PrintPage call.</summary>
    public static void Print(Core.CellManager manager, IReadOnlyList<byte[]> pages, bool useCustom, string printerName, int fromPage = 1, int toPage = int.MaxValue)
    {
        if (pages.Count == 0) return;
        _manager = manager;
        _pages = pages.ToList();
        _pageIndex = 0;
        _fromPage = Math.Max(1, fromPage);
        // A toPage of zero or less means the last page, e.g. 5 pages with toPage 0 or 8 both give
        // 5.
        _toPage = Math.Min(pages.Count, toPage <= 0 ? pages.Count : toPage);
        using var printDoc = CreateDocument();
        // The name is applied only when it matches an installed printer; otherwise the default
        // printer is kept.
        if (!string.IsNullOrEmpty(printerName) &&
            System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().Any(p => p == printerName))
            printDoc.PrinterSettings.PrinterName = printerName;
        if (useCustom)
        {
            // OnPrintPage enforces the clamped range whether or not useCustom is set; this only
            // passes it on to the printer settings too.
            printDoc.PrinterSettings.PrintRange = PrintRange.SomePages;
            printDoc.PrinterSettings.FromPage = _fromPage;
            printDoc.PrinterSettings.ToPage = _toPage;
        }
        printDoc.Print();
    }

    private static PrintDocument CreateDocument()
    {
        // Zero margins let the MarginBounds used in OnPrintPage span the whole page.
        var doc = new PrintDocument
        {
            DocumentName = _manager.Properties.DocumentName,
            DefaultPageSettings =
            {
                Landscape = _manager.PrintSettings.Landscape,
                Margins = new Margins(0, 0, 0, 0)
            },
            PrinterSettings =
            {
                Copies = _manager.PrintSettings.Copies
            }
        };
        doc.PrintPage += OnPrintPage;
        return doc;
    }

    private static void OnPrintPage(object? sender, PrintPageEventArgs e)
    {
        int currentPage = _pageIndex + 1;
        // With fromPage 3, the first call moves the index from 0 to 2, so page 3 is drawn first.
        if (currentPage < _fromPage)
        {
            _pageIndex = _fromPage - 1;
            currentPage = _fromPage;
        }
        if (currentPage > _toPage)
        {
            e.HasMorePages = false;
            return;
        }
        byte[] data = _pages[_pageIndex];
        using var ms = new MemoryStream(data);
        // Each byte array must be an image format Image.FromStream can decode; the stream stays
        // open until drawing is done.
        using var image = System.Drawing.Image.FromStream(ms);
        e.Graphics!.DrawImage(image, e.MarginBounds);
        _pageIndex++;
        // With 5 pages and toPage 3, drawing page 3 leaves the index at 3, and 4 <= 3 fails, so
        // printing stops.
        e.HasMorePages = _pageIndex < _pages.Count && (_pageIndex + 1) <= _toPage;
    }
}
