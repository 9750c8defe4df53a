/*
 * Runs a small Kestrel app bound to the loopback address, using the port and path of
 * AdminListenUrl or DefaultAdminListenUrl. One GET route renders the page, and three POST routes
 * save the form, start the server or stop it; each answers with the page that Page builds, plus a
 * message. EnsureAdminHttp builds the app once under SyncRoot and keeps it in _adminApp. If the
 * app fails to start, the error is logged, false is returned, and the next call tries again.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Prisanix.Host.Core;

/// <summary>
/// Admin page (/admin, localhost only): edits and saves the connection settings of Host.setting
/// and starts or stops the server. It stays up whether or not the server starts.
/// </summary>
public static partial class HostManager
{
    private static WebApplication _adminApp;

    public static bool EnsureAdminHttp()
    {
        lock (SyncRoot)
        {
            if (_adminApp != null)
                return true;

            try
            {
                // Only the port and path of this URL are used; the host part has no effect,
                // because Listen binds IPAddress.Loopback.
                var url = new Uri(AdminListenUrl ?? DefaultAdminListenUrl);
                var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions { ApplicationName = "Prisanix.Host.Admin" });
                builder.WebHost.UseKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, url.Port));
                builder.Services.AddRouting();
                var app = builder.Build();
                // Trimming the trailing slash makes "/admin/" and "/admin" both give the routes
                // "/admin", "/admin/save", "/admin/start" and "/admin/stop".
                var path = url.AbsolutePath.TrimEnd('/');
                app.MapGet(path, () => Page(null));
                app.MapPost(path + "/save", SaveFromForm);
                app.MapPost(path + "/start", () => Page(RunStart()));
                app.MapPost(path + "/stop", () =>
                {
                    Stop();
                    return Page("Сервис остановлен.");
                });
                // This blocks until Kestrel is listening. _adminApp is set only after that
                // succeeds, so a failed bind leaves it null.
                app.StartAsync().GetAwaiter().GetResult();
                _adminApp = app;
                return true;
            }
            catch (Exception ex)
            {
                LogErrorToWindows(ex);
                return false;
            }
        }
    }

    private static string RunStart()
    {
        try
        {
            // A false from Start reports LastError; an exception is logged and its message is
            // shown instead.
            return Start() ? "Сервис запущен." : "Сервис не запущен: " + LastError;
        }
        catch (Exception ex)
        {
            LogErrorToWindows(ex);
            return "Сервис не запущен: " + ex.Message;
        }
    }

    private static async Task<IResult> SaveFromForm(HttpRequest request)
    {
        // The form is read outside the try, so a body that cannot be read fails the request
        // instead of producing the error page.
        var form = await request.ReadFormAsync();
        try
        {
            // Editing starts from the saved settings, so fields the form does not send keep their
            // stored values.
            var settings = LoadSettings() ?? new HostSettings();
            settings.Name = string.IsNullOrEmpty(form["Name"]) ? "Prisanix.Host" : (string)form["Name"];
            settings.Provider = form["Provider"];
            settings.SqlServer = form["SqlServer"];
            settings.Database = form["Database"];
            settings.User = form["User"];
            // The page never fills in the password box, so leaving it empty keeps the stored
            // password.
            if (!string.IsNullOrEmpty(form["Password"]))
                settings.SetPlainPassword(form["Password"]);
            // Browsers send a checkbox only when it is checked, so the presence of the key is the
            // value.
            settings.UseLogDatabase = form.ContainsKey("UseLogDatabase");
            settings.AutoStart = form.ContainsKey("AutoStart");
            settings.Configs = string.IsNullOrEmpty(form["Configs"]) ? null : (string)form["Configs"];
            // A port that does not parse, such as "56x1", leaves the previous port unchanged.
            if (int.TryParse(form["Port"], out var port))
                settings.Port = port;
            SaveSettings(settings);
            return Page("Настройки сохранены: " + SettingsFileName);
        }
        catch (Exception ex)
        {
            LogErrorToWindows(ex);
            return Page("Настройки не сохранены: " + ex.Message);
        }
    }

    private static IResult Page(string message)
    {
        // With no saved settings, the form shows port 5601 and empty fields.
        var s = LoadSettings() ?? new HostSettings { Port = 5601 };
        // E HTML-encodes stored values. Option compares Provider exactly, so a stored provider
        // that is not among the four selects none, and the browser shows the first.
        string E(string v) => WebUtility.HtmlEncode(v ?? string.Empty);
        string Option(string v) => $"<option{(s.Provider == v ? " selected" : "")}>{v}</option>";
        string Check(bool v) => v ? " checked" : "";
        var path = new Uri(AdminListenUrl ?? DefaultAdminListenUrl).AbsolutePath.TrimEnd('/');
        var html = new StringBuilder();
        html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Prisanix.Host</title></head><body>");
        html.Append("<h1>Prisanix.Host</h1>");
        html.Append($"<p id=\"status\">Состояние: {(IsStarted() ? "запущен" : "остановлен")}</p>");
        if (message != null)
            html.Append($"<p id=\"message\">{E(message)}</p>");
        // The error line appears only while the server is stopped.
        if (!IsStarted() && LastError != null)
            html.Append($"<p id=\"error\">Ошибка: {E(LastError)}</p>");
        html.Append($"<form method=\"post\" action=\"{path}/save\"><table>");
        html.Append($"<tr><td>Имя</td><td><input name=\"Name\" value=\"{E(s.Name)}\"></td></tr>");
        html.Append($"<tr><td>Провайдер</td><td><select name=\"Provider\">{Option("PostgreSQL")}{Option("SQLite")}{Option("MS SQL")}{Option("Local DB")}</select></td></tr>");
        html.Append($"<tr><td>Сервер</td><td><input name=\"SqlServer\" value=\"{E(s.SqlServer)}\"></td></tr>");
        html.Append($"<tr><td>База данных</td><td><input name=\"Database\" value=\"{E(s.Database)}\"></td></tr>");
        html.Append($"<tr><td>Пользователь</td><td><input name=\"User\" value=\"{E(s.User)}\"></td></tr>");
        html.Append("<tr><td>Пароль</td><td><input name=\"Password\" type=\"password\"></td></tr>");
        html.Append($"<tr><td>База журнала</td><td><input name=\"UseLogDatabase\" type=\"checkbox\"{Check(s.UseLogDatabase)}></td></tr>");
        html.Append($"<tr><td>Порт</td><td><input name=\"Port\" value=\"{s.Port}\"></td></tr>");
        html.Append($"<tr><td>Автостарт</td><td><input name=\"AutoStart\" type=\"checkbox\"{Check(s.AutoStart)}></td></tr>");
        html.Append($"<tr><td>Рабочие папки (a;-b)</td><td><input name=\"Configs\" value=\"{E(s.Configs)}\"></td></tr>");
        html.Append("</table><button type=\"submit\">Сохранить</button></form>");
        html.Append($"<form method=\"post\" action=\"{path}/start\"><button type=\"submit\">Старт</button></form>");
        html.Append($"<form method=\"post\" action=\"{path}/stop\"><button type=\"submit\">Стоп</button></form>");
        html.Append("</body></html>");
        return Results.Content(html.ToString(), "text/html; charset=utf-8");
    }
}
