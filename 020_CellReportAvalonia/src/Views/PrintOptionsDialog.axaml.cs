/*
 * Lets the user choose a printer, page range and copy count, returning true from Print or false
 * from Cancel. The values are held in the view model, and callers read them through the properties
 * once the dialog closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CellReport.Avalonia.ViewModels;
using CellReport.Core;

namespace CellReport.Avalonia.Views;

public partial class PrintOptionsDialog : Window
{
    private readonly PrintOptionsDialogViewModel _viewModel;

    /// <summary>
    /// These read the view model, which only the two-argument constructor creates.
    /// </summary>
    public string PrinterName => _viewModel.SelectedPrinter;
    public int FromPage => _viewModel.FromPage;
    public int ToPage => _viewModel.ToPage;
    public int Copies => _viewModel.Copies;

    /// <summary>
    /// Parameterless form is needed for the XAML loader; it leaves DataContext unset.
    /// </summary>
    public PrintOptionsDialog()
    {
        InitializeComponent();
    }

    public PrintOptionsDialog(
        int totalPages,
        PrintSettings printSettings)
    {
        _viewModel = new PrintOptionsDialogViewModel(totalPages, printSettings.Copies);
        InitializeComponent();
        DataContext = _viewModel;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnPrintClick(object? sender, RoutedEventArgs e)
    {
        // With no printer chosen the click does nothing and the dialog stays open.
        if (string.IsNullOrWhiteSpace(_viewModel.SelectedPrinter))
            return;

        // Runs before closing, so FromPage and ToPage read afterwards give the normalized range.
        _viewModel.NormalizePageRange();
        Close(true);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }
}
