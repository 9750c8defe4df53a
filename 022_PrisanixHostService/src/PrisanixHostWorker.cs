/*
 * Hosts the Prisanix service as a background worker. It first opens the local HTTP admin page,
 * then tries to start Prisanix from the saved settings, then idles until the host shuts down.
 * Program sets RetryUntilStarted. When it is set, missing settings or a failed start are retried
 * every 30 seconds. Otherwise one attempt is made and the admin page keeps running. On host stop,
 * HostManager.Stop runs before the base shutdown.
 */
using Prisanix.Host.Core;

namespace Prisanix.Host.Service;

/// <summary>Фоновый сервис: админка → подключение → Prisanix (Windows Service, systemd).</summary>
internal sealed class PrisanixHostWorker : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (HostManager.EnsureAdminHttp())
            Console.WriteLine($"Админка: {HostManager.AdminListenUrl ?? "http://127.0.0.1:5680/admin"}");
        else
            Console.Error.WriteLine("Не удалось открыть HTTP /admin. Проверьте, что порт свободен (по умолчанию 5680).");

        await TryStartPrisanixAsync(stoppingToken).ConfigureAwait(false);

        // Keeps ExecuteAsync from completing so the worker lives as long as the host. The
        // cancellation raised on shutdown is swallowed so the wait ends quietly.
        try { await Task.Delay(Timeout.Infinite, stoppingToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    private static async Task TryStartPrisanixAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // Checked on every pass, so the loop ends once Prisanix is running.
            if (HostManager.IsStarted()) return;

            var settings = HostManager.LoadSettings();
            if (settings is null)
            {
                Console.WriteLine("Host.setting не найден. Задайте параметры подключения в админке, сохраните и нажмите Старт.");
                // With no settings, only retry mode loops again. It then waits 30 seconds for
                // settings to appear.
                if (!Program.RetryUntilStarted) return;
            }
            else
            {
                if (!settings.AutoStart)
                {
                    Console.WriteLine("Автостарт выключен. Админка работает — нажмите Старт, чтобы запустить сервис.");
                    // AutoStart off ends the attempts even in retry mode.
                    return;
                }

                try
                {
                    // A false result falls through to the retry check below.
                    if (HostManager.Start()) break;
                }
                catch (Exception ex)
                {
                    HostManager.LogErrorToWindows(ex);
                    // In non-retry mode an exception ends the loop after logging, without printing
                    // the console message below.
                    if (!Program.RetryUntilStarted) break;
                }

                if (!Program.RetryUntilStarted)
                {
                    Console.Error.WriteLine("Prisanix-сервис не запущен. Админка продолжает работать — можно задать подключение и нажать Старт.");
                    return;
                }
            }

            // Cancellation during the pause ends the loop instead of throwing.
            try { await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        HostManager.Stop();
        return base.StopAsync(cancellationToken);
    }
}
