/*
 * Builds a database-selection window for either server or client configurations by wiring three
 * callbacks into it: template creation, editing and connecting. A template is a renamed deep clone
 * when the selected config matches the window's type, otherwise a new config with defaults.
 * Editing opens a modal editor owned by the selection window and yields null when the dialog does
 * not return true. Connect callbacks return false for a config of the other type before they reach
 * the caller's delegate. SetMainWindow hands a window to the desktop application lifetime.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.WinForms.Controls;

namespace Prisanix.UI.Avalonia.Forms;

/// <summary>
/// Создаёт <see cref="SelectDatabaseWindow"/> для серверного и клиентского выбора.
/// Использует WinForms-конфиги, чтобы не дублировать параметры `BaseConfig` в Avalonia.
/// </summary>
public static class SelectDatabaseWindowFactory
{
    // === Server ================================================================

    public static SelectDatabaseWindow CreateForServer(Func<Window, ServerConfig, string, Task<bool>> connectAsync)
    {
        var window = new SelectDatabaseWindow(typeof(ServerConfig));

        window.CreateConfigTemplate = CreateServerTemplate;

        // The lambda captures the window, so the editor dialog is owned by this selection window.
        window.EditConfigAsync = template => EditServerConfigAsync(window, template);

        window.ConnectAsync = async (config, settingsPath) =>
        {
            // A config that is not a ServerConfig yields false, and connectAsync is never called.
            if (config is not ServerConfig sc) return false;
            return await connectAsync(window, sc, settingsPath);
        };

        return window;
    }

    public static BaseConfig CreateServerTemplate(BaseConfig selected)
    {
        if (selected is ServerConfig sc)
        {
            // The selected config is copied rather than returned, so the template is a separate
            // object; a null name falls back to the localized label, e.g. "Main" becomes "Main
            // (копия)".
            var clone = (ServerConfig)sc.DeepClone();
            clone.Name = (clone.Name ?? L.Get("#SelectDatabase/NewConnection")) + " (копия)";
            return clone;
        }
        // Any other selection, including null, gets SQLite defaults with the Config folder one
        // level up.
        return new ServerConfig
        {
            Name = L.Get("#SelectDatabase/NewConnection"),
            Provider = "SQLite",
            Database = "PrisanixDb.sqlite",
            Configs = Path.Combine("..", "Config"),
            UseLogDatabase = false,
        };
    }

    public static async Task<BaseConfig> EditServerConfigAsync(Window owner, BaseConfig template)
    {
        var editor = new ServerConfigEditWindow();
        // A template of another type, or null, loads an empty ServerConfig instead.
        editor.LoadConfig(template as ServerConfig ?? new ServerConfig());
        // Only a true dialog result returns the editor's ResultConfig; a false result gives null.
        return await editor.ShowDialog<bool>(owner) ? editor.ResultConfig : null;
    }

    // === Client ================================================================

    public static SelectDatabaseWindow CreateForClient(Func<Window, ClientConfig, string, Task<bool>> connectAsync)
    {
        var window = new SelectDatabaseWindow(typeof(ClientConfig));

        window.CreateConfigTemplate = CreateClientTemplate;

        window.EditConfigAsync = template => EditClientConfigAsync(window, template);

        window.ConnectAsync = async (config, settingsPath) =>
        {
            if (config is not ClientConfig cc) return false;
            return await connectAsync(window, cc, settingsPath);
        };

        return window;
    }

    public static BaseConfig CreateClientTemplate(BaseConfig selected)
    {
        if (selected is ClientConfig cc)
        {
            var clone = (ClientConfig)cc.DeepClone();
            clone.Name = (clone.Name ?? L.Get("#SelectDatabase/NewConnection")) + " (копия)";
            return clone;
        }
        // Client defaults point at localhost, with the port and the gRPC port both 5601.
        return new ClientConfig
        {
            Name = L.Get("#SelectDatabase/NewConnection"),
            Server = "localhost",
            Port = 5601,
            UseGrpc = true,
            GrpcPort = 5601,
        };
    }

    public static async Task<BaseConfig> EditClientConfigAsync(Window owner, BaseConfig template)
    {
        var editor = new ClientConfigEditWindow();
        editor.LoadConfig(template as ClientConfig ?? new ClientConfig());
        return await editor.ShowDialog<bool>(owner) ? editor.ResultConfig : null;
    }

    /// <summary>Назначить основное окно Application для ApplicationLifetimes.</summary>
    public static void SetMainWindow(Window main)
    {
        // Nothing is assigned when there is no current application or the lifetime is not a
        // classic desktop one.
        if (global::Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = main;
    }
}
