/*
 * Connects the client to its server and reacts to connection events. ConnectCore resolves the
 * endpoint and creates a context. It carries over the current user from the previous context,
 * installs the new context as the default and subscribes the shared receiver. A version check
 * follows. Failures before the version check are returned as a ClientBootstrapResult, not thrown.
 * ConnectAsync moves that work onto the thread pool. The receiver shows the error window on
 * ConnectionError and retries CheckVersion every 5 seconds. On ConnectionRestore it reconnects
 * with the config stored in ClientSession, then either closes the window or shuts the application
 * down.
 */
using Prisanix.Events;
using Prisanix.Client.Database;
using Avalonia.Threading;
using Prisanix.Client.Start.Avalonia.Forms;
using Prisanix.UI.WinForms.Controls;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace Prisanix.Client.Start.Avalonia.Services;

internal sealed class ClientBootstrapResult
{
    /// <summary>
    /// Determined solely by Status; Message and Exception stay null for Success().
    /// </summary>
    public bool IsSuccess => Status == ClientBootstrapStatus.Success;
    public ClientBootstrapStatus Status { get; private set; }
    public string? Message { get; private set; }
    public Exception? Exception { get; private set; }

    public static ClientBootstrapResult Success() => new() { Status = ClientBootstrapStatus.Success };

    public static ClientBootstrapResult Fail(ClientBootstrapStatus status, string message, Exception? exception = null)
        => new()
        {
            Status = status,
            Message = message,
            Exception = exception
        };
}

internal static class ClientContextBootstrap
{
    /// <summary>
    /// One receiver for every context created here, so each reconnect subscribes the same instance
    /// to the new context.
    /// </summary>
    private static readonly ConnectionErrorReceiver Receiver = new();

    public static Task<ClientBootstrapResult> ConnectAsync(ClientConfig config)
        => Task.Run(() => ConnectCore(config));

    internal static ClientBootstrapResult ConnectCore(ClientConfig config)
    {
        try
        {
            var endpoint = ClientEndpointResolver.Resolve(config);

            var context = new KClientContext(endpoint.Item1, endpoint.Item2);
            // On a reconnect with a logged-in user, the new context refreshes its users and
            // selects the same user code, so the session keeps its user.
            if (KApp.Context != null && KApp.Context.Users.CurrentUser != null)
            {
                context.Users.RefreshUsers();
                if (KApp.Context != null && KApp.Context.Users.CurrentUser != null)
                    context.Users.SetCurrentUser(KApp.Context.Users.CurrentUser.Code);
            }
            // The new context becomes the default only after it is fully built; an exception
            // before this line leaves the previous context in place.
            KApp.SetDefaultCurrent(context);
            context.Events.AddSubscriber(Receiver);
        }
        catch (Exception ex)
        {
            return ClientBootstrapResult.Fail(
                ClientBootstrapStatus.ConnectFailed,
                "Невозможно подключиться к серверу. Обратитесь к системному администратору.",
                ex);
        }

        // Outside the try, so an exception thrown by CheckVersion here reaches the caller instead
        // of becoming a Fail result. It passes the full name of the assembly that contains
        // KAppContext.
        if (KApp.Context != null && !KApp.Context.CheckVersion(new[] { (Assembly.GetAssembly(typeof(KAppContext))?.FullName)! }))
        {
            return ClientBootstrapResult.Fail(
                ClientBootstrapStatus.VersionMismatch,
                "Версия клиента отличается от версии сервера. Обратитесь к системному администратору.");
        }

        return ClientBootstrapResult.Success();
    }
}

internal static class ClientSession
{
    /// <summary>
    /// Set by App.ConnectClientAsync before connecting; the ConnectionRestore handler reads it and
    /// assumes it is non-null.
    /// </summary>
    public static ClientConfig? Config { get; set; }
}

internal sealed class ConnectionErrorReceiver : IEventSubscriber
{
    public System.Collections.Generic.IEnumerable<string> Events =>
        new[] { "ConnectionError", "ConnectionRestore" };

    public void EventReceived(EventData data)
    {
        if (data == null)
            return;

        switch (data.EventName)
        {
            case "ConnectionError":
                // Repeated error events are ignored while the window is already displayed.
                if (ConnectionErrorWindow.ErrorDisplayed)
                    return;

                ConnectionErrorWindow.ShowError();

                // Polls in the background: a throwing CheckVersion counts as still disconnected
                // and is retried after 5 seconds. The loop ends at the first call that does not
                // throw, whatever it returns.
                _ = Task.Factory.StartNew(static () =>
                {
                    for (;;)
                    {
                        try
                        {
                            KApp.Context.CheckVersion(
                                new[] { (Assembly.GetAssembly(typeof(KAppContext))?.FullName)! });
                            break;
                        }
                        catch
                        {
                            System.Threading.Thread.Sleep(5000);
                        }
                    }
                });
                break;

            case "ConnectionRestore":
                if (!ConnectionErrorWindow.ErrorDisplayed)
                    return;

                // Rebuilds the context synchronously on the thread that delivered the event, using
                // the config stored at login.
                var restore = ClientContextBootstrap.ConnectCore(ClientSession.Config!);
                if (restore.IsSuccess)
                {
                    ConnectionErrorWindow.CloseError();
                }
                else
                {
                    // Shutdown is posted because it touches the application lifetime, which is
                    // done on the UI thread.
                    Dispatcher.UIThread.Post(Shutdown);
                }
                break;
        }
    }

    private static void Shutdown()
    {
        // Exit code 0 through the desktop lifetime; without it the process exits with code 1.
        if (global::Avalonia.Application.Current?.ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown(0);
            return;
        }

        System.Environment.Exit(1);
    }
}
