using Avalonia;
using Avalonia.Headless;

namespace Prisanix.Avalonia.Tests;

/// <summary>
/// The client program's own App (App.axaml: themes, styles) on the headless platform, in one
/// session for all tests; each test runs its body on the session's UI thread.
/// </summary>
public static class TestApp
{
    public static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(TestApp));

    // The session runs the body on its UI thread and keeps dispatching until the task ends.
    public static void Run(Func<Task> body) =>
        Session.Dispatch(async () => { await body(); return true; }, CancellationToken.None).GetAwaiter().GetResult();

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Prisanix.Client.Start.Avalonia.App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
