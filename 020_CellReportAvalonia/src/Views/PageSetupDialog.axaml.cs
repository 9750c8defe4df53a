using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CellReport.Avalonia.ViewModels;
using CellReport.Core;

namespace CellReport.Avalonia.Views;

/// <summary>
/// Dialogo di configurazione pagina di stampa.
/// </summary>
public partial class PageSetupDialog : Window
{
    private readonly PageSetupDialogViewModel _viewModel;
    private readonly PrintSettings _settings;

    /// <summary>
    /// Parameterless form is needed for the XAML loader; it leaves DataContext unset.
    /// </summary>
    public PageSetupDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Changes reach the settings only when OK is pressed; the view model works on its own values,
    /// so Cancel or closing the window leaves the settings unchanged.
    /// </summary>
    public PageSetupDialog(PrintSettings settings)
    {
        _settings = settings;
        _viewModel = new PageSetupDialogViewModel(settings);

        // Load the markup before setting DataContext so compiled bindings attach to the view
        // model.
        InitializeComponent();
        DataContext = _viewModel;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnOkClick(object? sender, RoutedEventArgs e)
    {
        _viewModel.ApplyTo(_settings);
        // True reports confirmation to the awaiting caller.
        Close(true);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }
}
