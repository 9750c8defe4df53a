/*
 * Drives an Income form and the event log through pointer clicks and typed keys on the headless
 * windows, rather than by setting view-model values. NewIncomeShownAsync waits until the focus
 * lies inside the new form. ReportShownAsync waits for a new event log report and reads its cells
 * back as rendered pixels, so two runs can be compared by what they draw.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.VisualTree;
using Prisanix.Log;
using Prisanix.UI.Avalonia.Dictionaries;
using Prisanix.UI.Avalonia.Documents;
using Prisanix.UI.Avalonia.EventLog;
using Prisanix.UI.Avalonia.Helpers;
using Prisanix.UI.Avalonia.Forms;
using Prisanix.UI.Avalonia.ViewModels;
using Xunit;

namespace Prisanix.Avalonia.Tests;

/// <summary>The document form's own boxes and windows, and the event log's runs, driven by pointer and keys.</summary>
public partial class ClientStartTests
{
    [Fact]
    public void IncomeCommentTypedIntoItsBoxIsSaved()
    {
        TestApp.Run(async () =>
        {
            AddAdministrator("Commenter", "secret");
            var main = await LogInAsync("Commenter");
            var good = KApp.Context.Repository.CreateDictionaryItem("Goods");
            good.Name = "Pallets";
            KApp.Context.Repository.SaveChanges(good);
            var form = await NewIncomeShownAsync(main);
            var part = (DocTablePartViewModel)((Control)form.FormContent).GetVisualDescendants().OfType<DocTablePartView>().Single().DataContext!;

            // A line: Add, the good clicked in its list, Select, the quantity's OK.
            await PressAsync(main, part.AddDefaultCommand);
            var listWindow = await OwnedAsync<DictionaryListFormWindow>(main);
            // The row is clicked only after the list shows Pallets, selecting it before Select is
            // pressed.
            Click(listWindow, RowShowing(await ShownAsync(listWindow, "Pallets"), "Pallets"));
            await PressAsync(listWindow, ((DictionaryListDocumentViewModel)listWindow.DataContext!).ListControl.SelectElementCommand);
            var digit = await OwnedAsync<Window>(main);
            // The calculator's default button is pressed without entering a number, so the line
            // keeps the calculator's starting value.
            await PressAsync(digit, digit.GetVisualDescendants().OfType<Button>().First(b => b.IsDefault).Command!);
            // Waits until the new Pallets line is on the form before the focus moves to the
            // comment.
            await ShownAsync(main, "Pallets");

            // Then the Comment box clicked, the text typed, Save.
            Click(main, ((Grid)form.FormContent).Children.OfType<TextBox>().Single());
            foreach (var key in "By truck")
                main.KeyTextInput(key.ToString());
            await PressAsync(main, form.SaveCommand);
            // Polls up to 5 s until the document is no longer new, and so has a stored Code.
            for (var i = 0; i < 100 && form.Document.IsNew; i++)
                await Task.Delay(50);
            Assert.Equal("By truck", KApp.Context.Repository.GetDocument(form.Document.Code)["Comment"].GetValue());
            main.Close();
        });
    }

    [Fact]
    public void IncomeAttachmentsOpenAndListTheFileAdded()
    {
        TestApp.Run(async () =>
        {
            AddAdministrator("Attacher", "secret");
            var main = await LogInAsync("Attacher");
            var form = await NewIncomeShownAsync(main);
            await PressAsync(main, form.SaveCommand);
            for (var i = 0; i < 100 && form.Document.IsNew; i++)
                await Task.Delay(50);

            // #Attachments: New (the file picked, its name confirmed), OK.
            var path = Path.Combine(Path.GetTempPath(), "Waybill" + Guid.NewGuid().ToString("N")[..6] + ".txt");
            File.WriteAllText(path, "waybill");
            await PressAsync(main, form.AttachmentsCommand);
            var window = await OwnedAsync<AttachmentsWindow>(main);
            QueuedFiles.Enqueue(main, path);
            await PressAsync(window, window.ViewModel.AddAttachmentCommand);
            // Both windows are owned by main, so the naming dialog is found as the one that is not
            // the attachments window.
            for (var i = 0; i < 100 && !main.OwnedWindows.Any(w => w is not AttachmentsWindow); i++)
                await Task.Delay(50);
            var naming = main.OwnedWindows.Single(w => w is not AttachmentsWindow);
            Click(naming, naming.GetVisualDescendants().OfType<Button>().First(b => b.IsDefault));
            await PressAsync(window, window.ViewModel.OkCommand);
            // Deleted once saved, so the listing on reopening can only come from the stored
            // attachment.
            File.Delete(path);

            // Opened again, it lists the file saved.
            await PressAsync(main, form.AttachmentsCommand);
            window = await OwnedAsync<AttachmentsWindow>(main);
            // A layout pass first, so the list's TextBlocks are in the visual tree before they are
            // searched.
            window.UpdateLayout();
            Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == Path.GetFileNameWithoutExtension(path));
            window.Close();
            main.Close();
        });
    }

    [Fact]
    public void EventLogSecondRunShowsItsOwnRecords()
    {
        TestApp.Run(async () =>
        {
            var main = await LogInAdministratorAsync("LogReader");
            // The 32-character marker lets the filter match only this run's records.
            var marker = Guid.NewGuid().ToString("N");
            KApp.Context.Log.Write(LogType.Error, "FormsTest", "Disk full " + marker, null);
            KApp.Context.Log.Write(LogType.Warning, "FormsTest", "Low stock " + marker, null);
            await AvaloniaLinkHelper.ProcessLinkAsync("prisanix://EventLog");
            var log = ((MainViewModel)main.DataContext!).Windows.Windows.OfType<EventLogDocumentViewModel>().Single();
            await AdminRenderAsync(main);
            var filters = main.GetVisualDescendants().OfType<EventLogView>().Single().GetVisualDescendants().ToList();
            var boxes = filters.OfType<CheckBox>().ToList();

            // Errors with the marker, Process; then warnings instead, Process.
            Click(main, boxes.Single(b => b.Content as string == "Ошибка"));
            // The text filter is the box in row 2 of its parent Grid.
            Click(main, filters.OfType<TextBox>().Single(t => t.GetVisualParent() is Grid && Grid.GetRow(t) == 2));
            foreach (var key in marker)
                main.KeyTextInput(key.ToString());
            var first = await ReportShownAsync(main, log);
            // Ошибка is unchecked and Предупреждение checked, so the second run lists the warning.
            Click(main, boxes.Single(b => b.Content as string == "Ошибка"));
            Click(main, boxes.Single(b => b.Content as string == "Предупреждение"));
            var second = await ReportShownAsync(main, log);
            Assert.Contains("Low stock " + marker, AdminReportTexts(log.ReportViewModel!.Manager!));
            // The two rendered reports must differ, so the second run replaced the first on screen
            // and not only in the view model.
            Assert.NotEqual(first, second);
            main.Close();
        });
    }

    /// <summary>Enters a new Income; returns its form once the form has put the focus into its first field.</summary>
    private static async Task<DocumentFormViewModel> NewIncomeShownAsync(MainWindow main)
    {
        var (form, _) = await NewIncomeAsync(main);
        // Up to 5 s for the focused element to lie inside the form's content.
        for (var i = 0; i < 100 && !(main.FocusManager?.GetFocusedElement() is Visual focused && form.FormContent.IsVisualAncestorOf(focused)); i++)
            await Task.Delay(50);
        return form;
    }

    /// <summary>Presses the event log's Process; returns the pixels that its report's cells show once run.</summary>
    private static async Task<byte[]> ReportShownAsync(Window main, EventLogDocumentViewModel log)
    {
        var before = log.ReportViewModel;
        await PressAsync(main, log.GenerateCommand);
        // Up to 10 s (200 × 50 ms) until the run is no longer busy and ReportViewModel is a new
        // instance.
        for (var i = 0; i < 200 && (log.IsBusy || log.ReportViewModel == before); i++)
            await Task.Delay(50);
        await AdminRenderAsync(main);
        var cells = main.GetVisualDescendants().OfType<CellReport.Avalonia.CellControl>().Single();
        var frame = main.CaptureRenderedFrame()!;
        // The cells' top-left corner in main's coordinates is their offset in the captured frame.
        var at = cells.TranslatePoint(default, main)!.Value;
        using var buffer = frame.Lock();
        var (x, y, w, h) = ((int)at.X, (int)at.Y, (int)cells.Bounds.Width, (int)cells.Bounds.Height);
        // At 4 bytes per pixel, each of the h rows copies w × 4 bytes starting at (y + row) ×
        // RowBytes + x × 4, so the array holds only the cells' area.
        var pixels = new byte[w * h * 4];
        for (var row = 0; row < h; row++)
            Marshal.Copy(buffer.Address + (y + row) * buffer.RowBytes + x * 4, pixels, row * w * 4, w * 4);
        return pixels;
    }
}
