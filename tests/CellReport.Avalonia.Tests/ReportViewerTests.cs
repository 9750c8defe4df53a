/*
 * Tests the Avalonia report viewer on the UI thread of the headless Skia session that TestApp.Run
 * dispatches to. ShowReport loads a small two-cell report into a PresentControl through its
 * PresentControlViewModel and drains the dispatcher so the report is laid out and drawn. One test
 * reads back the rendered frame's pixels inside a cell's rectangle, then runs a search through a
 * FindDialogViewModel that shares the control's presenter and checks where the current cell lands.
 * The other raises raw touch pointer events on the report canvas and checks the zoom that a pinch
 * leaves behind.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using CellReport.Avalonia.ViewModels;
using CellReport.Core;
using CellReport.Core.Contents;
using Xunit;

namespace CellReport.Avalonia.Tests;

public class ReportViewerTests
{
    /// <summary>
    /// A 30-row, 6-column manager with text only in cells (1,1) and (17,4), so a search for "4711"
    /// has exactly one match and it lies in a different row and column from the drawn cell.
    /// </summary>
    private static CellManager MakeReport()
    {
        var manager = new CellManager(30, 6);
        manager.CreateCell(1, 1).Content = new TextContent(manager) { Text = "Итого по складу" };
        manager.CreateCell(17, 4).Content = new TextContent(manager) { Text = "Накладная 4711" };
        return manager;
    }

    /// <summary>Shows <see cref="MakeReport"/> in a viewer in a window of its own.</summary>
    private static (Window, PresentControl) ShowReport()
    {
        var viewModel = new PresentControlViewModel();
        var control = new PresentControl { DataContext = viewModel };
        var window = new Window { Width = 900, Height = 700, Content = control };
        window.Show();
        viewModel.Load(MakeReport());
        // RunJobs drains the dispatcher's pending work, so the loaded report is laid out and
        // rendered before the caller reads cell rectangles or captures a frame.
        Dispatcher.UIThread.RunJobs();
        return (window, control);
    }

    [Fact]
    public void ViewerDrawsTheReportAndFindNextMovesToTheMatch() => TestApp.Run(() =>
    {
        var (window, control) = ShowReport();

        // The text cell is painted: dark pixels inside its rectangle of the report canvas.
        var presenter = control.Presenter;
        var canvas = control.FindControl<CellControl>("cellControl")!;
        // GetCellRect gives canvas coordinates; the canvas origin in window coordinates is added
        // to index the captured frame, e.g. origin (10,40) and a cell at X=50 give frame column
        // 60.
        var origin = canvas.TranslatePoint(new global::Avalonia.Point(0, 0), window)!.Value;
        var cell = presenter.GetCellRect(new CellLocation { Row = 1, Column = 1 });
        using var frame = window.CaptureRenderedFrame()!;
        using var stream = new MemoryStream();
        // The captured frame is encoded into the stream and decoded again by SkiaSharp, which
        // gives per-pixel access through GetPixel.
        frame.Save(stream);
        stream.Position = 0;
        using var bitmap = SkiaSharp.SKBitmap.Decode(stream);
        var dark = 0;
        // A pixel counts as dark when its red channel is below 128; more than 10 such pixels
        // inside the cell's rectangle is taken as drawn text.
        for (var x = (int)(origin.X + cell.X); x < (int)(origin.X + cell.X + cell.Width); x++)
            for (var y = (int)(origin.Y + cell.Y); y < (int)(origin.Y + cell.Y + cell.Height); y++)
                if (bitmap.GetPixel(x, y).Red < 128)
                    dark++;
        Assert.True(dark > 10, "no text drawn in the report cell");

        // The find view model is built on the same presenter the control shows, so FindNext moves
        // that presenter's CurrentCell to the only match at row 17, column 4.
        var find = new FindDialogViewModel(presenter) { SearchText = "4711" };
        find.FindNextCommand.Execute(null);

        Assert.Equal(17, presenter.CurrentCell.Row);
        Assert.Equal(4, presenter.CurrentCell.Column);
        Assert.Null(find.StatusMessage);
    });

    [Fact]
    public void QuickPinchKeepsItsZoom() => TestApp.Run(() =>
    {
        var (window, control) = ShowReport();
        var canvas = control.FindControl<CellControl>("cellControl")!;
        // Two touch pointers with distinct ids act as two fingers; each contact reports a pressed
        // left button, as the shared properties say.
        var fingers = new[] { new Pointer(101, PointerType.Touch, false), new Pointer(102, PointerType.Touch, false) };
        var touch = new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed);
        // Maps an x on the canvas line y=200 into window coordinates, the space the event args are
        // built in.
        global::Avalonia.Point At(double x) => canvas.TranslatePoint(new global::Avalonia.Point(x, 200), window)!.Value;

        // Two fingers spread apart around a still midpoint within 350 ms.
        for (var i = 0; i < 2; i++)
            canvas.RaiseEvent(new PointerPressedEventArgs(canvas, fingers[i], window, At(i == 0 ? 200 : 300), 0, touch, KeyModifiers.None));
        // Odd steps move the right finger to 300+(step+1)*5 and even steps move the left one to
        // 200-step*5, so after step 10 the fingers are at 150 and 350: their gap has grown from
        // 100 to 200 around a midpoint near 250.
        for (var step = 1; step <= 10; step++)
            canvas.RaiseEvent(new PointerEventArgs(InputElement.PointerMovedEvent, canvas, fingers[step % 2], window, At(step % 2 == 0 ? 200 - step * 5 : 300 + (step + 1) * 5), 0, touch, KeyModifiers.None));
        // The zoom is read before the fingers lift; the releases happen where the last moves left
        // the fingers, so any later change to Scale comes from the release handling itself.
        var zoom = control.Presenter.Scale;
        for (var i = 0; i < 2; i++)
            canvas.RaiseEvent(new PointerReleasedEventArgs(canvas, fingers[i], window, At(i == 0 ? 150 : 350), 0, touch, KeyModifiers.None, MouseButton.Left));

        Assert.True(zoom > 1.2f, $"pinch zoom {zoom}");
        Assert.Equal(zoom, control.Presenter.Scale);
    });
}
