/*
 * Connects the main view model to this window: it handles the model's exit and about requests,
 * keyboard shortcuts, and the window's open and close events. Closing takes two passes. The first
 * Closing is cancelled, then the user is asked to confirm and the documents are closed
 * asynchronously. After that, _forceClose is set and Close is called again, so the second pass
 * goes straight through.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Ribbon;
using Prisanix.UI.Avalonia.ViewModels;

namespace Prisanix.UI.Avalonia.Forms;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set just before this window's own Close call, so OnClosing lets that close through instead
    /// of asking again.
    /// </summary>
    private bool _forceClose;
    /// <summary>
    /// Keeps the startup wizards from running again if Opened fires more than once.
    /// </summary>
    private bool _startupWizardsStarted;

    public MainWindow()
        : this(null)
    {
    }

    public MainWindow(string? configName)
    {
        InitializeComponent();
        ViewModel = new MainViewModel(new AvaloniaDialogService(this), configName);
        DataContext = ViewModel;

        ViewModel.ExitRequested += async (_, _) =>
        {
            if (await ViewModel.ConfirmCloseAsync() && await CloseDocumentsAsync())
            {
                _forceClose = true;
                Close();
            }
        };
        ViewModel.AboutRequested += async (_, _) => await new AboutWindow().ShowDialog(this);
        Opened += OnOpened;
        KeyDown += OnKeyDown;
        // Tunnel routing lets this window see F2 before the child controls do.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        Closing += OnClosing;
        Closed += (_, _) => ViewModel.OnClosed();
    }

    public MainViewModel ViewModel { get; }

    private async void OnOpened(object? sender, System.EventArgs e)
    {
        if (_startupWizardsStarted)
        {
            return;
        }

        _startupWizardsStarted = true;
        await ViewModel.RunStartupWizardsAsync(this);
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled)
        {
            return;
        }

        if (e.Key == Key.F2 && e.KeyModifiers == KeyModifiers.None)
        {
            e.Handled = true;
            if (ViewModel.ChangeUserCommand.CanExecute(null))
            {
                ViewModel.ChangeUserCommand.Execute(null);
            }
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Ctrl+Tab is handled even when other modifiers are held, because HasFlag only checks for
        // Control; whether Shift is held is passed on.
        if (e.Key != Key.Tab || !e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            return;
        }

        ViewModel.Windows.SwitchToNextRound(e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        e.Handled = true;
    }

    /// <summary>
    /// Documents are closed (and may ask to save) while this window is still open; false when one
    /// of them stays open, which keeps the window open too.
    /// </summary>
    private async Task<bool> CloseDocumentsAsync()
    {
        await ViewModel.Windows.CloseAll();
        // Success is judged by whether any windows remain, not by the result of CloseAll.
        return !ViewModel.Windows.HasWindows;
    }

    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_forceClose)
        {
            return;
        }

        // Cancel must be set before the first await, because the close goes ahead as soon as the
        // handler returns to its caller.
        e.Cancel = true;
        if (!await ViewModel.ConfirmCloseAsync() || !await CloseDocumentsAsync())
        {
            return;
        }

        _forceClose = true;
        Close();
    }
}
