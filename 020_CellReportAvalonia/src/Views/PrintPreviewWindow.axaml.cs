using Avalonia.Controls;

using CellReport.Avalonia.ViewModels;

namespace CellReport.Avalonia.Views;

public partial class PrintPreviewWindow : Window
{
    /// <summary>
    /// Parameterless form is needed for the XAML loader; it leaves DataContext unset.
    /// </summary>
    public PrintPreviewWindow()
    {
        InitializeComponent();
    }

    public PrintPreviewWindow(AvaloniaPrintPresenter presenter)
    {
        // Load the XAML before setting DataContext so the compiled bindings attach to the view
        // model.
        InitializeComponent();
        // The view model receives this window, presumably to host dialogs and printing.
        DataContext = new PrintPreviewViewModel(presenter, this);
    }
}
