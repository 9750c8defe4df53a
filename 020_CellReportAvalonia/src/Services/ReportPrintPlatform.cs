using System.Runtime.InteropServices;
using CellReport.Core;

namespace CellReport.Avalonia.Services;

/// <summary>
/// Печать страниц отчета.
/// </summary>
internal static class ReportPrintPlatform
{
    /// <summary>
    /// Печатает страницы из списка. Поддерживается только в Windows.
    /// </summary>
    public static void PrintPages(CellManager manager, IReadOnlyList<byte[]> pages, bool useCustom, string printerName,
        int fromPage = 1, int toPage = int.MaxValue)
    {
        // An empty or null page list returns before the platform check, so it never throws even on
        // unsupported platforms.
        if (pages == null || pages.Count == 0)
            return;

        // Only Windows can print; elsewhere the call throws with a localized message instead of
        // failing silently.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            WindowsPrintHelper.Print(manager, pages, useCustom, printerName, fromPage, toPage);
        else
            throw new PlatformNotSupportedException(ReportLocalization.Get("Report/Print/NotSupported"));
    }

    /// <summary>
    /// Проверяет возможность печати на текущей платформе.
    /// </summary>
    public static bool IsPrintingSupported => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
}
