using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CellReport.Avalonia.ViewModels;

namespace CellReport.Avalonia.Views;

/// <summary>
/// Modal row-number prompt with OK/Cancel wired to the view-model commands.
/// </summary>
public partial class GoToRowDialog : Window
{
    /// <summary>
    /// Parameterless form is needed for the XAML loader; it leaves DataContext unset.
    /// </summary>
    public GoToRowDialog()
    {
        InitializeComponent();
    }

    public GoToRowDialog(GoToRowDialogViewModel viewModel)
    {
        ViewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
    }

    public GoToRowDialogViewModel ViewModel { get; }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnOkClick(object? sender, RoutedEventArgs e)
    {
        ViewModel.ConfirmCommand.Execute(null);
        // The awaiting ShowDialog caller receives true as its result.
        Close(true);
    }

    /// <summary>
    /// Escape also reaches this handler because the button is IsCancel; closing from the title bar
    /// skips CancelCommand.
    /// </summary>
    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        ViewModel.CancelCommand.Execute(null);
        Close(false);
    }
}
