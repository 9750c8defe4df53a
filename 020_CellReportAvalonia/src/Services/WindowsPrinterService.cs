/*
 * Lists installed printers and reads the default printer through System.Drawing.Printing. It
 * returns an empty list or null, instead of failing, when not on Windows or when the query throws.
 */
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace CellReport.Avalonia.Services;

internal static class WindowsPrinterService
{
    public static IReadOnlyList<string> GetInstalledPrinters()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return [];

        try
        {
            return PrinterSettings.InstalledPrinters.Cast<string>().ToList();
        }
        catch
        {
            return [];
        }
    }

    public static string? GetDefaultPrinter()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return null;

        try
        {
            var settings = new PrinterSettings();
            // A blank printer name is reported as null, the same as having no default printer.
            return string.IsNullOrWhiteSpace(settings.PrinterName) ? null : settings.PrinterName;
        }
        catch
        {
            return null;
        }
    }
}
