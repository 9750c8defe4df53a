/*
 * Shows a window while the server connection is lost that the user cannot close. A single static
 * instance records whether it is displayed. ShowError and CloseError post their work to the UI
 * thread, so any thread may call them. Closing is cancelled unless CloseError or a confirmed exit
 * first sets the per-instance flag. A draft notice is added when the last capture count is
 * positive.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Prisanix.Client.Drafts;
using Avalonia.Threading;
using Prisanix.UI.Avalonia;

namespace Prisanix.Client.Start.Avalonia.Forms;

public partial class ConnectionErrorWindow : Window
{
    /// <summary>
    /// The displayed instance, or null; it is assigned and cleared only inside UI-thread code.
    /// </summary>
    private static ConnectionErrorWindow? _errorWindow;
    private bool _allowClose;

    public ConnectionErrorWindow()
    {
        InitializeComponent();
        Closing += OnClosing;
    }

    /// <summary>
    /// True from the moment ShowErrorCore creates the window until CloseError's posted action or
    /// OnExitClick clears it.
    /// </summary>
    public static bool ErrorDisplayed => _errorWindow != null;

    public static void ShowError()
    {
        // Quick check only; ShowErrorCore checks again, because two calls can both pass this test
        // before either posted action runs.
        if (_errorWindow != null)
            return;

        Dispatcher.UIThread.Post(ShowErrorCore);
    }

    public static void CloseError()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_errorWindow == null)
                return;

            // Must be set before Close, otherwise OnClosing cancels the close.
            _errorWindow._allowClose = true;
            _errorWindow.Close();
            _errorWindow = null;
        });
    }

    private static async void ShowErrorCore()
    {
        if (_errorWindow != null)
            return;

        var owner = GetOwner();
        _errorWindow = new ConnectionErrorWindow();
        if (DocumentDraftSession.Instance.LastCaptureCount > 0)
        {
            _errorWindow.DraftNotice.Text = "Несохранённые документы записаны в локальный черновик и будут отправлены на сервер после восстановления связи.";
            _errorWindow.DraftNotice.IsVisible = true;
        }

        // Modal over the main window when one exists, otherwise shown modeless; the await keeps
        // this async void suspended until the window closes.
        if (owner != null)
            await _errorWindow.ShowDialog(owner);
        else
            _errorWindow.Show();
    }

    private static Window? GetOwner()
    {
        if (global::Avalonia.Application.Current?.ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            return desktop.MainWindow;

        return null;
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Any close not preceded by setting _allowClose is cancelled, so the user cannot simply
        // dismiss the window.
        if (!_allowClose)
            e.Cancel = true;
    }

    private async void OnExitClick(object? sender, RoutedEventArgs e)
    {
        var confirmed = await Prisanix.UI.Avalonia.Dialogs.AvaloniaDialogs.ConfirmAsync(
            this,
            "Завершить работу программы?",
            "Завершение работы");
        if (!confirmed)
            return;

        _allowClose = true;
        Close();
        // Cleared after closing so that ErrorDisplayed reports false.
        _errorWindow = null;

        // Under the desktop lifetime the application shuts down through it; otherwise the process
        // exits with code 0.
        if (global::Avalonia.Application.Current?.ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown();
        else
            System.Environment.Exit(0);
    }
}
