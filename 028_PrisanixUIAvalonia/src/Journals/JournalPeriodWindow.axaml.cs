/*
 * Shows a modal dialog for picking a journal period and returns the edited JournalPeriodViewModel,
 * or null. ShowAsync builds the view model from the start, end and global-dates flag, wraps it in
 * a window and awaits ShowDialog. The view model closes the window through its CloseRequested
 * event, and the accepted flag it passes becomes the dialog result.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Prisanix.UI.Avalonia.Controls.Period;

namespace Prisanix.UI.Avalonia.Journals;

public partial class JournalPeriodWindow : Window
{
    public JournalPeriodWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The chained parameterless constructor loads the XAML first, so the bindings exist before the
    /// DataContext is assigned.
    /// </summary>
    public JournalPeriodWindow(JournalPeriodViewModel viewModel) : this()
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        viewModel.CloseRequested += (_, accepted) => Close(accepted);
    }

    public JournalPeriodViewModel ViewModel { get; }

    public static async Task<JournalPeriodViewModel?> ShowAsync(Window? owner, DateTime start, DateTime end, bool useGlobalDates)
    {
        // With no owner there is nothing to show the modal over, so the caller gets null, just as
        // for a cancelled dialog.
        if (owner is null)
        {
            return null;
        }

        var vm = new JournalPeriodViewModel(start, end, useGlobalDates);
        var window = new JournalPeriodWindow(vm);
        // Any result other than true, including a window closed without a result, gives null, so
        // callers only see values the user accepted.
        return await window.ShowDialog<bool>(owner) ? vm : null;
    }

    [SuppressMessage("Trimming", "IL2026:Call to '[Avalonia]Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(Object)' can break functionality when trimming application code. If the object being loaded has a DataType defined it's used to bind source generated compiled bindings. Use ILLink descriptors to preserve types used in types described in DataType defined in the object to prevent trimming from breaking the functionality.", Justification = "<Pending>")]
    [SuppressMessage("AOT", "IL3050:Using member 'Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(Object)' which has 'RequiresDynamicCodeAttribute' can break functionality when AOT compiling.", Justification = "<Pending>")]
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
