/*
 * Shows a modal filter dialog over an owner window and hands back its view model only when the
 * user accepts. The view model closes the window through CloseRequested, and its flag becomes the
 * dialog result. Double-tapping an available field runs the add command.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace Prisanix.UI.Avalonia.Filters;

/// <summary>
/// Filter dialog: template name, field picker and condition grid.
/// </summary>
public partial class DictionaryFilterWindow : Window
{
    /// <summary>
    /// This constructor leaves ViewModel null, so the handlers below must null-check it.
    /// </summary>
    public DictionaryFilterWindow()
    {
        InitializeComponent();
    }

    public DictionaryFilterWindow(DictionaryFilterViewModel viewModel) : this()
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        // The accepted flag passed to Close becomes the bool that ShowDialog<bool> returns in
        // ShowAsync.
        viewModel.CloseRequested += (_, accepted) => Close(accepted);
    }

    public DictionaryFilterViewModel? ViewModel { get; }

    public static async Task<DictionaryFilterViewModel?> ShowAsync(
        Window? owner,
        DictionaryListControlMetadata listMetadata,
        DictionaryFilterTemplate? currentTemplate)
    {
        // A missing owner returns null, the same result as a cancelled dialog.
        if (owner is null || listMetadata is null)
            return null;

        var vm = new DictionaryFilterViewModel(listMetadata, currentTemplate);
        var window = new DictionaryFilterWindow(vm);
        var ok = await window.ShowDialog<bool>(owner);
        return ok ? vm : null;
    }

    private void AvailableFields_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        // A null ViewModel makes the comparison false, so nothing runs. The command also runs only
        // when it allows execution.
        if (ViewModel?.AddFieldCommand.CanExecute(null) == true)
            ViewModel.AddFieldCommand.Execute(null);
    }
}
