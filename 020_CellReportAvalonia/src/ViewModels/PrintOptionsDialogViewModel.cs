/*
 * Holds the choices for a custom print dialog: the target printer, the page range and the copy
 * count, plus localized labels for the view. The constructor fills the printer list from
 * WindowsPrinterService and then settles on a selected printer. The default printer is put at the
 * front of the list if it is not among the installed ones. If no default is reported, the first
 * installed printer is chosen instead. The page fields accept any integer until NormalizePageRange
 * clamps and orders them.
 */
using System.Collections.ObjectModel;
using CellReport.Avalonia.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CellReport.Avalonia.ViewModels;

public partial class PrintOptionsDialogViewModel : ObservableObject
{
    /// <summary>
    /// ToPage starts at totalPages, so the initial range covers the whole report; defaultCopies
    /// widens from short to int.
    /// </summary>
    public PrintOptionsDialogViewModel(int totalPages, short defaultCopies)
    {
        TotalPages = totalPages;
        FromPage = 1;
        ToPage = totalPages;
        Copies = defaultCopies;

        foreach (string printer in WindowsPrinterService.GetInstalledPrinters())
        {
            Printers.Add(printer);
        }

        SelectedPrinter = WindowsPrinterService.GetDefaultPrinter();

        // Known default missing from the list goes in at index 0; no default with printers present
        // picks Printers[0]; no default and no printers leaves SelectedPrinter empty.
        if (!string.IsNullOrEmpty(SelectedPrinter) && !Printers.Contains(SelectedPrinter))
        {
            Printers.Insert(0, SelectedPrinter);
        }
        else if (Printers.Count > 0 && string.IsNullOrEmpty(SelectedPrinter))
        {
            SelectedPrinter = Printers[0];
        }
    }

    public ObservableCollection<string> Printers { get; } = [];

    [ObservableProperty]
    private string? _selectedPrinter;

    [ObservableProperty]
    private int _fromPage = 1;

    [ObservableProperty]
    private int _toPage = 1;

    [ObservableProperty]
    private int _copies = 1;

    public int TotalPages { get; }

    public string Title => ReportLocalization.Get("Report/CustomPrint");

    public string PrinterLabel => ReportLocalization.Get("Report/Print/Printer");

    public string PageRangeLabel => ReportLocalization.Get("Report/Print/PageRange");

    public string FromLabel => ReportLocalization.Get("Report/Print/From");

    public string ToLabel => ReportLocalization.Get("Report/Print/To");

    public string CopiesLabel => ReportLocalization.Get("Report/PageSetup/Copies");

    public string PrintLabel => ReportLocalization.Get("Report/Print");

    public string CancelLabel => ReportLocalization.Get("Report/GoToRow/Cancel");

    public string PageCountHint => string.Format(
        ReportLocalization.Get("Report/Print/OfPages"),
        TotalPages);

    /// <summary>
    /// Clamps both ends into 1..TotalPages and swaps them if reversed, e.g. TotalPages 10, From 12,
    /// To 3 becomes From 10, To 3, then 3..10.
    /// </summary>
    public void NormalizePageRange()
    {
        FromPage = Math.Clamp(FromPage, 1, TotalPages);
        ToPage = Math.Clamp(ToPage, 1, TotalPages);

        if (FromPage > ToPage)
        {
            (FromPage, ToPage) = (ToPage, FromPage);
        }
    }
}
