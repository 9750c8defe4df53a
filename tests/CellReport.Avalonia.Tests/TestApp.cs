using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

namespace CellReport.Avalonia.Tests;

/// <summary>
/// Headless application with Skia drawing, so the report canvas really renders.
/// </summary>
public class TestApp : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
    }

    /// <summary>
    /// One headless session for all tests; each test runs its body on the session's UI thread.
    /// </summary>
    public static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(TestApp));

    public static void Run(Action action) => Session.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
