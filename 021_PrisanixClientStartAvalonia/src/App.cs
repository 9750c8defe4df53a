/*
 * Starts the desktop client. Initialization loads the XAML, the theme and the report resolvers.
 * Framework completion registers the grid localizer and the application name, subscribes to draft
 * flushes and makes a database-selection window the main window. That window calls
 * ConnectClientAsync with the chosen config. ConnectClientAsync connects, fills the dictionary
 * cache in the background and runs login with the scanner service bound to the login window. It
 * then opens the main window, rebinds the scanner and loads the devices. It returns false whenever
 * connecting or login fails.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Prisanix.Client.Database;
using Prisanix.Client.Drafts;
using Prisanix.Client.Start.Avalonia.Services;
using Prisanix.UI.Avalonia;
using Prisanix.UI.Avalonia.Devices;
using Prisanix.UI.Avalonia.Themes;
using Prisanix.UI.Avalonia.Forms;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.WinForms.Controls;
using Prisanix.UI.Avalonia.Dialogs;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace Prisanix.Client.Start.Avalonia;

public partial class App : Application
{
    public override void Initialize()
    {
        // Loads this application's XAML markup before the services below start.
        AvaloniaXamlLoader.Load(this);
        ThemeService.Initialize();
        Prisanix.UI.Avalonia.Reports.AvaloniaReportHelper.RegisterResolvers();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        Prisanix.UI.Avalonia.Grid.AvaloniaGridLocalizer.EnsureRegistered();
        Prisanix.UI.Abstractions.Settings.LocalUserParameter.EnsureApplicationName("Каяла Торговое место");
        // The handler posts its dialog to the UI thread instead of showing it directly, so it does
        // not depend on which thread raises Flushed.
        DocumentDraftSession.Flushed += OnDraftsFlushed;

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // A window is created only under the classic desktop lifetime; other lifetimes get no
            // main window here.
            desktop.MainWindow = CreateSelectDatabaseWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static void OnDraftsFlushed(DocumentDraftFlushResult result)
    {
        var message = DocumentDraftSession.Format(result);
        // A null or empty formatted message means there is nothing to report, so no dialog is
        // shown.
        if (string.IsNullOrEmpty(message))
            return;
        Dispatcher.UIThread.Post(async () =>
        {
            // The owner is looked up when the posted action runs, so it is whichever window is
            // main at that moment, or null.
            var lifetime = Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            await AvaloniaDialogs.ShowInfoAsync(lifetime?.MainWindow, message, "Черновик");
        });
    }

    private static SelectDatabaseWindow CreateSelectDatabaseWindow()
    {
        return SelectDatabaseWindowFactory.CreateForClient(ConnectClientAsync);
    }

    private static async Task<bool> ConnectClientAsync(global::Avalonia.Controls.Window owner, ClientConfig selected, string settingsPath)
    {
        // Stored before connecting so that the ConnectionRestore handler can reconnect later with
        // the same config.
        ClientSession.Config = selected;
        // Runs ConnectCore on the thread pool; connect failures come back as a result object, not
        // as an exception.
        var connect = await ClientContextBootstrap.ConnectAsync(selected);
        if (!connect.IsSuccess)
        {
            // Uses the localized generic text when the result carries no message; false goes back
            // to the selection window's factory.
            await AvaloniaDialogs.ShowErrorAsync(owner, connect.Message ?? L.Get("#SelectDatabase/UnknownError"), null);
            return false;
        }

        // Fire-and-forget: login does not wait for the cache, and any exception is only logged.
        _ = Task.Run(() =>
        {
            try
            {
                ((ClientRepository)KApp.Context.Repository).FillDictionaryCache();
            }
            catch (System.Exception ex)
            {
                KApp.Context?.Log.WriteError(ex);
            }
        });

        var login = new LoginWindow();
        // The scanner stays bound to the login window while it is active; the finally stops it on
        // every exit path, including cancel and exceptions.
        AvaloniaScanerService.Start(selected, login);
        try
        {
            // Auto-login is tried first; only if it fails is the login dialog shown modally over
            // the owner.
            var autoLoginSuccessful = await login.TryAutoLoginAsync(false);
            if (!autoLoginSuccessful)
            {
                var loginSuccessful = await login.ShowDialog<bool>(owner);
                if (loginSuccessful != true)
                    return false;
            }
        }
        finally
        {
            AvaloniaScanerService.Stop();
        }

        var main = new MainWindow(selected.Name);
        // Registers the main window with the factory before the scanner and devices are attached
        // to it.
        SelectDatabaseWindowFactory.SetMainWindow(main);
        AvaloniaScanerService.Start(selected, main);
        // Drivers are loaded from the settings path before the selected config's devices are
        // added.
        DeviceDriverBootstrap.EnsureLoaded(null, settingsPath);
        Prisanix.Devices.DeviceManager.Instance.AddDevices(selected.Devices);
        main.Show();
        return true;
    }
}
