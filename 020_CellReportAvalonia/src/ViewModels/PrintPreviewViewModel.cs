/*
 * Drives a print preview window that shows one rendered page at a time from an
 * AvaloniaPrintPresenter, with page navigation, zoom and an auto-fit-width switch. Each page
 * arrives from the presenter as an encoded byte array and is decoded into a Bitmap whenever the
 * current page changes. Toggling auto-fit, or confirming page setup, changes the presenter's print
 * settings and rebuilds the pages. After a rebuild the page count and navigation flags are raised
 * again. Printing, PDF export and page setup are handed to ReportPrintService and
 * ReportExportService together with the host visual.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Media.Imaging;
using CellReport.Avalonia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CellReport.Avalonia.ViewModels;

public partial class PrintPreviewViewModel : ObservableObject
{
    private readonly AvaloniaPrintPresenter _presenter;
    private readonly global::Avalonia.Visual _host;

    public PrintPreviewViewModel(AvaloniaPrintPresenter presenter, global::Avalonia.Visual host)
    {
        _presenter = presenter;
        _host = host;
        // TotalPages never drops below 1, while CurrentPage 0 marks an empty report;
        // UpdatePageImage then shows no image.
        TotalPages = Math.Max(1, presenter.PageCount);
        // Moving from 0 to 1 fires OnCurrentPageChanged, which already loads the page image.
        CurrentPage = presenter.PageCount > 0 ? 1 : 0;
        // When AutoFitWidthPages is above zero, setting true fires OnAutoFitWidthChanged, which
        // writes back 1 (so 2 becomes 1) and rebuilds the pages.
        AutoFitWidth = presenter.Manager.PrintSettings.AutoFitWidthPages > 0;
        UpdatePageImage();
    }

    public string Title => ReportLocalization.Get("Report/Preview");

    public string PrintLabel => ReportLocalization.Get("Report/Print");

    public string PageSetupLabel => ReportLocalization.Get("Report/PageSettings");

    public string AutoFitLabel => ReportLocalization.Get("Report/AutoFitPage");

    public string ExportLabel => ReportLocalization.Get("Report/ExportToPdf");

    /// <summary>
    /// ApplyZoom treats index 0 specially; every other entry must parse as a number once its
    /// trailing percent sign is removed.
    /// </summary>
    public string[] ZoomOptions { get; } =
    [
        "Авто", "25%", "50%", "75%", "100%", "150%", "200%", "250%"
    ];

    [ObservableProperty]
    private int _currentPage;

    [ObservableProperty]
    private int _selectedZoomIndex;

    [ObservableProperty]
    private double _zoomScale = 1.0;

    [ObservableProperty]
    private bool _autoFitWidth;

    [ObservableProperty]
    private Bitmap? _pageImage;

    public int TotalPages { get; private set; }

    public bool CanGoPrevious => CurrentPage > 1;

    public bool CanGoNext => CurrentPage < TotalPages;

    private void ApplyZoom()
    {
        // The first entry maps to scale 1.0.
        if (SelectedZoomIndex == 0)
        {
            ZoomScale = 1.0;
            return;
        }

        // For example "150%" parses to 150, giving scale 1.5; if parsing fails, the previous scale
        // stays.
        if (double.TryParse(
                ZoomOptions[SelectedZoomIndex].TrimEnd('%'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double percent))
        {
            ZoomScale = percent / 100.0;
        }
    }

    private void UpdatePageImage()
    {
        // The old bitmap is disposed before replacement, so switching pages does not keep earlier
        // decoded images alive.
        PageImage?.Dispose();
        PageImage = null;

        // Checked against the presenter's image list rather than TotalPages, since TotalPages is 1
        // even when there are no pages.
        if (CurrentPage < 1 || CurrentPage > _presenter.PageImages.Count)
        {
            return;
        }

        byte[] data = _presenter.PageImages[CurrentPage - 1];

        // An empty entry leaves the page blank instead of trying to decode nothing.
        if (data.Length == 0)
        {
            return;
        }

        using var stream = new MemoryStream(data);
        PageImage = new Bitmap(stream);
    }

    private void RebuildPages()
    {
        _presenter.BuildPages();
        TotalPages = Math.Max(1, _presenter.PageCount);

        // If a rebuild shrinks the report, e.g. from page 7 of 9 to 4 pages, the view moves to
        // page 4.
        if (CurrentPage > TotalPages)
        {
            CurrentPage = TotalPages;
        }

        UpdatePageImage();
        // TotalPages and both flags are plain or computed properties, so the view is notified by
        // hand.
        OnPropertyChanged(nameof(TotalPages));
        OnPropertyChanged(nameof(CanGoPrevious));
        OnPropertyChanged(nameof(CanGoNext));
    }

    partial void OnCurrentPageChanged(int value)
    {
        UpdatePageImage();
        OnPropertyChanged(nameof(CanGoPrevious));
        OnPropertyChanged(nameof(CanGoNext));
    }

    partial void OnSelectedZoomIndexChanged(int value) => ApplyZoom();

    partial void OnAutoFitWidthChanged(bool value)
    {
        // Maps the switch to one page wide (1) or off (0) before the layout is rebuilt.
        _presenter.Manager.PrintSettings.AutoFitWidthPages = value ? 1 : 0;
        RebuildPages();
    }

    [RelayCommand]
    private void FirstPage() => CurrentPage = 1;

    [RelayCommand]
    private void PreviousPage()
    {
        if (CurrentPage > 1)
        {
            CurrentPage--;
        }
    }

    [RelayCommand]
    private void NextPage()
    {
        if (CurrentPage < TotalPages)
        {
            CurrentPage++;
        }
    }

    [RelayCommand]
    private void LastPage() => CurrentPage = TotalPages;

    [RelayCommand]
    private async Task PrintAsync()
    {
        await ReportPrintService.PrintAsync(_host, _presenter.Manager, false, null);
    }

    /// <summary>
    /// Saves the previewed report as PDF; where no printer can be reached this is the way out.
    /// </summary>
    [RelayCommand]
    private async Task ExportAsync()
    {
        await ReportExportService.ExportPdfAsync(_host, _presenter, true);
    }

    [RelayCommand]
    private async Task PageSetupAsync()
    {
        // Pages are rebuilt only when the page setup dialog reports true.
        if (await ReportPrintService.ShowPageSetupAsync(_host, _presenter.Manager))
        {
            RebuildPages();
        }
    }
}
